/*
 * Holds a catalogue entry with a default unit "szt" and a default rate of 23, plus warehouse stock
 * fields and display labels derived from them.
 */
using System;

namespace Fakturki.Models;

public class PozycjaKatalogowa
{
    public long Id { get; set; }
    public string Nazwa { get; set; } = "";
    public string JednostkaMiary { get; set; } = "szt";
    public decimal CenaNetto { get; set; }
    public decimal StawkaVat { get; set; } = 23;
    public string Sku { get; set; } = string.Empty;
    public DateTime DataModyfikacji { get; set; }
    public bool IsWarehouseItem { get; set; }
    public long? WarehouseProductId { get; set; }
    public decimal WarehouseQuantity { get; set; }
    public bool ShowWarehouseStock { get; set; }
    public string TypeLabel => IsWarehouseItem ? "Towar" : "Usługa";
    /// <summary>
    /// Non-warehouse items show a dash. Stock is shown with up to four decimals in the current
    /// culture, followed by the unit.
    /// </summary>
    public string StockLabel => IsWarehouseItem ? WarehouseQuantity.ToString("0.####") + " " + JednostkaMiary : "—";
    /// <summary>
    /// A zero or negative price shows a dash instead of a number.
    /// </summary>
    public string SalePriceLabel => CenaNetto > 0 ? CenaNetto.ToString("N2") : "—";
}
