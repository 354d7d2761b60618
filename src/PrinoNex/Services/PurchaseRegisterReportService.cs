/*
 * Builds the monthly purchase register from the cost list and writes it as PDF or CSV.
 * GenerateSummary loads one calendar month of costs into a PurchaseRegisterSummary, whose computed
 * properties split them into those counted in the totals (approved and in PLN) and the rest,
 * filtering again on every access. GeneratePdf prints the counted documents with a totals row and
 * a separate table for the rest, while ExportToCsv lists every cost with a yes/no column. The
 * Polish culture and the CSV and PDF helpers come from SalesRegisterReportService and RegisterPdf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Fakturki.Data;
using Fakturki.Models;
using MigraDocCore.DocumentObjectModel;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// The month's costs. Only approved costs in PLN enter the totals (Help "Raport zakupów"); the
/// others are listed apart.
/// </summary>
public sealed class PurchaseRegisterSummary
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string MonthName { get; set; } = string.Empty;
    /// <summary>
    /// Every cost of the month in GenerateSummary's order; the filters below keep that order.
    /// </summary>
    public List<KosztListaItem> Items { get; set; } = new();

    /// <summary>
    /// Each access filters Items again into a new list, and every total below repeats that filter.
    /// </summary>
    public List<KosztListaItem> IncludedItems => Items.Where(x => IsApproved(x) && IsPln(x)).ToList();
    /// <summary>
    /// Exactly the complement of IncludedItems, so each cost lands in one of the two lists.
    /// </summary>
    public List<KosztListaItem> ExcludedItems => Items.Where(x => !(IsApproved(x) && IsPln(x))).ToList();
    public int TotalDocumentCount => IncludedItems.Count;
    public decimal TotalNetto => IncludedItems.Sum(x => x.NetAmount);
    public decimal TotalVat => IncludedItems.Sum(x => x.VatAmount);
    public decimal TotalBrutto => IncludedItems.Sum(x => x.GrossAmount);
    /// <summary>
    /// VAT after each cost's deduction percentage; this is the input VAT of the VAT report and
    /// the JPK.
    /// </summary>
    public decimal TotalDeductibleVat => IncludedItems.Sum(x => x.DeductibleVat);

    /// <summary>
    /// Status "Zatwierdzony", set by the cost editor (MainWindow.CostEditor.cs:53).
    /// </summary>
    public static bool IsApproved(KosztListaItem item) =>
        string.Equals(item.Status?.Trim(), "Zatwierdzony", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank currency is read as PLN, as GetKoszty does for a missing one.
    /// </summary>
    public static bool IsPln(KosztListaItem item) =>
        string.IsNullOrWhiteSpace(item.Currency) || string.Equals(item.Currency.Trim(), "PLN", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Miesięczny rejestr zakupów z kosztów (Database.GetKoszty).
/// </summary>
public sealed class PurchaseRegisterReportService
{
    /// <summary>
    /// Shares the sales register's Polish culture, so both registers format numbers alike.
    /// </summary>
    private static CultureInfo Pl => SalesRegisterReportService.Pl;

    public PurchaseRegisterSummary GenerateSummary(int year, int month, Database db)
    {
        // DateTime throws for a month outside 1–12. The range ends on the month's last day: for
        // February of a leap year, the first plus one month minus one day gives the 29th.
        var from = new DateTime(year, month, 1);
        // Sorted by issue date, then by FakturaKsefId, so documents from the same day keep a fixed
        // order.
        return new PurchaseRegisterSummary
        {
            Year = year,
            Month = month,
            MonthName = SalesRegisterReportService.MonthLabel(year, month),
            Items = db.GetKoszty(from, from.AddMonths(1).AddDays(-1))
                .OrderBy(k => k.IssueDate).ThenBy(k => k.FakturaKsefId)
                .ToList()
        };
    }

    public void GeneratePdf(PurchaseRegisterSummary summary, AppSettings settings, string path)
    {
        // Begin returns the section and hands back the document through out; that same document
        // goes to Save at the end.
        var section = RegisterPdf.Begin(out var document, "Rejestr zakupów", summary.MonthName, settings);

        section.AddParagraph("Zatwierdzone dokumenty w PLN").Format.Font.Bold = true;
        // The widths pair with the headers in order, nine of each.
        var table = RegisterPdf.AddTable(section, new[] { 0.8, 2.8, 1.9, 4.0, 1.9, 1.8, 1.3, 1.8, 2.2 },
            "Lp.", "Numer", "Data wyst.", "Sprzedawca", "Netto", "VAT", "% VAT", "VAT do odl.", "Brutto");
        // Numbering covers only the counted documents, from 1 upward; excluded ones get no Lp.
        int lp = 1;
        foreach (var item in summary.IncludedItems)
        {
            RegisterPdf.AddRow(table, false, (lp++).ToString(CultureInfo.InvariantCulture), item.InvoiceNumber,
                item.IssueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                item.SellerName + (string.IsNullOrWhiteSpace(item.SellerNip) ? string.Empty : "\nNIP " + item.SellerNip),
                RegisterPdf.Amount(item.NetAmount), RegisterPdf.Amount(item.VatAmount), item.VatDeductionPercent.ToString("0.##", Pl) + "%",
                RegisterPdf.Amount(item.DeductibleVat), RegisterPdf.Amount(item.GrossAmount));
        }
        // true marks the totals row. The blank cells keep it aligned under the nine columns, so
        // Razem sits under Numer.
        RegisterPdf.AddRow(table, true, string.Empty, "Razem", string.Empty, string.Empty,
            RegisterPdf.Amount(summary.TotalNetto), RegisterPdf.Amount(summary.TotalVat), string.Empty,
            RegisterPdf.Amount(summary.TotalDeductibleVat), RegisterPdf.Amount(summary.TotalBrutto));
        section.AddParagraph($"Liczba dokumentów ujętych w sumach: {summary.TotalDocumentCount}");

        var excluded = summary.ExcludedItems;
        // The second table appears only when some cost is excluded.
        if (excluded.Count > 0)
        {
            var note = section.AddParagraph("Poza sumami (niezatwierdzone lub w walucie obcej)");
            note.Format.Font.Bold = true;
            note.Format.SpaceBefore = Unit.FromPoint(10);
            var other = RegisterPdf.AddTable(section, new[] { 2.8, 1.9, 4.6, 2.6, 1.6, 2.2, 2.2 },
                "Numer", "Data wyst.", "Sprzedawca", "Status", "Waluta", "Netto", "VAT");
            foreach (var item in excluded)
                RegisterPdf.AddRow(other, false, item.InvoiceNumber, item.IssueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    item.SellerName, item.Status, item.Currency, RegisterPdf.Amount(item.NetAmount), RegisterPdf.Amount(item.VatAmount));
        }

        RegisterPdf.Save(document, path);
    }

    public void ExportToCsv(PurchaseRegisterSummary summary, string path)
    {
        var sb = new StringBuilder();
        // Semicolons separate the fields, so Polish comma decimals such as 12,50 do not split a
        // value.
        sb.AppendLine("Lp;Numer;Data wystawienia;Sprzedawca;NIP;Źródło;Numer KSeF;Kategoria;Status;Waluta;Netto;VAT;% odliczenia VAT;VAT do odliczenia;Brutto;W sumach");
        int lp = 1;
        // Unlike the PDF, every cost is listed and numbered here; the last column says whether it
        // counts in the totals.
        foreach (var item in summary.Items)
        {
            bool included = PurchaseRegisterSummary.IsApproved(item) && PurchaseRegisterSummary.IsPln(item);
            sb.AppendLine(string.Join(";",
                (lp++).ToString(CultureInfo.InvariantCulture), SalesRegisterReportService.Csv(item.InvoiceNumber),
                item.IssueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), SalesRegisterReportService.Csv(item.SellerName),
                SalesRegisterReportService.Csv(item.SellerNip), item.SourceReference,
                item.IsManualPurchase ? string.Empty : SalesRegisterReportService.Csv(item.KsefNumber),
                SalesRegisterReportService.Csv(item.Category), SalesRegisterReportService.Csv(item.Status), item.Currency,
                item.NetAmount.ToString("0.00", Pl), item.VatAmount.ToString("0.00", Pl), item.VatDeductionPercent.ToString("0.##", Pl),
                item.DeductibleVat.ToString("0.00", Pl), item.GrossAmount.ToString("0.00", Pl), included ? "tak" : "nie"));
        }
        // A blank line separates the items from the totals line.
        sb.AppendLine();
        sb.AppendLine($"Razem (zatwierdzone w PLN);{summary.TotalNetto.ToString("0.00", Pl)};{summary.TotalVat.ToString("0.00", Pl)};{summary.TotalDeductibleVat.ToString("0.00", Pl)};{summary.TotalBrutto.ToString("0.00", Pl)}");
        // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs read the Polish
        // letters as UTF-8.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }
}
