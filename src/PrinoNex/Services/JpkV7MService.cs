using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Plik JPK_V7M(3): ewidencja sprzedaży i zakupów z rejestrów oraz deklaracja VAT-7 wyliczona
/// z nich i z pól wpisanych ręcznie. Plik jest tylko zapisywany; nic go nie wysyła.
/// </summary>
public sealed class JpkV7MService
{
    private static readonly XNamespace Tns = "http://crd.gov.pl/wzor/2025/12/19/14090/";
    private static readonly XNamespace Etd = "http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2022/09/13/eD/DefinicjeTypy/";

    /// <summary>
    /// The refund terms of the declaration (P_540: 15 days, P_55: 25 days to the VAT account,
    /// P_56: 25 days, P_560: 40 days, P_57: 60 days, P_58: 180 days); the chosen one is written
    /// as its own field with the value 1.
    /// </summary>
    private static readonly string[] RefundTerms = new[] { "P_540", "P_55", "P_56", "P_560", "P_57", "P_58" };

    /// <summary>
    /// The register fields of each rate code: net field and, for the taxed rates, the VAT field.
    /// "np II" (services under art. 100) is also part of K_11.
    /// </summary>
    private static readonly Dictionary<string, (int Netto, int? Vat)[]> SalesFields = new(StringComparer.OrdinalIgnoreCase)
    {
        [PozycjaFaktury.VatZwolniony] = new[] { (10, (int?)null) },
        [PozycjaFaktury.VatNiePodlega] = new[] { (11, (int?)null) },
        [PozycjaFaktury.VatNiePodlegaUe] = new[] { (11, (int?)null), (12, null) },
        [PozycjaFaktury.VatZeroKraj] = new[] { (13, (int?)null) },
        [PozycjaFaktury.Vat5] = new[] { (15, (int?)16) },
        [PozycjaFaktury.Vat8] = new[] { (17, (int?)18) },
        [PozycjaFaktury.Vat23] = new[] { (19, (int?)20) },
        [PozycjaFaktury.VatZeroWdt] = new[] { (21, (int?)null) },
        [PozycjaFaktury.VatZeroEksport] = new[] { (22, (int?)null) },
        [PozycjaFaktury.VatOdwrotneObciazenie] = new[] { (31, (int?)null) }
    };

    /// <summary>
    /// Bases summed into P_37 and taxes into P_38 (only those this program fills).
    /// </summary>
    private static readonly int[] BaseFields = { 10, 11, 13, 15, 17, 19, 21, 22, 31 };
    private static readonly int[] TaxFields = { 16, 18, 20 };

