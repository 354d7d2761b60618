/*
 * Read walks every page's content stream, flattening nested operator sequences, and tracks the
 * font selected by the latest Tf operator. The strings of each text-showing operator are decoded
 * in byte pairs through a map that ToUnicode builds from that font's CMap ranges and single
 * entries. Codes missing from the map come out as "?". Squeeze is public so callers can compact
 * expected text the same way.
 */
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;

namespace PrinoNex.Tests;

/// <summary>
/// The text of a PDF written by PdfSharpCore in Unicode mode, read back with PdfSharpCore: each
/// shown string is a run of 2-byte glyph ids, turned into characters through its font's
/// ToUnicode map. Whitespace is dropped, so checks do not depend on how lines were broken.
/// </summary>
internal static class PdfText
{
    public static string Read(string path)
    {
        var text = new StringBuilder();
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        foreach (var page in document.Pages)
        {
            var fonts = page.Resources.Elements.GetDictionary("/Font");
            // Reset for each page, so glyphs shown before the page's first Tf all become "?".
            Dictionary<int, string> map = new();
            foreach (var op in Operators(ContentReader.ReadContent(page)))
            {
                // Tf's first operand names one of the page's font resources; a missing /Font
                // dictionary or font gives an empty map.
                if (op.OpCode.Name == "Tf" && op.Operands[0] is CName name)
                    map = ToUnicode(fonts?.Elements.GetDictionary(name.Name));
                else if (op.OpCode.Name is "Tj" or "'" or "\"" or "TJ")
                    foreach (var s in op.Operands.OfType<CString>().Concat(op.Operands.OfType<CArray>().SelectMany(a => a.OfType<CString>())))
                        for (int i = 0; i + 1 < s.Value.Length; i += 2)
                            text.Append(map.GetValueOrDefault((s.Value[i] << 8) | s.Value[i + 1], "?"));
            }
        }

        return Squeeze(text.ToString());
    }

    public static string Squeeze(string text) => Regex.Replace(text, @"\s+", string.Empty);

    /// <summary>
    /// Yields operators depth first, descending into nested CSequence items so text inside them is
    /// not missed.
    /// </summary>
    private static IEnumerable<COperator> Operators(CSequence sequence)
    {
        foreach (var item in sequence)
        {
            if (item is COperator op) yield return op;
            else if (item is CSequence inner)
                foreach (var nested in Operators(inner)) yield return nested;
        }
    }

    private static Dictionary<int, string> ToUnicode(PdfDictionary? font)
    {
        var map = new Dictionary<int, string>();
        // UnfilteredValue is the stream after its filters are undone; without a ToUnicode stream
        // the map stays empty.
        var cmap = font?.Elements.GetDictionary("/ToUnicode")?.Stream?.UnfilteredValue;
        if (cmap == null) return map;
        string source = Encoding.ASCII.GetString(cmap);
        // Each bfrange entry maps a run of consecutive codes: <0003> <0005> <0041> sends 3, 4 and
        // 5 to U+0041, U+0042 and U+0043.
        foreach (Match section in Regex.Matches(source, @"beginbfrange([\s\S]*?)endbfrange"))
            foreach (Match range in Regex.Matches(section.Groups[1].Value, @"<(\w+)>\s*<(\w+)>\s*<(\w+)>"))
            {
                int from = Convert.ToInt32(range.Groups[1].Value, 16), to = Convert.ToInt32(range.Groups[2].Value, 16);
                int first = Convert.ToInt32(range.Groups[3].Value, 16);
                for (int code = from; code <= to; code++) map[code] = char.ConvertFromUtf32(first + code - from);
            }
        // The bfchar entries are read after the ranges, so a single mapping overrides a range
        // entry for the same code.
        foreach (Match section in Regex.Matches(source, @"beginbfchar([\s\S]*?)endbfchar"))
            foreach (Match single in Regex.Matches(section.Groups[1].Value, @"<(\w+)>\s*<(\w+)>"))
                map[Convert.ToInt32(single.Groups[1].Value, 16)] = char.ConvertFromUtf32(Convert.ToInt32(single.Groups[2].Value, 16));
        return map;
    }
}
