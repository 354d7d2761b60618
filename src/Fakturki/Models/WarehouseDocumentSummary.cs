/*
 * Summarises one warehouse document for listing: its source document, contractor and totals, plus
 * a status that defaults to "Aktywny".
 */
using System;

namespace Fakturki.Models;

public sealed class WarehouseDocumentSummary
{
    public long Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string SourceNumber { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public string ContractorName { get; set; } = string.Empty;
    public string ContractorNip { get; set; } = string.Empty;
    public int LineCount { get; set; }
    public decimal Quantity { get; set; }
    public decimal ValueNet { get; set; }
    public string Status { get; set; } = "Aktywny";
    public string CancellationReason { get; set; } = string.Empty;
    /// <summary>
    /// This is an exact, case-sensitive match against "FakturaSprzedazy".
    /// </summary>
    public bool IsInvoiceGenerated => string.Equals(SourceType, "FakturaSprzedazy", StringComparison.Ordinal);
    /// <summary>
    /// Any status except "Anulowany", compared ignoring case, allows cancelling.
    /// </summary>
    public bool CanCancel => !string.Equals(Status, "Anulowany", StringComparison.OrdinalIgnoreCase);
}
