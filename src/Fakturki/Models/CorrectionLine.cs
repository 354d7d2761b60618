using System;
using System.Globalization;

namespace Fakturki.Models;

/// <summary>
/// One row of the correction grid: the values before and after the correction. The grid edits
/// VatRate while the saved line takes VatCode; both are the one VAT value, so a rate typed in the
/// grid reaches the code that is saved.
/// </summary>
public sealed class CorrectionLine
{
    public string Name { get; set; } = string.Empty;
    public decimal QuantityBefore { get; set; }
    public decimal PriceBefore { get; set; }
    public decimal QuantityAfter { get; set; }
    public decimal PriceAfter { get; set; }
    public string PriceMode { get; set; } = PozycjaFaktury.TrybNetto;
    public string VatCode { get; set; } = PozycjaFaktury.Vat23;
    public string VatCodeBefore { get; set; } = PozycjaFaktury.Vat23;
    public string Unit { get; set; } = "szt";
    public long? WarehouseProductId { get; set; }

    /// <summary>
    /// The rate of VatCode. Setting the rate the code already has keeps the code (so "zw" stays
    /// "zw" at 0%); 23, 8 and 5 become that code and 0 the domestic zero rate; any other rate is
    /// not a Polish VAT rate and leaves the code as it was.
    /// </summary>
    public decimal VatRate
    {
        get => NumericVat(VatCode);
        set
        {
            if (value == NumericVat(VatCode)) return;
            string code = value.ToString("0.##", CultureInfo.InvariantCulture);
            if (code is PozycjaFaktury.Vat23 or PozycjaFaktury.Vat8 or PozycjaFaktury.Vat5) VatCode = code;
            else if (value == 0) VatCode = PozycjaFaktury.VatZeroKraj;
        }
    }

    /// <summary>The codes "23", "8" and "5" carry that rate; every other code is 0%.</summary>
    public static decimal NumericVat(string? code) => code switch
    {
        PozycjaFaktury.Vat23 => 23m,
        PozycjaFaktury.Vat8 => 8m,
        PozycjaFaktury.Vat5 => 5m,
        _ => 0m
    };
}
