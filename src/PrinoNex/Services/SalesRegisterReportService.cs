using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Net and VAT of one VAT rate code, in PLN.
/// </summary>
public sealed class SalesRegisterRateTotal
{
    public string KodStawki { get; set; } = string.Empty;
    public decimal Netto { get; set; }
    public decimal Vat { get; set; }
    /// <summary>
    /// Gross is derived, not stored, so for a correction it can be negative.
    /// </summary>
    public decimal Brutto => Netto + Vat;
}

/// <summary>
/// One sales invoice of the register. For a correction the rates hold the change (after minus
/// before), so they can be negative.
/// </summary>
public sealed class SalesRegisterEntry
{
    public long InvoiceId { get; set; }
    public string Numer { get; set; } = string.Empty;
    public DateTime DataWystawienia { get; set; }
    public DateTime DataSprzedazy { get; set; }
    public string NabywcaNazwa { get; set; } = string.Empty;
    public string NabywcaNip { get; set; } = string.Empty;
    public string NumerKSeF { get; set; } = string.Empty;
    public bool CzyKorekta { get; set; }
    public string Waluta { get; set; } = "PLN";
    public decimal KursWaluty { get; set; } = 1m;
    public List<SalesRegisterRateTotal> Stawki { get; set; } = new();
    /// <summary>
    /// These sum per-rate PLN amounts that are already rounded, so they match the printed rows.
    /// </summary>
    public decimal Netto => Stawki.Sum(x => x.Netto);
    public decimal Vat => Stawki.Sum(x => x.Vat);
    public decimal Brutto => Netto + Vat;
}

/// <summary>
/// Totals come from RateTotals, which regroup the rounded rows of every entry, including
/// corrections.
/// </summary>
public sealed class SalesRegisterSummary
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string MonthName { get; set; } = string.Empty;
    public List<SalesRegisterEntry> Entries { get; set; } = new();
    public List<SalesRegisterRateTotal> RateTotals { get; set; } = new();
    public int TotalInvoiceCount => Entries.Count;
    public decimal TotalNetto => RateTotals.Sum(x => x.Netto);
    public decimal TotalVat => RateTotals.Sum(x => x.Vat);
    public decimal TotalBrutto => TotalNetto + TotalVat;
}

/// <summary>
/// Miesięczny rejestr sprzedaży VAT: faktury wystawione w miesiącu (z korektami), netto i VAT
/// w złotych w podziale na stawki.
/// </summary>
public sealed class SalesRegisterReportService
{
    /// <summary>
    /// Also used by the purchase and VAT reports. With "0.00" it writes a decimal comma and no
    /// grouping, for example 1234.5 becomes "1234,50".
    /// </summary>
    internal static readonly CultureInfo Pl = new("pl-PL");

    /// <summary>
    /// The rate codes in register order (PozycjaFaktury constants); any other code follows them.
    /// </summary>
    private static readonly string[] RateOrder =
    {
        PozycjaFaktury.Vat23, PozycjaFaktury.Vat8, PozycjaFaktury.Vat5, PozycjaFaktury.VatZeroKraj,
        PozycjaFaktury.VatZeroWdt, PozycjaFaktury.VatZeroEksport, PozycjaFaktury.VatZwolniony,
        PozycjaFaktury.VatOdwrotneObciazenie, PozycjaFaktury.VatNiePodlega, PozycjaFaktury.VatNiePodlegaUe
    };

    internal static string MonthLabel(int year, int month) =>
        Pl.DateTimeFormat.GetMonthName(month) + " " + year.ToString(CultureInfo.InvariantCulture);

