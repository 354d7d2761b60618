/*
 * Renders a returnable-packaging note to a PDF with MigraDoc and returns the saved file path. The
 * content is built top to bottom in one section: title and number, issuer and recipient side by
 * side, the linked invoice, a seven-column item table, deposit totals, a not-an-invoice notice and
 * two signature lines. The output path comes from GetPath, which combines the configured PDF
 * folder for the issue date with a file-name-safe form of the note number.
 */
using System.IO;
using Fakturki.Models;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

namespace PrinoNex.Services;

/// <summary>Tworzy czytelny PDF dokumentu opakowań niebędący fakturą.</summary>
public static class PackagingNotePdfWriter
{
    public static string Write(NotaOpakowaniowa note)
    {
        var path = GetPath(note.Numer, note.DataWystawienia);
        var document = new Document();
        document.Info.Title = $"{note.TypDokumentu} {note.Numer}";
        // Normal is the base style that other styles derive from, so Arial 9 pt becomes the
        // default for every paragraph below.
        var style = document.Styles["Normal"];
        style!.Font.Name = "Arial";
        style.Font.Size = 9;

        var section = document.AddSection();
        section.PageSetup.TopMargin = Unit.FromMillimeter(15);
        section.PageSetup.BottomMargin = Unit.FromMillimeter(15);
        section.PageSetup.LeftMargin = Unit.FromMillimeter(16);
        section.PageSetup.RightMargin = Unit.FromMillimeter(16);

        var title = section.AddParagraph(note.TypDokumentu.ToUpperInvariant());
        title.Format.Font.Size = 18;
        title.Format.Font.Bold = true;
        title.Format.Alignment = ParagraphAlignment.Center;
        var meta = section.AddParagraph($"Nr {note.Numer}   •   Data: {note.DataWystawienia:dd.MM.yyyy}");
        meta.Format.Alignment = ParagraphAlignment.Center;
        meta.Format.SpaceAfter = Unit.FromMillimeter(8);

        var parties = section.AddTable();
        parties.Borders.Width = 0.5;
        // Two 8.8 cm columns total 17.6 cm, which fits between the 16 mm side margins on a page at
        // least 21 cm wide.
        parties.AddColumn(Unit.FromCentimeter(8.8));
        parties.AddColumn(Unit.FromCentimeter(8.8));
        var partyRow = parties.AddRow();
        AddParty(partyRow.Cells[0], "WYSTAWCA", note.Wystawca);
        AddParty(partyRow.Cells[1], "ODBIORCA", note.Odbiorca);

        var related = section.AddParagraph(
            "Dokument powiązany: " +
            (string.IsNullOrWhiteSpace(note.NumerFaktury) ? "brak" : note.NumerFaktury));
        related.Format.SpaceBefore = Unit.FromMillimeter(7);
        related.Format.SpaceAfter = Unit.FromMillimeter(4);
        related.Format.Font.Bold = true;

        var table = section.AddTable();
        table.Borders.Width = 0.5;
        // The widths sum to 17.0 cm (0.8+2.2+5.2+2.1+1.7+2.5+2.5). Their order must match the
        // seven headers and the seven values written per row, because cells are addressed by
        // column index.
        foreach (var width in new[] { 0.8, 2.2, 5.2, 2.1, 1.7, 2.5, 2.5 })
        {
            table.AddColumn(Unit.FromCentimeter(width));
        }

        var header = table.AddRow();
        header.Shading.Color = new Color(226, 232, 240);
        var headers = new[]
        {
            "Lp.", "Operacja", "Rodzaj opakowania", "Pojemność",
            "Ilość", "Kaucja jedn.", "Wartość",
        };
        for (var index = 0; index < headers.Length; index++)
        {
            header.Cells[index].AddParagraph(headers[index]);
            header.Cells[index].Format.Font.Bold = true;
        }

        // Line numbers start at 1 and follow the order of Pozycje.
        var lineNumber = 1;
        foreach (var position in note.Pozycje)
        {
            var row = table.AddRow();
            // N2 uses the current culture's separators, so 1234.5 may print as 1 234,50 under
            // Polish settings.
            var values = new[]
            {
                (lineNumber++).ToString(),
                position.RodzajOperacji,
                position.RodzajOpakowania,
                position.Pojemnosc,
                position.Ilosc.ToString("N2"),
                $"{position.KaucjaJednostkowa:N2} zł",
                $"{position.Wartosc:N2} zł",
            };
            for (var index = 0; index < values.Length; index++)
            {
                row.Cells[index].AddParagraph(values[index]);
            }
        }

        // The totals come from the note's own properties and are not recomputed from the rows
        // above.
        var totals = section.AddParagraph(
            $"Wydano: {note.RazemWydano:N2} zł    Zwrócono: {note.RazemZwrocono:N2} zł    " +
            $"Saldo kaucji: {note.Saldo:N2} zł");
        totals.Format.Alignment = ParagraphAlignment.Right;
        totals.Format.Font.Bold = true;
        totals.Format.Font.Size = 11;
        totals.Format.SpaceBefore = Unit.FromMillimeter(6);

        var info = section.AddParagraph(
            "Dokument ewidencyjny opakowań zwrotnych. Nie jest fakturą VAT ani fakturą korygującą.");
        info.Format.SpaceBefore = Unit.FromMillimeter(5);
        info.Format.Font.Color = Colors.Gray;

        // The table has no borders; the 1.6 cm middle column only spaces the two signature cells
        // apart, and the right cell is right-aligned.
        var signatures = section.AddTable();
        signatures.AddColumn(Unit.FromCentimeter(8));
        signatures.AddColumn(Unit.FromCentimeter(1.6));
        signatures.AddColumn(Unit.FromCentimeter(8));
        signatures.Format.SpaceBefore = Unit.FromMillimeter(18);
        var signatureRow = signatures.AddRow();
        signatureRow.Cells[0].AddParagraph("................................................\nwydający");
        signatureRow.Cells[2].AddParagraph("................................................\nprzyjmujący");
        signatureRow.Cells[2].Format.Alignment = ParagraphAlignment.Right;

        // The true argument enables Unicode rendering, so Polish letters such as ł and ż are
        // written correctly.
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
        return path;
    }

    public static string GetPath(string number, DateTime date)
    {
        // Each invalid file-name character, plus both slashes, becomes an underscore; for example,
        // "NO/3/A" gives "NO_3_A", so a number can never add folders to the path.
        var safe = string.Concat(number.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' ? '_' : c));
        var folder = DocumentStorageService.GetFolder(
            Models.AppSettings.Load(),
            DocumentKind.Pdf,
            date);
        return Path.Combine(folder, $"NOTA_OPAKOWANIOWA_{safe}.pdf");
    }

    /// <summary>
    /// Fills one party cell with a bold label, then the name, address and NIP. Top alignment keeps
    /// both cells starting level when one address is longer.
    /// </summary>
    private static void AddParty(Cell cell, string label, Kontrahent party)
    {
        var paragraph = cell.AddParagraph(label);
        paragraph.Format.Font.Bold = true;
        paragraph.Format.SpaceAfter = Unit.FromMillimeter(2);
        cell.AddParagraph(party.Nazwa);
        cell.AddParagraph(party.Adres);
        cell.AddParagraph("NIP: " + party.NIP);
        cell.VerticalAlignment = VerticalAlignment.Top;
    }
}
