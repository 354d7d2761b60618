/*
 * Checks the documents built from an invoice. For XML, KsefXmlGenerator writes FA(3) files that
 * KsefXmlParser reads back, plain and as corrections. The tests also cover the invoice, UPO and
 * packaging-note PDFs, the KSeF and ZBP QR texts, Polish amounts in words, the per-company storage
 * folders and saving and restoring an invoice draft. XML checks look up elements in the FA(3)
 * namespace held in Tns. PDF checks compare text from PdfText.Read with each expected string
 * passed through PdfText.Squeeze.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class InvoiceDocumentTests : TestBase
{
    /// <summary>
    /// Namespace of the current FA(3) schema; the cash-method case later moves elements out of it
    /// into an earlier namespace.
    /// </summary>
    private static readonly XNamespace Tns = "http://crd.gov.pl/wzor/2025/06/25/13775/";

    /// <summary>
    /// Extends NewInvoice with EUR and an exchange rate, an exempt item with its legal basis, a
    /// gross-priced 8% item and two deposit rows, so one invoice touches currency, exemption, gross
    /// pricing and packaging.
    /// </summary>
    private static Faktura FullInvoice()
    {
        var invoice = NewInvoice();
        invoice.Waluta = "EUR";
        invoice.KursWaluty = 4.2512m;
        invoice.PodstawaZwolnieniaVat = "art. 43 ust. 1 pkt 29 ustawy o VAT";
        invoice.Pozycje.Add(new PozycjaFaktury { Lp = 3, Nazwa = "Szkolenie", Ilosc = 1, CenaNetto = 80m, KodStawkiVat = "zw" });
        // This item is priced gross, so 3 × 10.80 gives 32.40 gross.
        invoice.Pozycje.Add(new PozycjaFaktury { Lp = 4, Nazwa = "Chleb", Ilosc = 3, CenaBrutto = 10.80m, StawkaVat = 8, KodStawkiVat = "8", TrybCeny = PozycjaFaktury.TrybBrutto });
        invoice.PozycjeKaucji.Add(new PozycjaKaucji { RodzajOperacji = "Wydane", Ilosc = 5, KaucjaJednostkowa = 10m, RodzajOpakowania = "Skrzynka" });
        invoice.PozycjeKaucji.Add(new PozycjaKaucji { RodzajOperacji = "Zwrócone", Ilosc = 2, KaucjaJednostkowa = 10m, RodzajOpakowania = "Skrzynka" });
        // The packaging totals are set by hand to match the deposit rows: 5 × 10 issued is 50, and
        // 2 × 10 returned is 20.
        invoice.WartoscOpakowanWydanych = 50m;
        invoice.WartoscOpakowanZwroconych = 20m;
        return invoice;
    }

    private string XmlPath(Faktura invoice) => DocumentStorageService.GetInvoiceXmlPath(AppSettings.Load(), invoice);

    [Fact]
    public void InvoiceBecomesValidFa3XmlThatReadsBack()
    {
        var invoice = FullInvoice();
        string path = XmlPath(invoice);

        new KsefXmlGenerator().ZapiszXmlDoPliku(invoice, path);

        var read = new KsefXmlParser().Parse(XDocument.Load(path));
        Assert.Equal(invoice.Numer, read.Numer);
        Assert.Equal(invoice.Sprzedawca.NIP, read.Sprzedawca.NIP);
        Assert.Equal(invoice.Nabywca.Nazwa, read.Nabywca.Nazwa);
        // The buyer address comes back in its display form, so the original is compared through
        // AddressFormatter.
        Assert.Equal(AddressFormatter.FormatForDisplay(invoice.Nabywca.Adres), read.Nabywca.Adres);
        Assert.Equal(invoice.Sprzedawca.Konto, read.Sprzedawca.Konto);
        Assert.Equal(invoice.PodstawaZwolnieniaVat, read.PodstawaZwolnieniaVat);
        // Items are compared by name, effective VAT code and the three computed values, so a lost
        // or changed rate would show here.
        Assert.Equal(invoice.Pozycje.Select(p => (p.Nazwa, p.EfektywnyKodStawkiVat, p.WartoscNetto, p.Vat, p.WartoscBrutto)),
                     read.Pozycje.Select(p => (p.Nazwa, p.EfektywnyKodStawkiVat, p.WartoscNetto, p.Vat, p.WartoscBrutto)));
        Assert.Equal(invoice.SumaBrutto, read.SumaBrutto);
        Assert.Equal(50m, read.WartoscOpakowanWydanych);
        Assert.Equal(20m, read.WartoscOpakowanZwroconych);
        Assert.Equal("Transport", Assert.Single(read.DodatkoweRozliczenia).Powod);
        Assert.Equal(invoice.RazemDoZaplaty, read.RazemDoZaplaty);

        var fa = XDocument.Load(path).Root!.Element(Tns + "Fa")!;
        Assert.Equal("EUR", fa.Element(Tns + "KodWaluty")!.Value);
        // Rounding trace: 46 × 4.2512 = 195.5552, which rounds to 195.56 at two decimals.
        Assert.Equal("195.56", fa.Element(Tns + "P_14_1W")!.Value); // 46.00 EUR VAT at 4.2512
        // The exempt item's 80 net lands in P_13_7 rather than in a rated bucket.
        Assert.Equal("80.00", fa.Element(Tns + "P_13_7")!.Value);

        // The cash method reads back from a file in an earlier schema's namespace as well.
        invoice.MetodaKasowa = true;
        new KsefXmlGenerator().ZapiszXmlDoPliku(invoice, path);
        var earlier = XDocument.Load(path);
        XNamespace fa2 = "http://crd.gov.pl/wzor/2023/06/29/12648/";
        // Renaming every current-namespace element into the earlier namespace reproduces an older
        // file, and the parser must still find MetodaKasowa in it.
        foreach (var element in earlier.Root!.DescendantsAndSelf().Where(x => x.Name.Namespace == Tns))
            element.Name = fa2 + element.Name.LocalName;
        Assert.True(new KsefXmlParser().Parse(earlier).MetodaKasowa);
    }

    [Fact]
    public void CorrectionXmlCarriesBeforeAndAfterRows()
    {
        var invoice = NewInvoice("FK/1/12/2026");
        invoice.CzyKorekta = true;
        invoice.NumerFakturyKorygowanej = "FV/1/12/2026";
        invoice.DataWystawieniaFakturyKorygowanej = new DateTime(2026, 12, 1);
        invoice.PowodKorekty = "Zwrot towaru";
        // ProceduraMarzy "used" must produce a P_PMarzy_3_1 marker in the XML and read back
        // unchanged.
        invoice.ProceduraMarzy = "used";
        invoice.DodatkoweRozliczenia.Clear();
        // One item is left, and its before and after states differ only in quantity: 2 × 100 = 200
        // before and 1 × 100 = 100 after.
        invoice.Pozycje.RemoveAt(1);
        var item = invoice.Pozycje[0];
        (item.IloscPrzedKorekta, item.CenaNettoPrzedKorekta) = (2, 100m);
        (item.IloscPoKorekcie, item.CenaNettoPoKorekcie) = (1, 100m);
        string path = XmlPath(invoice);

        new KsefXmlGenerator().ZapiszXmlDoPliku(invoice, path);

        var fa = XDocument.Load(path).Root!.Element(Tns + "Fa")!;
        Assert.Equal("KOR", fa.Element(Tns + "RodzajFaktury")!.Value);
        Assert.NotNull(fa.Descendants(Tns + "P_PMarzy_3_1").SingleOrDefault());
        // The correction totals are the difference: 100 − 200 = −100 net, and −100 × 1.23 = −123
        // gross.
        Assert.Equal("-100.00", fa.Element(Tns + "P_13_1")!.Value);
        Assert.Equal("-123.00", fa.Element(Tns + "P_15")!.Value);
        // The corrected item becomes two FaWiersz rows with the same NrWierszaFa, and only the
        // before row carries StanPrzed = 1.
        var rows = fa.Elements(Tns + "FaWiersz").ToList();
        Assert.Equal(2, rows.Count);
        Assert.All(rows, r => Assert.Equal("1", r.Element(Tns + "NrWierszaFa")!.Value));
        Assert.Equal(("2", "200.00", "1"), (rows[0].Element(Tns + "P_8B")!.Value, rows[0].Element(Tns + "P_11")!.Value, rows[0].Element(Tns + "StanPrzed")?.Value));
        Assert.Equal(("1", "100.00", null), (rows[1].Element(Tns + "P_8B")!.Value, rows[1].Element(Tns + "P_11")!.Value, rows[1].Element(Tns + "StanPrzed")?.Value));

        // The parser folds the row pair back into one item that holds both quantities.
        var read = new KsefXmlParser().Parse(XDocument.Load(path));
        Assert.True(read.CzyKorekta);
        Assert.Equal("FV/1/12/2026", read.NumerFakturyKorygowanej);
        Assert.Equal("used", read.ProceduraMarzy);
        var readItem = Assert.Single(read.Pozycje);
        Assert.Equal((2m, 1m), (readItem.IloscPrzedKorekta, readItem.IloscPoKorekcie));
    }

    [Fact]
    public void ExemptItemWithoutLegalBasisIsRefused()
    {
        var invoice = NewInvoice();
        invoice.Pozycje.Add(new PozycjaFaktury { Lp = 3, Nazwa = "Szkolenie", Ilosc = 1, CenaNetto = 80m, KodStawkiVat = "zw" });
        string path = XmlPath(invoice);

        // The refusal comes before anything is written, which is why no XML file may exist at the
        // target path afterwards.
        var error = Assert.Throws<InvalidOperationException>(() => new KsefXmlGenerator().ZapiszXmlDoPliku(invoice, path));

        Assert.Equal("Dla pozycji ze stawką „zw” podaj podstawę prawną zwolnienia z VAT.", error.Message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void InvoicePdfHoldsNumberPartiesTotalsWordsAndKsefCode()
    {
        var invoice = NewInvoice();
        invoice.NumerKSeF = "5260250274-20261210-0123456789AB-CD";
        // A Base64 SHA-256 digest of a fixed string serves as the invoice hash.
        string hash = Convert.ToBase64String(SHA256.HashData("<Faktura/>"u8.ToArray()));

        // The returned path must equal the storage service's PDF path for this invoice.
        string path = new PdfGenerator().GenerujPdf(invoice, null, true, hash, "Test");

        Assert.Equal(DocumentStorageService.GetInvoicePdfPath(AppSettings.Load(), invoice), path);
        string text = PdfText.Read(path);
        // The expected texts cover the header, both parties, a buyer address line, item names,
        // 298,50 gross, 328,50 due, the amount in words and the KSeF and payment sections.
        foreach (var expected in new[]
                 {
                     "FAKTURA VAT", "FV/1/12/2026", "Sprzedawca Sp. z o.o.", "5260250274", "Nabywca S.A.", "7740001454",
                     "ul. Krótka 2", "Usługa", "Książka", "298,50", "328,50",
                     "Słownie: trzysta dwadzieścia osiem 50/100 PLN", "Numer KSeF: " + invoice.NumerKSeF, "WERYFIKACJA KSeF", "PŁATNOŚĆ"
                 })
        {
            Assert.Contains(PdfText.Squeeze(expected), text);
        }
    }

    [Fact]
    public void QrTextsFollowZbpAndKsefFormats()
    {
        var invoice = NewInvoice();
        string hash = Convert.ToBase64String(SHA256.HashData("<Faktura/>"u8.ToArray()));

        // The link ends with the seller NIP, the issue date as dd-MM-yyyy and the hash in
        // Base64url form: padding dropped, + turned into - and / turned into _.
        string link = PdfGenerator.ZbudujLinkWeryfikacyjnyKsef(invoice, hash, "Production");
        // Worked ZBP text: spaces and the PL prefix leave the account as bare digits, and 328.5
        // becomes 32850 grosze padded to six digits as 032850. The 32-character name is cut to its
        // first 20 characters, and the fields are separated by |.
        string zbp = PdfGenerator.ZbudujTekstKoduPlatnosciZbp("PL 61 1090 1014 0000 0712 1981 2874", 328.5m,
            "Sprzedawca Sp. z o.o. z siedzibą", "Faktura FV/1/12/2026");

        Assert.Equal("https://qr.ksef.mf.gov.pl/invoice/5260250274/10-12-2026/" + hash.TrimEnd('=').Replace('+', '-').Replace('/', '_'), link);
        Assert.DoesNotContain('+', link.Split('/').Last());
        Assert.Equal("|PL|61109010140000071219812874|032850|Sprzedawca Sp. z o.o|Faktura FV/1/12/2026|||", zbp);
    }

    [Fact]
    public void AmountsInWordsTakeThePolishForms()
    {
        // Whole złoty are spelled out and grosze stay as two digits over 100, so 0.05 gives zero
        // 05/100.
        Assert.Equal("zero 05/100", NumberToWordsPL.Convert(0.05m));
        // Polish plural forms: 1000 is a bare tysiąc, 22 000 takes tysiące, 12 000 takes tysięcy
        // and 2 000 000 takes miliony. The last case, 2005001.1, also shows grosze padded to
        // 10/100.
        Assert.Equal("tysiąc dwieście trzynaście 00/100", NumberToWordsPL.Convert(1213m));
        Assert.Equal("dwadzieścia dwa tysiące sto 99/100", NumberToWordsPL.Convert(22100.99m));
        Assert.Equal("dwanaście tysięcy pięćset 00/100", NumberToWordsPL.Convert(12500m));
        Assert.Equal("dwa miliony pięć tysięcy jeden 10/100", NumberToWordsPL.Convert(2005001.1m));
    }

    [Fact]
    public void DocumentsAreKeptPerCompanyEnvironmentKindAndMonth()
    {
        var settings = AppSettings.Load();
        settings.SavePath = Path.Combine(Root, "Moje dokumenty");
        settings.KsefEnvironment = "Production";
        var invoice = NewInvoice();
        string company = CompanyManager.ActiveCompany.Id;

        // The layout is save folder, company Id, environment, kind, year and month, then the
        // invoice number with each / turned into _.
        Assert.Equal(Path.Combine(settings.SavePath, company, "Production", "XML", "2026", "12", "FV_1_12_2026.xml"),
            DocumentStorageService.GetInvoiceXmlPath(settings, invoice));
        // Asking for a UPO path also creates its folder.
        string upo = DocumentStorageService.GetUpoPath(settings, invoice.DataWystawienia, invoice.Numer, "5260250274-20261210-0123456789AB-CD");
        Assert.True(Directory.Exists(Path.GetDirectoryName(upo)));
        Assert.StartsWith(Path.Combine(settings.SavePath, company, "Production", "UPO"), upo);
        // Reports are grouped by year only, with no month folder.
        Assert.Equal(Path.Combine(settings.SavePath, company, "Production", "Raporty", "2026"),
            DocumentStorageService.GetFolder(settings, DocumentKind.Reports, invoice.DataWystawienia));
    }

    [Fact]
    public void UpoXmlBecomesPdf()
    {
        Directory.CreateDirectory(Root);
        string upoPath = Path.Combine(Root, "UPO_FV_1.xml");
        // A minimal UPO document with a handful of fields is enough for the PDF generator.
        new XDocument(new XElement("Potwierdzenie",
            new XElement("NazwaPodmiotuPrzyjmujacego", "Ministerstwo Finansów"),
            new XElement("NumerReferencyjnySesji", "20261210-SO-2F8E1A0000-7C8A1B2D3E-4F"),
            new XElement("Dokument",
                new XElement("NipSprzedawcy", "5260250274"),
                new XElement("NumerKSeFDokumentu", "5260250274-20261210-0123456789AB-CD"),
                new XElement("NumerFaktury", "FV/1/12/2026")))).Save(upoPath);

        string pdf = new UpoPdfGenerator().Generate(upoPath);

        string text = PdfText.Read(pdf);
        Assert.Contains(PdfText.Squeeze("URZĘDOWE POŚWIADCZENIE ODBIORU"), text);
        // In the extracted text each field name is followed straight by its value, with no space
        // between them.
        Assert.Contains("NumerKSeFDokumentu5260250274-20261210-0123456789AB-CD", text);
        Assert.Contains("NumerFakturyFV/1/12/2026", text);
    }

    [Fact]
    public void PackagingNoteBecomesPdf()
    {
        var note = new NotaOpakowaniowa
        {
            Numer = "NO/1/12/2026",
            DataWystawienia = new DateTime(2026, 12, 10),
            NumerFaktury = "FV/1/12/2026",
            Wystawca = new Kontrahent { Nazwa = "Sprzedawca Sp. z o.o.", NIP = "5260250274", Adres = "ul. Długa 1, 31-001 Kraków" },
            Odbiorca = new Kontrahent { Nazwa = "Nabywca S.A.", NIP = "7740001454", Adres = "ul. Krótka 2, 00-001 Warszawa" },
            Pozycje =
            {
                new PozycjaKaucji { RodzajOperacji = "Wydane", Ilosc = 5, KaucjaJednostkowa = 10m, RodzajOpakowania = "Skrzynka" },
                new PozycjaKaucji { RodzajOperacji = "Zwrócone", Ilosc = 2, KaucjaJednostkowa = 10m, RodzajOpakowania = "Paleta" }
            }
        };

        // Write returns the file path, which must match GetPath for the note's number and date.
        string path = PackagingNotePdfWriter.Write(note);

        Assert.Equal(PackagingNotePdfWriter.GetPath(note.Numer, note.DataWystawienia), path);
        string text = PdfText.Read(path);
        // The PDF must carry the note title and the second deposit's packaging type.
        Assert.Contains(PdfText.Squeeze("NOTA OBCIĄŻENIOWA"), text);
        Assert.Contains("NrNO/1/12/2026", text);
        Assert.Contains("Nabywca", text);
        Assert.Contains("Paleta", text);
    }

    [Fact]
    public void SavedDraftIsRestored()
    {
        var draft = new InvoiceDraft
        {
            InvoiceNumber = "FV/7/12/2026",
            BuyerName = "Nabywca S.A.",
            Currency = "EUR",
            Items = { new PozycjaFaktury { Nazwa = "Usługa", Ilosc = 2, CenaBrutto = 123m, StawkaVat = 23, KodStawkiVat = "23", TrybCeny = PozycjaFaktury.TrybBrutto } },
            Deposits = { new PozycjaKaucji { RodzajOperacji = "Zwrócone", Ilosc = 3, KaucjaJednostkowa = 1.5m, RodzajOpakowania = "Butelka" } },
            PendingItemName = "Dostawa"
        };

        new InvoiceDraftService().Save(draft);
        var restored = new InvoiceDraftService().Load();

        Assert.NotNull(restored);
        // Equal content fingerprints show that the restored draft matches what was saved.
        Assert.Equal(InvoiceDraftService.GetContentFingerprint(draft), InvoiceDraftService.GetContentFingerprint(restored!));
        // Computed values follow from the restored fields: 2 × 123 = 246 gross and 3 × 1.5 = 4.5
        // deposit.
        Assert.Equal(246m, Assert.Single(restored!.Items).WartoscBrutto);
        Assert.Equal(4.5m, Assert.Single(restored.Deposits).Wartosc);
        // After Delete, Load returns null rather than an empty draft.
        new InvoiceDraftService().Delete();
        Assert.Null(new InvoiceDraftService().Load());
    }
}