    public SalesRegisterSummary GenerateSummary(int year, int month, Database db)
    {
        var summary = new SalesRegisterSummary { Year = year, Month = month, MonthName = MonthLabel(year, month) };

        // The month is that of the issue date; the list comes newest first, the register oldest
        // first.
        foreach (var item in db.GetFaktury()
                     .Where(f => f.DataWystawienia.Year == year && f.DataWystawienia.Month == month)
                     .OrderBy(f => f.DataWystawienia).ThenBy(f => f.Id))
        {
            var faktura = db.GetFakturaById(item.Id);
            var entry = new SalesRegisterEntry
            {
                InvoiceId = item.Id,
                Numer = faktura.Numer,
                DataWystawienia = faktura.DataWystawienia,
                DataSprzedazy = faktura.DataSprzedazy,
                NabywcaNazwa = faktura.Nabywca?.Nazwa ?? string.Empty,
                NabywcaNip = faktura.Nabywca?.NIP ?? string.Empty,
                NumerKSeF = faktura.NumerKSeF ?? string.Empty,
                CzyKorekta = faktura.CzyKorekta,
                Waluta = string.IsNullOrWhiteSpace(faktura.Waluta) ? "PLN" : faktura.Waluta,
                KursWaluty = faktura.EfektywnyKursWaluty
            };

            // Each side of a correction counts under its own rate code, as in the KSeF summary
            // (KsefXmlGenerator.DodajPodsumowanieVat): a line moved from 8 to 23 adds its after
            // value to 23 and takes its before value off 8.
            var rates = new Dictionary<string, (decimal netto, decimal vat)>(StringComparer.OrdinalIgnoreCase);
            // A missing code reads as (0, 0), so the first add starts from zero.
            void Add(string code, decimal netto, decimal vat)
            {
                rates.TryGetValue(code, out var current);
                rates[code] = (current.netto + netto, current.vat + vat);
            }
            foreach (var p in faktura.Pozycje)
            {
                if (faktura.CzyKorekta)
                {
                    // After values are added and before values subtracted. A line moved from 8 to
                    // 23 with 100 net gives +100 under 23 and −100 under 8. An unchanged code nets
                    // to 0 but still gets its own row.
                    Add(p.KodVatKorekty(false), p.WartoscNettoKorekty(false), p.VatKorekty(false));
                    Add(p.KodVatKorekty(true), -p.WartoscNettoKorekty(true), -p.VatKorekty(true));
                }
                else
                {
                    Add(p.EfektywnyKodStawkiVat, p.WartoscNetto, p.Vat);
                }
            }

            // Amounts in a foreign currency are converted at the invoice's stored rate, rounded
            // once per rate code.
            entry.Stawki = rates
                .OrderBy(r => RateIndex(r.Key))
                .Select(r => new SalesRegisterRateTotal
                {
                    KodStawki = r.Key,
                    Netto = Math.Round(r.Value.netto * entry.KursWaluty, 2, MidpointRounding.AwayFromZero),
                    Vat = Math.Round(r.Value.vat * entry.KursWaluty, 2, MidpointRounding.AwayFromZero)
                })
                .ToList();
            summary.Entries.Add(entry);
        }

        summary.RateTotals = summary.Entries
            .SelectMany(e => e.Stawki)
            .GroupBy(s => s.KodStawki, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => RateIndex(g.Key))
            .Select(g => new SalesRegisterRateTotal { KodStawki = g.Key, Netto = g.Sum(x => x.Netto), Vat = g.Sum(x => x.Vat) })
            .ToList();
        return summary;
    }

    private static int RateIndex(string code)
    {
        int index = Array.FindIndex(RateOrder, x => string.Equals(x, code, StringComparison.OrdinalIgnoreCase));
        // All unknown codes get the same index, and the stable OrderBy keeps them in the order
        // they come in, after the known ones.
        return index < 0 ? RateOrder.Length : index;
    }

