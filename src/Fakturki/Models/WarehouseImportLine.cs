/*
 * Describes one line offered for import into the warehouse. It tracks how much of the source
 * quantity was already taken in and derives net, VAT and gross values from Quantity,
 * PurchasePriceNet and VatRate.
 */
using System;

namespace Fakturki.Models;

public sealed class WarehouseImportLine
{
    public bool Include { get; set; } = true;
    public long? WarehouseProductId { get; set; }
    public bool AddToWarehouse { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public string SourceLineKey { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public string Unit { get; set; } = "szt";
    public decimal Quantity { get; set; }
    public decimal OriginalQuantity { get; set; }
    public decimal AlreadyImportedQuantity { get; set; }
    /// <summary>
    /// Clamped at zero when the imported amount exceeds the original quantity.
    /// </summary>
    public decimal RemainingQuantity => Math.Max(0, OriginalQuantity - AlreadyImportedQuantity);
    public decimal PurchasePriceNet { get; set; }
    public decimal VatRate { get; set; }
    public decimal NetValue => Math.Round(Quantity * PurchasePriceNet, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Rounded per unit, independently of the line totals, so it need not match GrossValue /
    /// Quantity. Quantity 3, price 0.99 and rate 23 give a unit gross of 1.22, which is 3.66 for
    /// three, but GrossValue is 2.97 + 0.68 = 3.65.
    /// </summary>
    public decimal PurchasePriceGross => Math.Round(PurchasePriceNet * (1 + VatRate / 100), 2, MidpointRounding.AwayFromZero);
    public decimal VatValue => Math.Round(NetValue * VatRate / 100, 2, MidpointRounding.AwayFromZero);
    public decimal GrossValue => NetValue + VatValue;
}
