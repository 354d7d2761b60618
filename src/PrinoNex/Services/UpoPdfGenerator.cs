/*
 * Loads a UPO XML file, lists the values of the root's child elements in document order in a
 * two-column table (element name, trimmed text) under a centred title and the file name, then
 * renders the table to PDF. Generate sets up the document, page and table, and hands the root
 * element to AddElements. AddElements walks the tree recursively: an element with children becomes
 * a shaded heading row spanning both columns, followed by that element's own children. The
 * finished PDF is saved next to the XML file, and Generate returns its path.
 */
using System.IO;
using System.Xml.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

namespace PrinoNex;

/// <summary>
/// Urzędowe Poświadczenie Odbioru jako PDF: każda wartość z XML UPO w kolejności dokumentu, pod
/// nazwą swojego elementu, pogrupowana jak w XML. PDF powstaje obok pliku XML.
/// </summary>
public class UpoPdfGenerator
{
    public string Generate(string upoXmlPath)
    {
        // A file whose XML has no root element stops here, before any PDF is built.
        var root = XDocument.Load(upoXmlPath).Root
            ?? throw new InvalidOperationException("Plik UPO jest pusty.");

        var document = new Document();
        document.Info.Title = "Urzędowe Poświadczenie Odbioru";
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = "Segoe UI";
        normal.Font.Size = 9;
        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.LeftMargin = Unit.FromCentimeter(2);
        section.PageSetup.RightMargin = Unit.FromCentimeter(2);

        var title = section.AddParagraph("URZĘDOWE POŚWIADCZENIE ODBIORU (UPO)");
        title.Format.Font.Size = 16;
        title.Format.Font.Bold = true;
        title.Format.Alignment = ParagraphAlignment.Center;
        title.Format.SpaceAfter = Unit.FromPoint(4);
        var source = section.AddParagraph("Krajowy System e-Faktur · " + Path.GetFileName(upoXmlPath));
        source.Format.Alignment = ParagraphAlignment.Center;
        source.Format.Font.Color = Colors.Gray;
        source.Format.SpaceAfter = Unit.FromPoint(12);

        var table = section.AddTable();
        table.Borders.Width = 0.5;
        table.Borders.Color = Colors.LightGray;
        // Together the two columns are 17 cm wide, which is the 21 cm A4 width less the two 2 cm
        // margins.
        table.AddColumn(Unit.FromCentimeter(6));
        table.AddColumn(Unit.FromCentimeter(11));
        AddElements(table, root);

        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        // ChangeExtension swaps only the last extension, so "upo.xml" becomes "upo.pdf" in the
        // same folder.
        string pdfPath = Path.ChangeExtension(upoXmlPath, ".pdf");
        renderer.PdfDocument.Save(pdfPath);
        return pdfPath;
    }

    private static void AddElements(Table table, XElement parent)
    {
        foreach (var element in parent.Elements())
        {
            var row = table.AddRow();
            if (element.HasElements)
            {
                // A group such as Dokument or Uwierzytelnienie gets a shaded heading row.
                row.Cells[0].MergeRight = 1;
                row.Shading.Color = new Color(226, 232, 240);
                row.Cells[0].AddParagraph(element.Name.LocalName).Format.Font.Bold = true;
                // Child rows are appended right after their heading, so nested groups come out
                // flattened in document order.
                AddElements(table, element);
            }
            else
            {
                row.Cells[0].AddParagraph(element.Name.LocalName).Format.Font.Bold = true;
                // Only the element's text goes into the table; attributes are never read.
                row.Cells[1].AddParagraph(element.Value.Trim());
            }
        }
    }
}
