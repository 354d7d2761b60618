/*
 * Carries the input for a monthly JPK_V7M file: the office code, the purpose, the year and month,
 * the taxpayer's identity and the P_ amounts.
 */
using System;

namespace PrinoNex.Models;

public class JpkV7MParams
{
    public string KodUrzedu { get; set; } = "";
    public byte CelZlozenia { get; set; } = 1;
    public int Rok { get; set; }
    public int Miesiac { get; set; }

    public string Nip { get; set; } = "";
    public string PelnaNazwa { get; set; } = "";
    /// <summary>
    /// Starts as true, so the taxpayer counts as a natural person unless this is cleared.
    /// </summary>
    public bool IsOsobaFizyczna { get; set; } = true;
    public string? Email { get; set; }
    public string? ImiePierwsze { get; set; }
    public string? Nazwisko { get; set; }
    public DateTime? DataUrodzenia { get; set; }

    public decimal P_39 { get; set; }

    public decimal P_44 { get; set; }

    public decimal P_45 { get; set; }

    public decimal P_46 { get; set; }

    public decimal P_47 { get; set; }

    public decimal P_49 { get; set; }

    public decimal P_50 { get; set; }

    public decimal P_52 { get; set; }

    public decimal P_54 { get; set; }

    public string? TerminZwrotu { get; set; }

    public string? P_ORDZU { get; set; }
}
