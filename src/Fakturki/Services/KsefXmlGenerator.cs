/*
 * Builds an invoice XML document from a Faktura model, checks it against the FA(3) schema file in
 * the application's Schemas folder, and writes it as UTF-8 without a byte order mark.
 * ZapiszXmlDoPliku checks and adjusts the invoice, builds the header and both party nodes, and
 * hands the main Fa node to GenerujWezelFa. That method calls the helpers for VAT summaries, line
 * rows, correction data, settlements and payment, and their call order is the element order in the
 * output. A correction invoice (CzyKorekta) changes most of this path: totals become differences
 * between the after and before states, and each line is written twice. Amounts go through
 * invariant-culture formatting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using Fakturki.Models;
using PrinoNex.Services;

namespace Fakturki.Services
{
    public class KsefXmlGenerator
    {
        /// <summary>
        /// Validation runs before the StreamWriter is created, so a schema failure or any exception
        /// thrown while building leaves the target file untouched. An existing file is overwritten
        /// because append is false.
        /// </summary>
        public void ZapiszXmlDoPliku(Faktura faktura, string sciezkaDoPliku)
        {
            // Rejects an invoice that has an exempt ("zw") row but no legal basis. The code match
            // here is exact and case-sensitive. Passing this check is what lets the Zwolnienie
            // branch in GenerujWezelFa rely on the basis being present.
            if (faktura.Pozycje.Any(p => p.EfektywnyKodStawkiVat == "zw") &&
                string.IsNullOrWhiteSpace(faktura.PodstawaZwolnieniaVat))
            {
                throw new InvalidOperationException(
                    "Dla pozycji ze stawką „zw” podaj podstawę prawną zwolnienia z VAT.");
            }

            // Changes the caller's Faktura object, and the change persists after the call. The
            // flag is only ever set here, never cleared, so a stale true from an earlier call
            // stays in place.
            if (faktura.Pozycje.Any(p => p.EfektywnyKodStawkiVat == "oo"))
            {
                faktura.OdwrotneObciazenie = true;
            }

            // The tns URI must match the target namespace registered in WalidujZeSchematemFa3. If
            // it does not, the root element would not be matched to the schema.
            XNamespace tns = "http://crd.gov.pl/wzor/2025/06/25/13775/";
            XNamespace etd = "http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2022/01/05/eD/DefinicjeTypy/";

            // Every element built here is checked by WalidujZeSchematemFa3, so added or reordered
            // elements must fit the schema file. A null seller or buyer produces empty NIP and
            // Nazwa elements rather than an exception. Dashes are removed from NIP, but spaces are
            // kept, unlike OczyscNip. DataWytworzeniaFa is local Polish time with no offset. JST
            // and GV in Podmiot2 are always "2".
            var doc = new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XElement(tns + "Faktura",
                    new XAttribute(XNamespace.Xmlns + "tns", tns.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "etd", etd.NamespaceName),

                    new XElement(tns + "Naglowek",
                        new XElement(tns + "KodFormularza",
                            "FA",
                            new XAttribute("kodSystemowy", "FA (3)"),
                            new XAttribute("wersjaSchemy", "1-0E")),
                        new XElement(tns + "WariantFormularza", "3"),
                        new XElement(tns + "DataWytworzeniaFa", PobierzCzasPolski().ToString("yyyy-MM-ddTHH:mm:ss")),
                        new XElement(tns + "SystemInfo", "Dukaton")),

                    new XElement(tns + "Podmiot1",
                        new XElement(tns + "DaneIdentyfikacyjne",
                            new XElement(tns + "NIP", faktura.Sprzedawca?.NIP?.Replace("-", "")),
                            new XElement(tns + "Nazwa", faktura.Sprzedawca?.Nazwa)),
                        GenerujAdres(faktura.Sprzedawca?.Adres, tns)),

                    new XElement(tns + "Podmiot2",
                        new XElement(tns + "DaneIdentyfikacyjne",
                            new XElement(tns + "NIP", faktura.Nabywca?.NIP?.Replace("-", "")),
                            new XElement(tns + "Nazwa", faktura.Nabywca?.Nazwa)),
                        GenerujAdres(faktura.Nabywca?.Adres, tns),
                        new XElement(tns + "JST", "2"),
                        new XElement(tns + "GV", "2")),

                    GenerujWezelFa(faktura, tns)));

            // Throws InvalidOperationException listing every schema error, or
            // FileNotFoundException when the schema file is missing.
            WalidujZeSchematemFa3(doc);

            // UTF8Encoding(false) writes no byte order mark. The using block flushes and closes
            // the file even when Save throws.
            using (var writer = new StreamWriter(sciezkaDoPliku, false, new System.Text.UTF8Encoding(false)))
            {
                doc.Save(writer);
            }
        }

        /// <summary>
        /// Builds the Fa node. Its children are appended in a fixed order: basic data, VAT
        /// summaries, P_15, Adnotacje, invoice type and correction data, notes, rows, optional
        /// Rozliczenie, then Platnosc.
        /// </summary>
        private XElement GenerujWezelFa(Faktura faktura, XNamespace tns)
        {
            DateTime czasPolski = PobierzCzasPolski();
            bool korekta = faktura.CzyKorekta;

            // The currency code is passed through NbpExchangeRateService.NormalizeCurrency. The
            // rate check in DodajPodsumowanieVat instead compares the raw Waluta value with "PLN".
            XElement fa = new XElement(
                tns + "Fa",
                new XElement(tns + "KodWaluty", NbpExchangeRateService.NormalizeCurrency(faktura.Waluta)),
                new XElement(tns + "P_1", faktura.DataWystawienia.ToString("yyyy-MM-dd")),
                new XElement(tns + "P_1M", faktura.MiejsceWystawienia),
                new XElement(tns + "P_2", faktura.Numer),
                new XElement(tns + "P_6", faktura.DataSprzedazy.ToString("yyyy-MM-dd")));

            // One call per rate code. A call adds nothing when no row uses that code. Rates 0,
            // exempt, not-taxable and reverse charge pass null as the VAT field, so they emit only
            // a net sum.
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "23", "P_13_1", "P_14_1");
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "8", "P_13_2", "P_14_2");
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "5", "P_13_3", "P_14_3");
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "0 KR", "P_13_6_1", null);
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "0 WDT", "P_13_6_2", null);
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "0 EX", "P_13_6_3", null);
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "zw", "P_13_7", null);
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "np I", "P_13_8", null);
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "np II", "P_13_9", null);
            DodajPodsumowanieVat(fa, faktura, tns, korekta, "oo", "P_13_10", null);

            // For a correction, P_15 is the total change. Example: one row going from net 100.00
            // with VAT 23.00 to net 80.00 with VAT 18.40 gives (80 − 100) + (18.40 − 23.00) =
            // −24.60. For a normal invoice the stored SumaBrutto is used instead.
            decimal sumaBrutto = korekta
                ? faktura.Pozycje.Sum(p => RoznicaNetto(p) + RoznicaVat(p))
                : faktura.SumaBrutto;
            fa.Add(new XElement(tns + "P_15", FormatujKSeF(sumaBrutto)));

            // Yes/no flags are written as "1" or "2". Zwolnienie uses P_19 with the trimmed basis
            // only when a "zw" row exists and a basis is filled in. Otherwise it writes P_19N,
            // even if a basis was typed for an invoice without exempt rows. New means of transport
            // is always P_22N.
            fa.Add(new XElement(
                tns + "Adnotacje",
                new XElement(tns + "P_16", faktura.MetodaKasowa ? "1" : "2"),
                new XElement(tns + "P_17", faktura.Samofakturowanie ? "1" : "2"),
                new XElement(tns + "P_18", faktura.OdwrotneObciazenie ? "1" : "2"),
                new XElement(tns + "P_18A", faktura.MechanizmPodzielonejPlatnosci ? "1" : "2"),
                string.IsNullOrWhiteSpace(faktura.PodstawaZwolnieniaVat) || !faktura.Pozycje.Any(p => p.EfektywnyKodStawkiVat == "zw")
                    ? new XElement(tns + "Zwolnienie", new XElement(tns + "P_19N", "1"))
                    : new XElement(tns + "Zwolnienie",
                        new XElement(tns + "P_19", "1"),
                        new XElement(tns + "P_19A", faktura.PodstawaZwolnieniaVat.Trim())),
                new XElement(tns + "NoweSrodkiTransportu", new XElement(tns + "P_22N", "1")),
                new XElement(tns + "P_23", faktura.ProceduraTrojstronnaUproszczona ? "1" : "2"),
                GenerujProcedureMarzy(faktura.ProceduraMarzy, tns)));

            // Correction data from DodajDaneKorekty must follow RodzajFaktury directly, which is
            // why it is added here and not later.
            fa.Add(new XElement(tns + "RodzajFaktury", korekta ? "KOR" : "VAT"));
            if (korekta)
            {
                DodajDaneKorekty(fa, faktura, tns);
            }

            // Long notes are split into 256-character chunks, each in its own DodatkowyOpis with
            // the key "Uwagi". Example: 600 characters give chunks of 256, 256 and 88. Math.Min
            // keeps the last Substring within the string.
            if (!string.IsNullOrWhiteSpace(faktura.Uwagi))
            {
                string tekst = faktura.Uwagi;
                const int dlugoscWartosci = 256;
                for (int start = 0; start < tekst.Length; start += dlugoscWartosci)
                {
                    string czesc = tekst.Substring(start, Math.Min(dlugoscWartosci, tekst.Length - start));
                    fa.Add(new XElement(
                        tns + "DodatkowyOpis",
                        new XElement(tns + "Klucz", "Uwagi"),
                        new XElement(tns + "Wartosc", czesc)));
                }
            }

            // Row numbers start at 1 and follow the order of Pozycje. In a correction, the before
            // and after rows of one position share the same number, with the before row written
            // first.
            int numerWiersza = 1;
            foreach (var pozycja in faktura.Pozycje)
            {
                int pozycjaNr = numerWiersza++;

                if (korekta)
                {
                    fa.Add(GenerujWierszKorekty(pozycja, pozycjaNr, stanPrzed: true, tns));
                    fa.Add(GenerujWierszKorekty(pozycja, pozycjaNr, stanPrzed: false, tns));
                }
                else
                {
                    fa.Add(GenerujWiersz(pozycja, pozycjaNr, tns));
                }
            }

            // Entries are collected in this element, but it is attached to Fa only when
            // dodanoRozliczenie becomes true. Otherwise it is discarded, together with any sums
            // already put into it.
            var rozliczenie = new XElement(tns + "Rozliczenie");
            bool dodanoRozliczenie = false;

            // A correction settles only the net change of packaging balances plus the net change
            // of additional charges. Example: packaging goes from 30 − 0 before to 50 − 10 after
            // (+10), and additional charges go from 0 to 5 (+5). That gives a single charge of
            // 15.00, and DoZaplaty becomes sumaBrutto + 15.
            if (faktura.CzyKorekta)
            {
                decimal roznicaOpakowan =
                    (faktura.WartoscOpakowanWydanych - faktura.WartoscOpakowanZwroconych) -
                    (faktura.WartoscOpakowanWydanychPrzedKorekta - faktura.WartoscOpakowanZwroconychPrzedKorekta);
                decimal roznicaDodatkowych =
                    (faktura.SumaDodatkowychObciazen - faktura.SumaDodatkowychOdliczen) -
                    (faktura.SumaDodatkowychObciazenPrzedKorekta - faktura.SumaDodatkowychOdliczenPrzedKorekta);
                decimal roznicaRozliczenia = roznicaOpakowan + roznicaDodatkowych;

                // A positive difference becomes a charge and a negative one a deduction. Exactly
                // zero adds nothing, so no Rozliczenie is written at all.
                if (roznicaRozliczenia > 0)
                {
                    rozliczenie.Add(new XElement(tns + "Obciazenia",
                        new XElement(tns + "Kwota", FormatujKSeF(roznicaRozliczenia)),
                        new XElement(tns + "Powod", "Korekta dodatkowych rozliczeń faktury")));
                    rozliczenie.Add(new XElement(tns + "SumaObciazen", FormatujKSeF(roznicaRozliczenia)));
                    dodanoRozliczenie = true;
                }
                else if (roznicaRozliczenia < 0)
                {
                    // Deductions are written as positive amounts, so the sign is dropped here.
                    // roznicaRozliczenia itself keeps its sign for DoZaplaty.
                    decimal kwotaOdliczenia = Math.Abs(roznicaRozliczenia);
                    rozliczenie.Add(new XElement(tns + "Odliczenia",
                        new XElement(tns + "Kwota", FormatujKSeF(kwotaOdliczenia)),
                        new XElement(tns + "Powod", "Korekta rozliczenia transporterów i opakowań zwrotnych")));
                    rozliczenie.Add(new XElement(tns + "SumaOdliczen", FormatujKSeF(kwotaOdliczenia)));
                    dodanoRozliczenie = true;
                }

                if (dodanoRozliczenie)
                {
                    rozliczenie.Add(new XElement(tns + "DoZaplaty", FormatujKSeF(sumaBrutto + roznicaRozliczenia)));
                }
            }
            else
            {
                // Deposit rows whose RodzajOperacji, after trimming and ignoring case, is "Wydane"
                // are charges. All others, including a null operation, are deductions. Rows with a
                // value of zero or below are left out of both lists.
                var kaucje = faktura.PozycjeKaucji ?? new List<PozycjaKaucji>();
                var kaucjeObciazeniowe = kaucje
                    .Where(p => string.Equals(p.RodzajOperacji?.Trim(), "Wydane", StringComparison.OrdinalIgnoreCase) && p.Wartosc > 0)
                    .ToList();
                var kaucjeOdliczeniowe = kaucje
                    .Where(p => !string.Equals(p.RodzajOperacji?.Trim(), "Wydane", StringComparison.OrdinalIgnoreCase) && p.Wartosc > 0)
                    .ToList();

                foreach (var kaucja in kaucjeObciazeniowe)
                {
                    rozliczenie.Add(new XElement(tns + "Obciazenia",
                        new XElement(tns + "Kwota", FormatujKSeF(kaucja.Wartosc)),
                        new XElement(tns + "Powod", OpisPozycjiKaucji(kaucja, "Kaucja"))));
                    dodanoRozliczenie = true;
                }

                // The lump-sum packaging charge is used only when no deposit row qualified as a
                // charge. This keeps the same deposits from being written twice.
                if (!kaucjeObciazeniowe.Any() && faktura.WartoscOpakowanWydanych > 0)
                {
                    rozliczenie.Add(new XElement(tns + "Obciazenia",
                        new XElement(tns + "Kwota", FormatujKSeF(faktura.WartoscOpakowanWydanych)),
                        new XElement(tns + "Powod", "Kaucja za wydane opakowania zwrotne")));
                    dodanoRozliczenie = true;
                }

                // Additional charges are written with their own reason text. Zero or negative
                // amounts are skipped.
                foreach (var pozycja in (faktura.DodatkoweRozliczenia ?? new List<PozycjaDodatkowegoRozliczenia>())
                         .Where(x => x.CzyObciazenie && x.Kwota > 0))
                {
                    rozliczenie.Add(new XElement(tns + "Obciazenia",
                        new XElement(tns + "Kwota", FormatujKSeF(pozycja.Kwota)),
                        new XElement(tns + "Powod", pozycja.Powod)));
                    dodanoRozliczenie = true;
                }

                // SumaObciazen comes from the invoice totals, not from adding up the Obciazenia
                // elements written above.
                decimal sumaObciazen = faktura.WartoscOpakowanWydanych + faktura.SumaDodatkowychObciazen;
                if (sumaObciazen > 0)
                {
                    rozliczenie.Add(new XElement(tns + "SumaObciazen", FormatujKSeF(sumaObciazen)));
                }

                foreach (var kaucja in kaucjeOdliczeniowe)
                {
                    rozliczenie.Add(new XElement(tns + "Odliczenia",
                        new XElement(tns + "Kwota", FormatujKSeF(kaucja.Wartosc)),
                        new XElement(tns + "Powod", OpisPozycjiKaucji(kaucja, "Zwrot kaucji"))));
                    dodanoRozliczenie = true;
                }

                // The lump-sum return is the deduction-side counterpart of the fallback at the
                // charge side. It applies only when no deposit row qualified as a deduction.
                if (!kaucjeOdliczeniowe.Any() && faktura.WartoscOpakowanZwroconych > 0)
                {
                    rozliczenie.Add(new XElement(tns + "Odliczenia",
                        new XElement(tns + "Kwota", FormatujKSeF(faktura.WartoscOpakowanZwroconych)),
                        new XElement(tns + "Powod", "Zwrot kaucji za zwrócone opakowania")));
                    dodanoRozliczenie = true;
                }

                foreach (var pozycja in (faktura.DodatkoweRozliczenia ?? new List<PozycjaDodatkowegoRozliczenia>())
                         .Where(x => !x.CzyObciazenie && x.Kwota > 0))
                {
                    rozliczenie.Add(new XElement(tns + "Odliczenia",
                        new XElement(tns + "Kwota", FormatujKSeF(pozycja.Kwota)),
                        new XElement(tns + "Powod", pozycja.Powod)));
                    dodanoRozliczenie = true;
                }

                // Like SumaObciazen, this sum comes from the invoice's stored totals.
                decimal sumaOdliczen = faktura.WartoscOpakowanZwroconych + faktura.SumaDodatkowychOdliczen;
                if (sumaOdliczen > 0)
                {
                    rozliczenie.Add(new XElement(tns + "SumaOdliczen", FormatujKSeF(sumaOdliczen)));
                }

                // DoZaplaty here is the invoice's own RazemDoZaplaty, not a sum recomputed in this
                // method.
                if (dodanoRozliczenie)
                {
                    rozliczenie.Add(new XElement(tns + "DoZaplaty", FormatujKSeF(faktura.RazemDoZaplaty)));
                }
            }

            if (dodanoRozliczenie)
            {
                // The 100-entry limit is checked separately for charges and deductions, after
                // every source has been added. Exceeding it stops the whole XML generation with an
                // exception.
                if (rozliczenie.Elements(tns + "Obciazenia").Count() > 100 ||
                    rozliczenie.Elements(tns + "Odliczenia").Count() > 100)
                {
                    throw new InvalidOperationException(
                        "KSeF pozwala zapisać maksymalnie 100 obciążeń i 100 odliczeń na jednej fakturze, łącznie z kaucjami.");
                }

                fa.Add(rozliczenie);
            }

            // Unknown or empty payment types map to "6", so they also get the seller's account
            // number when one is set.
            string formaPlatnosci = MapujFormePlatnosci(faktura.RodzajPlatnosci);
            var platnosc = new XElement(tns + "Platnosc",
                new XElement(tns + "TerminPlatnosci", new XElement(tns + "Termin", faktura.TerminPlatnosci.ToString("yyyy-MM-dd"))),
                new XElement(tns + "FormaPlatnosci", formaPlatnosci));

            if (!string.IsNullOrWhiteSpace(faktura.Sprzedawca?.Konto) && formaPlatnosci == "6") // 6 = przelew
            {
                // Spaces and dashes are removed so NrRB holds only the account characters.
                string numerRachunku = faktura.Sprzedawca.Konto.Replace(" ", "").Replace("-", "");
                platnosc.Add(new XElement(tns + "RachunekBankowy", new XElement(tns + "NrRB", numerRachunku)));
            }
            fa.Add(platnosc);

            return fa;
        }

        /// <summary>
        /// Adds correction-specific elements and throws before adding any of them if the corrected
        /// invoice's date or number is missing. An empty PowodKorekty simply leaves out
        /// PrzyczynaKorekty.
        /// </summary>
        private void DodajDaneKorekty(XElement fa, Faktura faktura, XNamespace tns)
        {
            if (faktura.DataWystawieniaFakturyKorygowanej == null ||
                string.IsNullOrWhiteSpace(faktura.NumerFakturyKorygowanej))
            {
                throw new InvalidOperationException(
                    "Brakuje daty lub numeru faktury pierwotnej. Nie można utworzyć XML korekty KSeF.");
            }

            if (!string.IsNullOrWhiteSpace(faktura.PowodKorekty))
            {
                fa.Add(new XElement(tns + "PrzyczynaKorekty", faktura.PowodKorekty));
            }

            var daneFaKorygowanej = new XElement(tns + "DaneFaKorygowanej",
                new XElement(tns + "DataWystFaKorygowanej", faktura.DataWystawieniaFakturyKorygowanej.Value.ToString("yyyy-MM-dd")),
                new XElement(tns + "NrFaKorygowanej", faktura.NumerFakturyKorygowanej));

            // With no stored KSeF number for the original, the marker NrKSeFN is written.
            // Otherwise NrKSeF "1" is followed by the number itself.
            if (string.IsNullOrWhiteSpace(faktura.NumerKsefFakturyKorygowanej))
            {
                daneFaKorygowanej.Add(new XElement(tns + "NrKSeFN", "1"));
            }
            else
            {
                daneFaKorygowanej.Add(new XElement(tns + "NrKSeF", "1"),
                           new XElement(tns + "NrKSeFFaKorygowanej", faktura.NumerKsefFakturyKorygowanej));
            }

            fa.Add(daneFaKorygowanej);

            // NIPs are compared after OczyscNip, so "123-456" and "123 456" count as equal, and
            // two empty values also count as equal. Podmiot2K carries the buyer data as it was
            // before the correction.
            if (faktura.CzyKorektaDanychNabywcy)
            {
                // Zgodnie z oficjalnymi zasadami MF korekta nie może zmieniać NIP-u nabywcy.
                if (!string.Equals(OczyscNip(faktura.NabywcaNipPrzedKorekta), OczyscNip(faktura.Nabywca?.NIP), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Nie można wygenerować korekty zmieniającej NIP nabywcy. Zgodnie z zasadami MF błędna faktura wymaga wyzerowania i wystawienia nowej.");
                }

                fa.Add(new XElement(tns + "Podmiot2K",
                    new XElement(tns + "DaneIdentyfikacyjne",
                        new XElement(tns + "NIP", OczyscNip(faktura.NabywcaNipPrzedKorekta)),
                        new XElement(tns + "Nazwa", faktura.NabywcaNazwaPrzedKorekta)),
                    GenerujAdres(faktura.NabywcaAdresPrzedKorekta, tns)));
            }
        }

        /// <summary>
        /// The country is always "PL". The address is split by AddressFormatter.SplitForKsef, and a
        /// blank second line is left out rather than written empty.
        /// </summary>
        private static XElement GenerujAdres(string address, XNamespace tns)
        {
            var (l1, l2) = AddressFormatter.SplitForKsef(address);
            var adres = new XElement(tns + "Adres",
                new XElement(tns + "KodKraju", "PL"),
                new XElement(tns + "AdresL1", l1));

            if (!string.IsNullOrWhiteSpace(l2))
            {
                adres.Add(new XElement(tns + "AdresL2", l2));
            }

            return adres;
        }

        /// <summary>
        /// Builds one row of a normal invoice. A missing unit becomes "szt", and quantities keep up
        /// to six decimals. Gross-priced rows use the P_9B/P_11A pair, and net-priced rows use
        /// P_9A/P_11.
        /// </summary>
        private XElement GenerujWiersz(PozycjaFaktury pozycja, int numerWiersza, XNamespace tns)
        {
            var fawWiersz = new XElement(tns + "FaWiersz",
                new XElement(tns + "NrWierszaFa", numerWiersza),
                new XElement(tns + "P_7", pozycja.Nazwa),
                new XElement(tns + "P_8A", string.IsNullOrWhiteSpace(pozycja.JednostkaMiary) ? "szt" : pozycja.JednostkaMiary),
                new XElement(tns + "P_8B", FormatujKSeFIlosc(pozycja.Ilosc)));

            if (pozycja.CzyCenaBrutto)
            {
                fawWiersz.Add(new XElement(tns + "P_9B", FormatujKSeF(pozycja.CenaBrutto)),
                              new XElement(tns + "P_11A", FormatujKSeF(pozycja.WartoscBrutto)));
            }
            else
            {
                fawWiersz.Add(new XElement(tns + "P_9A", FormatujKSeF(pozycja.CenaNetto)),
                              new XElement(tns + "P_11", FormatujKSeF(pozycja.WartoscNetto)));
            }

            if (!CzyStawkaSpecjalnaBezVat(pozycja.EfektywnyKodStawkiVat))
            {
                fawWiersz.Add(new XElement(tns + "P_11Vat", FormatujKSeF(pozycja.Vat)));
            }
            fawWiersz.Add(new XElement(tns + "P_12", pozycja.EfektywnyKodStawkiVat));

            return fawWiersz;
        }

        /// <summary>
        /// Builds either the before or the after row of a correction from the position's stored
        /// states. Only the before row gets the StanPrzed marker. In gross mode the computed net
        /// value is not written; the gross value is written instead.
        /// </summary>
        private XElement GenerujWierszKorekty(PozycjaFaktury pozycja, int numerWiersza, bool stanPrzed, XNamespace tns)
        {
            decimal ilosc = stanPrzed ? pozycja.IloscPrzedKorekta : pozycja.IloscPoKorekcie;
            decimal cena = pozycja.CzyCenaBrutto
                ? (stanPrzed ? pozycja.CenaBruttoPrzedKorekta : pozycja.CenaBruttoPoKorekcie)
                : (stanPrzed ? pozycja.CenaNettoPrzedKorekta : pozycja.CenaNettoPoKorekcie);
            decimal netto = pozycja.WartoscNettoKorekty(stanPrzed);
            decimal vat = pozycja.VatKorekty(stanPrzed);
            string kodVat = pozycja.KodVatKorekty(stanPrzed);

            var fawWiersz = new XElement(tns + "FaWiersz",
                new XElement(tns + "NrWierszaFa", numerWiersza),
                new XElement(tns + "P_7", pozycja.Nazwa),
                new XElement(tns + "P_8A", string.IsNullOrWhiteSpace(pozycja.JednostkaMiary) ? "szt" : pozycja.JednostkaMiary),
                new XElement(tns + "P_8B", FormatujKSeFIlosc(ilosc)));

            if (pozycja.CzyCenaBrutto)
            {
                fawWiersz.Add(new XElement(tns + "P_9B", FormatujKSeF(cena)),
                              new XElement(tns + "P_11A", FormatujKSeF(pozycja.WartoscBruttoKorekty(stanPrzed))));
            }
            else
            {
                fawWiersz.Add(new XElement(tns + "P_9A", FormatujKSeF(cena)),
                              new XElement(tns + "P_11", FormatujKSeF(netto)));
            }

            if (!CzyStawkaSpecjalnaBezVat(kodVat))
            {
                fawWiersz.Add(new XElement(tns + "P_11Vat", FormatujKSeF(vat)));
            }
            fawWiersz.Add(new XElement(tns + "P_12", kodVat));

            if (stanPrzed)
            {
                fawWiersz.Add(new XElement(tns + "StanPrzed", "1"));
            }

            return fawWiersz;
        }

        /// <summary>
        /// The difference is after minus before, so a reduction gives a negative value. RoznicaVat
        /// follows the same sign rule.
        /// </summary>
        private static decimal RoznicaNetto(PozycjaFaktury pozycja)
        {
            return pozycja.WartoscNettoKorekty(przed: false) - pozycja.WartoscNettoKorekty(przed: true);
        }

        private static decimal RoznicaVat(PozycjaFaktury pozycja)
        {
            return pozycja.VatKorekty(przed: false) - pozycja.VatKorekty(przed: true);
        }

        /// <summary>
        /// In a correction, a row counts for this rate if either its before or its after code
        /// matches. Its net part is the after value when the after code matches, minus the before
        /// value when the before code matches. Example: a row moved from 23% to 8% at net 100 adds
        /// −100.00 to P_13_1 and +100.00 to P_13_2.
        /// </summary>
        private void DodajPodsumowanieVat(XElement fa, Faktura faktura, XNamespace tns, bool czyKorekta,
                                          string kodStawki, string poleNetto, string poleVat)
        {
            var pozycje = faktura.Pozycje.Where(p => czyKorekta
                ? string.Equals(p.KodVatKorekty(true), kodStawki, StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(p.KodVatKorekty(false), kodStawki, StringComparison.OrdinalIgnoreCase)
                : string.Equals(p.EfektywnyKodStawkiVat, kodStawki, StringComparison.OrdinalIgnoreCase)).ToList();
            // Leaving out the element entirely, instead of writing 0.00, is what makes unused
            // rates disappear from the output.
            if (!pozycje.Any())
            {
                return;
            }

            decimal netto = czyKorekta
                ? pozycje.Sum(p =>
                    (string.Equals(p.KodVatKorekty(false), kodStawki, StringComparison.OrdinalIgnoreCase)
                        ? p.WartoscNettoKorekty(false) : 0m) -
                    (string.Equals(p.KodVatKorekty(true), kodStawki, StringComparison.OrdinalIgnoreCase)
                        ? p.WartoscNettoKorekty(true) : 0m))
                : pozycje.Sum(p => p.WartoscNetto);
            fa.Add(new XElement(tns + poleNetto, FormatujKSeF(netto)));

            if (poleVat != null)
            {
                decimal vat = czyKorekta
                    ? pozycje.Sum(p =>
                        (string.Equals(p.KodVatKorekty(false), kodStawki, StringComparison.OrdinalIgnoreCase)
                            ? p.VatKorekty(false) : 0m) -
                        (string.Equals(p.KodVatKorekty(true), kodStawki, StringComparison.OrdinalIgnoreCase)
                            ? p.VatKorekty(true) : 0m))
                    : pozycje.Sum(p => p.Vat);
                fa.Add(new XElement(tns + poleVat, FormatujKSeF(vat)));

                // For non-PLN invoices, the VAT sum is also written in the field named with a "W"
                // suffix. It is converted at EfektywnyKursWaluty and rounded half away from zero.
                // Example: 23.45 × 4.3215 = 101.339175, which becomes 101.34.
                if (!string.Equals(faktura.Waluta, "PLN", StringComparison.OrdinalIgnoreCase))
                {
                    fa.Add(new XElement(tns + poleVat + "W", FormatujKSeF(Math.Round(vat * faktura.EfektywnyKursWaluty, 2, MidpointRounding.AwayFromZero))));
                }
            }
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, unlike the case-insensitive matching in
        /// DodajPodsumowanieVat.
        /// </summary>
        private static bool CzyStawkaSpecjalnaBezVat(string kod)
        {
            return kod == "zw" || kod == "oo" || kod == "np I" || kod == "np II";
        }

        /// <summary>
        /// Accepts either an English key or a Polish label, after trimming. Null or any other value
        /// writes P_PMarzyN, meaning no margin procedure.
        /// </summary>
        private static XElement GenerujProcedureMarzy(string procedura, XNamespace tns)
        {
            string pole = procedura?.Trim() switch
            {
                "tourism" or "Usługi turystyki" => "P_PMarzy_2",
                "used" or "Towary używane" => "P_PMarzy_3_1",
                "art" or "Dzieła sztuki" => "P_PMarzy_3_2",
                "collectibles" or "Przedmioty kolekcjonerskie i antyki" => "P_PMarzy_3_3",
                _ => null
            };

            return pole == null
                ? new XElement(tns + "PMarzy", new XElement(tns + "P_PMarzyN", "1"))
                : new XElement(tns + "PMarzy",
                    new XElement(tns + "P_PMarzy", "1"),
                    new XElement(tns + pole, "1"));
        }

        private static string MapujFormePlatnosci(string rodzajPlatnosci)
        {
            // The input is trimmed and lowercased before matching, so "Gotówka " matches. Accented
            // and unaccented spellings are both listed.
            return rodzajPlatnosci?.Trim().ToLowerInvariant() switch
            {
                "gotówka" or "gotowka" => "1",
                "karta" or "karta płatnicza" or "karta platnicza" => "2",
                "bon" => "3",
                "czek" => "4",
                "kredyt" => "5",
                "płatność mobilna" or "platnosc mobilna" => "7",
                _ => "6",
            };
        }

        /// <summary>
        /// Null becomes an empty string, which lets two missing NIPs compare equal in
        /// DodajDaneKorekty.
        /// </summary>
        private static string OczyscNip(string nip)
        {
            return (nip ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
        }

        private DateTime PobierzCzasPolski()
        {
            // "Central European Standard Time" is a Windows zone ID. FindSystemTimeZoneById throws
            // TimeZoneNotFoundException where the ID cannot be resolved.
            TimeZoneInfo polandZone = TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, polandZone);
        }

        /// <summary>
        /// The result always has two decimals, a dot separator and no grouping. Examples: 1234.5
        /// becomes "1234.50", and −24.6 becomes "-24.60".
        /// </summary>
        private string FormatujKSeF(decimal wartosc)
        {
            return wartosc.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds text such as "Kaucja: skrzynka 20 l, 3 szt. x 5.00 PLN". The currency label is
        /// always PLN. RodzajOpakowania is trimmed without a null check, so it must be set.
        /// </summary>
        private string OpisPozycjiKaucji(PozycjaKaucji pozycja, string prefix)
        {
            string pojemnosc = string.IsNullOrWhiteSpace(pozycja.Pojemnosc)
                ? string.Empty
                : " " + pozycja.Pojemnosc.Trim();
            return $"{prefix}: {pozycja.RodzajOpakowania.Trim()}{pojemnosc}, {FormatujKSeFIlosc(pozycja.Ilosc)} szt. x {FormatujKSeF(pozycja.KaucjaJednostkowa)} PLN";
        }

        /// <summary>
        /// Trailing zeros are dropped and at most six decimals are kept. Examples: 2.500 becomes
        /// "2.5", and 3 becomes "3".
        /// </summary>
        private string FormatujKSeFIlosc(decimal wartosc)
        {
            return wartosc.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The schema is looked up next to the application binaries. Passing a handler to Validate
        /// makes it collect every error instead of stopping at the first. They are then reported
        /// together in one exception.
        /// </summary>
        private static void WalidujZeSchematemFa3(XDocument dokument)
        {
            string sciezkaSchematu = Path.Combine(AppContext.BaseDirectory, "Schemas", "schemat.xsd");
            if (!File.Exists(sciezkaSchematu))
            {
                throw new FileNotFoundException("Nie znaleziono schematu FA(3) potrzebnego do walidacji XML.", sciezkaSchematu);
            }

            var schematy = new XmlSchemaSet();
            schematy.Add("http://crd.gov.pl/wzor/2025/06/25/13775/", sciezkaSchematu);

            var errors = new List<string>();
            dokument.Validate(schematy, (_, e) => errors.Add(e.Message), addSchemaInfo: true);

            if (errors.Count > 0)
            {
                throw new InvalidOperationException(
                    "XML faktury jest niezgodny ze schematem FA(3):\n- " + string.Join("\n- ", errors));
            }
        }
    }
}
