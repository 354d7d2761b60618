/*
 * Represents a row of the purchase cost list: an invoice received through KSeF or entered by hand,
 * with its seller, amounts, tax classification percentages and payment state. The tax-deductible
 * cost and deductible VAT are derived from these values.
 */
namespace Fakturki.Models
{
    public sealed class KosztListaItem
    {
        public int FakturaKsefId { get; set; }
        public string KsefNumber { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public DateTime IssueDate { get; set; }
        public DateTime InvoicingDate { get; set; }
        public DateTime DownloadDate { get; set; }
        /// <summary>
        /// An unset date is default(DateTime), so the first one that is set among invoicing,
        /// download and issue date is used.
        /// </summary>
        public DateTime KsefReceivedDate
            => InvoicingDate != default ? InvoicingDate : DownloadDate != default ? DownloadDate : IssueDate;

        // Dane wystawcy
        public string SellerNip { get; set; } = string.Empty;
        public string SellerName { get; set; } = string.Empty;

        // Dane finansowe
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal GrossAmount { get; set; }
        public string Currency { get; set; } = "PLN";

        // Klasyfikacja
        public string Category { get; set; } = "Nieprzypisany";
        public decimal CostPercent { get; set; } = 0;        // % kosztu do uwzględnienia w podatku
        public decimal VatDeductionPercent { get; set; } = 0; // % VAT do odliczenia
        public bool IncludeInReport { get; set; } = true;     // include in export/summary

        // Status
        public string Status { get; set; } = "Do sprawdzenia"; // Ujęty / Wyłączony / Do sprawdzenia
        public bool IsPaid { get; set; } = false;
        public DateTime? PaymentDate { get; set; }
        public bool IsNew { get; set; } = false;
        /// <summary>
        /// Manual entries are recognized only by the "MANUAL:" prefix on KsefNumber, compared
        /// case-insensitively.
        /// </summary>
        public bool IsManualPurchase => KsefNumber.StartsWith("MANUAL:", StringComparison.OrdinalIgnoreCase);
        public string SourceReference => IsManualPurchase ? "Spoza KSeF" : "KSeF";

        public string Note { get; set; } = string.Empty;

        // Obliczone
        public decimal TaxCost  => Math.Round(NetAmount * CostPercent / 100m, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Both this and TaxCost take a percentage of the amount and round half away from zero. For
        /// example, net 1000.00 at 75% gives 750.00, and VAT 230.00 at 50% gives 115.00; at the
        /// default 0% both are 0.
        /// </summary>
        public decimal DeductibleVat => Math.Round(VatAmount * VatDeductionPercent / 100m, 2, MidpointRounding.AwayFromZero);
        public string PaymentStatus => IsPaid ? "Opłacony" : "Nieopłacony";
    }
}
