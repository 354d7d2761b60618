/*
 * Exercises WarehouseRepository's stock ledger through receipts, sales issues, manual movements,
 * corrections and cancellations, checking quantities and moving-average values after each step.
 * Receive, SaleOf and SyncSale put stock in and take it out, and Product reads back the summary
 * each test asserts on. A sale must first be saved through Database so the invoice has an Id. Only
 * then is it synced to the warehouse and marked as in effect. GetWarehouseReport, GetDocuments and
 * GetProductHistory then show how each movement was valued.
 */
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class WarehouseTests : TestBase
{
    // Made after TestBase has pointed CompanyManager at the test's own folder.
    private readonly Database _db;
    private readonly WarehouseRepository _warehouse = new();

    public WarehouseTests() => _db = new Database();

    private static readonly DateTime Day = new(2026, 12, 1);

    /// <summary>
    /// A one-line receipt that only moves stock, since addToCosts is false. sourceKey, lineKey and
    /// original let a test take one source line in parts.
    /// </summary>
    private void Receive(long productId, decimal quantity, decimal price, DateTime date, string number = "FZ/1", string sourceKey = "", string lineKey = "", decimal original = 0)
        => _warehouse.SaveReceipt(
            new WarehouseReceiptSource { SourceType = "Ręczny", SourceKey = sourceKey, DocumentNumber = number, DocumentDate = date, SupplierName = "Hurtownia Sp. z o.o.", SupplierNip = "5260250274" },
            [new WarehouseImportLine { WarehouseProductId = productId, AddToWarehouse = true, ProductName = "Kawa", SourceName = "Kawa", SourceLineKey = lineKey, OriginalQuantity = original, Quantity = quantity, PurchasePriceNet = price, VatRate = 23 }],
            addToCosts: false);

    /// <summary>
    /// Single fails if the product is absent or listed twice.
    /// </summary>
    private WarehouseProductSummary Product(long id) => _warehouse.GetProducts().Single(x => x.Id == id);

    /// <summary>
    /// Saving first gives the invoice the Id that SyncSale passes to the warehouse.
    /// </summary>
    private Faktura SaleOf(long productId, decimal quantity, decimal price, string number = "FV/1/12/2026")
    {
        var invoice = NewInvoice(number);
        invoice.DataSprzedazy = new DateTime(2026, 12, 10);
        invoice.Pozycje = [new PozycjaFaktury { Lp = 1, Nazwa = "Kawa", Ilosc = quantity, CenaNetto = price, StawkaVat = 23, KodStawkiVat = "23", WarehouseProductId = productId }];
        _db.SaveInvoice(invoice);
        return invoice;
    }

    private void SyncSale(Faktura invoice)
    {
        // The issue is synced first and the sale is then marked as in effect; GetSaleEffect reads
        // that mark back.
        _warehouse.SyncSale(invoice.Id, invoice.Numer, invoice.DataSprzedazy, invoice.Pozycje, invoice.Nabywca.Nazwa, invoice.Nabywca.NIP);
        _warehouse.SetSaleEffect(invoice.Id, true);
    }

    [Fact]
    public void TwoReceiptsGiveTheMovingAverage()
    {
        // An empty SKU gets the next generated one, and a fresh database starts at MAG-000001.
        var product = _warehouse.EnsureProduct(null, "Kawa", "", "kg");
        Assert.Equal("MAG-000001", product.Sku);
        Receive(product.Id, 10, 10m, Day);
        Receive(product.Id, 10, 20m, Day.AddDays(1), "FZ/2");

        var stock = Product(product.Id);
        // 10 × 10 + 10 × 20 = 300 over 20 units gives an average of 15, while the last price stays
        // 20.
        Assert.Equal(20, stock.Quantity);
        Assert.Equal(300m, stock.StockValueNet);
        Assert.Equal(15m, stock.AveragePurchasePriceNet);
        Assert.Equal(20m, stock.LastPurchasePriceNet);
        Assert.Equal("Hurtownia Sp. z o.o.", stock.LastSupplierName);
        // A stock alert is raised at the threshold, not only below it.
        Assert.Equal("Niski stan", Assert.Single(_warehouse.GetWarehouseReport(Day, Day, 20).StockAlerts).Status);
        Assert.Empty(_warehouse.GetWarehouseReport(Day, Day, 19.99m).StockAlerts);
        // The same SKU finds the same product; a new name does not make a second one.
        Assert.Equal(product.Id, _warehouse.EnsureProduct(null, "Kawa ziarnista", "MAG-000001", "kg").Id);
        // A new product with no SKU takes the next generated number.
        Assert.Equal("MAG-000002", _warehouse.EnsureProduct(null, "Herbata", "", "szt").Sku);
    }

    [Fact]
    public void SaleIssuesAtTheAverageShowsItsMarginAndCanBeWithdrawn()
    {
        var product = _warehouse.EnsureProduct(null, "Kawa", "KAWA-1", "kg");
        Receive(product.Id, 10, 10m, Day);
        Receive(product.Id, 10, 20m, Day.AddDays(1), "FZ/2");
        // 5 sold at 30 net each, issued at the average of 15.
        var invoice = SaleOf(product.Id, 5, 30m);
        SyncSale(invoice);

        Assert.True(_warehouse.GetSaleEffect(invoice.Id));
        // 20 − 5 = 15 units are left, worth 300 − 75 = 225; the WZ is worth 5 × 15 = 75.
        Assert.Equal(15, Product(product.Id).Quantity);
        Assert.Equal(225m, Product(product.Id).StockValueNet);
        var wz = _warehouse.GetDocuments().Single(x => x.Type == "WZ");
        Assert.True(wz.IsInvoiceGenerated);
        Assert.Equal("FV/1/12/2026", wz.SourceNumber);
        Assert.Equal("Nabywca S.A.", wz.ContractorName);
        Assert.Equal(75m, wz.ValueNet);

        // A later, dearer receipt does not change what the earlier sale cost.
        Receive(product.Id, 10, 40m, new DateTime(2026, 12, 20), "FZ/3");
        var row = Assert.Single(_warehouse.GetWarehouseReport(Day, new DateTime(2026, 12, 31), 0).ProfitRows);
        Assert.Equal(5, row.QuantitySold);
        // Sales of 5 × 30 = 150 less a cost of 75 give a margin of 75, which is 50% of sales net.
        Assert.Equal(75m, row.CostOfGoodsNet);
        Assert.Equal(150m, row.SalesNet);
        Assert.Equal(75m, row.MarginNet);
        Assert.Equal(50m, row.MarginPercent);

        // Syncing again replaces the WZ's lines rather than issuing twice.
        SyncSale(invoice);
        // 15 + 10 from FZ/3 = 25; issuing the sale a second time would have left 20.
        Assert.Equal(25, Product(product.Id).Quantity);

        // Withdrawing the sale puts the 5 back (25 + 5 = 30), cancels the WZ and drops the sale
        // from the profit report.
        _warehouse.RemoveSale(invoice.Id);
        _warehouse.SetSaleEffect(invoice.Id, false);
        Assert.Equal(30, Product(product.Id).Quantity);
        Assert.Equal("Anulowany", _warehouse.GetDocuments().Single(x => x.Type == "WZ").Status);
        Assert.Empty(_warehouse.GetWarehouseReport(Day, new DateTime(2026, 12, 31), 0).ProfitRows);
    }

    [Fact]
    public void CancellingAReceiptIsRefusedOnlyWhenALaterIssueWouldGoNegative()
    {
        var product = _warehouse.EnsureProduct(null, "Kawa", "KAWA-1", "kg");
        Receive(product.Id, 10, 10m, Day);
        // After an RW of 8 there are 10 + 5 − 8 = 7 units.
        Receive(product.Id, 5, 40m, Day.AddDays(1), "FZ/2");
        _warehouse.SaveMovement(product.Id, "RW", Day.AddDays(2), 8, null, "Uszkodzenie");
        var documents = _warehouse.GetDocuments();
        var first = documents.Single(x => x.SourceNumber == "FZ/1");
        var rw = documents.Single(x => x.Type == "RW");

        // Without FZ/1 only 5 units would be in stock when the RW of 8 goes out, so the cancel is
        // refused. The message names the RW and its date as day.month.year.
        var error = Assert.Throws<InvalidOperationException>(() => _warehouse.CancelDocument(first.Id, "Błędna faktura"));
        Assert.Equal($"Nie można anulować dokumentu {first.Number}: późniejszy rozchód {rw.Number} z dnia 03.12.2026 " +
                     "spowodowałby stan ujemny produktu „Kawa”. Najpierw skoryguj lub anuluj ten rozchód.", error.Message);
        // The refused cancel changes nothing.
        Assert.Equal(7, Product(product.Id).Quantity);

        // The later receipt can go: the RW is then valued again at the first price alone.
        _warehouse.CancelDocument(documents.Single(x => x.SourceNumber == "FZ/2").Id, "Zwrot do dostawcy");
        // 10 − 8 = 2 units worth 20 remain, and the RW now costs 8 × 10 = 80.
        Assert.Equal(2, Product(product.Id).Quantity);
        Assert.Equal(20m, Product(product.Id).StockValueNet);
        Assert.Equal(80m, _warehouse.GetDocuments().Single(x => x.Type == "RW").ValueNet);
        // A reason of only whitespace makes this cancel throw.
        Assert.Throws<InvalidOperationException>(() => _warehouse.CancelDocument(rw.Id, " "));
    }

    [Fact]
    public void ManualMovementsKeepToTheirRulesAndHistoryIsNewestFirst()
    {
        var product = _warehouse.EnsureProduct(null, "Kawa", "KAWA-1", "kg");
        // Opening stock of 10 at 12.
        _warehouse.SaveMovement(product.Id, "PW", Day, 10, 12m, "Stan początkowy");

        // Issuing 11 out of 10 is refused.
        var error = Assert.Throws<InvalidOperationException>(() => _warehouse.SaveMovement(product.Id, "RW", Day.AddDays(1), 11, null, "Zużycie"));
        Assert.StartsWith("Nie można wydać więcej niż wynosi aktualny stan", error.Message);
        // A PW with an empty description is refused.
        Assert.Throws<InvalidOperationException>(() => _warehouse.SaveMovement(product.Id, "PW", Day, 1, null, ""));

        // The count sets stock to 7: the movement is 7 − 10 = −3, valued at 12, leaving 7 × 12 =
        // 84.
        _warehouse.SaveMovement(product.Id, "INW", Day.AddDays(2), 7, null, "Spis z natury");
        Assert.Equal(7, Product(product.Id).Quantity);
        Assert.Equal(84m, Product(product.Id).StockValueNet);
        // A second count equal to the current stock is refused.
        Assert.Throws<InvalidOperationException>(() => _warehouse.SaveMovement(product.Id, "INW", Day.AddDays(3), 7, null, "Spis"));

        var history = _warehouse.GetProductHistory(product.Id);
        // History is newest first: the INW, then the PW.
        Assert.Equal(["INW", "PW"], history.Select(x => x.MovementType));
        Assert.Equal(-3, history[0].Quantity);
        Assert.Equal(12m, history[0].PurchasePriceNet);
        Assert.Equal("Spis z natury", history[0].Description);
    }

    [Fact]
    public void CorrectionQuantityChangesBecomeItsKorDocument()
    {
        var product = _warehouse.EnsureProduct(null, "Kawa", "KAWA-1", "kg");
        Receive(product.Id, 10, 10m, Day);
        var invoice = SaleOf(product.Id, 2, 30m);
        // 10 received and 2 sold leave 8.
        SyncSale(invoice);

        var correction = NewInvoice("KOR/1/12/2026");
        correction.CzyKorekta = true;
        correction.FakturaKorygowanaId = invoice.Id;
        correction.DataWystawienia = new DateTime(2026, 12, 12);
        correction.Pozycje = [new PozycjaFaktury { Nazwa = "Kawa", IloscPrzedKorekta = 2, CenaNettoPrzedKorekta = 30m, Ilosc = 12, IloscPoKorekcie = 12, CenaNettoPoKorekcie = 30m, StawkaVat = 23, KodStawkiVat = "23", WarehouseProductId = product.Id }];
        // Raising the line from 2 to 12 needs 10 more with only 8 in stock, so one shortage is
        // reported.
        var shortage = Assert.Single(_warehouse.GetShortages(correction));
        Assert.Equal(8, shortage.Available);
        Assert.Equal(10, shortage.Required);

        correction.Pozycje[0].Ilosc = correction.Pozycje[0].IloscPoKorekcie = 5;
        // Raising it from 2 to 5 needs 3, which fits.
        Assert.Empty(_warehouse.GetShortages(correction));
        _db.SaveInvoice(correction);
        _warehouse.SyncCorrection(correction);
        // 8 − 3 = 5; the KOR document carries the 3, and the newest movement is a WZK.
        Assert.Equal(5, Product(product.Id).Quantity);
        var kor = Assert.Single(_warehouse.GetDocuments(), x => x.Type == "KOR");
        Assert.Equal(3, kor.Quantity);
        Assert.Equal("WZK", _warehouse.GetProductHistory(product.Id)[0].MovementType);
        // The report counts the extra 3 sold and the extra sales net of the correction.
        var row = Assert.Single(_warehouse.GetWarehouseReport(Day, new DateTime(2026, 12, 31), 0).ProfitRows);
        Assert.Equal(5, row.QuantitySold);
        Assert.Equal(150m, row.SalesNet);

        // Editing the correction to a decrease replaces its KOR with a PZK instead of adding one.
        correction.Pozycje[0].Ilosc = correction.Pozycje[0].IloscPoKorekcie = 1;
        _warehouse.SyncCorrection(correction);
        // 1 instead of the original 2 returns one unit: 8 + 1 = 9. There is still one KOR
        // document, now moved as a PZK.
        Assert.Equal(9, Product(product.Id).Quantity);
        Assert.Single(_warehouse.GetDocuments(), x => x.Type == "KOR");
        Assert.Equal("PZK", _warehouse.GetProductHistory(product.Id)[0].MovementType);
    }

    [Fact]
    public void AnInvoiceEditCountsItsOwnIssueBackBeforeReportingShortages()
    {
        var product = _warehouse.EnsureProduct(null, "Kawa", "KAWA-1", "kg");
        Receive(product.Id, 5, 10m, Day);
        var invoice = SaleOf(product.Id, 4, 30m);
        // 5 received and 4 sold leave 1.
        SyncSale(invoice);

        invoice.Pozycje[0].Ilosc = 5;
        // The invoice's own issue of 4 counts back, so 1 + 4 = 5 are available for the edited
        // line.
        Assert.Empty(_warehouse.GetShortages(invoice));
        invoice.Pozycje[0].Ilosc = 6;
        // 6 needs one more than the 5 available.
        var shortage = Assert.Single(_warehouse.GetShortages(invoice));
        Assert.Equal(1, shortage.Missing);
        Assert.Equal("Kawa", shortage.ProductName);
    }

    [Fact]
    public void ReceiptsFromOneSourceTakeOnlyWhatRemainsOfEachLine()
    {
        var product = _warehouse.EnsureProduct(null, "Kawa", "KAWA-1", "kg");
        // 4 of the source line's 10 are taken, and the imported quantity is keyed by source key,
        // then line key.
        Receive(product.Id, 4, 10m, Day, "FZ/7", sourceKey: "5260250274-20261201-ABC", lineKey: "1", original: 10);
        Assert.Equal(4, _warehouse.GetImportedQuantities("5260250274-20261201-ABC")["1"]);

        // 6 remain of the line, so taking 7 is refused.
        var error = Assert.Throws<InvalidOperationException>(() => Receive(product.Id, 7, 10m, Day, "FZ/7", "5260250274-20261201-ABC", "1", 10));
        Assert.Equal("Pozycja „Kawa”: do przyjęcia pozostało 6 szt.", error.Message);
        // Taking the rest brings the product to 10.
        Receive(product.Id, 6, 10m, Day, "FZ/7", "5260250274-20261201-ABC", "1", 10);
        Assert.Equal(10, Product(product.Id).Quantity);
    }

    [Fact]
    public void ManualPurchaseAddedToCostsIsOneTransaction()
    {
        var source = new WarehouseReceiptSource { SourceType = "Ręczny", DocumentNumber = "FZ/9/2026", DocumentDate = Day, SupplierName = "Hurtownia", SupplierNip = "5260250274" };
        WarehouseImportLine[] lines =
        [
            new() { AddToWarehouse = true, ProductName = "Młynek", Sku = "MLY-1", Unit = "szt", Quantity = 2, PurchasePriceNet = 100m, VatRate = 23 },
            new() { AddToWarehouse = false, ProductName = "Transport", Quantity = 1, PurchasePriceNet = 50m, VatRate = 23 }
        ];
        // Both lines go into the cost, but only the first goes into stock.
        _warehouse.SaveReceipt(source, lines, addToCosts: true);

        var cost = Assert.Single(_db.GetKoszty());
        Assert.Equal("Do klasyfikacji", cost.Status);
        // 2 × 100 + 1 × 50 = 250 net.
        Assert.Equal(250m, cost.NetAmount);
        Assert.True(cost.IsManualPurchase);
        // The cost's KSeF key links it to the receipt made with it.
        Assert.True(_warehouse.HasActiveReceipt(cost.KsefNumber));
        var product = Assert.Single(_warehouse.GetProducts());
        Assert.Equal("MLY-1", product.Sku);
        Assert.Equal(2, product.Quantity);
        // A product created by a receipt joins the catalog as a warehouse item.
        var catalog = Assert.Single(_db.GetKatalogPozycji());
        Assert.Equal(product.Id, catalog.WarehouseProductId);

        // The same number and NIP again: the cost is refused and no second PZ is left behind.
        Assert.Throws<InvalidOperationException>(() => _warehouse.SaveReceipt(source, lines, addToCosts: true));
        // After the failed save there is still one document and the stock stays at 2.
        Assert.Single(_warehouse.GetDocuments());
        Assert.Equal(2, _warehouse.GetProducts().Single().Quantity);

        // Cancelling the only receipt leaves the cost with no active receipt.
        _warehouse.CancelDocument(_warehouse.GetDocuments().Single().Id, "Zwrot");
        Assert.False(_warehouse.HasActiveReceipt(cost.KsefNumber));
    }
}
