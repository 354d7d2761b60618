/*
 * Immutable set of start-dashboard counters and warnings, filled through object initialisers.
 * Warnings defaults to an empty array, so it is not null unless a caller sets it so.
 */
using Fakturki.Models;

namespace PrinoNex.Services;

/// <summary>Podsumowanie stanu wyświetlane na pulpicie startowym.</summary>
public sealed class ProductionDashboardSummary
{
    public int UnsentInvoiceCount { get; init; }
    public int PendingUpoCount { get; init; }
    public int PendingKsefSubmissionCount { get; init; }
    public int OverdueInvoiceCount { get; init; }
    public decimal OverdueAmount { get; init; }
    public int StaleVatContractorCount { get; init; }
    public int ConfigurationReadyCount { get; init; }
    public int ConfigurationTotalCount { get; init; }
    public DateTime? LastBackupDate { get; init; }
    public bool HasCriticalIssues { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
