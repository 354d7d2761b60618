using System.Collections.Generic;
using System.Linq;
using Fakturki.Models;

namespace PrinoNex.Services;

/// <summary>
/// A PZ started from a purchase invoice downloaded from KSeF ("Dodaj do magazynu"): its supplier
/// and number, and the lines still to be received, each keyed by its line number so that a later
/// receipt takes only what is left.
/// </summary>
public static class WarehouseReceiptFromCost
{
    public static (WarehouseReceiptSource Source, List<WarehouseImportLine> Lines) Build(
        KosztListaItem cost, Faktura invoice, IReadOnlyDictionary<string, decimal> imported)
    {
        var source = new WarehouseReceiptSource
        {
            SourceType = "KSeF",
            SourceKey = cost.KsefNumber,
            DocumentNumber = cost.InvoiceNumber,
            DocumentDate = cost.IssueDate,
            SupplierName = cost.SellerName,
            SupplierNip = cost.SellerNip,
            SupplierAddress = invoice.Sprzedawca?.Adres ?? string.Empty
        };
        var lines = invoice.Pozycje
            .Select((p, i) => new WarehouseImportLine
            {
                SourceLineKey = (p.Lp ?? i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                SourceName = p.Nazwa,
                ProductName = p.Nazwa,
                Unit = p.JednostkaMiary,
                OriginalQuantity = p.Ilosc,
                PurchasePriceNet = p.CenaNettoDlaPrezentacji,
                VatRate = p.StawkaVat,
                AddToWarehouse = true
            })
            .ToList();
        foreach (var line in lines)
        {
            line.AlreadyImportedQuantity = imported.TryGetValue(line.SourceLineKey, out var done) ? done : 0m;
            line.Quantity = line.RemainingQuantity;
        }
        return (source, lines.Where(x => x.Quantity > 0).ToList());
    }
}
