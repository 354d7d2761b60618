using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Fakturki.Models;

namespace PrinoNex.Services;

/// <summary>
/// Starts a packaging note from an invoice: its parties and its deposit lines. An invoice read
/// back from the database carries its deposit lines only as the OpisOpakowan JSON that the main
/// window writes when it saves the invoice.
/// </summary>
public static class PackagingNoteBuilder
{
    public static NotaOpakowaniowa FromInvoice(Faktura source, string number) => new()
    {
        Numer = number,
        DataWystawienia = DateTime.Today,
        FakturaId = source.Id,
        NumerFaktury = source.Numer ?? string.Empty,
        Wystawca = source.Sprzedawca ?? new Kontrahent(),
        Odbiorca = source.Nabywca ?? new Kontrahent(),
        Pozycje = source.PozycjeKaucji?.Count > 0
            ? source.PozycjeKaucji.ToList()
            : ParseDepositLines(source.OpisOpakowan)
    };

    /// <summary>Blank or unreadable text gives no lines.</summary>
    public static List<PozycjaKaucji> ParseDepositLines(string? opisOpakowan)
    {
        if (string.IsNullOrWhiteSpace(opisOpakowan)) return new List<PozycjaKaucji>();
        try
        {
            return JsonSerializer.Deserialize<List<PozycjaKaucji>>(opisOpakowan) ?? new List<PozycjaKaucji>();
        }
        catch (JsonException)
        {
            return new List<PozycjaKaucji>();
        }
    }
}
