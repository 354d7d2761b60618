using System;

namespace PrinoNex.Services;

/// <summary>
/// A purchase line typed with gross prices is kept as a net unit price (WarehouseImportLine).
/// </summary>
public static class PurchasePrices
{
    /// <summary>
    /// The net unit price to 6 places, so the line's rounded net plus its VAT gives back the gross
    /// typed: 10.00 gross at 23% is 8.130081 net, and 3 of them 24.39 net + 5.61 VAT = 30.00.
    /// </summary>
    public static decimal NetFromGross(decimal grossUnitPrice, decimal vatRate) =>
        Math.Round(grossUnitPrice * 100 / (100 + vatRate), 6, MidpointRounding.AwayFromZero);
}
