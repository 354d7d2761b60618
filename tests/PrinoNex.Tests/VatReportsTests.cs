/*
 * Builds one month of sales and purchase data in a fresh database and checks that the sales
 * register, purchase register, VAT settlement and JPK_V7M file all agree on it. SalesMonth and
 * PurchaseMonth put the data in, and the report services read it back by year and month. Their
 * summaries then feed the PDF, CSV and settlement output. The JPK tests parse the generated XML in
 * the Jpk namespace and compare row sums and declaration fields with the register totals. They
 * then probe the checks that stop a declaration from being built.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class VatReportsTests : TestBase
{
    /// <summary>
    /// Every lookup below is qualified with this namespace, so a file written under another one
    /// would yield no elements and fail the counts or Single.
    /// </summary>
    private static readonly XNamespace Jpk = "http://crd.gov.pl/wzor/2025/12/19/14090/";

    [Fact]
    public void SalesRegisterTotalsPerRateWithCorrectionAndForeignCurrency()
    {
        var db = SalesMonth();
        var summary = new SalesRegisterReportService().GenerateSummary(2026, 12, db);

        Assert.Equal("grudzień 2026", summary.MonthName);
        // Three invoices are counted; the one issued in the previous month is left out of the
        // count and of the entries.
        Assert.Equal(3, summary.TotalInvoiceCount);
        // Keyed by rate code. The EUR invoice counts in złoty at its rate: 100 × 4.3215 = 432.15
        // net and 99.39 VAT, so 23% VAT is 46 + 99.39 = 145.39.
        var rates = summary.RateTotals.ToDictionary(r => r.KodStawki, r => (r.Netto, r.Vat));
        // 23%: 200 (FV/1) + 0 (KOR: −100 on quantity, +100 moved from 8%) + 100 EUR × 4.3215.
        Assert.Equal((632.15m, 145.39m), rates["23"]);
        // The correction's rate-moved line takes 100 net and 8 VAT out of the 8% rate, which has
        // no other sales.
        Assert.Equal((-100m, -8m), rates["8"]);
        Assert.Equal((50m, 2.5m), rates["5"]);
        // The totals are 632.15 − 100 + 50 = 582.15 net and 145.39 − 8 + 2.50 = 139.89 VAT. The 30
        // charge on each invoice enters no rate.
        Assert.Equal(582.15m, summary.TotalNetto);
        Assert.Equal(139.89m, summary.TotalVat);
        Assert.DoesNotContain(summary.Entries, e => e.Numer == "FV/9/11/2026");

        var service = new SalesRegisterReportService();
        string pdf = Path.Combine(Root, "rejestr.pdf"), csv = Path.Combine(Root, "rejestr.csv");
        service.GeneratePdf(summary, Settings(), pdf);
        service.ExportToCsv(summary, csv);

        // The expected PDF phrases are written without spaces, the form in which they are matched
        // against PdfText.Read's result.
        string text = PdfText.Read(pdf);
        Assert.Contains("RejestrsprzedażyVAT—grudzień2026", text);
        Assert.Contains("EUR-HandelGmbH", text);
        Assert.Contains("632,15", text);
        Assert.Contains("145,39", text);
        Assert.Contains("582,15", text);
        Assert.Contains("139,89", text);
        // The CSV uses ';' between fields and a decimal comma. Each rate row ends in its gross,
        // 632.15 + 145.39 = 777.54, and the total row in 582.15 + 139.89 = 722.04.
        string csvText = File.ReadAllText(csv, Encoding.UTF8);
        Assert.Contains("23;632,15;145,39;777,54", csvText);
        Assert.Contains("8;-100,00;-8,00;-108,00", csvText);
        Assert.Contains("Razem;582,15;139,89;722,04", csvText);
        Assert.Contains(";FV/2/12/2026;", csvText);
    }

    [Fact]
    public void PurchaseRegisterCountsOnlyApprovedPlnCosts()
    {
        var db = PurchaseMonth();
        var summary = new PurchaseRegisterReportService().GenerateSummary(2026, 12, db);

        // Five items of the month: Z/1 to Z/4 and the manual receipt. Z/5, from the month before,
        // is left out.
        Assert.Equal(5, summary.Items.Count);
        // Only approved PLN items count: Z/3 is not approved, Z/4 is in EUR and the manual cost
        // waits for classification.
        Assert.Equal(new[] { "Z/1", "Z/2" }, summary.IncludedItems.Select(x => x.InvoiceNumber).OrderBy(x => x));
        Assert.Equal(300m, summary.TotalNetto);
        // 300 = 100 + 200 net, and 69 = 23 + 46 VAT.
        Assert.Equal(69m, summary.TotalVat);
        // Z/1 deducts half of its VAT by the seller's rule.
        Assert.Equal(57.5m, summary.TotalDeductibleVat);
        // Two costs of the month are still unapproved: Z/3 and the manual cost.
        Assert.Equal(2, new JpkV7MService().GetUnreviewedCostsCount(db, 2026, 12));

        var service = new PurchaseRegisterReportService();
        string pdf = Path.Combine(Root, "zakupy.pdf"), csv = Path.Combine(Root, "zakupy.csv");
        service.GeneratePdf(summary, Settings(), pdf);
        service.ExportToCsv(summary, csv);
        string text = PdfText.Read(pdf);
        Assert.Contains("57,50", text);
        Assert.Contains("Pozasumami", text);
        // The total row gives net, VAT, deductible VAT and gross, with 300 + 69 = 369.
        Assert.Contains("Razem (zatwierdzone w PLN);300,00;69,00;57,50;369,00", File.ReadAllText(csv));
    }

    [Fact]
    public void VatReportShowsOutputMinusInputVat()
    {
        var db = SalesMonth();
        // Both months go into one database, so the settlement sees sales and costs together.
        PurchaseMonth(db);
        var sales = new SalesRegisterReportService().GenerateSummary(2026, 12, db);
        var purchases = new PurchaseRegisterReportService().GenerateSummary(2026, 12, db);

        string pdf = Path.Combine(Root, "vat.pdf");
        new VatSettlementReportService().GeneratePdf(sales, purchases, Settings(), pdf);

        string text = PdfText.Read(pdf);
        Assert.Contains("VATnależny", text);
        Assert.Contains("139,89", text);
        Assert.Contains("57,50", text);
        // 139.89 − 57.50
        Assert.Contains("VATdozapłaty(należny−naliczony)", text);
        Assert.Contains("82,39", text);
    }

    [Fact]
    public void JpkRecordsAndDeclarationFollowTheRegisters()
    {
        var db = SalesMonth();
        PurchaseMonth(db);
        var service = new JpkV7MService();
        var p = Params();
        // P_39 is given by the caller, not read from the database.
        p.P_39 = 10m;
        string path = Path.Combine(Root, "jpk.xml");
        // Generate returns the XML text; SaveToFile writes it, and the file is then loaded back
        // for the checks.
        service.SaveToFile(service.Generate(p, db), path);

        var doc = XDocument.Load(path);
        var sales = doc.Descendants(Jpk + "SprzedazWiersz").ToList();
        Assert.Equal(3, sales.Count);
        // The row-count fields must match the rows written, and PodatekNalezny must match the
        // sales register's VAT.
        Assert.Equal("3", Value(doc, "LiczbaWierszySprzedazy"));
        Assert.Equal("139.89", Value(doc, "PodatekNalezny"));
        // Row VAT sits in K_16, K_18 or K_20 by rate, and the 23% net sits in K_19. Elements a row
        // lacks count as zero.
        Assert.Equal(139.89m, sales.Sum(r => Sum(r, "K_16", "K_18", "K_20")));
        Assert.Equal(632.15m, sales.Sum(r => Sum(r, "K_19")));
        // The first row carries the KSeF number that FV/1 was saved with; the third row must carry
        // a BFK element.
        Assert.Equal("5260250274-20261210-0123456789AB-CD", sales[0].Element(Jpk + "NrKSeF")?.Value);
        Assert.NotNull(sales[2].Element(Jpk + "BFK"));
        var purchases = doc.Descendants(Jpk + "ZakupWiersz").ToList();
        Assert.Equal(2, purchases.Count);
        Assert.Equal("2", Value(doc, "LiczbaWierszyZakupow"));
        Assert.Equal("57.50", Value(doc, "PodatekNaliczony"));
        // Z/1 and Z/2 are the purchase rows, and K_43 holds their deductible VAT, 11.50 + 46.
        Assert.Equal(57.5m, purchases.Sum(r => Sum(r, "K_43")));

        // The declaration in whole złoty: 2.50 VAT at 5% rounds up to 3, 57.50 input VAT to 58.
        var declaration = doc.Descendants(Jpk + "PozycjeSzczegolowe").Single();
        string P(string name) => declaration.Element(Jpk + name)?.Value ?? "";
        // 632.15 and 145.39 round to 632 and 145; the 8% fields keep their minus signs.
        Assert.Equal(("632", "145"), (P("P_19"), P("P_20")));
        Assert.Equal(("-100", "-8"), (P("P_17"), P("P_18")));
        Assert.Equal(("50", "3"), (P("P_15"), P("P_16")));
        // P_38 = 145 − 8 + 3 = 140, which matches 139.89 rounded.
        Assert.Equal(("582", "140"), (P("P_37"), P("P_38")));
        Assert.Equal(("300", "58"), (P("P_42"), P("P_43")));
        // Input VAT is P_48 = P_39 + P_43 = 10 + 58 = 68, leaving P_51 = 140 − 68 = 72 to pay.
        // With nothing left over, P_53 stays empty.
        Assert.Equal(("10", "68", "72"), (P("P_39"), P("P_48"), P("P_51")));
        Assert.Equal("", P("P_53"));
        Assert.Equal("5260250274", doc.Descendants(Jpk + "OsobaNiefizyczna").Single().Element(Jpk + "NIP")?.Value);
    }

    [Fact]
    public void JpkRefusesBadNipAndIncompleteDeclarations()
    {
        // Separators and a PL prefix are ignored, while a changed last digit or a nine-digit
        // number fails.
        Assert.True(JpkV7MService.IsNipChecksumValid("526-025-02-74"));
        Assert.True(JpkV7MService.IsNipChecksumValid("PL5260250274"));
        Assert.False(JpkV7MService.IsNipChecksumValid("5260250275"));
        Assert.False(JpkV7MService.IsNipChecksumValid("526025027"));

        // An empty database is enough here, since each refusal below comes from the parameters.
        var db = new Database();
        var service = new JpkV7MService();
        var person = Params();
        // A natural person without a birth date is refused.
        person.IsOsobaFizyczna = true;
        person.ImiePierwsze = "Jan";
        person.Nazwisko = "Kowalski";
        Assert.Contains("datę urodzenia", Assert.Throws<InvalidOperationException>(() => service.Generate(person, db)).Message);

        var correction = Params();
        // CelZlozenia 2 is refused until P_ORDZU is given.
        correction.CelZlozenia = 2;
        Assert.Contains("P_ORDZU", Assert.Throws<InvalidOperationException>(() => service.Generate(correction, db)).Message);

        // An empty month with 100 zł carried over: P_53 = 100, of which 40 refunded.
        var refund = Params();
        refund.P_39 = 100m;
        refund.P_54 = 40m;
        // A refund with no refund term chosen is refused.
        Assert.Contains("termin zwrotu", Assert.Throws<InvalidOperationException>(() => service.Generate(refund, db)).Message);
        // Naming the term's field sets it to 1 in the declaration, and the unrefunded rest, 100 −
        // 40 = 60, goes to P_62.
        refund.TerminZwrotu = "P_56";
        var declaration = XDocument.Parse(service.Generate(refund, db)).Descendants(Jpk + "PozycjeSzczegolowe").Single();
        Assert.Equal(("100", "40", "1", "60"), (declaration.Element(Jpk + "P_53")?.Value, declaration.Element(Jpk + "P_54")?.Value,
            declaration.Element(Jpk + "P_56")?.Value, declaration.Element(Jpk + "P_62")?.Value));
        // A refund above the 100 in P_53 is refused, and the message names P_54.
        refund.P_54 = 101m;
        Assert.Contains("P_54", Assert.Throws<InvalidOperationException>(() => service.Generate(refund, db)).Message);
    }

    // ── data of December 2026 ───────────────────────────────────────────

    /// <summary>
    /// FV/1 (23% and 5%, sent to KSeF), a correction of quantity and of a rate moved from 8% to
    /// 23%, an invoice of 100 EUR at 23% and rate 4.3215, and one invoice of November.
    /// </summary>
    private static Database SalesMonth()
    {
        var db = new Database();
        // The second argument is the KSeF number that the JPK test expects on the first sales row.
        db.SaveInvoice(NewInvoice("FV/1/12/2026"), "5260250274-20261210-0123456789AB-CD");

        var correction = NewInvoice("KOR/1/12/2026");
        correction.DataWystawienia = new DateTime(2026, 12, 12);
        correction.CzyKorekta = true;
        correction.NumerFakturyKorygowanej = "FV/1/12/2026";
        // Traced: the first line drops from 2 to 1 at 100, giving −100 net and −23 VAT at 23%. The
        // second moves 100 net from 8% to 23%, giving −8 VAT there and +23 here. So the 23% rate
        // changes by 0 net and 0 VAT.
        correction.Pozycje = new List<PozycjaFaktury>
        {
            new() { Nazwa = "Usługa", Ilosc = 1, CenaNetto = 100m, StawkaVat = 23, KodStawkiVat = "23",
                IloscPrzedKorekta = 2, CenaNettoPrzedKorekta = 100m, IloscPoKorekcie = 1, CenaNettoPoKorekcie = 100m },
            new() { Nazwa = "Towar", Ilosc = 1, CenaNetto = 100m, StawkaVat = 23, KodStawkiVat = "23",
                KodStawkiVatPrzedKorekta = "8", KodStawkiVatPoKorekcie = "23",
                IloscPrzedKorekta = 1, CenaNettoPrzedKorekta = 100m, IloscPoKorekcie = 1, CenaNettoPoKorekcie = 100m }
        };
        db.SaveInvoice(correction);

        var foreign = NewInvoice("FV/2/12/2026");
        foreign.DataWystawienia = new DateTime(2026, 12, 15);
        foreign.Waluta = "EUR";
        foreign.KursWaluty = 4.3215m;
        // A buyer with an empty NIP, whose name the PDF test looks for.
        foreign.Nabywca = new Kontrahent { Nazwa = "EUR-Handel GmbH", NIP = "", Adres = "Berlin" };
        foreign.Pozycje = new List<PozycjaFaktury> { new() { Nazwa = "Usługa", Ilosc = 1, CenaNetto = 100m, StawkaVat = 23, KodStawkiVat = "23" } };
        db.SaveInvoice(foreign);

        // Issued in the month before the report, so every register leaves it out.
        var november = NewInvoice("FV/9/11/2026");
        november.DataWystawienia = new DateTime(2026, 11, 30);
        db.SaveInvoice(november);
        return db;
    }

    /// <summary>
    /// Z/1 (100 + 23, half the VAT deductible by rule) and Z/2 (200 + 46) approved in PLN; Z/3
    /// waiting for review, Z/4 approved but in EUR, a manual cost waiting for classification, and
    /// Z/5 of November.
    /// </summary>
    private static Database PurchaseMonth(Database? db = null)
    {
        db ??= new Database();
        // The rule matches Z/1's seller and makes 50% of its VAT deductible, which gives the 11.50
        // in the totals.
        db.SaveRegulaKosztu(new RegulaKosztu { SprzedawcaNip = "7740001454", SprzedawcaNazwa = "Auto", Kategoria = "Paliwo", ProcentKosztu = 75, ProcentOdliczeniaVat = 50 });
        // The KSeF key joins the seller NIP, the date and the last character of the number, so
        // each of the five costs gets its own key.
        FakturaKsef Cost(string number, DateTime date, string nip, decimal net, decimal vat, string currency = "PLN") => new()
        {
            KsefNumber = nip + "-" + date.ToString("yyyyMMdd") + "-00000000000" + number[^1] + "-00",
            InvoiceNumber = number, IssueDate = date, InvoicingDate = date, SellerNip = nip, SellerName = "Dostawca " + number,
            BuyerNip = "5260250274", BuyerName = "Sprzedawca Sp. z o.o.", NetAmount = net, VatAmount = vat, GrossAmount = net + vat,
            Currency = currency, InvoiceType = "VAT"
        };
        db.SaveKsefPurchaseInvoices(new[]
        {
            Cost("Z/1", new DateTime(2026, 12, 3), "7740001454", 100m, 23m),
            Cost("Z/2", new DateTime(2026, 12, 4), "5213017228", 200m, 46m),
            Cost("Z/3", new DateTime(2026, 12, 5), "5213017228", 1000m, 230m),
            Cost("Z/4", new DateTime(2026, 12, 6), "5213017228", 500m, 115m, "EUR"),
            Cost("Z/5", new DateTime(2026, 11, 6), "5213017228", 700m, 161m)
        });
        // A cost typed by hand, 80 net, which is never approved.
        db.SaveManualPurchaseCost(
            new WarehouseReceiptSource { DocumentNumber = "R/1", DocumentDate = new DateTime(2026, 12, 7), SupplierName = "Hurtownia", SupplierNip = "5213017228" },
            new[] { new WarehouseImportLine { ProductName = "Papier", Quantity = 1, PurchasePriceNet = 80m, VatRate = 23 } });
        // Z/3 and the manual cost keep the status they were saved with.
        Approve(db, "Z/1", "Z/2", "Z/4", "Z/5");
        return db;
    }

    private static void Approve(Database db, params string[] numbers)
    {
        foreach (var cost in db.GetKoszty().Where(k => numbers.Contains(k.InvoiceNumber)))
        {
            cost.Status = "Zatwierdzony";
            db.UpdateKoszt(cost);
        }
    }

    private static AppSettings Settings() => new() { CompanyName = "Sprzedawca Sp. z o.o.", CompanyNip = "5260250274", KsefEnvironment = "Production" };

    private static JpkV7MParams Params() => new()
    {
        Rok = 2026, Miesiac = 12, KodUrzedu = "1471", Nip = "5260250274", PelnaNazwa = "Sprzedawca Sp. z o.o.",
        Email = "jpk@example.pl", IsOsobaFizyczna = false
    };

    /// <summary>
    /// Single throws when the element is missing or repeated, so each call also checks that it
    /// occurs once.
    /// </summary>
    private static string Value(XDocument doc, string name) => doc.Descendants(Jpk + name).Single().Value;

    /// <summary>
    /// A missing element counts as zero, and the invariant culture reads the '.' decimal point used
    /// in the XML.
    /// </summary>
    private static decimal Sum(XElement row, params string[] names) =>
        names.Sum(n => row.Element(Jpk + n) is { } e ? decimal.Parse(e.Value, CultureInfo.InvariantCulture) : 0m);
}
