/*
 * Builds the VAT report PDF with the RegisterPdf helpers. The heading carries the sales summary's
 * month name. Sales get one row per rate plus a bold total, and purchases get a single bold totals
 * row. A result table then shows output VAT minus deductible input VAT, and a small-print note
 * closes the report before it is saved to path.
 */
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Raport VAT PDF (Help "vat-jpk"): sprzedaż i zatwierdzone zakupy w PLN oraz pomocniczy wynik,
/// VAT należny minus VAT naliczony.
/// </summary>
public sealed class VatSettlementReportService
{
    public void GeneratePdf(SalesRegisterSummary sales, PurchaseRegisterSummary purchases, AppSettings settings, string path)
    {
        var section = RegisterPdf.Begin(out var document, "Raport VAT", sales.MonthName, settings);

        section.AddParagraph("VAT należny — sprzedaż").Format.Font.Bold = true;
        var salesTable = RegisterPdf.AddTable(section, new[] { 4.0, 4.0, 4.0, 4.0 }, "Stawka", "Netto", "VAT", "Brutto");
        foreach (var rate in sales.RateTotals)
            RegisterPdf.AddRow(salesTable, false, rate.KodStawki, RegisterPdf.Amount(rate.Netto), RegisterPdf.Amount(rate.Vat), RegisterPdf.Amount(rate.Brutto));
        RegisterPdf.AddRow(salesTable, true, $"Razem ({sales.TotalInvoiceCount} faktur)", RegisterPdf.Amount(sales.TotalNetto),
            RegisterPdf.Amount(sales.TotalVat), RegisterPdf.Amount(sales.TotalBrutto));

        section.AddParagraph("VAT naliczony — zatwierdzone zakupy w PLN").Format.Font.Bold = true;
        var purchaseTable = RegisterPdf.AddTable(section, new[] { 4.0, 4.0, 4.0, 4.0 }, "Dokumenty", "Netto", "VAT", "VAT do odliczenia");
        // The purchase table has only this total row, unlike the per-rate sales table above it.
        RegisterPdf.AddRow(purchaseTable, true, purchases.TotalDocumentCount.ToString(), RegisterPdf.Amount(purchases.TotalNetto),
            RegisterPdf.Amount(purchases.TotalVat), RegisterPdf.Amount(purchases.TotalDeductibleVat));
        // The note about excluded documents is added only when at least one purchase was excluded.
        if (purchases.ExcludedItems.Count > 0)
            section.AddParagraph($"Pominięte dokumenty (niezatwierdzone lub w walucie obcej): {purchases.ExcludedItems.Count}");

        // For example, 2300 − 1500 = 800 prints "VAT do zapłaty" 800, while 1000 − 1500 = −500
        // prints "Nadwyżka VAT naliczonego" 500. A zero result counts as payable.
        decimal difference = sales.TotalVat - purchases.TotalDeductibleVat;
        section.AddParagraph("Wynik").Format.Font.Bold = true;
        var result = RegisterPdf.AddTable(section, new[] { 10.0, 6.0 }, "Pozycja", "Kwota");
        RegisterPdf.AddRow(result, false, "VAT należny", RegisterPdf.Amount(sales.TotalVat));
        RegisterPdf.AddRow(result, false, "VAT naliczony do odliczenia", RegisterPdf.Amount(purchases.TotalDeductibleVat));
        // The amount is always printed without its sign, because the label already says which way
        // the balance goes.
        RegisterPdf.AddRow(result, true, difference >= 0 ? "VAT do zapłaty (należny − naliczony)" : "Nadwyżka VAT naliczonego",
            RegisterPdf.Amount(difference >= 0 ? difference : -difference));

        section.AddParagraph("Raport jest zestawieniem pomocniczym. Wyliczenie nie uwzględnia automatycznie wszystkich ulg, przeniesień, korekt i szczególnych procedur.")
            .Format.Font.Size = 7.5;
        RegisterPdf.Save(document, path);
    }
}
