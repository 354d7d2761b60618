/*
 * Tests the calculations the main window relies on: invoice form totals from lines, deposit lines
 * and extra settlements, the VAT register loaded for a month, removal of a manually entered
 * purchase cost, and a warehouse receipt (PZ) built from a cost downloaded from KSeF. Each test
 * saves invoices or costs through its own Database and reads them back through it or through a
 * WarehouseRepository. The totals tests round-trip the deposit lines through JSON, so a reopened
 * invoice must compute the same figures as the form that saved it.
 */
using System.Text.Json;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

/// <summary>
/// What the main window's new handlers work out beyond calling the services: the form's totals,
/// the register chosen on the reports tab, a manual cost deleted, a PZ started from a KSeF cost.
/// </summary>
public class MainWindowTests : TestBase
{
    // Made after TestBase has pointed CompanyManager at the test's own folder.
    private readonly Database _db;

    public MainWindowTests() => _db = new Database();

    /// <summary>
    /// Ten crates issued and four returned at 1.25 each give 12.50 issued and 5.00 returned. A new
    /// list is built on each call, so tests never share a mutated one.
    /// </summary>
    private static List<PozycjaKaucji> Deposits() =>
    [
        new PozycjaKaucji { RodzajOperacji = "Wydane", RodzajOpakowania = "Skrzynka", Ilosc = 10, KaucjaJednostkowa = 1.25m },
        new PozycjaKaucji { RodzajOperacji = "Zwrócone", RodzajOpakowania = "Skrzynka", Ilosc = 4, KaucjaJednostkowa = 1.25m }
    ];

    [Fact]
    public void FormTotalsAreWhatTheSavedInvoiceHolds()
    {
        var invoice = NewInvoice();
        invoice.DodatkoweRozliczenia.Add(new PozycjaDodatkowegoRozliczenia { Rodzaj = PozycjaDodatkowegoRozliczenia.Odliczenie, Powod = "Rabat", Kwota = 5m });
        // Compute takes the three collections separately rather than the invoice, so the same call
        // can be repeated from data read back out of the database.
        var totals = InvoiceFormTotals.Compute(invoice.Pozycje, Deposits(), invoice.DodatkoweRozliczenia);

        // 298.50 gross + 12.50 issued − 5.00 returned + 30 charge − 5 deduction.
        Assert.Equal(new InvoiceFormTotals(250m, 48.5m, 298.5m, 12.5m, 5m, 331m), totals);

        // Saved as the form saves it: the two deposit totals and the lines as JSON.
        invoice.WartoscOpakowanWydanych = totals.OpakowaniaWydane;
        invoice.WartoscOpakowanZwroconych = totals.OpakowaniaZwrocone;
        invoice.OpisOpakowan = JsonSerializer.Serialize(Deposits());
        _db.SaveInvoice(invoice);
        var stored = _db.GetFakturaById(invoice.Id);
        // The total read back from the database equals the form's figure, so the stored invoice
        // and the form agree on 331.
        Assert.Equal(totals.RazemDoZaplaty, stored.RazemDoZaplaty);
        // Opened again for editing, the deposit lines come back from the JSON with the same totals.
        var readBack = PackagingNoteBuilder.ParseDepositLines(stored.OpisOpakowan);
        // The deposit lines come back in the order they were serialised.
        Assert.Equal(["Wydane", "Zwrócone"], readBack.Select(x => x.RodzajOperacji));
        // Compared by value with the totals computed before saving, so a field lost in the JSON or
        // in the stored invoice would change at least one figure.
        Assert.Equal(totals, InvoiceFormTotals.Compute(stored.Pozycje, readBack, stored.DodatkoweRozliczenia));
    }

