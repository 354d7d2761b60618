/*
 * Defines the header data of a purchase document being received into stock, with SourceType
 * defaulting to "KSeF".
 */
using System;

namespace Fakturki.Models;

public sealed class WarehouseReceiptSource
{
    public string SourceType { get; set; } = "KSeF";
    public string SourceKey { get; set; } = string.Empty;
    public string DocumentNumber { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string SupplierNip { get; set; } = string.Empty;
    public string SupplierAddress { get; set; } = string.Empty;
}

/// <summary>
/// Holds one row of a product's movement history, carrying document numbers and supplier details
/// alongside quantity and net price.
/// </summary>
public sealed class WarehouseMovementHistoryItem
{
    public long MovementId { get; set; }
    public DateTime MovementDate { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public string DocumentNumber { get; set; } = string.Empty;
    public string KsefNumber { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string SupplierNip { get; set; } = string.Empty;
    public string SupplierAddress { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal PurchasePriceNet { get; set; }
    /// <summary>
    /// Rounds to two places with Math.Round's default to-even rule, unlike the away-from-zero
    /// rounding used on import lines. For example, 1 × 0.125 gives 0.12, not 0.13.
    /// </summary>
    public decimal ValueNet => Math.Round(Quantity * PurchasePriceNet, 2);
    public string Description { get; set; } = string.Empty;
}
