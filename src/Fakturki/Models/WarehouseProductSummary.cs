/*
 * Summarises a warehouse product's stock quantity, stock value and last purchase for lists and
 * pickers.
 */
using System;

namespace Fakturki.Models;

public sealed class WarehouseProductSummary
{
    public long Id { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = "szt";
    public decimal Quantity { get; set; }
    public decimal StockValueNet { get; set; }
    /// <summary>
    /// Uses Math.Round's default to-even rounding to four places. A zero quantity yields 0 instead
    /// of dividing.
    /// </summary>
    public decimal AveragePurchasePriceNet => Quantity == 0 ? 0 : Math.Round(StockValueNet / Quantity, 4);
    public decimal LastPurchasePriceNet { get; set; }
    public DateTime? LastPurchaseDate { get; set; }
    public string LastSupplierName { get; set; } = string.Empty;
    public string LastSupplierNip { get; set; } = string.Empty;
    /// <summary>
    /// The SKU prefix is dropped when the SKU is blank.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Sku) ? $"{Name} · stan {Quantity:0.####} {Unit}" : $"{Sku} · {Name} · stan {Quantity:0.####} {Unit}";
}