    [Fact]
    public void GrossLinesAndLooselyWrittenDepositsCountAsTheInvoiceCountsThem()
    {
        // A line priced gross: 123 at 23% splits into 100 net and 23 VAT.
        var lines = new[] { new PozycjaFaktury { Nazwa = "Kawa", Ilosc = 1, TrybCeny = PozycjaFaktury.TrybBrutto, CenaBrutto = 123m, StawkaVat = 23, KodStawkiVat = "23" } };
        var deposits = new[]
        {
            new PozycjaKaucji { RodzajOperacji = " wydane ", Ilosc = 3, KaucjaJednostkowa = 0.125m },
            new PozycjaKaucji { RodzajOperacji = "Zwrot", Ilosc = 1, KaucjaJednostkowa = 0.5m }
        };

        // An empty settlement list, so no charge or deduction enters the total.
        var totals = InvoiceFormTotals.Compute(lines, deposits, []);

        Assert.Equal((100m, 23m, 123m), (totals.Netto, totals.Vat, totals.Brutto));
        // 3 × 0.125 = 0.375 rounds away from zero; any operation but "Wydane" is a return.
        Assert.Equal(0.38m, totals.OpakowaniaWydane);
        Assert.Equal(0.5m, totals.OpakowaniaZwrocone);
        // 123 gross + 0.38 issued − 0.50 returned = 122.88.
        Assert.Equal(122.88m, totals.RazemDoZaplaty);
    }

    [Fact]
    public void RegisterChoiceLoadsTheChosenRegisterOnly()
    {
        // The manual purchase cost below is dated 3 December 2026, the month both registers are
        // loaded for.
        _db.SaveInvoice(NewInvoice());
        _db.SaveManualPurchaseCost(
            new WarehouseReceiptSource { DocumentNumber = "FZ/1", DocumentDate = new DateTime(2026, 12, 3), SupplierName = "Hurtownia", SupplierNip = "5213017228" },
            [new WarehouseImportLine { ProductName = "Papier", Quantity = 1, PurchasePriceNet = 80m, VatRate = 23 }]);

        // The bool picks the register: false loads sales and true loads purchases, and the other
        // side stays null.
        var sales = VatRegisterChoice.Load(false, 2026, 12, _db);
        var purchases = VatRegisterChoice.Load(true, 2026, 12, _db);

        Assert.False(sales.PurchaseMode);
        Assert.Null(sales.Purchases);
        // Only the one sales invoice saved above is counted, and the manual cost does not enter
        // the sales register.
        Assert.Equal(1, sales.Sales!.TotalInvoiceCount);
        Assert.True(purchases.PurchaseMode);
        Assert.Null(purchases.Sales);
        Assert.Equal("FZ/1", Assert.Single(purchases.Purchases!.Items).InvoiceNumber);
        // For 14 December 2026 the years run from 2027 down to 2022: the next year first, then the
        // current year and four before it, six in all.
        Assert.Equal([2027, 2026, 2025, 2024, 2023, 2022], VatRegisterChoice.Years(new DateTime(2026, 12, 14)));
    }

    [Fact]
    public void ManualCostIsDeletedWithItsLinesButADownloadedOneIsRefused()
    {
        _db.SaveManualPurchaseCost(
            new WarehouseReceiptSource { DocumentNumber = "FZ/1", DocumentDate = new DateTime(2026, 12, 3), SupplierName = "Hurtownia", SupplierNip = "5213017228" },
            [new WarehouseImportLine { ProductName = "Papier", Quantity = 1, PurchasePriceNet = 80m, VatRate = 23 }]);
        // One downloaded KSeF cost sits next to the manual one, so the deletion has a neighbour
        // that must survive it.
        _db.SaveKsefPurchaseInvoices([KsefPurchase()]);
        var manual = _db.GetKoszty().Single(x => x.IsManualPurchase);
        var downloaded = _db.GetKoszty().Single(x => !x.IsManualPurchase);

        // A manual cost is addressed by its FakturaKsefId, just like a downloaded one.
        _db.DeleteManualPurchaseCost(manual.FakturaKsefId);

        Assert.Equal(downloaded.KsefNumber, Assert.Single(_db.GetKoszty()).KsefNumber);
        // The manual cost's lines go with it, leaving none under its id.
        Assert.Empty(_db.GetManualPurchaseCostLines(manual.FakturaKsefId));
        // Deleting a downloaded cost throws instead, and the cost stays in the list, as the final
        // Single checks.
        var refused = Assert.Throws<InvalidOperationException>(() => _db.DeleteManualPurchaseCost(downloaded.FakturaKsefId));
        Assert.Equal("Usunąć można tylko fakturę wprowadzoną spoza KSeF.", refused.Message);
        Assert.Single(_db.GetKoszty());
    }

