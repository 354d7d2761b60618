using System;
using System.Globalization;
using System.IO;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// The plain MigraDoc layout shared by the register and VAT reports: a title with the period and
/// the company, tables with a shaded header row repeated on each page, and a page footer.
/// </summary>
internal static class RegisterPdf
{
    private static readonly Color BorderColor = new(148, 163, 184);
    private static readonly Color HeaderBackground = new(239, 246, 255);

    public static Section Begin(out Document document, string title, string period, AppSettings settings)
    {
        document = new Document();
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = "Segoe UI";
        normal.Font.Size = 8.5;

        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.2);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.2);

        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.Format.Font.Size = 7.5;
        footer.AddText("Strona ");
        footer.AddPageField();
        footer.AddText(" z ");
        footer.AddNumPagesField();

        var heading = section.AddParagraph(title + " — " + period);
        heading.Format.Font.Size = 14;
        heading.Format.Font.Bold = true;
        var company = section.AddParagraph(settings.EffectiveCompanyName +
            (string.IsNullOrWhiteSpace(settings.EffectiveCompanyNip) ? string.Empty : ", NIP " + settings.EffectiveCompanyNip));
        company.Format.SpaceAfter = Unit.FromPoint(2);
        var created = section.AddParagraph("Wygenerowano: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        created.Format.Font.Size = 7.5;
        created.Format.SpaceAfter = Unit.FromPoint(8);
        return section;
    }

    public static Table AddTable(Section section, double[] widthsCm, params string[] headers)
    {
        var table = section.AddTable();
        table.Borders.Width = Unit.FromPoint(0.5);
        table.Borders.Color = BorderColor;
        foreach (var width in widthsCm) table.AddColumn(Unit.FromCentimeter(width));
        AddRow(table, true, headers).HeadingFormat = true;
        table.Rows[0].Shading.Color = HeaderBackground;
        // The paragraph after the table keeps a gap from it.
        section.AddParagraph().Format.SpaceAfter = Unit.FromPoint(6);
        return table;
    }

    /// <summary>
    /// Amount columns are recognised by the text: any cell that parses as a Polish number is
    /// right-aligned.
    /// </summary>
    public static Row AddRow(Table table, bool bold, params string[] values)
    {
        var row = table.AddRow();
        for (int i = 0; i < values.Length; i++)
        {
            var paragraph = row.Cells[i].AddParagraph(values[i] ?? string.Empty);
            paragraph.Format.Font.Bold = bold;
            if (!bold && decimal.TryParse(values[i], NumberStyles.Number, SalesRegisterReportService.Pl, out _))
                paragraph.Format.Alignment = ParagraphAlignment.Right;
        }
        return row;
    }

    public static string Amount(decimal value) => value.ToString("N2", SalesRegisterReportService.Pl);

    /// <summary>
    /// The Unicode renderer keeps the Polish letters; the parameterless one writes WinAnsi text.
    /// </summary>
    public static void Save(Document document, string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
    }
}
