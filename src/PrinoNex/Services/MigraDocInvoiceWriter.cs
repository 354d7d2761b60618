/*
 * Builds an invoice PDF with MigraDoc. Write first picks a visual appearance from the template
 * name and creates an A4 document. It then appends, in a fixed order, the title, the metadata
 * (Classic only), the parties, the items, the off-VAT settlements, the summary and a payment, QR
 * and signature block, and finally renders and saves the PDF. The appearance sits in a
 * thread-static field that every helper reads through Appearance, so helpers run meaningfully only
 * inside Write on the same thread. Correction invoices take separate paths: before, after and
 * difference item tables, and a summary table into which the payment block is nested. QR codes are
 * written as temporary PNG files, collected in a list and deleted once saving finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Fakturki.Services;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using QRCoder;

namespace PrinoNex.Services;

/// <summary>
/// Profesjonalny renderer PDF oparty o MigraDoc. Nie używa WebView2 ani HTML.
/// </summary>
internal static class MigraDocInvoiceWriter
{
    /// <summary>
    /// Polish culture used for every "F2" and "0.##" amount, so numbers print with a comma decimal
    /// separator and no digit grouping, e.g. 1234.5 becomes "1234,50".
    /// </summary>
    private static readonly CultureInfo Pl = new("pl-PL");
    /// <summary>
    /// Default appearance, also used for a null, blank or unrecognised template name. The arguments
    /// follow the InvoicePdfAppearance order: 12pt body, 20pt centred title, 9pt table text, 9.5pt
    /// headers, 2.7cm QR codes, 22pt side margins and a 28pt top margin.
    /// </summary>
    private static readonly InvoicePdfAppearance ClassicAppearance = new(
        "Classic",
        Colors.Black,
        Colors.White,
        Colors.Black,
        new Color(75, 85, 99),
        new Color(239, 246, 255),
        12,
        20,
        ParagraphAlignment.Center,
        9,
        9.5,
        2.7,
        22,
        28);

    /// <summary>
    /// Thread-static, so concurrent Write calls on different threads each keep their own appearance
    /// instead of overwriting a shared one.
    /// </summary>
    [ThreadStatic]
    private static InvoicePdfAppearance? _appearance;

    /// <summary>
    /// Every colour and size lookup goes through here. When no appearance is set, as outside Write
    /// or after its finally block, Classic values are returned.
    /// </summary>
    private static InvoicePdfAppearance Appearance => _appearance ?? ClassicAppearance;
    private static Color BorderColor => Appearance.BorderColor;
    private static Color HeaderBackground => Appearance.HeaderBackground;
    private static Color Muted => Appearance.Muted;
    private static Color AccentBackground => Appearance.AccentBackground;


    /// <summary>
    /// The name is trimmed and lowercased before matching, so " MODERN " selects Modern. The
    /// TemplateId strings inside the records are compared case-sensitively elsewhere ("Classic",
    /// "Modern", "Compact"), so any new template must keep its id spelled exactly as the checks
    /// expect.
    /// </summary>
    private static InvoicePdfAppearance SelectAppearance(string? template) => (template?.Trim().ToLowerInvariant()) switch
    {
        "modern" => new InvoicePdfAppearance("Modern", new Color(148, 163, 184), new Color(32, 78, 65), Colors.White, new Color(71, 85, 105), new Color(235, 231, 222), 11, 22, ParagraphAlignment.Left, 9, 9.5, 2.5, 22, 30),
        "compact" => new InvoicePdfAppearance("Compact", new Color(100, 116, 139), new Color(15, 23, 42), Colors.White, new Color(71, 85, 105), new Color(241, 245, 249), 10, 17, ParagraphAlignment.Left, 8, 8.5, 2.1, 18, 20),
        _ => ClassicAppearance
    };

    /// <summary>
    /// Returns the path it was given. The KSeF hash and environment matter only when
    /// ksefVisualization is true and the hash is non-blank. A non-blank offline certificate URL
    /// adds a third QR card.
    /// </summary>
    public static string Write(Fakturki.Models.Faktura invoice, string path, bool ksefVisualization, string ksefInvoiceHash, string ksefEnvironment, string template = "Classic", bool showPaymentQrCode = true, string? offlineCertificateVerificationUrl = null)
    {
        // Must be set before CreateDocument, because margins, body font size and footer colour are
        // read from Appearance while the document is created.
        _appearance = SelectAppearance(template);
        // MigraDocCore reads the QR images through ImageSharp, which it is told once.
        ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
        // A bare file name has no directory part, so the folder creation is skipped and the file
        // is written relative to the current directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // Filled by AddQrCard. The document refers to the QR images by file path, so the files are
        // kept until after rendering and saving and are removed in the finally block.
        var temporaryImages = new List<string>();
        try
        {
            // The steps below append to the same section in order, so reordering the calls
            // reorders the page. AddSummary must run before AddPaymentAndQr because for
            // corrections it returns the table that the payment block is nested into.
            var document = CreateDocument();
            var section = document.LastSection;
            var layout = SelectLayout(invoice);
            AddTitle(section, invoice, ksefVisualization);
            // Modern and Compact show the number and dates inside AddDesignedHeader instead of
            // this separate metadata table.
            if (Appearance.TemplateId == "Classic") AddInvoiceMetadata(section, invoice);
            AddParties(section, invoice, layout);
            AddItems(section, invoice, layout);
            AddSettlements(section, invoice);
            var correctionSummary = AddSummary(section, invoice, layout);
            AddPaymentAndQr(section, invoice, ksefVisualization, ksefInvoiceHash, ksefEnvironment, temporaryImages, layout, correctionSummary, showPaymentQrCode, offlineCertificateVerificationUrl);

            // The true argument asks for Unicode text output, which the Polish diacritics in the
            // labels and data rely on.
            var renderer = new PdfDocumentRenderer(true) { Document = document };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(path);
            return path;
        }
        finally
        {
            // Each delete failure is swallowed, so a locked or already-removed temp file cannot
            // replace the saved path or hide an exception thrown by rendering.
            foreach (var image in temporaryImages)
                try { File.Delete(image); } catch { }
            // Cleared so a later call on the same thread falls back to Classic instead of
            // inheriting this call's template.
            _appearance = null;
        }
    }

    /// <summary>
    /// Estimates how many table rows the invoice needs and picks spacing to match. For example, a
    /// price correction with 3 items gives 3×3=9 rows, plus 1 deposit row, plus 100 characters of
    /// notes giving (100+44)/45=3 rows, for a total of 13. That exceeds 12, so the tight layout is
    /// chosen.
    /// </summary>
    private static InvoiceLayout SelectLayout(Fakturki.Models.Faktura invoice)
    {
        int itemRows = invoice.Pozycje?.Count ?? 0;
        int additionalRows = (invoice.PozycjeKaucji?.Count ?? 0) + (invoice.DodatkoweRozliczenia?.Count ?? 0);
        // Notes count as one row per 45 characters, rounded up: 45 characters give 1 row and 46
        // give 2. Blank notes count as zero.
        int notesRows = string.IsNullOrWhiteSpace(invoice.Uwagi) ? 0 : Math.Max(1, (invoice.Uwagi.Length + 44) / 45);
        // A price correction prints each item three times (before, after, difference). A
        // buyer-data correction prints no item tables, yet it still counts its items once.
        int itemSections = invoice.CzyKorekta && !invoice.CzyKorektaDanychNabywcy ? 3 : 1;
        int estimatedRows = itemRows * itemSections + additionalRows + notesRows;

        // The arguments are PartiesAfter, ItemsBefore, SummaryBefore, PaymentBefore and
        // SignaturesBefore, in points. Up to 6 rows spreads the page out, 7 to 12 is medium, and
        // anything longer compresses gaps to a few points.
        return estimatedRows switch
        {
            <= 6 => new InvoiceLayout(18, 20, 16, 24, 10),
            <= 12 => new InvoiceLayout(12, 12, 10, 14, 6),
            _ => new InvoiceLayout(7, 4, 6, 8, 2)
        };
    }

    /// <summary>
    /// Creates the document and its single section. AddTitle and the later steps add to
    /// document.LastSection, which is this section.
    /// </summary>
    private static Document CreateDocument()
    {
        var document = new Document { Info = { Author = "Dukaton" } };
        // Sets the base style, so every paragraph without its own size inherits the appearance's
        // body font size.
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = "Segoe UI";
        normal.Font.Size = Appearance.BodyFontSize;

        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromPoint(Appearance.PageTopMargin);
        // The bottom margin and footer distance are fixed for all templates. Only the top and side
        // margins vary.
        section.PageSetup.BottomMargin = Unit.FromPoint(20);
        section.PageSetup.LeftMargin = Unit.FromPoint(Appearance.PageHorizontalMargin);
        section.PageSetup.RightMargin = Unit.FromPoint(Appearance.PageHorizontalMargin);
        section.PageSetup.FooterDistance = Unit.FromPoint(10);

        // Right-aligned page footer with a page field and a page-count field, so it reads "Strona
        // n z m" on each page once rendered.
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.Format.Font.Name = "Segoe UI";
        footer.Format.Font.Size = 8;
        footer.Format.Font.Color = Muted;
        footer.AddText("Strona ");
        footer.AddPageField();
        footer.AddText(" z ");
        footer.AddNumPagesField();
        return document;
    }

    private static void AddTitle(Section section, Fakturki.Models.Faktura invoice, bool ksefVisualization)
    {
        // Classic gets a plain title paragraph plus an optional KSeF line, while other templates
        // draw a table header. The correction references and the buyer-data block further down are
        // shared by all templates.
        if (Appearance.TemplateId == "Classic")
        {
            var title = section.AddParagraph(invoice.CzyKorekta ? "FAKTURA KORYGUJĄCA" : "FAKTURA VAT");
            title.Format.Font.Size = Appearance.TitleFontSize;
            title.Format.Font.Bold = true;
            title.Format.Alignment = Appearance.TitleAlignment;
            title.Format.SpaceAfter = Unit.FromPoint(13);

            if (ksefVisualization)
            {
                // With visualization on but no KSeF number yet, the line states the offline
                // issuing mode instead of an empty number.
                var ksefNumber = string.IsNullOrWhiteSpace(invoice.NumerKSeF)
                    ? "Tryb wystawienia: OFFLINE"
                    : $"Numer KSeF: {invoice.NumerKSeF}";
                var ksefParagraph = section.AddParagraph(ksefNumber);
                ksefParagraph.Format.Alignment = ParagraphAlignment.Center;
                ksefParagraph.Format.Font.Size = 8;
                ksefParagraph.Format.Font.Color = Muted;
                ksefParagraph.Format.SpaceAfter = Unit.FromPoint(15);
            }
        }
        else
        {
            AddDesignedHeader(section, invoice, ksefVisualization);
        }

        if (invoice.CzyKorekta)
        {
            // The corrected invoice's date is appended only when present, e.g. " z dnia
            // 05.03.2024". Otherwise only the number is printed.
            var date = invoice.DataWystawieniaFakturyKorygowanej.HasValue
                ? $" z dnia {invoice.DataWystawieniaFakturyKorygowanej:dd.MM.yyyy}"
                : string.Empty;
            var correctionParagraph = section.AddParagraph($"Dotyczy faktury: {invoice.NumerFakturyKorygowanej}{date}");
            correctionParagraph.Format.Alignment = ParagraphAlignment.Center;
            correctionParagraph.Format.Font.Bold = true;
            correctionParagraph.Format.Font.Size = 11;
            var reasonParagraph = section.AddParagraph($"Powód korekty: {invoice.PowodKorekty}");
            reasonParagraph.Format.Alignment = ParagraphAlignment.Center;
            reasonParagraph.Format.SpaceAfter = Unit.FromPoint(5);

            if (!string.IsNullOrWhiteSpace(invoice.OpisZmianFormalnych))
            {
                var changedDataParagraph = section.AddParagraph("Zmienione dane:");
                changedDataParagraph.Format.Alignment = ParagraphAlignment.Center;
                changedDataParagraph.Format.Font.Bold = true;
                changedDataParagraph.Format.SpaceBefore = Unit.FromPoint(3);

                // Splitting on '\n' with trimming also strips a trailing '\r' from Windows line
                // endings, and RemoveEmptyEntries drops blank lines. Each change becomes its own
                // centred 9pt paragraph.
                var changes = invoice.OpisZmianFormalnych
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var change in changes)
                {
                    var paragraph = section.AddParagraph(change);
                    paragraph.Format.Alignment = ParagraphAlignment.Center;
                    paragraph.Format.Font.Size = 9;
                }
                // Overrides the 5pt spacing set earlier, so the reason, the heading and the list
                // of changes sit closer together when a list follows.
                reasonParagraph.Format.SpaceAfter = Unit.FromPoint(2);
                changedDataParagraph.Format.SpaceAfter = Unit.FromPoint(1);
            }

            if (!string.IsNullOrWhiteSpace(invoice.NumerKsefFakturyKorygowanej))
            {
                var ksefParagraph = section.AddParagraph($"Numer KSeF faktury korygowanej: {invoice.NumerKsefFakturyKorygowanej}");
                ksefParagraph.Format.Alignment = ParagraphAlignment.Center;
                ksefParagraph.Format.Font.Size = 8;
                ksefParagraph.Format.Font.Color = Muted;
                ksefParagraph.Format.SpaceAfter = Unit.FromPoint(5);
            }
        }

        // For a buyer-data correction, the old and new buyer data are printed side by side.
        // AddRow's default rightFrom of int.MaxValue keeps both columns left-aligned. The new
        // buyer may be null, in which case blank name, NIP and address lines appear.
        if (invoice.CzyKorektaDanychNabywcy)
        {
            section.AddParagraph("Korygowane dane nabywcy").Format.Font.Bold = true;
            var table = AddTable(section, new[] { 9.3, 9.3 }, "Przed korektą", "Po korekcie");
            AddRow(table, new[]
            {
                $"{invoice.NabywcaNazwaPrzedKorekta}\nNIP: {invoice.NabywcaNipPrzedKorekta}\n{AddressFormatter.FormatForDisplay(invoice.NabywcaAdresPrzedKorekta)}",
                $"{invoice.Nabywca?.Nazwa}\nNIP: {invoice.Nabywca?.NIP}\n{AddressFormatter.FormatForDisplay(invoice.Nabywca?.Adres)}"
            }, int.MaxValue);
        }
    }



    /// <summary>
    /// Builds the header for Modern and Compact as a two-column table: the type and number on the
    /// left, the dates on the right. Both width pairs add up to 19.6cm (8.2+11.4 and 11.2+8.4).
    /// Compact shades the row and adds a thick left border, while Modern draws a coloured bottom
    /// rule under both cells.
    /// </summary>
    private static void AddDesignedHeader(Section section, Fakturki.Models.Faktura invoice, bool ksefVisualization)
    {
        bool compact = Appearance.TemplateId == "Compact";
        var table = section.AddTable();
        table.AddColumn(Unit.FromCentimeter(compact ? 8.2 : 11.2));
        table.AddColumn(Unit.FromCentimeter(compact ? 11.4 : 8.4));
        var row = table.AddRow();
        row.TopPadding = Unit.FromPoint(compact ? 10 : 2);
        row.BottomPadding = Unit.FromPoint(compact ? 10 : 12);
        if (compact)
        {
            row.Shading.Color = Appearance.HeaderBackground;
            row.Cells[0].Borders.Left.Width = Unit.FromPoint(8);
            row.Cells[0].Borders.Left.Color = new Color(37, 99, 235);
        }

        var titleCell = row.Cells[0];
        var heading = titleCell.AddParagraph(invoice.CzyKorekta ? "FAKTURA KORYGUJĄCA" : "FAKTURA VAT");
        heading.Format.Font.Bold = true;
        heading.Format.Font.Size = 9;
        heading.Format.Font.Color = compact ? Colors.White : new Color(32, 78, 65);
        // A null number prints as an empty, but still sized, paragraph.
        var number = titleCell.AddParagraph(invoice.Numer ?? string.Empty);
        number.Format.Font.Bold = true;
        number.Format.Font.Size = compact ? 20 : 27;
        number.Format.Font.Color = compact ? Colors.White : Colors.Black;
        number.Format.SpaceBefore = Unit.FromPoint(4);

        var cell = row.Cells[1];
        AddCellLines(cell, ParagraphAlignment.Right, compact ? 9 : 10,
            ($"Data wystawienia: {invoice.DataWystawienia:dd.MM.yyyy}", true),
            ($"Data sprzedaży: {invoice.DataSprzedazy:dd.MM.yyyy}", false),
            ("Miejsce: " + invoice.MiejsceWystawienia, false),
            ($"Termin: {invoice.TerminPlatnosci:dd.MM.yyyy}", false),
            ("Waluta: " + invoice.Waluta, false));
        // Compact paints the date lines white to stand out against the shaded header row.
        cell.Format.Font.Color = compact ? Colors.White : Colors.Black;

        if (!compact)
        {
            row.Cells[0].Borders.Bottom.Width = Unit.FromPoint(2.4);
            row.Cells[1].Borders.Bottom.Width = Unit.FromPoint(2.4);
            row.Cells[0].Borders.Bottom.Color = new Color(32, 78, 65);
            row.Cells[1].Borders.Bottom.Color = new Color(32, 78, 65);
        }

        if (ksefVisualization)
        {
            var ksefRow = table.AddRow();
            // MergeRight = 1 makes the KSeF line span both header columns, right-aligned under the
            // dates.
            ksefRow.Cells[0].MergeRight = 1;
            ksefRow.Cells[0].Borders.Visible = false;
            var ksefNumber = string.IsNullOrWhiteSpace(invoice.NumerKSeF)
                ? "Tryb wystawienia: OFFLINE"
                : $"Numer KSeF: {invoice.NumerKSeF}";
            SetCell(ksefRow.Cells[0], ksefNumber, false, ParagraphAlignment.Right);
            ksefRow.Cells[0].Format.Font.Size = 8;
            ksefRow.Cells[0].Format.Font.Color = Muted;
        }

        table.Format.SpaceAfter = Unit.FromPoint(compact ? 14 : 24);
    }
    /// <summary>
    /// Classic-only block: the number, place and sale date on the left, and the issue date, due
    /// date and payment method on the right.
    /// </summary>
    private static void AddInvoiceMetadata(Section section, Fakturki.Models.Faktura invoice)
    {
        var metadataTable = section.AddTable();
        metadataTable.AddColumn(Unit.FromCentimeter(9.8));
        metadataTable.AddColumn(Unit.FromCentimeter(9.8));

        var metadataRow = metadataTable.AddRow();
        SetCell(metadataRow.Cells[0], $"Numer: {invoice.Numer}\nMiejsce wystawienia: {invoice.MiejsceWystawienia}\nData wykonania usługi: {invoice.DataSprzedazy:dd/MM/yyyy}");
        // The payment term is the whole-day difference between the due date and the issue date.
        // For example, issued on the 1st and due on the 15th prints "(14 dni)", while 0 prints
        // "natychmiast".
        int paymentDays = (invoice.TerminPlatnosci - invoice.DataWystawienia).Days;
        SetCell(metadataRow.Cells[1], $"Data wystawienia: {invoice.DataWystawienia:dd/MM/yyyy}\nTermin płatności: {invoice.TerminPlatnosci:dd/MM/yyyy} ({(paymentDays == 0 ? "natychmiast" : $"{paymentDays} dni")})\nForma płatności: {invoice.RodzajPlatnosci}", false, ParagraphAlignment.Right);
        SetExactLineSpacing(metadataRow.Cells[0], 21.5);
        SetExactLineSpacing(metadataRow.Cells[1], 21.5);
        metadataTable.Format.SpaceBefore = Unit.FromPoint(7);
        // Corrections use a larger SpaceAfter value (51pt) than standard invoices (39pt).
        metadataTable.Format.SpaceAfter = Unit.FromPoint(invoice.CzyKorekta ? 51 : 39);
    }

    /// <summary>
    /// Classic puts the seller on the left and the buyer right-aligned on the right. The buyer
    /// fields use null-conditional access, so a missing buyer still yields its labelled lines,
    /// while the seller is dereferenced directly.
    /// </summary>
    private static void AddParties(Section section, Fakturki.Models.Faktura invoice, InvoiceLayout layout)
    {
        if (Appearance.TemplateId != "Classic")
        {
            AddDesignedParties(section, invoice, layout);
            return;
        }

        var parties = section.AddTable();
        parties.AddColumn(Unit.FromCentimeter(9.8));
        parties.AddColumn(Unit.FromCentimeter(9.8));
        var row = parties.AddRow();
        row.Cells[0].VerticalAlignment = VerticalAlignment.Top;
        row.Cells[1].VerticalAlignment = VerticalAlignment.Top;

        // The overload without a font size keeps the body size, and each line gets the 21.5pt
        // exact spacing set in AddCellLines.
        AddCellLines(row.Cells[0], ParagraphAlignment.Left,
            ("Sprzedawca", true),
            (invoice.Sprzedawca.Nazwa, false),
            (AddressFormatter.FormatForDisplay(invoice.Sprzedawca.Adres), false),
            ("NIP: " + invoice.Sprzedawca.NIP, false),
            (invoice.Sprzedawca.Bank, false),
            ("Konto: " + FormatAccount(invoice.Sprzedawca.Konto), false));

        AddCellLines(row.Cells[1], ParagraphAlignment.Right,
            ("Nabywca", true),
            (invoice.Nabywca?.Nazwa, false),
            (AddressFormatter.FormatForDisplay(invoice.Nabywca?.Adres), false),
            ("NIP: " + invoice.Nabywca?.NIP, false));
        parties.Format.SpaceAfter = Unit.FromPoint(layout.PartiesAfter);
    }

    /// <summary>
    /// Two party cards separated by a 0.5cm gutter column (9.55+0.5+9.55 = 19.6cm). Compact draws
    /// shaded, fully bordered boxes, while Modern draws only a thick coloured left border.
    /// </summary>
    private static void AddDesignedParties(Section section, Fakturki.Models.Faktura invoice, InvoiceLayout layout)
    {
        bool compact = Appearance.TemplateId == "Compact";
        var parties = section.AddTable();
        parties.AddColumn(Unit.FromCentimeter(9.55));
        parties.AddColumn(Unit.FromCentimeter(0.5));
        parties.AddColumn(Unit.FromCentimeter(9.55));
        var row = parties.AddRow();
        var left = row.Cells[0];
        var right = row.Cells[2];
        left.VerticalAlignment = right.VerticalAlignment = VerticalAlignment.Top;
        if (compact)
        {
            left.Shading.Color = new Color(248, 250, 252);
            right.Shading.Color = new Color(248, 250, 252);
            left.Borders.Width = right.Borders.Width = Unit.FromPoint(.7);
            left.Borders.Color = right.Borders.Color = BorderColor;
            left.Format.LeftIndent = right.Format.LeftIndent = Unit.FromPoint(8);
            left.Format.RightIndent = right.Format.RightIndent = Unit.FromPoint(8);
            row.TopPadding = Unit.FromPoint(8);
            row.BottomPadding = Unit.FromPoint(8);
        }
        else
        {
            left.Borders.Left.Width = right.Borders.Left.Width = Unit.FromPoint(2.2);
            left.Borders.Left.Color = right.Borders.Left.Color = new Color(32, 78, 65);
            left.Format.LeftIndent = right.Format.LeftIndent = Unit.FromPoint(11);
        }
        AddCellLines(left, ParagraphAlignment.Left, compact ? 9 : 10,
            ("SPRZEDAWCA", true), (invoice.Sprzedawca.Nazwa, true),
            (AddressFormatter.FormatForDisplay(invoice.Sprzedawca.Adres), false),
            ("NIP " + invoice.Sprzedawca.NIP, true),
            (invoice.Sprzedawca.Bank, false), ("Konto: " + FormatAccount(invoice.Sprzedawca.Konto), false));
        AddCellLines(right, ParagraphAlignment.Left, compact ? 9 : 10,
            ("NABYWCA", true), (invoice.Nabywca?.Nazwa, true),
            (AddressFormatter.FormatForDisplay(invoice.Nabywca?.Adres), false),
            ("NIP " + invoice.Nabywca?.NIP, true));
        // Overrides the 21.5pt line spacing that AddCellLines applied, so Compact gets 14pt and
        // Modern 18pt. It must run after the lines are added.
        SetExactLineSpacing(left, compact ? 14 : 18);
        SetExactLineSpacing(right, compact ? 14 : 18);
        // Compact uses a fixed 10pt. Modern uses the layout value, but never less than 14pt.
        parties.Format.SpaceAfter = Unit.FromPoint(compact ? 10 : Math.Max(14, layout.PartiesAfter));
    }
    /// <summary>
    /// Chooses what to print in the item area, checked in order. A buyer-data correction or a
    /// correction with formal changes prints a "no change" note. A correction with items prints the
    /// before, after and difference tables. A correction without items prints a short note. Any
    /// other invoice prints the regular item table.
    /// </summary>
    private static void AddItems(Section section, Fakturki.Models.Faktura invoice, InvoiceLayout layout)
    {
        AddVerticalSpace(section, layout.ItemsBefore);
        if (invoice.CzyKorektaDanychNabywcy)
        {
            var noChange = section.AddParagraph("Korekta nie zmienia pozycji ani wartości faktury.");
            noChange.Format.Font.Bold = true;
            noChange.Format.Font.Color = Muted;
            noChange.Format.SpaceAfter = Unit.FromPoint(5);
            return;
        }


        if (invoice.CzyKorekta && !string.IsNullOrWhiteSpace(invoice.OpisZmianFormalnych))
        {
            var noChange = section.AddParagraph("Korekta nie zmienia pozycji ani wartości faktury.");
            noChange.Format.Font.Bold = true;
            noChange.Format.Font.Color = Muted;
            noChange.Format.SpaceAfter = Unit.FromPoint(5);
            return;
        }

        if (invoice.CzyKorekta && invoice.Pozycje.Any())
        {
            // The first item decides for the whole correction whether the price column holds gross
            // or net prices.
            bool gross = invoice.Pozycje.First().CzyCenaBrutto;
            AddCorrectionStateTable(section, invoice.Pozycje, true, gross, "PRZED KOREKTĄ");
            AddCorrectionStateTable(section, invoice.Pozycje, false, gross, "PO KOREKCIE");

            var differenceHeading = section.AddParagraph("WARTOŚĆ KOREKTY");
            differenceHeading.Format.Font.Bold = true;
            differenceHeading.Format.SpaceBefore = Unit.FromPoint(11);
            differenceHeading.Format.SpaceAfter = Unit.FromPoint(5);

            // Five columns totalling 17.7cm. The difference table shows no quantity or price, only
            // value changes per item.
            var differenceTable = AddTable(section,
                new[] { 6.0, 2.925, 2.925, 2.925, 2.925 },
                "Nazwa", "Netto", "VAT %", "VAT", "Brutto");
            differenceTable.TopPadding = Unit.FromPoint(2);
            differenceTable.BottomPadding = Unit.FromPoint(2);
            foreach (var item in invoice.Pozycje)
            {
                // Each difference is after minus before. For example, a net value of 100.00 before
                // and 80.00 after prints -20,00, and its gross is the rounded net plus VAT
                // difference.
                decimal net = item.WartoscNettoKorekty(false) - item.WartoscNettoKorekty(true);
                decimal vat = item.VatKorekty(false) - item.VatKorekty(true);
                // A rightFrom of 1 left-aligns only the name and right-aligns every numeric
                // column.
                AddRow(differenceTable, new[]
                {
                    item.Nazwa ?? string.Empty, Round(net).ToString("F2", Pl), $"{item.StawkaVat:0.##}%",
                    Round(vat).ToString("F2", Pl), Round(net + vat).ToString("F2", Pl)
                }, 1);
            }
            AddCorrectionDifferenceTotals(differenceTable, invoice.Pozycje);
            return;
        }
        if (invoice.CzyKorekta)
        {
            section.AddParagraph("Korekta nie obejmuje pozycji towarowych.").Format.Font.Color = Muted;
            return;
        }

        // The first item decides the price header. An empty item list falls back to net prices and
        // produces a header-only table.
        bool grossPrice = invoice.Pozycje.FirstOrDefault()?.CzyCenaBrutto ?? false;
        string priceHeader = grossPrice ? "Cena brutto" : "Cena netto";
        var table = AddTable(section,
            new[] { 6.86, 1.57, 2.94, 2.16, 1.57, 1.96, 2.55 },
            "Nazwa", "Ilość", priceHeader, "Netto", "VAT %", "VAT", "Brutto");

        foreach (var item in invoice.Pozycje)
        {
            AddRow(table, new[]
            {
                item.Nazwa ?? "",
                item.Ilosc.ToString("0.##", Pl),
                Round(item.CenaZrodlowa).ToString("F2", Pl),
                Round(item.WartoscNetto).ToString("F2", Pl),
                $"{item.StawkaVat:0.##}%",
                Round(item.Vat).ToString("F2", Pl),
                Round(item.WartoscBrutto).ToString("F2", Pl)
            }, 1);
        }
    }

    /// <summary>
    /// Prints one state of a correction. The before flag selects the quantities, prices and
    /// per-item values before or after the correction, and the gross flag selects gross or net
    /// prices. Per-rate subtotals and a grand total are appended at the end.
    /// </summary>
    private static void AddCorrectionStateTable(
        Section section,
        IEnumerable<Fakturki.Models.PozycjaFaktury> positions,
        bool before,
        bool gross,
        string title)
    {
        var heading = section.AddParagraph(title);
        heading.Format.Font.Bold = true;
        heading.Format.SpaceBefore = Unit.FromPoint(before ? 0 : 11);
        heading.Format.SpaceAfter = Unit.FromPoint(5);

        // Eight columns totalling 17.7cm. The totals rows rely on Netto, VAT %, VAT and Brutto
        // sitting at indexes 4 to 7.
        var table = AddTable(
            section,
            new[] { 5.40, 1.50, 1.20, 2.00, 2.10, 1.20, 2.00, 2.30 },
            "Nazwa", "Ilość", "J.m.", gross ? "Cena brutto" : "Cena netto", "Netto", "VAT %", "VAT", "Brutto");
        table.TopPadding = Unit.FromPoint(2);
        table.BottomPadding = Unit.FromPoint(2);

        foreach (var item in positions)
        {
            decimal quantity = before ? item.IloscPrzedKorekta : item.IloscPoKorekcie;
            decimal price = gross
                ? (before ? item.CenaBruttoPrzedKorekta : item.CenaBruttoPoKorekcie)
                : (before ? item.CenaNettoPrzedKorekta : item.CenaNettoPoKorekcie);
            decimal net = item.WartoscNettoKorekty(before);
            decimal vat = item.VatKorekty(before);
            AddRow(table, new[]
            {
                item.Nazwa ?? "",
                quantity.ToString("0.##", Pl),
                item.JednostkaMiary ?? "szt",
                Round(price).ToString("F2", Pl),
                Round(net).ToString("F2", Pl),
                $"{item.StawkaVat:0.##}%",
                Round(vat).ToString("F2", Pl),
                Round(net + vat).ToString("F2", Pl)
            }, 1);
        }
        AddCorrectionStateTotals(table, positions, before);
    }

    /// <summary>
    /// Adds one subtotal row per VAT rate, highest rate first, then a shaded RAZEM row. The label
    /// cell merges the first four columns (name, quantity, unit, price), so the values land under
    /// the Netto, VAT %, VAT and Brutto headers.
    /// </summary>
    private static void AddCorrectionStateTotals(
        Table table,
        IEnumerable<Fakturki.Models.PozycjaFaktury> positions,
        bool before)
    {
        const int labelColumns = 4;
        // Materialised once, so the grouping and the grand totals enumerate the same snapshot of
        // positions.
        var items = positions.ToList();
        foreach (var group in items.GroupBy(x => x.StawkaVat).OrderByDescending(x => x.Key))
        {
            // Subtotals round the sum of unrounded item values, so they can differ from adding the
            // rounded row figures. For example, two items with 0.005 VAT each show 0,01 per row
            // (rounded away from zero), but the subtotal shows Round(0.010) = 0,01.
            decimal net = Round(group.Sum(x => x.WartoscNettoKorekty(before)));
            decimal vat = Round(group.Sum(x => x.VatKorekty(before)));
            var row = table.AddRow();
            row.Cells[0].MergeRight = labelColumns - 1;
            SetCell(row.Cells[0], $"Suma dla stawki {group.Key:0.##}%", false, ParagraphAlignment.Right);
            SetCell(row.Cells[4], net.ToString("F2", Pl), false, ParagraphAlignment.Right);
            SetCell(row.Cells[5], $"{group.Key:0.##}%", false, ParagraphAlignment.Right);
            SetCell(row.Cells[6], vat.ToString("F2", Pl), false, ParagraphAlignment.Right);
            // The gross subtotal is built from the already-rounded net and VAT, so it always
            // equals their visible sum.
            SetCell(row.Cells[7], Round(net + vat).ToString("F2", Pl), false, ParagraphAlignment.Right);
        }

        decimal totalNet = Round(items.Sum(x => x.WartoscNettoKorekty(before)));
        decimal totalVat = Round(items.Sum(x => x.VatKorekty(before)));
        var total = table.AddRow();
        total.Cells[0].MergeRight = labelColumns - 1;
        SetCell(total.Cells[0], "RAZEM", true, ParagraphAlignment.Right);
        SetCell(total.Cells[4], totalNet.ToString("F2", Pl), true, ParagraphAlignment.Right);
        // The rate column holds "x" because the grand total mixes rates.
        SetCell(total.Cells[5], "x", true, ParagraphAlignment.Center);
        SetCell(total.Cells[6], totalVat.ToString("F2", Pl), true, ParagraphAlignment.Right);
        SetCell(total.Cells[7], Round(totalNet + totalVat).ToString("F2", Pl), true, ParagraphAlignment.Right);
        total.Shading.Color = AccentBackground;
    }

    /// <summary>
    /// Appends per-rate and grand totals to the five-column difference table. Each figure is the
    /// after-minus-before change. The label sits in the name column without merging, and the grand
    /// total uses "x" for the rate.
    /// </summary>
    private static void AddCorrectionDifferenceTotals(
        Table table,
        IEnumerable<Fakturki.Models.PozycjaFaktury> positions)
    {
        var items = positions.ToList();
        foreach (var group in items.GroupBy(x => x.StawkaVat).OrderByDescending(x => x.Key))
        {
            decimal net = Round(group.Sum(x => x.WartoscNettoKorekty(false) - x.WartoscNettoKorekty(true)));
            decimal vat = Round(group.Sum(x => x.VatKorekty(false) - x.VatKorekty(true)));
            AddRow(table, new[]
            {
                $"Suma dla stawki {group.Key:0.##}%", net.ToString("F2", Pl),
                $"{group.Key:0.##}%", vat.ToString("F2", Pl), Round(net + vat).ToString("F2", Pl)
            }, 1);
        }

        decimal totalNet = Round(items.Sum(x => x.WartoscNettoKorekty(false) - x.WartoscNettoKorekty(true)));
        decimal totalVat = Round(items.Sum(x => x.VatKorekty(false) - x.VatKorekty(true)));
        var total = table.AddRow();
        SetCell(total.Cells[0], "RAZEM", true, ParagraphAlignment.Left);
        SetCell(total.Cells[1], totalNet.ToString("F2", Pl), true, ParagraphAlignment.Right);
        SetCell(total.Cells[2], "x", true, ParagraphAlignment.Right);
        SetCell(total.Cells[3], totalVat.ToString("F2", Pl), true, ParagraphAlignment.Right);
        SetCell(total.Cells[4], Round(totalNet + totalVat).ToString("F2", Pl), true, ParagraphAlignment.Right);
        total.Shading.Color = AccentBackground;
    }

    /// <summary>
    /// Prints the off-VAT settlement table of charges versus deductions. It returns without output
    /// when there are no deposit items, no aggregate packaging values above zero and no additional
    /// settlements.
    /// </summary>
    private static void AddSettlements(Section section, Fakturki.Models.Faktura invoice)
    {
        if (!(invoice.PozycjeKaucji?.Any() == true
            || invoice.WartoscOpakowanWydanych > 0 || invoice.WartoscOpakowanZwroconych > 0
            || invoice.DodatkoweRozliczenia?.Any() == true))
        {
            return;
        }

        var heading = section.AddParagraph("ROZLICZENIE (POZA VAT)");
        heading.Format.Font.Bold = true;
        heading.Format.Font.Size = 10;
        heading.Format.SpaceBefore = Unit.FromPoint(5);
        heading.Format.SpaceAfter = Unit.FromPoint(4);

        // A blank currency is shown as PLN. Any other currency is trimmed and uppercased for the
        // column headers.
        string currency = string.IsNullOrWhiteSpace(invoice.Waluta) ? "PLN" : invoice.Waluta.Trim().ToUpperInvariant();
        var charges = new List<(string Reason, decimal Amount)>();
        var deductions = new List<(string Reason, decimal Amount)>();
        foreach (var item in invoice.PozycjeKaucji ?? new List<Fakturki.Models.PozycjaKaucji>())
        {
            // Only an operation type equal to "Wydane", ignoring case and surrounding spaces,
            // counts as a charge. Any other value, including null, is listed as a returned
            // deposit, i.e. a deduction.
            bool issued = string.Equals(item.RodzajOperacji?.Trim(), "Wydane", StringComparison.OrdinalIgnoreCase);
            // The capacity carries its own leading space and trailing comma, so an empty capacity
            // leaves no stray punctuation in the reason text.
            string capacity = string.IsNullOrWhiteSpace(item.Pojemnosc) ? string.Empty : $" {item.Pojemnosc.Trim()},";
            // The reason text shows quantity × unit deposit, while the amount column takes the
            // item's own Wartosc value.
            string reason = $"{(issued ? "Kaucja" : "Zwrot kaucji")}: {item.RodzajOpakowania}{capacity} {item.Ilosc:0.##} szt. x {item.KaucjaJednostkowa:F2} {currency}";
            (issued ? charges : deductions).Add((reason, item.Wartosc));
        }

        // Aggregate packaging values are used only when no detailed deposit items exist, so the
        // same deposits are not listed twice.
        if (invoice.PozycjeKaucji?.Any() != true && invoice.WartoscOpakowanWydanych > 0)
            charges.Add(("Kaucja za wydane opakowania zwrotne", invoice.WartoscOpakowanWydanych));

        if (invoice.PozycjeKaucji?.Any() != true && invoice.WartoscOpakowanZwroconych > 0)
            deductions.Add(("Zwrot kaucji za zwrócone opakowania", invoice.WartoscOpakowanZwroconych));

        foreach (var item in invoice.DodatkoweRozliczenia ?? new List<Fakturki.Models.PozycjaDodatkowegoRozliczenia>())
            (item.CzyObciazenie ? charges : deductions).Add((item.Powod, item.Kwota));

        var table = AddTable(section, new double[] { 7.8, 2.0, 7.8, 2.0 },
            "Powód obciążenia", "Kwota (" + currency + ")", "Powód odliczenia", "Kwota (" + currency + ")");

        // Charges and deductions are paired row by row. For example, 3 charges and 1 deduction
        // give 3 rows, with empty deduction cells in the last two.
        int rows = Math.Max(charges.Count, deductions.Count);
        for (int i = 0; i < rows; i++)
        {
            // A nullable tuple tells a missing entry apart from a zero amount, so missing sides
            // print blank rather than "0,00".
            var charge = i < charges.Count ? charges[i] : default((string Reason, decimal Amount)?);
            var deduction = i < deductions.Count ? deductions[i] : default((string Reason, decimal Amount)?);
            AddRow(table, new[]
            {
                charge?.Reason ?? string.Empty, charge is null ? string.Empty : charge.Value.Amount.ToString("F2", Pl),
                deduction?.Reason ?? string.Empty, deduction is null ? string.Empty : deduction.Value.Amount.ToString("F2", Pl)
            }, 1);
        }

        // The totals add the amounts without rounding before formatting. With rightFrom 1, the
        // deduction reason column and the "Suma odliczeń" label are right-aligned too.
        var totals = AddRow(table, new[]
        {
            "Suma obciążeń", charges.Sum(x => x.Amount).ToString("F2", Pl),
            "Suma odliczeń", deductions.Sum(x => x.Amount).ToString("F2", Pl)
        }, 1);
        totals.Format.Font.Bold = true;
        totals.Shading.Color = AccentBackground;
    }
    /// <summary>
    /// For corrections, builds a before, after and difference table and returns it so the payment
    /// block can be nested inside. For other invoices, builds a totals block with notes and
    /// annotations and returns null.
    /// </summary>
    private static Table AddSummary(Section section, Fakturki.Models.Faktura invoice, InvoiceLayout layout)
    {
        AddVerticalSpace(section, layout.SummaryBefore);
        if (invoice.CzyKorekta)
        {
            decimal oldNet = Round(invoice.Pozycje.Sum(item => item.WartoscNettoKorekty(true)));
            decimal oldVat = Round(invoice.Pozycje.Sum(item => item.VatKorekty(true)));
            decimal newNet = Round(invoice.Pozycje.Sum(item => item.WartoscNettoKorekty(false)));
            decimal newVat = Round(invoice.Pozycje.Sum(item => item.VatKorekty(false)));

            decimal itemOld = Round(oldNet + oldVat);
            decimal itemNew = Round(newNet + newVat);
            // The amount due includes the deposit and additional-settlement balances of each
            // state. For example, item gross of 123.00 before and 61.50 after, with 10.00 of
            // issued deposits in both states, gives 133.00 and 71.50, a difference of -61.50.
            decimal oldDue = Round(itemOld
                + invoice.WartoscOpakowanWydanychPrzedKorekta - invoice.WartoscOpakowanZwroconychPrzedKorekta
                + invoice.SumaDodatkowychObciazenPrzedKorekta - invoice.SumaDodatkowychOdliczenPrzedKorekta);
            decimal newDue = Round(itemNew
                + invoice.WartoscOpakowanWydanych - invoice.WartoscOpakowanZwroconych
                + invoice.SumaDodatkowychObciazen - invoice.SumaDodatkowychOdliczen);

            var heading = section.AddParagraph("PODSUMOWANIE CAŁEJ FAKTURY");
            heading.Format.Font.Bold = true;
            heading.Format.SpaceAfter = Unit.FromPoint(5);
            // Keeps the heading on the same page as the table that follows it.
            heading.Format.KeepWithNext = true;
            var table = AddTable(section, new double[] { 5.2, 3.4, 3.4, 3.4, 4.2 },
                "Stan dokumentu", "Netto", "VAT", "Brutto", "Do zapłaty");
            var beforeRow = AddRow(table, new[] { "Przed korektą", Money(oldNet, invoice.Waluta), Money(oldVat, invoice.Waluta), Money(itemOld, invoice.Waluta), Money(oldDue, invoice.Waluta) }, 1);
            AddRow(table, new[] { "Po korekcie", Money(newNet, invoice.Waluta), Money(newVat, invoice.Waluta), Money(itemNew, invoice.Waluta), Money(newDue, invoice.Waluta) }, 1);
            var diffRow = AddRow(table, new[] { "Różnica (wartość korekty)", Money(newNet - oldNet, invoice.Waluta), Money(newVat - oldVat, invoice.Waluta), Money(itemNew - itemOld, invoice.Waluta), Money(newDue - oldDue, invoice.Waluta) }, 1);
            diffRow.Shading.Color = AccentBackground;
            diffRow.Format.Font.Bold = true;
            decimal due = Round(newDue - oldDue);
            // The sign of the difference picks the label: negative reads as a decrease, positive
            // as an increase, and zero uses a neutral label.
            string amountLabel = due < 0 ? "Kwota zmniejszenia słownie" : due > 0 ? "Kwota zwiększenia słownie" : "Wartość korekty słownie";
            var wordsRow = table.AddRow();
            wordsRow.Cells[0].MergeRight = 4;
            // The words are built from the absolute value, because the sign is already conveyed by
            // the label.
            SetCell(wordsRow.Cells[0], $"{amountLabel}: {NumberToWordsPL.Convert(Math.Abs(due))} {invoice.Waluta}", false, ParagraphAlignment.Right);
            wordsRow.Cells[0].Format.Font.Size = 9;
            if (!string.IsNullOrWhiteSpace(invoice.Uwagi))
            {
                var notesRow = table.AddRow();
                notesRow.Cells[0].MergeRight = 4;
                SetCell(notesRow.Cells[0], "Uwagi: " + invoice.Uwagi, false, ParagraphAlignment.Left);
            }
            var annotations = GetAnnotations(invoice);
            if (!string.IsNullOrWhiteSpace(annotations))
            {
                var annotationsRow = table.AddRow();
                annotationsRow.Cells[0].MergeRight = 4;
                SetCell(annotationsRow.Cells[0], "Adnotacje: " + annotations, false, ParagraphAlignment.Left);
                annotationsRow.Format.Font.Bold = true;
            }
            // Keeps the "before" row on one page with the rows after it. The base of 4 covers the
            // after row, the difference row, the words row and the payment wrapper row that
            // AddPaymentAndQr appends later. One more is added for each optional notes or
            // annotations row.
            beforeRow.KeepWith = 4 + (string.IsNullOrWhiteSpace(invoice.Uwagi) ? 0 : 1) + (string.IsNullOrWhiteSpace(annotations) ? 0 : 1);
            return table;
        }

        // Standard totals come straight from the model's sums. Gross is their unrounded sum, and
        // Money rounds each value when formatting.
        decimal net = invoice.SumaNetto;
        decimal vat = invoice.SumaVat;
        decimal gross = net + vat;

        // Three columns totalling 19.6cm: a notes and annotations cell that is merged downward,
        // the labels, and the values.
        var totals = section.AddTable();
        totals.AddColumn(Unit.FromCentimeter(9.3));
        totals.AddColumn(Unit.FromCentimeter(6.4));
        totals.AddColumn(Unit.FromCentimeter(3.9));

        var rows = new List<(string Label, string Value)>
        {
            ("Suma netto", Money(net, invoice.Waluta)),
            ("VAT", Money(vat, invoice.Waluta)),
            ("Brutto pozycji faktury", Money(gross, invoice.Waluta))
        };
        // The amount payable is listed separately, because it can differ from the item gross by
        // deposits and additional settlements.
        rows.Add(("Razem do zapłaty", Money(invoice.RazemDoZaplaty, invoice.Waluta)));
        for (int i = 0; i < rows.Count; i++)
        {
            var row = totals.AddRow();
            if (i == 0)
            {
                // MergeDown = 3 makes the first cell span all four total rows, so notes sit beside
                // the totals instead of pushing them down.
                row.Cells[0].MergeDown = rows.Count - 1;
                row.Cells[0].VerticalAlignment = VerticalAlignment.Top;
                string annotations = GetAnnotations(invoice);
                // Annotations are printed before notes. Each block appears only when non-blank,
                // and with neither block the merged cell stays empty.
                if (!string.IsNullOrWhiteSpace(annotations))
                {
                    if (!string.IsNullOrWhiteSpace(invoice.Uwagi))
                        AddCellLines(row.Cells[0], ParagraphAlignment.Left, 10,
                            ("Adnotacje", true),
                            (annotations, false),
                            ("Uwagi", true),
                            (invoice.Uwagi!, false));
                    else
                        AddCellLines(row.Cells[0], ParagraphAlignment.Left, 10,
                            ("Adnotacje", true),
                            (annotations, false));
                }
                else if (!string.IsNullOrWhiteSpace(invoice.Uwagi))
                    AddCellLines(row.Cells[0], ParagraphAlignment.Left, 10,
                        ("Uwagi", true),
                        (invoice.Uwagi!, false));
            }
            // Only the last row, the amount payable, is bold.
            SetCell(row.Cells[1], rows[i].Label, i == rows.Count - 1, ParagraphAlignment.Right);
            SetCell(row.Cells[2], rows[i].Value, i == rows.Count - 1, ParagraphAlignment.Right);
            row.Cells[1].Borders.Visible = false;
            row.Cells[2].Borders.Visible = false;
            if (i == rows.Count - 1)
            {
                row.Cells[1].Borders.Top.Width = Unit.FromPoint(0.8);
                row.Cells[2].Borders.Top.Width = Unit.FromPoint(0.8);
                // The payable row uses the accent colour in Classic. Other templates use the
                // header colours, white text and extra padding.
                var background = Appearance.TemplateId == "Classic" ? AccentBackground : HeaderBackground;
                row.Cells[1].Shading.Color = background;
                row.Cells[2].Shading.Color = background;
                if (Appearance.TemplateId != "Classic")
                {
                    row.Cells[1].Format.Font.Color = Appearance.HeaderForeground;
                    row.Cells[2].Format.Font.Color = Appearance.HeaderForeground;
                    row.TopPadding = Unit.FromPoint(7);
                    row.BottomPadding = Unit.FromPoint(7);
                }
            }
        }
        // For a non-PLN invoice, the VAT converted to PLN and the exchange-rate details are
        // printed under the totals. The date and table number appear only when present. An empty
        // currency is PLN, as everywhere else in this writer.
        if (!string.IsNullOrWhiteSpace(invoice.Waluta) && !string.Equals(invoice.Waluta.Trim(), "PLN", StringComparison.OrdinalIgnoreCase))
        {
            var exchange = section.AddParagraph($"VAT po przeliczeniu: {Money(invoice.SumaVatPln, "PLN")} · kurs {invoice.EfektywnyKursWaluty:0.0000} PLN{(invoice.DataKursuWaluty.HasValue ? $" · {invoice.DataKursuWaluty:dd.MM.yyyy}" : string.Empty)}{(!string.IsNullOrWhiteSpace(invoice.NumerTabeliKursowej) ? " · tabela " + invoice.NumerTabeliKursowej : string.Empty)}");
            exchange.Format.Alignment = ParagraphAlignment.Right;
            exchange.Format.Font.Size = 8;
            exchange.Format.Font.Color = Muted;
        }
        // Non-correction invoices return null, which makes AddPaymentAndQr place its table
        // directly in the section.
        return null!;
    }
    /// <summary>
    /// Collects the flag labels that apply, joined with "; ", and returns an empty string when none
    /// apply. The exemption basis is printed only when some item's effective rate code is "zw".
    /// </summary>
    private static string GetAnnotations(Fakturki.Models.Faktura invoice)
    {
        var annotations = new List<string>();
        if (invoice.MetodaKasowa) annotations.Add("metoda kasowa (P_16)");
        if (invoice.Samofakturowanie) annotations.Add("samofakturowanie (P_17)");
        if (invoice.OdwrotneObciazenie) annotations.Add("odwrotne obciążenie (P_18)");
        if (invoice.MechanizmPodzielonejPlatnosci) annotations.Add("mechanizm podzielonej płatności (P_18A)");
        if (!string.IsNullOrWhiteSpace(invoice.PodstawaZwolnieniaVat) && invoice.Pozycje.Any(p => p.EfektywnyKodStawkiVat == "zw")) annotations.Add("zwolnienie VAT: " + invoice.PodstawaZwolnieniaVat!.Trim());
        if (invoice.ProceduraTrojstronnaUproszczona) annotations.Add("procedura trójstronna (P_23)");
        if (!string.IsNullOrWhiteSpace(invoice.ProceduraMarzy)) annotations.Add("procedura marży");
        return string.Join("; ", annotations);
    }

    /// <summary>
    /// Rounds to two places and appends the trimmed, uppercased currency, or PLN when blank. For
    /// example, 1234.565 with " eur" gives "1234,57 EUR".
    /// </summary>
    private static string Money(decimal value, string? currency = "PLN") => Round(value).ToString("F2", Pl) + " " + (string.IsNullOrWhiteSpace(currency) ? "PLN" : currency.Trim().ToUpperInvariant());

    /// <summary>
    /// Computes the amount due and lays out one row of cards in this column order: payment QR,
    /// amount text, KSeF QR, offline certificate QR. Each QR card is optional. The signature block
    /// follows, nested inside the table for corrections and added after it otherwise.
    /// </summary>
    private static void AddPaymentAndQr(Section section, Fakturki.Models.Faktura invoice, bool ksefVisualization,
        string hash, string environment, List<string> temporaryImages, InvoiceLayout layout, Table? correctionSummary, bool showPaymentQrCode,
        string? offlineCertificateVerificationUrl)
    {
        if (!invoice.CzyKorekta) AddVerticalSpace(section, layout.PaymentBefore);
        // For corrections, the amount due is the item gross change plus the change in the deposit
        // balance and the change in the additional-settlement balance. Otherwise it is the
        // invoice's rounded amount payable.
        decimal amountDue = invoice.CzyKorekta
            ? Round(invoice.Pozycje.Sum(item =>
                  item.WartoscBruttoKorekty(false) - item.WartoscBruttoKorekty(true))
              + (invoice.WartoscOpakowanWydanych - invoice.WartoscOpakowanZwroconych)
              - (invoice.WartoscOpakowanWydanychPrzedKorekta - invoice.WartoscOpakowanZwroconychPrzedKorekta)
              + (invoice.SumaDodatkowychObciazen - invoice.SumaDodatkowychOdliczen)
              - (invoice.SumaDodatkowychObciazenPrzedKorekta - invoice.SumaDodatkowychOdliczenPrzedKorekta))
            : Round(invoice.RazemDoZaplaty);
        // Spaces and hyphens are removed so the length check and the payment payload see only the
        // account characters.
        string account = (invoice.Sprzedawca.Konto ?? "").Replace(" ", "").Replace("-", "");
        // The payment QR needs the option enabled, a currency equal to PLN ignoring case (a blank
        // currency does not qualify here), an account of at least 26 characters and a positive
        // amount. A correction that reduces the amount therefore never shows it.
        bool zbpQr = showPaymentQrCode && string.Equals(invoice.Waluta, "PLN", StringComparison.OrdinalIgnoreCase)
                     && account.Length >= 26 && amountDue > 0m;
        bool ksefQr = ksefVisualization && !string.IsNullOrWhiteSpace(hash);
        bool offlineCertificateQr = !string.IsNullOrWhiteSpace(offlineCertificateVerificationUrl);
        Table paymentTable;
        // Nesting the payment table in a merged row of the correction summary makes it part of the
        // KeepWith chain counted in AddSummary.
        if (invoice.CzyKorekta && correctionSummary is not null)
        {
            var wrapperRow = correctionSummary.AddRow();
            wrapperRow.Cells[0].MergeRight = 4;
            wrapperRow.Cells[0].Borders.Visible = false;
            wrapperRow.TopPadding = Unit.FromPoint(5);
            paymentTable = wrapperRow.Cells[0].Elements.AddTable();
        }
        else paymentTable = section.AddTable();
        paymentTable.KeepTogether = true;
        // With a third (certificate) card, each card shrinks to 4.4cm to leave room for the amount
        // text.
        double qrCardWidth = offlineCertificateQr ? 4.4 : 5.2;
        if (zbpQr) paymentTable.AddColumn(Unit.FromCentimeter(qrCardWidth));
        // The amount column takes whatever remains of 19.6cm. For example, three cards leave
        // 19.6−3×4.4 = 6.4cm, and only a payment card leaves 19.6−5.2 = 14.4cm.
        paymentTable.AddColumn(Unit.FromCentimeter(19.6 - (zbpQr ? qrCardWidth : 0) - (ksefQr ? qrCardWidth : 0) - (offlineCertificateQr ? qrCardWidth : 0)));
        if (ksefQr) paymentTable.AddColumn(Unit.FromCentimeter(qrCardWidth));
        if (offlineCertificateQr) paymentTable.AddColumn(Unit.FromCentimeter(qrCardWidth));

        var row = paymentTable.AddRow();
        // target follows the next free cell, so each card fills the column created for it in the
        // same order as the AddColumn calls.
        int target = 0;
        if (zbpQr)
        {
            string code = PdfGenerator.ZbudujTekstKoduPlatnosciZbp(account, amountDue, invoice.Sprzedawca.Nazwa ?? "", "Faktura " + invoice.Numer);
            AddQrCard(row.Cells[target++], "PŁATNOŚĆ", code,
                $"Zeskanuj i zapłać\n{Money(amountDue, invoice.Waluta)}\nTermin: {invoice.TerminPlatnosci:dd.MM.yyyy}",
                temporaryImages, invoice.CzyKorekta ? Math.Min(1.8, Appearance.QrSize) : Appearance.QrSize, paymentCard: true);
        }
        // The words use the absolute amount, and the label carries the direction of a correction.
        string words = NumberToWordsPL.Convert(Math.Abs(amountDue));
        string wordsDescription = invoice.CzyKorekta
            ? (amountDue < 0 ? "Kwota zmniejszenia słownie" : "Kwota zwiększenia słownie")
            : "Słownie";
        var cell = row.Cells[target];
        if (!invoice.CzyKorekta)
        {
            // On a standard invoice only 'Słownie:' provides visual separation from the summary.
            cell.Borders.Top.Width = Unit.FromPoint(0.8);
            cell.Borders.Top.Color = Muted;
        }
        // A correction shows a bold amount with its currency. A standard invoice shows the amount
        // in words followed by the currency text exactly as stored.
        SetCell(cell, invoice.CzyKorekta ? "Kwota korekty: " + Money(amountDue, invoice.Waluta) : $"{wordsDescription}: {words} {invoice.Waluta}", invoice.CzyKorekta, ParagraphAlignment.Center);
        cell.VerticalAlignment = VerticalAlignment.Center;
        cell.Format.Font.Size = 11;
        target++;
        if (ksefQr)
        {
            // The verification link is built from the invoice, the KSeF hash and the environment.
            // The caption falls back to "OFFLINE" when there is no KSeF number yet.
            string verificationUrl = PdfGenerator.ZbudujLinkWeryfikacyjnyKsef(invoice, hash, environment);
            AddQrCard(row.Cells[target++], offlineCertificateQr ? "KSeF - FAKTURA" : "WERYFIKACJA KSeF", verificationUrl,
                "Sprawdź fakturę\n" + (invoice.NumerKSeF ?? "OFFLINE"),
                temporaryImages, offlineCertificateQr ? Math.Min(2.15, Appearance.QrSize) : invoice.CzyKorekta ? Math.Min(1.8, Appearance.QrSize) : Appearance.QrSize, false);
        }
        // This is the last column, so target is not advanced.
        if (offlineCertificateQr)
            AddQrCard(row.Cells[target], "KSeF - CERTYFIKAT", offlineCertificateVerificationUrl!,
                "Potwierdź wystawcę\nCERTYFIKAT", temporaryImages, Math.Min(2.15, Appearance.QrSize), false);
        Table signatures;
        // For corrections, the signatures go into another merged row of the payment table with
        // 26pt top padding, so they stay inside the nested, kept-together block.
        if (invoice.CzyKorekta)
        {
            var signatureRow = paymentTable.AddRow();
            signatureRow.Cells[0].MergeRight = paymentTable.Columns.Count - 1;
            signatureRow.Cells[0].Borders.Visible = false;
            signatureRow.TopPadding = Unit.FromPoint(26);
            signatures = signatureRow.Cells[0].Elements.AddTable();
        }
        else
        {
            // Standard invoices use half of the layout's signature gap before a separate,
            // kept-together signature table.
            AddVerticalSpace(section, layout.SignaturesBefore / 2);
            signatures = section.AddTable();
            signatures.KeepTogether = true;
        }
        signatures.AddColumn(Unit.FromCentimeter(9.8));
        signatures.AddColumn(Unit.FromCentimeter(9.8));
        var signatureTableRow = signatures.AddRow();
        // Blank underlined lines for the issuer and the recipient to sign by hand.
        SetCell(signatureTableRow.Cells[0], "Wystawił(a):\n________________________", false, ParagraphAlignment.Left);
        SetCell(signatureTableRow.Cells[1], "Odebrał(a):\n________________________", false, ParagraphAlignment.Right);
    }

    /// <summary>
    /// Fills a bordered card cell with a title, a QR image and a caption. The QR is encoded at
    /// error-correction level Q and rendered at 8 pixels per module into a temp PNG with a unique
    /// name. The path is registered in images for deletion after saving, and the image width is
    /// sizeCm with its aspect ratio locked.
    /// </summary>
    private static void AddQrCard(Cell cell, string title, string payload, string caption,
        List<string> images, double sizeCm, bool paymentCard)
    {
        cell.VerticalAlignment = VerticalAlignment.Top;
        cell.Borders.Width = Unit.FromPoint(Appearance.TemplateId == "Classic" ? 0.5 : 0.7);
        cell.Borders.Color = BorderColor;
        if (Appearance.TemplateId == "Modern")
            cell.Shading.Color = paymentCard ? AccentBackground : new Color(236, 245, 241);
        else if (Appearance.TemplateId == "Compact")
            cell.Shading.Color = new Color(248, 250, 252);

        var titleParagraph = cell.AddParagraph(title);
        titleParagraph.Format.Alignment = ParagraphAlignment.Center;
        titleParagraph.Format.Font.Bold = true;
        titleParagraph.Format.Font.Size = Appearance.TemplateId == "Compact" ? 7.5 : 8.5;
        titleParagraph.Format.Font.Color = Appearance.TemplateId == "Classic" ? Colors.Black : HeaderBackground;
        titleParagraph.Format.SpaceBefore = Unit.FromPoint(5);
        titleParagraph.Format.SpaceAfter = Unit.FromPoint(4);

        // The generator and QR data are disposed at the end of the method, after the PNG bytes
        // have been written to disk.
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var qr = new PngByteQRCode(data);
        string path = Path.Combine(Path.GetTempPath(), $"fakturki-qr-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, qr.GetGraphic(8));
        images.Add(path);
        var qrParagraph = cell.AddParagraph();
        var image = qrParagraph.AddImage(ImageSource.FromFile(path));
        image.Width = Unit.FromCentimeter(sizeCm);
        image.LockAspectRatio = true;
        qrParagraph.Format.Alignment = ParagraphAlignment.Center;
        var captionParagraph = cell.AddParagraph(caption);
        captionParagraph.Format.Alignment = ParagraphAlignment.Center;
        captionParagraph.Format.Font.Size = Appearance.TemplateId == "Compact" ? 6.5 : 7;
        captionParagraph.Format.SpaceBefore = Unit.FromPoint(3);
        captionParagraph.Format.SpaceAfter = Unit.FromPoint(5);
    }
    /// <summary>
    /// A plainer QR placement without card styling: the image and a 7pt label, both left-aligned
    /// with a 0.65cm indent. The temp file is registered in images like in AddQrCard.
    /// </summary>
    private static void AddQr(Cell cell, string payload, string label,
        List<string> images, double sizeCm)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var qr = new PngByteQRCode(data);
        string path = Path.Combine(Path.GetTempPath(), $"fakturki-qr-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, qr.GetGraphic(8));
        images.Add(path);
        var qrParagraph = cell.AddParagraph();
        var image = qrParagraph.AddImage(ImageSource.FromFile(path));
        image.Width = Unit.FromCentimeter(sizeCm);
        image.LockAspectRatio = true;
        qrParagraph.Format.Alignment = ParagraphAlignment.Left;
        qrParagraph.Format.LeftIndent = Unit.FromCentimeter(0.65);

        var labelParagraph = cell.AddParagraph(label);
        labelParagraph.Format.Alignment = ParagraphAlignment.Left;
        labelParagraph.Format.LeftIndent = Unit.FromCentimeter(0.65);
        labelParagraph.Format.Font.Size = 7;
    }

    /// <summary>
    /// Inserts an empty paragraph whose exact line spacing equals the requested points, with a 1pt
    /// font so the text height cannot enlarge it. For example, 24 adds a 24pt gap, while zero or
    /// negative adds nothing.
    /// </summary>
    private static void AddVerticalSpace(Section section, double points)
    {
        if (points <= 0) return;
        var paragraph = section.AddParagraph();
        paragraph.Format.Font.Size = 1;
        paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
        paragraph.Format.LineSpacing = Unit.FromPoint(points);
        paragraph.Format.SpaceBefore = Unit.FromPoint(0);
        paragraph.Format.SpaceAfter = Unit.FromPoint(0);
    }
    /// <summary>
    /// Creates a bordered table with the given column widths and an optional shaded header row.
    /// HeadingFormat makes that row repeat at the top of each page the table spans. There must be
    /// no more headers than widths, since each header fills Cells[i].
    /// </summary>
    private static Table AddTable(Section section, double[] widthsCm, params string[] headers)
    {
        var table = section.AddTable();
        table.Borders.Width = Unit.FromPoint(0.5);
        table.Borders.Color = BorderColor;
        table.Format.Font.Size = Appearance.TableFontSize;
        foreach (var width in widthsCm) table.AddColumn(Unit.FromCentimeter(width));
        if (headers.Length > 0)
        {
            var header = table.AddRow();
            header.HeadingFormat = true;
            header.Shading.Color = HeaderBackground;
            for (int i = 0; i < headers.Length; i++)
            {
                SetCell(header.Cells[i], headers[i], true, ParagraphAlignment.Center);
                header.Cells[i].Format.Font.Size = Appearance.HeaderFontSize;
                header.Cells[i].Format.Font.Color = Appearance.HeaderForeground;
            }
        }
        table.Format.SpaceBefore = Unit.FromPoint(4);
        return table;
    }

    /// <summary>
    /// Fills the cells left to right. Cells at an index of rightFrom or higher are right-aligned,
    /// so the default of int.MaxValue keeps every cell left-aligned.
    /// </summary>
    private static Row AddRow(Table table, string[] values, int rightFrom = int.MaxValue)
    {
        var row = table.AddRow();
        for (int i = 0; i < values.Length; i++)
            SetCell(row.Cells[i], values[i], alignment: i >= rightFrom ? ParagraphAlignment.Right : ParagraphAlignment.Left);
        return row;
    }

    /// <summary>
    /// Each call appends a new paragraph, so calling it twice on one cell stacks the two texts. A
    /// null text becomes an empty line, and 1.5pt above and below gives a small inner padding.
    /// </summary>
    private static void SetCell(Cell cell, string text, bool bold = false,
        ParagraphAlignment alignment = ParagraphAlignment.Left)
    {
        cell.VerticalAlignment = VerticalAlignment.Center;
        var paragraph = cell.AddParagraph(text ?? string.Empty);
        paragraph.Format.Font.Bold = bold;
        paragraph.Format.Alignment = alignment;
        paragraph.Format.SpaceBefore = Unit.FromPoint(1.5);
        paragraph.Format.SpaceAfter = Unit.FromPoint(1.5);
    }

    /// <summary>
    /// Overload that keeps the inherited font size.
    /// </summary>
    private static void AddCellLines(Cell cell, ParagraphAlignment alignment, params (string? Text, bool Bold)[] lines)
        => AddCellLines(cell, alignment, null, lines);

    /// <summary>
    /// Each tuple becomes its own paragraph with exact 21.5pt spacing and no extra space. A null
    /// text still occupies a blank line. Callers can tighten the spacing afterwards with
    /// SetExactLineSpacing.
    /// </summary>
    private static void AddCellLines(Cell cell, ParagraphAlignment alignment, double? fontSize,
        params (string? Text, bool Bold)[] lines)
    {
        cell.VerticalAlignment = VerticalAlignment.Top;
        foreach (var (cellText, bold) in lines)
        {
            var paragraph = cell.AddParagraph(cellText ?? string.Empty);
            paragraph.Format.Font.Bold = bold;
            paragraph.Format.Alignment = alignment;
            if (fontSize.HasValue) paragraph.Format.Font.Size = fontSize.Value;
            paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
            paragraph.Format.LineSpacing = Unit.FromPoint(21.5);
            paragraph.Format.SpaceBefore = Unit.FromPoint(0);
            paragraph.Format.SpaceAfter = Unit.FromPoint(0);
        }
    }

    /// <summary>
    /// Affects only the paragraphs already in the cell, so it must be called after the content is
    /// added.
    /// </summary>
    private static void SetExactLineSpacing(Cell cell, double points)
    {
        foreach (var paragraph in cell.Elements.OfType<Paragraph>())
        {
            paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
            paragraph.Format.LineSpacing = Unit.FromPoint(points);
        }
    }

    /// <summary>
    /// Rounds half away from zero, so 2.345 gives 2.35 and -2.345 gives -2.35, whereas the default
    /// banker's rounding would give 2.34.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Removes spaces and regroups the characters in fours. For example, "1234567890" gives "1234
    /// 5678 90", and null gives an empty string. Hyphens are kept as characters.
    /// </summary>
    private static string FormatAccount(string value)
    {
        string clean = (value ?? string.Empty).Replace(" ", "");
        // (length+3)/4 is the group count rounded up, and Math.Min trims the last group: 10
        // characters give 3 groups of 4, 4 and 2.
        return string.Join(" ", Enumerable.Range(0, (clean.Length + 3) / 4)
            .Select(index => clean.Substring(index * 4, Math.Min(4, clean.Length - index * 4))));
    }

    /// <summary>
    /// Bundles a template's id, colours, font sizes, QR size in cm and page margins in points.
    /// TemplateId is compared literally throughout the writer.
    /// </summary>
    private sealed record InvoicePdfAppearance(
        string TemplateId,
        Color BorderColor,
        Color HeaderBackground,
        Color HeaderForeground,
        Color Muted,
        Color AccentBackground,
        double BodyFontSize,
        double TitleFontSize,
        ParagraphAlignment TitleAlignment,
        double TableFontSize,
        double HeaderFontSize,
        double QrSize,
        double PageHorizontalMargin,
        double PageTopMargin);

    /// <summary>
    /// Spacing values in points that SelectLayout sets from the estimated row count. They are read
    /// by AddVerticalSpace calls and by the party tables' SpaceAfter.
    /// </summary>
    private sealed record InvoiceLayout(
        double PartiesAfter,
        double ItemsBefore,
        double SummaryBefore,
        double PaymentBefore,
        double SignaturesBefore);
}
