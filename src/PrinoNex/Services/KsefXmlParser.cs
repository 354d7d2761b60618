/*
 * Converts a parsed XML invoice document into a Faktura object by matching elements on local name
 * only, so namespace prefixes never affect a lookup. Parse reads, in turn, the header flags,
 * dates, seller and buyer, line items, settlement entries and payment data. It relies on small
 * helpers that return null, zero or today's date rather than throwing when an element is missing
 * or cannot be parsed. Correction documents take a separate path that reads the corrected-invoice
 * reference and the Podmiot2K block, and pairs before and after line rows by row number. A null
 * document or a missing root element are the only input that makes Parse throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Fakturki.Models;

namespace PrinoNex.Services
{
    public class KsefXmlParser
    {
        /// <summary>
        /// Most single-value lookups take the first matching child, so later duplicates are ignored
        /// unless a loop collects them. Missing sections leave fields empty or zero rather than
        /// failing.
        /// </summary>
        public Faktura Parse(XDocument xml)
        {
            if (xml == null)
                throw new ArgumentNullException(nameof(xml));

            var root = xml.Root;
            if (root == null)
                throw new Exception("Brak głównego elementu XML");

            var f = new Faktura();
            var invoice = Element(root, "Fa");
            // Flags are true only for the exact text "1", so "true", "2", text with surrounding
            // spaces or a missing Adnotacje all give false.
            f.MetodaKasowa = WartoscElementu(Element(invoice, "Adnotacje"), "P_16") == "1";
            var annotations = invoice?.Elements().FirstOrDefault(x => x.Name.LocalName == "Adnotacje");
            f.Samofakturowanie = WartoscElementu(annotations, "P_17") == "1";
            f.OdwrotneObciazenie = WartoscElementu(annotations, "P_18") == "1";
            f.MechanizmPodzielonejPlatnosci = WartoscElementu(annotations, "P_18A") == "1";
            f.ProceduraTrojstronnaUproszczona = WartoscElementu(annotations, "P_23") == "1";
            var exemption = Element(annotations, "Zwolnienie");
            // The first of P_19A, P_19B and P_19C that exists wins, even if its text is empty,
            // because ?? skips only null. With none present the result is an empty string.
            f.PodstawaZwolnieniaVat =
                WartoscElementu(exemption, "P_19A") ??
                WartoscElementu(exemption, "P_19B") ??
                WartoscElementu(exemption, "P_19C") ??
                string.Empty;
            var margin = Element(annotations, "PMarzy");
            // The flags are checked in this order, so when several equal "1" the earliest decides.
            // For example, P_PMarzy_2 and P_PMarzy_3_1 both set to "1" give "tourism".
            f.ProceduraMarzy = WartoscElementu(margin, "P_PMarzy_2") == "1" ? "tourism"
                : WartoscElementu(margin, "P_PMarzy_3_1") == "1" ? "used"
                : WartoscElementu(margin, "P_PMarzy_3_2") == "1" ? "art"
                : WartoscElementu(margin, "P_PMarzy_3_3") == "1" ? "collectibles"
                : string.Empty;

            // Numer stays null when P_2 is missing, unlike the nearby text fields, which fall back
            // to empty strings.
            f.Numer = invoice?.Elements().FirstOrDefault(x => x.Name.LocalName == "P_2")?.Value;
            f.DataWystawienia = PobierzDate(Element(invoice, "P_1")?.Value);
            f.MiejsceWystawienia = Element(invoice, "P_1M")?.Value ?? "";
            f.DataSprzedazy = PobierzDate(Element(invoice, "P_6")?.Value);
            // Joins the Wartosc of every DodatkowyOpis whose trimmed Klucz equals Uwagi, ignoring
            // case, in document order with no separator. For example, notes "A" and "B" become
            // "AB". With no Fa element the chain yields null and the empty sequence gives an empty
            // string.
            f.Uwagi = string.Concat(
                invoice
                    ?.Elements()
                    ?.Where(x => x.Name.LocalName == "DodatkowyOpis")
                    ?.Where(x => string.Equals(WartoscElementu(x, "Klucz")?.Trim(), "Uwagi", StringComparison.OrdinalIgnoreCase))
                    ?.Select(x => WartoscElementu(x, "Wartosc") ?? string.Empty)
                ?? Enumerable.Empty<string>());

            var seller = Element(root, "Podmiot1");
            // Seller and buyer are read the same way: NIP and Nazwa come from the first
            // DaneIdentyfikacyjne child, and any missing piece becomes an empty string.
            f.Sprzedawca = new Kontrahent
            {
                NIP = seller?.Elements().FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")
                    ?.Elements().FirstOrDefault(x => x.Name.LocalName == "NIP")?.Value ?? "",
                Nazwa = seller?.Elements().FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")
                    ?.Elements().FirstOrDefault(x => x.Name.LocalName == "Nazwa")?.Value ?? "",
                Adres = PobierzAdresPodmiotu(seller)
            };

            var buyer = Element(root, "Podmiot2");
            f.Nabywca = new Kontrahent
            {
                NIP = buyer?.Elements().FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")
                    ?.Elements().FirstOrDefault(x => x.Name.LocalName == "NIP")?.Value ?? "",
                Nazwa = buyer?.Elements().FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")
                    ?.Elements().FirstOrDefault(x => x.Name.LocalName == "Nazwa")?.Value ?? "",
                Adres = PobierzAdresPodmiotu(buyer)
            };

            // Only the text KOR, ignoring case, marks a correction. Any other or missing
            // RodzajFaktury takes the plain item path below.
            f.CzyKorekta = string.Equals(Element(invoice, "RodzajFaktury")?.Value, "KOR", StringComparison.OrdinalIgnoreCase);

            if (f.CzyKorekta)
            {
                f.PowodKorekty = Element(invoice, "PrzyczynaKorekty")?.Value ?? "";
                var correctedInvoice = Element(invoice, "DaneFaKorygowanej");
                f.NumerFakturyKorygowanej = Element(correctedInvoice, "NrFaKorygowanej")?.Value ?? "";
                f.DataWystawieniaFakturyKorygowanej = PobierzDate(Element(correctedInvoice, "DataWystFaKorygowanej")?.Value);

                // Podmiot2K is looked up directly under the root, not under Fa. Its presence alone
                // sets the buyer-correction flag, and only AdresL1 is kept, without the display
                // formatting used for the current parties.
                var buyerCorrection = Element(root, "Podmiot2K");
                if (buyerCorrection != null)
                {
                    f.CzyKorektaDanychNabywcy = true;
                    f.NabywcaNazwaPrzedKorekta = buyerCorrection.Elements().FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")
                        ?.Elements().FirstOrDefault(x => x.Name.LocalName == "Nazwa")?.Value ?? "";
                    f.NabywcaNipPrzedKorekta = buyerCorrection.Elements().FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")
                        ?.Elements().FirstOrDefault(x => x.Name.LocalName == "NIP")?.Value ?? "";
                    f.NabywcaAdresPrzedKorekta = buyerCorrection.Elements().FirstOrDefault(x => x.Name.LocalName == "Adres")
                        ?.Elements().FirstOrDefault(x => x.Name.LocalName == "AdresL1")?.Value ?? "";
                }
            }

            f.Pozycje = new List<PozycjaFaktury>();
            // Descendants searches the whole document, so FaWiersz rows are gathered wherever they
            // sit, in document order.
            var itemRows = root.Descendants().Where(x => x.Name.LocalName == "FaWiersz").ToList();
            if (f.CzyKorekta)
            {
                // Rows are grouped by NrWierszaFa. Rows whose number is missing or not numeric all
                // land in group 0 and merge into one item. Groups keep the order in which their
                // keys first appear.
                foreach (var rowGroup in itemRows.GroupBy(x => PobierzInt(WartoscElementu(x, "NrWierszaFa"))))
                {
                    // The first row with StanPrzed "1" is the before state, and the first other
                    // row is the after state. A group with only a before row uses it for both, so
                    // both sets of values match. For example, rows numbered 3 with quantities 5
                    // (StanPrzed 1) and 2 give IloscPrzedKorekta 5, while Ilosc and
                    // IloscPoKorekcie are 2.
                    var before = rowGroup.FirstOrDefault(x => WartoscElementu(x, "StanPrzed") == "1");
                    var after = rowGroup.FirstOrDefault(x => WartoscElementu(x, "StanPrzed") != "1") ?? before;
                    if (after == null)
                        continue;

                    // When no before row exists, before is null, so every before field becomes 0
                    // or empty. The current fields mirror the after row, and Nazwa stays null when
                    // P_7 is missing.
                    f.Pozycje.Add(new PozycjaFaktury
                    {
                        Lp = rowGroup.Key,
                        Nazwa = WartoscElementu(after, "P_7"),
                        JednostkaMiary = WartoscElementu(after, "P_8A") ?? "szt",
                        Ilosc = PobierzDecimal(WartoscElementu(after, "P_8B")),
                        CenaNetto = PobierzDecimal(WartoscElementu(after, "P_9A")),
                        CenaBrutto = PobierzDecimal(WartoscElementu(after, "P_9B")),
                        TrybCeny = string.IsNullOrWhiteSpace(WartoscElementu(after, "P_9B")) ? "Netto" : "Brutto",
                        StawkaVat = PobierzStawkeVat(WartoscElementu(after, "P_12")),
                        KodStawkiVat = WartoscElementu(after, "P_12") ?? string.Empty,
                        KodStawkiVatPrzedKorekta = WartoscElementu(before, "P_12") ?? string.Empty,
                        KodStawkiVatPoKorekcie = WartoscElementu(after, "P_12") ?? string.Empty,
                        IloscPrzedKorekta = PobierzDecimal(WartoscElementu(before, "P_8B")),
                        CenaNettoPrzedKorekta = PobierzDecimal(WartoscElementu(before, "P_9A")),
                        CenaBruttoPrzedKorekta = PobierzDecimal(WartoscElementu(before, "P_9B")),
                        IloscPoKorekcie = PobierzDecimal(WartoscElementu(after, "P_8B")),
                        CenaNettoPoKorekcie = PobierzDecimal(WartoscElementu(after, "P_9A")),
                        CenaBruttoPoKorekcie = PobierzDecimal(WartoscElementu(after, "P_9B"))
                    });
                }
            }
            else
            {
                // Each row becomes one item in document order. Lp is 0 when NrWierszaFa is missing
                // or not numeric, and TrybCeny is Brutto only when P_9B has non-blank text.
                foreach (var row in itemRows)
                {
                    f.Pozycje.Add(new PozycjaFaktury
                    {
                        Lp = PobierzInt(WartoscElementu(row, "NrWierszaFa")),
                        Nazwa = WartoscElementu(row, "P_7") ?? "",
                        JednostkaMiary = WartoscElementu(row, "P_8A") ?? "szt",
                        Ilosc = PobierzDecimal(WartoscElementu(row, "P_8B")),
                        CenaNetto = PobierzDecimal(WartoscElementu(row, "P_9A")),
                        CenaBrutto = PobierzDecimal(WartoscElementu(row, "P_9B")),
                        TrybCeny = string.IsNullOrWhiteSpace(WartoscElementu(row, "P_9B")) ? "Netto" : "Brutto",
                        StawkaVat = PobierzStawkeVat(WartoscElementu(row, "P_12")),
                        KodStawkiVat = WartoscElementu(row, "P_12") ?? string.Empty
                    });
                }
            }

            // Only the first Rozliczenie anywhere in the document is read, and its Obciazenia and
            // Odliczenia children are handled in order.
            var settlement = root.Descendants().FirstOrDefault(x => x.Name.LocalName == "Rozliczenie");
            if (settlement != null)
            {
                foreach (var item in settlement.Elements()
                    .Where(x => x.Name.LocalName == "Obciazenia" || x.Name.LocalName == "Odliczenia"))
                {
                    var isCharge = item.Name.LocalName == "Obciazenia";
                    var value = PobierzDecimal(item.Elements().FirstOrDefault(x => x.Name.LocalName == "Kwota")?.Value);
                    var reason = item.Elements().FirstOrDefault(x => x.Name.LocalName == "Powod")?.Value?.Trim() ?? string.Empty;

                    // Reasons that match these prefixes or exact phrases, ignoring case after
                    // trimming, are added to the packaging totals whatever their sign. For
                    // example, charges of 10 and 5 add 15 to WartoscOpakowanWydanych.
                    if (reason.StartsWith("Kaucja:", StringComparison.OrdinalIgnoreCase)
                        || reason.StartsWith("Zwrot kaucji:", StringComparison.OrdinalIgnoreCase)
                        || reason.Equals("Kaucja za wydane opakowania zwrotne", StringComparison.OrdinalIgnoreCase)
                        || reason.Equals("Zwrot kaucji za zwrócone opakowania", StringComparison.OrdinalIgnoreCase)
                        || reason.Equals("Korekta rozliczenia transporterów i opakowań zwrotnych", StringComparison.OrdinalIgnoreCase))
                    {
                        if (isCharge)
                            f.WartoscOpakowanWydanych += value;
                        else
                            f.WartoscOpakowanZwroconych += value;
                    }
                    else if (value > 0)
                    {
                        f.DodatkoweRozliczenia.Add(new PozycjaDodatkowegoRozliczenia
                        {
                            Rodzaj = isCharge ? "Obciążenie" : "Odliczenie",
                            Powod = reason,
                            Kwota = value
                        });
                    }
                }
            }
            // The payment term comes from the first Termin anywhere in the document and falls back
            // to today like other dates. The account is the first NrRB found, trimmed.
            f.TerminPlatnosci = PobierzDate(root.Descendants().Where(x => x.Name.LocalName == "Termin").FirstOrDefault()?.Value);
            f.Sprzedawca ??= new Kontrahent();
            f.Sprzedawca.Konto = root.Descendants().FirstOrDefault(x => x.Name.LocalName == "NrRB")?.Value?.Trim() ?? string.Empty;

            return f;
        }

        /// <summary>
        /// Codes that are not numeric, or a missing P_12, yield 0. The raw code is stored
        /// separately in KodStawkiVat, so the two can differ.
        /// </summary>
        private static decimal PobierzStawkeVat(string value)
        {
            return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var stawka)
                ? stawka
                : 0;
        }

        /// <summary>
        /// Uses the current culture, unlike the invariant numeric helpers. Null, empty or
        /// unparsable text returns today at midnight, so a missing date looks the same as one dated
        /// today.
        /// </summary>
        private DateTime PobierzDate(string value)
        {
            if (DateTime.TryParse(value, out var data)) return data;
            return DateTime.Today;
        }

        /// <summary>
        /// NumberStyles.Any with the invariant culture accepts a dot decimal point, comma group
        /// separators, signs and currency symbols. For example, "1,234.50" gives 1234.50 and "12,5"
        /// gives 125. Null or unparsable text gives 0.
        /// </summary>
        private decimal PobierzDecimal(string value)
        {
            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var wartosc))
                return wartosc;
            return 0;
        }

        /// <summary>
        /// Returns the text of the first direct child with the given local name, or null when the
        /// parent or child is missing. Value joins all nested text, so a child that has its own
        /// children returns their text run together.
        /// </summary>
        private static string WartoscElementu(XElement parent, string nazwa)
        {
            return parent?.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa)?.Value;
        }

        /// <summary>
        /// Joins AdresL1 and AdresL2 with a newline, dropping blank lines, before formatting. A
        /// subject with no address passes an empty string to the formatter.
        /// </summary>
        private static string PobierzAdresPodmiotu(XElement podmiot)
        {
            var adres = Element(podmiot, "Adres");
            var wiersz1 = WartoscElementu(adres, "AdresL1") ?? string.Empty;
            var wiersz2 = WartoscElementu(adres, "AdresL2") ?? string.Empty;
            return AddressFormatter.FormatForDisplay(string.Join(
                Environment.NewLine,
                new[] { wiersz1, wiersz2 }.Where(x => !string.IsNullOrWhiteSpace(x))));
        }

        /// <summary>
        /// Returns the element itself, unlike WartoscElementu, so lookups can chain through missing
        /// parents and end in null instead of throwing.
        /// </summary>
        private static XElement Element(XElement parent, string nazwa)
        {
            if (parent == null) return null;
            return parent.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa);
        }

        /// <summary>
        /// Only plain invariant-culture integers parse. Text such as "1.0", blank text or a missing
        /// value gives 0.
        /// </summary>
        private static int PobierzInt(string value)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
                ? result
                : 0;
        }
    }
}