    public void GeneratePdf(SalesRegisterSummary summary, AppSettings settings, string path)
    {
        var section = RegisterPdf.Begin(out var document, "Rejestr sprzedaży VAT", summary.MonthName, settings);

        var table = RegisterPdf.AddTable(section, new[] { 0.8, 2.8, 2.0, 4.2, 1.4, 1.2, 2.1, 1.9, 2.1 },
            "Lp.", "Numer", "Data wyst.", "Nabywca", "Waluta", "Stawka", "Netto", "VAT", "Brutto");
        int lp = 1;
        foreach (var entry in summary.Entries)
        {
            foreach (var rate in entry.Stawki)
            {
                // Lp numbers invoices, not rows, so an invoice with several rates repeats its
                // number on each row.
                RegisterPdf.AddRow(table, false, lp.ToString(CultureInfo.InvariantCulture),
                    entry.Numer + (entry.CzyKorekta ? " (korekta)" : string.Empty),
                    entry.DataWystawienia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    entry.NabywcaNazwa + (string.IsNullOrWhiteSpace(entry.NabywcaNip) ? string.Empty : "\nNIP " + entry.NabywcaNip),
                    entry.Waluta == "PLN" ? "PLN" : entry.Waluta + "\n" + entry.KursWaluty.ToString("0.0000", Pl),
                    rate.KodStawki, RegisterPdf.Amount(rate.Netto), RegisterPdf.Amount(rate.Vat), RegisterPdf.Amount(rate.Brutto));
            }
            // An invoice with no lines prints no row but still uses up an Lp number.
            lp++;
        }

        section.AddParagraph("Podsumowanie według stawek (PLN)").Format.Font.Bold = true;
        var totals = RegisterPdf.AddTable(section, new[] { 4.0, 4.0, 4.0, 4.0 }, "Stawka", "Netto", "VAT", "Brutto");
        foreach (var rate in summary.RateTotals)
            RegisterPdf.AddRow(totals, false, rate.KodStawki, RegisterPdf.Amount(rate.Netto), RegisterPdf.Amount(rate.Vat), RegisterPdf.Amount(rate.Brutto));
        RegisterPdf.AddRow(totals, true, "Razem", RegisterPdf.Amount(summary.TotalNetto), RegisterPdf.Amount(summary.TotalVat), RegisterPdf.Amount(summary.TotalBrutto));
        section.AddParagraph($"Liczba faktur: {summary.TotalInvoiceCount}");

        RegisterPdf.Save(document, path);
    }

    public void ExportToCsv(SalesRegisterSummary summary, string path)
    {
        // Semicolons and decimal commas, as Excel opens it in a Polish locale; the BOM keeps the
        // Polish letters readable.
        var sb = new StringBuilder();
        sb.AppendLine("Lp;Numer;Data wystawienia;Data sprzedaży;Nabywca;NIP;Korekta;Numer KSeF;Waluta;Kurs;Stawka;Netto PLN;VAT PLN;Brutto PLN");
        int lp = 1;
        foreach (var entry in summary.Entries)
        {
            foreach (var rate in entry.Stawki)
            {
                sb.AppendLine(string.Join(";",
                    lp.ToString(CultureInfo.InvariantCulture), Csv(entry.Numer),
                    entry.DataWystawienia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    entry.DataSprzedazy.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Csv(entry.NabywcaNazwa), Csv(entry.NabywcaNip), entry.CzyKorekta ? "tak" : "nie", Csv(entry.NumerKSeF),
                    entry.Waluta, entry.KursWaluty.ToString("0.0000", Pl), Csv(rate.KodStawki),
                    rate.Netto.ToString("0.00", Pl), rate.Vat.ToString("0.00", Pl), rate.Brutto.ToString("0.00", Pl)));
            }
            lp++;
        }
        sb.AppendLine();
        sb.AppendLine("Stawka;Netto PLN;VAT PLN;Brutto PLN");
        foreach (var rate in summary.RateTotals)
            sb.AppendLine($"{Csv(rate.KodStawki)};{rate.Netto.ToString("0.00", Pl)};{rate.Vat.ToString("0.00", Pl)};{rate.Brutto.ToString("0.00", Pl)}");
        sb.AppendLine($"Razem;{summary.TotalNetto.ToString("0.00", Pl)};{summary.TotalVat.ToString("0.00", Pl)};{summary.TotalBrutto.ToString("0.00", Pl)}");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Quotes a field that holds a separator, a quote or a line break.
    /// </summary>
    internal static string Csv(string? value)
    {
        value ??= string.Empty;
        // A null value gives an empty field. For example, a"b;c is written as "a""b;c".
        return value.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
