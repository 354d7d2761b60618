using System.Collections.Generic;
using System.Linq;
using Fakturki.Models;

namespace PrinoNex.Services;

/// <summary>
/// The totals the invoice form shows, worked out by the Faktura model from the form's lines, so
/// the form shows what the saved invoice will hold.
/// </summary>
public sealed record InvoiceFormTotals(
    decimal Netto,
    decimal Vat,
    decimal Brutto,
    decimal OpakowaniaWydane,
    decimal OpakowaniaZwrocone,
    decimal RazemDoZaplaty)
{
    public static InvoiceFormTotals Compute(
        IEnumerable<PozycjaFaktury> pozycje,
        IEnumerable<PozycjaKaucji> pozycjeKaucji,
        IEnumerable<PozycjaDodatkowegoRozliczenia> dodatkoweRozliczenia)
    {
        var kaucje = pozycjeKaucji.ToList();
        // Deposits split as the saved invoice splits them (MainWindow.InvoiceFromForm.cs).
        var faktura = new Faktura
        {
            Pozycje = pozycje.ToList(),
            WartoscOpakowanWydanych = kaucje.Where(p => !p.CzyZwrotKaucji).Sum(p => p.Wartosc),
            WartoscOpakowanZwroconych = kaucje.Where(p => p.CzyZwrotKaucji).Sum(p => p.Wartosc),
            DodatkoweRozliczenia = dodatkoweRozliczenia.ToList()
        };
        return new InvoiceFormTotals(faktura.SumaNetto, faktura.SumaVat, faktura.SumaBrutto,
            faktura.WartoscOpakowanWydanych, faktura.WartoscOpakowanZwroconych, faktura.RazemDoZaplaty);
    }
}
