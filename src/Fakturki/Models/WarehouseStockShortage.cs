/*
 * Reports a product's shortfall as required minus available stock, clamped so a surplus never
 * reads as negative.
 */
using System;

namespace Fakturki.Models;

public sealed class WarehouseStockShortage
{
    public string ProductName { get; set; } = string.Empty;
    public string Unit { get; set; } = "szt";
    public decimal Available { get; set; }
    public decimal Required { get; set; }
    public decimal Missing => Math.Max(0, Required - Available);
}
