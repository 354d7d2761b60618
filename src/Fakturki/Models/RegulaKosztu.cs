/*
 * Holds a cost rule keyed by seller tax number and name, with a category and two percentage
 * values.
 */
using System;

namespace Fakturki.Models;

public sealed class RegulaKosztu
{
    public long Id { get; set; }
    public string SprzedawcaNip { get; set; } = string.Empty;
    public string SprzedawcaNazwa { get; set; } = string.Empty;
    public string Kategoria { get; set; } = string.Empty;
    public decimal ProcentKosztu { get; set; }
    public decimal ProcentOdliczeniaVat { get; set; }
    public DateTime DataModyfikacji { get; set; }
}
