// Stand-in for the local CIRF/MF generator of the official KSeF invoice visualization (a renderer
// that no registry here serves). Same command line as the program uses:
//   KsefPdfGenerator --xml FAKTURA.xml --data DANE.json --output WYJSCIE.pdf
// It writes a plain PDF with the invoice number, the KSeF number, the parties, the lines and the
// totals read from the FA(3) XML, and KOD I from the data file.
using System.Text.Json;
using System.Xml.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

if (!options.TryGetValue("xml", out var xmlPath) || !options.TryGetValue("output", out var outputPath))
{
    Console.Error.WriteLine("Użycie: KsefPdfGenerator --xml FAKTURA.xml --data DANE.json --output WYJSCIE.pdf");
    return 2;
}

var invoice = XDocument.Load(xmlPath).Root!;
string? Value(XElement? parent, params string[] path)
{
    foreach (var name in path)
    {
        parent = parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    }
    return parent?.Value;
}

var data = options.TryGetValue("data", out var dataPath)
    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(dataPath)) ?? new()
    : new Dictionary<string, string>();

var document = new Document();
var section = document.AddSection();
var fa = invoice.Elements().FirstOrDefault(e => e.Name.LocalName == "Fa");
section.AddParagraph($"Faktura {Value(fa, "P_2")}").Format.Font.Size = 16;
section.AddParagraph($"Numer KSeF: {data.GetValueOrDefault("nrKSeF", "")}");
section.AddParagraph($"Data wystawienia: {Value(fa, "P_1")}   Waluta: {Value(fa, "KodWaluty")}");
foreach (var (label, party) in new[] { ("Sprzedawca", "Podmiot1"), ("Nabywca", "Podmiot2") })
{
    var element = invoice.Elements().FirstOrDefault(e => e.Name.LocalName == party);
    section.AddParagraph($"{label}: {Value(element, "DaneIdentyfikacyjne", "Nazwa")}, NIP {Value(element, "DaneIdentyfikacyjne", "NIP")}, {Value(element, "Adres", "AdresL1")} {Value(element, "Adres", "AdresL2")}");
}

var table = section.AddTable();
table.Borders.Width = 0.5;
foreach (var width in new[] { 1.0, 7.0, 2.0, 2.5, 2.5, 1.5 })
{
    table.AddColumn(Unit.FromCentimeter(width));
}
var header = table.AddRow();
string[] headings = { "Lp.", "Nazwa", "Ilość", "Cena netto", "Wartość netto", "VAT" };
for (int i = 0; i < headings.Length; i++)
{
    header.Cells[i].AddParagraph(headings[i]);
}
foreach (var line in fa?.Elements().Where(e => e.Name.LocalName == "FaWiersz") ?? Enumerable.Empty<XElement>())
{
    var row = table.AddRow();
    string?[] cells = { Value(line, "NrWierszaFa"), Value(line, "P_7"), Value(line, "P_8B"), Value(line, "P_9A") ?? Value(line, "P_9B"), Value(line, "P_11") ?? Value(line, "P_11A"), Value(line, "P_12") };
    for (int i = 0; i < cells.Length; i++)
    {
        row.Cells[i].AddParagraph(cells[i] ?? string.Empty);
    }
}

section.AddParagraph($"Razem brutto: {Value(fa, "P_15")} {Value(fa, "KodWaluty")}").Format.SpaceBefore = Unit.FromPoint(8);
if (data.TryGetValue("qrCode", out var qr) && qr.Length > 0)
{
    section.AddParagraph($"KOD I: {qr}").Format.Font.Size = 7;
}

var renderer = new PdfDocumentRenderer(true) { Document = document };
renderer.RenderDocument();
renderer.PdfDocument.Save(outputPath);
return 0;
