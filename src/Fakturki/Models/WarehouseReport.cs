/*
 * Models a warehouse report for a date range. It holds per-product rows of sales, cost of goods
 * and margin, plus alerts for products with low, zero or negative stock. The report totals are
 * summed from ProfitRows on every read, so they always reflect the current list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fakturki.Models;

public sealed class WarehouseProfitRow
{
    public long ProductId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Unit { get; set; } = "szt";
    public decimal QuantitySold { get; set; }
    public decimal SalesNet { get; set; }
    public decimal CostOfGoodsNet { get; set; }
    public decimal MarginNet => SalesNet - CostOfGoodsNet;
    /// <summary>
    /// Zero sales give 0 instead of dividing. For example, sales 200 and cost 150 give margin 50
    /// and 25.00 percent, rounded to-even to two places.
    /// </summary>
    public decimal MarginPercent => SalesNet == 0 ? 0 : Math.Round(MarginNet / SalesNet * 100, 2);
}

public sealed class WarehouseStockAlertRow
{
    public long ProductId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Unit { get; set; } = "szt";
    public decimal Quantity { get; set; }
    /// <summary>
    /// A negative quantity is checked first, then zero. Any positive quantity in the list reads as
    /// low stock.
    /// </summary>
    public string Status => Quantity < 0 ? "Stan ujemny" : Quantity == 0 ? "Brak towaru" : "Niski stan";
}

public sealed class WarehouseReport
{
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
    public List<WarehouseProfitRow> ProfitRows { get; set; } = new();
    public List<WarehouseStockAlertRow> StockAlerts { get; set; } = new();
    public decimal SalesNet => ProfitRows.Sum(x => x.SalesNet);
    public decimal CostOfGoodsNet => ProfitRows.Sum(x => x.CostOfGoodsNet);
    public decimal MarginNet => SalesNet - CostOfGoodsNet;
    /// <summary>
    /// Same formula as the per-row percentage, applied to the summed totals.
    /// </summary>
    public decimal MarginPercent => SalesNet == 0 ? 0 : Math.Round(MarginNet / SalesNet * 100, 2);
}