    [Fact]
    public void ReceiptFromAKsefCostTakesOnlyWhatIsLeftOfEachLine()
    {
        // The cost carries only header amounts; its lines come from the Faktura built below.
        _db.SaveKsefPurchaseInvoices([KsefPurchase()]);
        var cost = Assert.Single(_db.GetKoszty());
        var invoice = new Faktura
        {
            Sprzedawca = new Kontrahent { Nazwa = "Hurtownia", NIP = "5213017228", Adres = "ul. Polna 3, 00-002 Warszawa" },
            Pozycje =
            {
                new PozycjaFaktury { Lp = 1, Nazwa = "Kawa", JednostkaMiary = "kg", Ilosc = 10, CenaNetto = 10m, StawkaVat = 23 },
                new PozycjaFaktury { Lp = 2, Nazwa = "Herbata", Ilosc = 2, TrybCeny = PozycjaFaktury.TrybBrutto, CenaBrutto = 12.30m, StawkaVat = 23 }
            }
        };
        var warehouse = new WarehouseRepository();
        // GetImportedQuantities reports what earlier receipts for this KSeF number already took,
        // and Build subtracts that from each line.
        var (first, firstLines) = WarehouseReceiptFromCost.Build(cost, invoice, warehouse.GetImportedQuantities(cost.KsefNumber));
        // Only 4 of the 10 kg go on the first receipt, which is saved with that single line and
        // without adding a cost.
        firstLines[0].Quantity = 4;
        warehouse.SaveReceipt(first, [firstLines[0]], addToCosts: false);

        var (source, lines) = WarehouseReceiptFromCost.Build(cost, invoice, warehouse.GetImportedQuantities(cost.KsefNumber));

        // The receipt is keyed by the KSeF number, numbered after the supplier's invoice, and
        // takes its address from the invoice's seller.
        Assert.Equal((cost.KsefNumber, "FZ/KSEF/1", "ul. Polna 3, 00-002 Warszawa"), (source.SourceKey, source.DocumentNumber, source.SupplierAddress));
        // SourceLineKey is the invoice line's Lp as text, which ties the imported quantities back
        // to their line.
        Assert.Equal([("1", 6m, 10m), ("2", 2m, 10m)], lines.Select(x => (x.SourceLineKey, x.Quantity, x.PurchasePriceNet)));
        warehouse.SaveReceipt(source, lines, addToCosts: false);
        // Once everything is received, Build returns no lines, while the cost still counts as
        // having an active receipt.
        Assert.Empty(WarehouseReceiptFromCost.Build(cost, invoice, warehouse.GetImportedQuantities(cost.KsefNumber)).Lines);
        Assert.True(warehouse.HasActiveReceipt(cost.KsefNumber));
    }

    /// <summary>
    /// The header figures agree: 120 net × 23% = 27.60 VAT, 147.60 gross.
    /// </summary>
    private static FakturaKsef KsefPurchase() => new()
    {
        KsefNumber = "5213017228-20261203-0000000000AB-00",
        InvoiceNumber = "FZ/KSEF/1",
        IssueDate = new DateTime(2026, 12, 3),
        InvoicingDate = new DateTime(2026, 12, 3),
        SellerNip = "5213017228",
        SellerName = "Hurtownia",
        BuyerNip = "5260250274",
        BuyerName = "Sprzedawca Sp. z o.o.",
        NetAmount = 120m,
        VatAmount = 27.6m,
        GrossAmount = 147.6m,
        Currency = "PLN",
        InvoiceType = "VAT"
    };
}
