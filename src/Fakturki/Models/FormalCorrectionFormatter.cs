/*
 * Describes the formal differences between an invoice and its correction as text, one line per
 * changed field, in a fixed order. Build checks five KSeF flag fields, rendered with their field
 * codes and 1/2 values, and two text fields that are normalized before comparing. The lines are
 * joined with "\n", so no differences yield an empty string.
 */
namespace Fakturki.Models
{
    /// <summary>
    /// Buduje opis zmian formalnych pomiędzy fakturą korygowaną a korektą.
    /// </summary>
    public static class FormalCorrectionFormatter
    {
        public static string Build(Faktura before, Faktura after)
        {
            var changes = new List<string>();
            AddBooleanChange(changes, "Metoda kasowa", "P_16", before.MetodaKasowa, after.MetodaKasowa);
            AddBooleanChange(changes, "Samofakturowanie", "P_17", before.Samofakturowanie, after.Samofakturowanie);
            AddBooleanChange(changes, "Odwrotne obciążenie", "P_18", before.OdwrotneObciazenie, after.OdwrotneObciazenie);
            AddBooleanChange(changes, "Mechanizm podzielonej płatności", "P_18A", before.MechanizmPodzielonejPlatnosci, after.MechanizmPodzielonejPlatnosci);
            AddBooleanChange(changes, "Procedura trójstronna uproszczona", "P_23", before.ProceduraTrojstronnaUproszczona, after.ProceduraTrojstronnaUproszczona);
            AddTextChange(changes, "Podstawa zwolnienia VAT", before.PodstawaZwolnieniaVat, after.PodstawaZwolnieniaVat);
            AddTextChange(changes, "Procedura marży", FormatMarginProcedure(before.ProceduraMarzy), FormatMarginProcedure(after.ProceduraMarzy));
            return string.Join("\n", changes);
        }

        private static void AddBooleanChange(List<string> changes, string label, string ksefField, bool before, bool after)
        {
            if (before == after)
                return;

            changes.Add($"{label} ({ksefField}): {Value(before)} → {Value(after)}");

            static string Value(bool enabled) => enabled ? "tak (1)" : "nie (2)";
        }

        private static void AddTextChange(List<string> changes, string label, string before, string after)
        {
            // Blank or null values become "brak" and others are trimmed, so whitespace-only edits
            // produce no line while a change in letter case does.
            var beforeText = string.IsNullOrWhiteSpace(before) ? "brak" : before.Trim();
            var afterText = string.IsNullOrWhiteSpace(after) ? "brak" : after.Trim();
            if (!string.Equals(beforeText, afterText, StringComparison.Ordinal))
                changes.Add($"{label}: {beforeText} → {afterText}");
        }

        /// <summary>
        /// Empty, null and unknown codes all map to "brak", so switching between two unrecognized
        /// codes reports nothing; e.g. "used" → "" gives "Procedura marży: towary używane → brak".
        /// </summary>
        private static string FormatMarginProcedure(string value) => value switch
        {
            "tourism" => "biura podróży",
            "used" => "towary używane",
            "art" => "dzieła sztuki",
            "collectibles" => "kolekcje i antyki",
            _ => "brak",
        };
    }
}
