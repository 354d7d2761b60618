using System.Text.RegularExpressions;

namespace PrinoNex.Services;

/// <summary>
/// Addresses are kept as typed or as registries give them, on one line ("ul. Długa 1, 31-001
/// Kraków") or on several. Screens and PDFs show the street and the postcode with town on lines
/// of their own; KSeF takes the same two lines as AdresL1 and AdresL2.
/// </summary>
public static class AddressFormatter
{
    public static string FormatForDisplay(string? address)
    {
        var lines = (address ?? string.Empty)
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
            .Select(l => l.Trim().Trim(',').Trim())
            .Where(l => l.Length > 0)
            .ToList();

        // A one-line address is broken before its postcode, e.g. "ul. Długa 1, 31-001 Kraków"
        // shows as "ul. Długa 1" and "31-001 Kraków".
        if (lines.Count == 1)
        {
            var match = Regex.Match(lines[0], @",\s*(\d{2}-\d{3}\b.*)$");
            if (match.Success && match.Index > 0)
            {
                lines = new List<string> { lines[0][..match.Index].Trim(), match.Groups[1].Value.Trim() };
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>The first display line is AdresL1; any further lines are joined into AdresL2.</summary>
    public static (string AdresL1, string AdresL2) SplitForKsef(string address)
    {
        var lines = FormatForDisplay(address).Split(Environment.NewLine);
        return (lines[0], string.Join(", ", lines.Skip(1)));
    }
}
