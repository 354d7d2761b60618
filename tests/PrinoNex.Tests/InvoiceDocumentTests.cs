using System.Xml.Linq;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class InvoiceDocumentTests : TestBase
{
    private static Faktura FullInvoice()
    {
        var invoice = NewInvoice();
        invoice.Waluta = "EUR";
        invoice.KursWaluty = 4.2512m;
        invoice.PodstawaZwolnieniaVat = "art. 43 ust. 1 pkt 29 ustawy o VAT";
        invoice.Pozycje.Add(new PozycjaFaktury { Lp = 3, Nazwa = "Szkolenie", Ilosc = 1, CenaNetto = 80m, KodStawkiVat = "zw" });
        invoice.Pozycje.Add(new PozycjaFaktury { Lp = 4, Nazwa = "Chleb", Ilosc = 3, CenaBrutto = 10.80m, StawkaVat = 8, KodStawkiVat = "8", TrybCeny = PozycjaFaktury.TrybBrutto });
        invoice.PozycjeKaucji.Add(new PozycjaKaucji { RodzajOperacji = "Wydane", Ilosc = 5, KaucjaJednostkowa = 10m, RodzajOpakowania = "Skrzynka" });
        invoice.PozycjeKaucji.Add(new PozycjaKaucji { RodzajOperacji = "Zwrócone", Ilosc = 2, KaucjaJednostkowa = 10m, RodzajOpakowania = "Skrzynka" });
        invoice.WartoscOpakowanWydanych = 50m;
        invoice.WartoscOpakowanZwroconych = 20m;
        return invoice;
    }

    [Fact]
    public void InvoiceBecomesValidFa3XmlThatReadsBack()
    {
        var invoice = FullInvoice();
        string path = Path.Combine(Root, "fa.xml");
        Directory.CreateDirectory(Root);

        new KsefXmlGenerator().ZapiszXmlDoPliku(invoice, path);

        var read = new KsefXmlParser().Parse(XDocument.Load(path));
        Assert.Equal(invoice.Numer, read.Numer);
        Assert.Equal(invoice.Sprzedawca.NIP, read.Sprzedawca.NIP);
        Assert.Equal(invoice.Nabywca.Nazwa, read.Nabywca.Nazwa);
        Assert.Equal(AddressFormatter.FormatForDisplay(invoice.Nabywca.Adres), read.Nabywca.Adres);
        Assert.Equal(invoice.Sprzedawca.Konto, read.Sprzedawca.Konto);
        Assert.Equal(invoice.PodstawaZwolnieniaVat, read.PodstawaZwolnieniaVat);
        Assert.Equal(invoice.Pozycje.Select(p => (p.Nazwa, p.EfektywnyKodStawkiVat, p.WartoscNetto, p.Vat, p.WartoscBrutto)),
                     read.Pozycje.Select(p => (p.Nazwa, p.EfektywnyKodStawkiVat, p.WartoscNetto, p.Vat, p.WartoscBrutto)));
        Assert.Equal(invoice.SumaBrutto, read.SumaBrutto);
        Assert.Equal(50m, read.WartoscOpakowanWydanych);
        Assert.Equal(20m, read.WartoscOpakowanZwroconych);
        Assert.Equal(invoice.RazemDoZaplaty, read.RazemDoZaplaty);

        XNamespace tns = "http://crd.gov.pl/wzor/2025/06/25/13775/";
        var fa = XDocument.Load(path).Root!.Element(tns + "Fa")!;
        Assert.Equal("EUR", fa.Element(tns + "KodWaluty")!.Value);
        Assert.Equal("195.56", fa.Element(tns + "P_14_1W")!.Value); // 46.00 EUR VAT at 4.2512
    }
}