    /// <summary>
    /// The check digit is the weighted sum of the first nine digits modulo 11; a remainder of 10
    /// is never valid. Dashes, spaces and a "PL" prefix are ignored.
    /// </summary>
    public static bool IsNipChecksumValid(string nip)
    {
        string digits = NormalizeNip(nip);
        if (digits.Length != 10 || !digits.All(char.IsAsciiDigit)) return false;
        int[] weights = { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
        int sum = 0;
        for (int i = 0; i < 9; i++) sum += (digits[i] - '0') * weights[i];
        return sum % 11 == digits[9] - '0';
    }

    private static string NormalizeNip(string? nip)
    {
        string value = (nip ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
        return value.StartsWith("PL", StringComparison.OrdinalIgnoreCase) ? value[2..] : value;
    }

    /// <summary>
    /// Costs of the month still waiting for review or classification: they stay out of the JPK.
    /// </summary>
    public int GetUnreviewedCostsCount(Database db, int year, int month)
    {
        var from = new DateTime(year, month, 1);
        return db.GetKoszty(from, from.AddMonths(1).AddDays(-1)).Count(k =>
            string.Equals(k.Status, "Do sprawdzenia", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(k.Status, "Do klasyfikacji", StringComparison.OrdinalIgnoreCase));
    }

    public string Generate(JpkV7MParams p, Database db)
    {
        // The caller has checked the settings and the NIP; a birth date it could not read arrives
        // as null.
        if (p.IsOsobaFizyczna && (string.IsNullOrWhiteSpace(p.ImiePierwsze) || string.IsNullOrWhiteSpace(p.Nazwisko) || p.DataUrodzenia == null))
            throw new InvalidOperationException("Dla osoby fizycznej podaj imię, nazwisko i poprawną datę urodzenia.");
        if (p.CelZlozenia == 2 && string.IsNullOrWhiteSpace(p.P_ORDZU))
            throw new InvalidOperationException("Korekta JPK_V7M wymaga uzasadnienia przyczyn złożenia korekty (P_ORDZU).");

        var sales = new SalesRegisterReportService().GenerateSummary(p.Rok, p.Miesiac, db);
        var purchases = new PurchaseRegisterReportService().GenerateSummary(p.Rok, p.Miesiac, db).IncludedItems;

        // --- Ewidencja sprzedaży ---
        var ewidencja = new XElement(Tns + "Ewidencja");
        var salesK = new SortedDictionary<int, decimal>();
        int lp = 1;
        foreach (var entry in sales.Entries)
        {
            var fields = new SortedDictionary<int, decimal>();
            foreach (var rate in entry.Stawki)
            {
                if (!SalesFields.TryGetValue(rate.KodStawki, out var target))
                    throw new InvalidOperationException($"Stawka VAT „{rate.KodStawki}” na fakturze {entry.Numer} nie ma pola w JPK_V7M.");
                foreach (var (netto, vat) in target)
                {
                    Add(fields, netto, rate.Netto);
                    if (vat != null) Add(fields, vat.Value, rate.Vat);
                }
            }
            foreach (var f in fields) Add(salesK, f.Key, f.Value);

            var row = new XElement(Tns + "SprzedazWiersz",
                new XElement(Tns + "LpSprzedazy", lp++),
                new XElement(Tns + "NrKontrahenta", OrBrak(NormalizeNip(entry.NabywcaNip))),
                new XElement(Tns + "NazwaKontrahenta", OrBrak(entry.NabywcaNazwa)),
                new XElement(Tns + "DowodSprzedazy", entry.Numer),
                new XElement(Tns + "DataWystawienia", Date(entry.DataWystawienia)));
            if (entry.DataSprzedazy != default && entry.DataSprzedazy.Date != entry.DataWystawienia.Date)
                row.Add(new XElement(Tns + "DataSprzedazy", Date(entry.DataSprzedazy)));
            // An invoice with a KSeF number is marked with it; one issued outside KSeF gets BFK.
            row.Add(string.IsNullOrWhiteSpace(entry.NumerKSeF)
                ? new XElement(Tns + "BFK", 1)
                : new XElement(Tns + "NrKSeF", entry.NumerKSeF));
            foreach (var f in fields) row.Add(new XElement(Tns + $"K_{f.Key}", Money(f.Value)));
            ewidencja.Add(row);
        }
        decimal podatekNalezny = TaxFields.Sum(k => salesK.GetValueOrDefault(k));
        ewidencja.Add(new XElement(Tns + "SprzedazCtrl",
            new XElement(Tns + "LiczbaWierszySprzedazy", sales.Entries.Count),
            new XElement(Tns + "PodatekNalezny", Money(podatekNalezny))));

        // --- Ewidencja zakupów: approved PLN costs, as other acquisitions (K_42/K_43) ---
        lp = 1;
        foreach (var cost in purchases)
        {
            var row = new XElement(Tns + "ZakupWiersz",
                new XElement(Tns + "LpZakupu", lp++),
                new XElement(Tns + "NrDostawcy", OrBrak(NormalizeNip(cost.SellerNip))),
                new XElement(Tns + "NazwaDostawcy", OrBrak(cost.SellerName)),
                new XElement(Tns + "DowodZakupu", cost.InvoiceNumber),
                new XElement(Tns + "DataZakupu", Date(cost.IssueDate)),
                cost.IsManualPurchase ? new XElement(Tns + "BFK", 1) : new XElement(Tns + "NrKSeF", cost.KsefNumber),
                new XElement(Tns + "K_42", Money(cost.NetAmount)),
                new XElement(Tns + "K_43", Money(cost.DeductibleVat)));
            ewidencja.Add(row);
        }
        decimal purchaseNet = purchases.Sum(x => x.NetAmount);
        decimal podatekNaliczony = purchases.Sum(x => x.DeductibleVat);
        ewidencja.Add(new XElement(Tns + "ZakupCtrl",
            new XElement(Tns + "LiczbaWierszyZakupow", purchases.Count),
            new XElement(Tns + "PodatekNaliczony", Money(podatekNaliczony))));

        // --- Deklaracja: whole złoty, halves away from zero ---
        var d = new SortedDictionary<int, decimal>();
        foreach (var k in salesK) d[k.Key] = Whole(k.Value);
        decimal p37 = BaseFields.Sum(k => d.GetValueOrDefault(k));
        decimal p38 = TaxFields.Sum(k => d.GetValueOrDefault(k));
        d[37] = p37;
        d[38] = p38;
        d[39] = Whole(p.P_39);
        d[42] = Whole(purchaseNet);
        d[43] = Whole(podatekNaliczony);
        d[44] = Whole(p.P_44);
        d[45] = Whole(p.P_45);
        d[46] = Whole(p.P_46);
        d[47] = Whole(p.P_47);
        decimal p48 = d[39] + d[43] + d[44] + d[45] + d[46] + d[47];
        d[48] = p48;
        d[49] = Whole(p.P_49);
        d[50] = Whole(p.P_50);
        // P_51 is the tax to pay; P_53 the excess of input tax (with the refund for cash
        // registers, P_52) carried into P_54 (refund) and P_62 (carried forward).
        decimal difference = p38 - p48;
        d[51] = Math.Max(0, difference - d[49] - d[50]);
        d[52] = Whole(p.P_52);
        decimal p53 = Math.Max(0, d[52] - difference);
        d[53] = p53;
        decimal p54 = Whole(p.P_54);
        if (p54 > p53)
            throw new InvalidOperationException($"Kwota zwrotu (P_54: {p54:0}) przekracza nadwyżkę podatku naliczonego (P_53: {p53:0}).");
        d[54] = p54;
        d[62] = p53 - p54;

        var pozycje = new XElement(Tns + "PozycjeSzczegolowe");
        foreach (var field in d.Where(f => f.Value != 0 || f.Key is 38 or 48 or 51))
        {
            pozycje.Add(new XElement(Tns + $"P_{field.Key}", field.Value.ToString("0", CultureInfo.InvariantCulture)));
            if (field.Key == 54)
            {
                string term = p.TerminZwrotu?.Trim() ?? string.Empty;
                if (!RefundTerms.Contains(term))
                    throw new InvalidOperationException("Wybierz termin zwrotu VAT dla kwoty z P_54.");
                pozycje.Add(new XElement(Tns + term, 1));
            }
        }
        if (p.CelZlozenia == 2)
            pozycje.Add(new XElement(Tns + "P_ORDZU", p.P_ORDZU!.Trim()));

        var podmiot = p.IsOsobaFizyczna
            ? new XElement(Tns + "OsobaFizyczna",
                new XElement(Etd + "NIP", NormalizeNip(p.Nip)),
                new XElement(Etd + "ImiePierwsze", p.ImiePierwsze!.Trim()),
                new XElement(Etd + "Nazwisko", p.Nazwisko!.Trim()),
                new XElement(Etd + "DataUrodzenia", Date(p.DataUrodzenia!.Value)),
                new XElement(Tns + "Email", p.Email ?? string.Empty))
            : new XElement(Tns + "OsobaNiefizyczna",
                new XElement(Tns + "NIP", NormalizeNip(p.Nip)),
                new XElement(Tns + "PelnaNazwa", p.PelnaNazwa),
                new XElement(Tns + "Email", p.Email ?? string.Empty));

        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(Tns + "JPK",
                new XAttribute(XNamespace.Xmlns + "etd", Etd),
                new XElement(Tns + "Naglowek",
                    new XElement(Tns + "KodFormularza", new XAttribute("kodSystemowy", "JPK_V7M (3)"), new XAttribute("wersjaSchemy", "1-0E"), "JPK_VAT"),
                    new XElement(Tns + "WariantFormularza", 3),
                    new XElement(Tns + "DataWytworzeniaJPK", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                    new XElement(Tns + "NazwaSystemu", "PrinoNex"),
                    new XElement(Tns + "CelZlozenia", new XAttribute("poz", "P_7"), p.CelZlozenia),
                    new XElement(Tns + "KodUrzedu", p.KodUrzedu),
                    new XElement(Tns + "Rok", p.Rok),
                    new XElement(Tns + "Miesiac", p.Miesiac)),
                new XElement(Tns + "Podmiot1", new XAttribute("rola", "Podatnik"), podmiot),
                new XElement(Tns + "Deklaracja",
                    new XElement(Tns + "Naglowek",
                        new XElement(Tns + "KodFormularzaDekl",
                            new XAttribute("kodSystemowy", "VAT-7 (23)"), new XAttribute("kodPodatku", "VAT"),
                            new XAttribute("rodzajZobowiazania", "Z"), new XAttribute("wersjaSchemy", "1-0E"), "VAT-7"),
                        new XElement(Tns + "WariantFormularzaDekl", 23)),
                    pozycje,
                    new XElement(Tns + "Pouczenia", 1)),
                ewidencja));
        return doc.Declaration + Environment.NewLine + doc.Root;
    }

    /// <summary>
    /// UTF-8 without a byte-order mark; an existing file is overwritten.
    /// </summary>
    public void SaveToFile(string xml, string path) => File.WriteAllText(path, xml, new UTF8Encoding(false));

    private static void Add(SortedDictionary<int, decimal> fields, int key, decimal value) =>
        fields[key] = fields.GetValueOrDefault(key) + value;

    private static decimal Whole(decimal value) => Math.Round(value, 0, MidpointRounding.AwayFromZero);
    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    private static string Date(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string OrBrak(string? value) => string.IsNullOrWhiteSpace(value) ? "brak" : value.Trim();
}
