/*
 * Models for sales invoices, their packaging deposit lines and extra settlement lines, standalone
 * packaging notes, and the lightweight list rows for those notes. Every total is an
 * expression-bodied property, so it is recalculated from the current values on each read and never
 * stored. Faktura's payable amount combines the item gross sum with separately stored packaging
 * values and the extra charges and deductions. Correction invoices carry parallel PrzedKorekta
 * fields that hold the state before the correction.
 */
namespace Fakturki.Models
{
    /// <summary>
    /// Pozycja kaucji za opakowania zwrotne (wydane lub zwrócone).
    /// </summary>
    public class PozycjaKaucji
    {
        public decimal Ilosc { get; set; }
        public string RodzajOperacji { get; set; } = "Wydane"; // Wydane / Zwrócone
        public decimal KaucjaJednostkowa { get; set; }
        public string RodzajOpakowania { get; set; } = string.Empty;
        public string Pojemnosc { get; set; } = string.Empty;
        /// <summary>
        /// Rounded to two places with halves going away from zero, e.g. 3 × 12.345 = 37.035 gives
        /// 37.04; the sign follows Ilosc and KaucjaJednostkowa.
        /// </summary>
        public decimal Wartosc => Math.Round(Ilosc * KaucjaJednostkowa, 2, MidpointRounding.AwayFromZero);
        /// <summary>Only "Wydane" (trimmed, any case) is issued packaging; any other operation is a return.</summary>
        public bool CzyZwrotKaucji => !string.Equals(RodzajOperacji?.Trim(), "Wydane", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Dodatkowa pozycja wpływająca na końcową kwotę dokumentu.
    /// Obciążenie zwiększa należność u kontrahenta, odliczenie ją zmniejsza.
    /// </summary>
    public class PozycjaDodatkowegoRozliczenia
    {
        public const string Obciazenie = "Obciążenie";
        public const string Odliczenie = "Odliczenie";

        /// <summary>
        /// Defaults to a charge. The Faktura sums treat any Rodzaj other than Obciazenie (compared
        /// case-insensitively) as a deduction, including empty or other text.
        /// </summary>
        public string Rodzaj { get; set; } = Obciazenie;
        public string Powod { get; set; } = string.Empty;
        public decimal Kwota { get; set; }

        public bool CzyObciazenie =>
            string.Equals(Rodzaj, Obciazenie, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Display only: Kwota is summed as entered, and whether it adds or subtracts comes from
        /// CzyObciazenie.
        /// </summary>
        public string Znak
            => CzyObciazenie ? "+" : "−";
    }

    /// <summary>
    /// Nota opakowaniowa jako osobny dokument rozliczeniowy (salda kaucji opakowaniowych).
    /// Może być powiązana z fakturą lub istnieć samodzielnie.
    /// </summary>
    public class NotaOpakowaniowa
    {
        public long Id { get; set; }
        public string Numer { get; set; } = string.Empty;
        public DateTime DataWystawienia { get; set; } = DateTime.Today;
        public long? FakturaId { get; set; }          // FK → Faktura.Id (opcjonalnie)
        public string NumerFaktury { get; set; } = string.Empty; // denormalizacja, do wyświetlania

        public Kontrahent Wystawca { get; set; } = new Kontrahent();
        public Kontrahent Odbiorca { get; set; } = new Kontrahent();
        public string Uwagi { get; set; } = string.Empty;
        public List<PozycjaKaucji> Pozycje { get; set; } = new List<PozycjaKaucji>();

        // ── Obliczone ──────────────────────────────────────────────────────────
        public decimal RazemWydano    => Pozycje.Where(x => x.RodzajOperacji == "Wydane").Sum(x => x.Wartosc);
        /// <summary>
        /// Both totals take only positions whose RodzajOperacji is exactly "Wydane" or "Zwrócone"
        /// (ordinal, case-sensitive), so a position with any other text counts in neither.
        /// </summary>
        public decimal RazemZwrocono  => Pozycje.Where(x => x.RodzajOperacji == "Zwrócone").Sum(x => x.Wartosc);
        /// <summary>
        /// Positive when more deposit was issued than returned, e.g. 120.00 issued − 45.00 returned
        /// = 75.00.
        /// </summary>
        public decimal Saldo          => RazemWydano - RazemZwrocono;
        /// <summary>
        /// Chosen from the sign of Saldo: 75.00 gives a debit note, −30.00 a credit note, and
        /// exactly 0 (including no positions) a plain packaging settlement.
        /// </summary>
        public string  TypDokumentu   => Saldo switch
        {
            > 0 => "Nota obciążeniowa",
            < 0 => "Nota uznaniowa",
            _   => "Rozliczenie opakowań zwrotnych",
        };
    }

    /// <summary>
    /// Wiersz w tabeli ekranu "Noty opakowaniowe" (lekki, bez pełnych pozycji).
    /// </summary>
    public class NotaOpakowaniowaListaItem
    {
        public long   Id              { get; set; }
        public string Numer           { get; set; } = string.Empty;
        public DateTime DataWystawienia { get; set; }
        public string NumerFaktury    { get; set; } = string.Empty;
        public string OdbiorcaNazwa   { get; set; } = string.Empty;
        public string OdbiorcaNip     { get; set; } = string.Empty;
        public int    LiczbaPozycji   { get; set; }
        /// <summary>
        /// Unlike in NotaOpakowaniowa, these totals are set directly when the row is filled rather
        /// than summed from positions; Saldo and TypDokumentu below apply the same sign rules.
        /// </summary>
        public decimal RazemWydano    { get; set; }
        public decimal RazemZwrocono  { get; set; }
        public decimal Saldo          => RazemWydano - RazemZwrocono;
        public string  TypDokumentu   => Saldo switch
        {
            > 0 => "Nota obciążeniowa",
            < 0 => "Nota uznaniowa",
            _   => "Rozliczenie opakowań zwrotnych",
        };
    }

    public class Faktura
    {
        public DateTime TerminPlatnosci { get; set; }
        public string Numer { get; set; }
        public DateTime DataWystawienia { get; set; }
        public DateTime DataSprzedazy { get; set; }
        public DateTime? DataKursuWaluty { get; set; }
        public string MiejsceWystawienia { get; set; } = string.Empty;
        public string RodzajPlatnosci { get; set; } = string.Empty;
        public string Waluta { get; set; } = "PLN";
        
        public decimal KursWaluty { get; set; } = 1m;
        public string NumerTabeliKursowej { get; set; } = string.Empty;

        public Kontrahent Sprzedawca { get; set; } = new Kontrahent();
        public Kontrahent Nabywca { get; set; } = new Kontrahent();
        public List<PozycjaFaktury> Pozycje { get; set; } = new List<PozycjaFaktury>();
        public List<PozycjaKaucji> PozycjeKaucji { get; set; } = new List<PozycjaKaucji>();
        public List<PozycjaDodatkowegoRozliczenia> DodatkoweRozliczenia { get; set; } = new List<PozycjaDodatkowegoRozliczenia>();
        public List<PozycjaDodatkowegoRozliczenia> DodatkoweRozliczeniaPrzedKorekta { get; set; } = new List<PozycjaDodatkowegoRozliczenia>();
        public string PdfTemplate { get; set; } = string.Empty;
        public bool ShowPaymentQrCode { get; set; } = true;
        public string PodstawaZwolnieniaVat { get; set; } = string.Empty;
        public string ProceduraMarzy { get; set; } = string.Empty;

        /// <summary>
        /// Plain sums of each position's own computed values, with no further rounding at invoice
        /// level.
        /// </summary>
        public decimal SumaNetto => Pozycje.Sum(p => p.WartoscNetto);
        public decimal SumaVat => Pozycje.Sum(p => p.Vat);
        public decimal SumaBrutto => Pozycje.Sum(p => p.WartoscBrutto);
        /// <summary>
        /// VAT converted to PLN and rounded half away from zero, e.g. 23.00 EUR at 4.3215 gives
        /// 99.3945, which becomes 99.39.
        /// </summary>
        public decimal SumaVatPln => Math.Round(SumaVat * EfektywnyKursWaluty, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// PLN in any letter case yields 1. For other currencies a zero or negative rate also falls
        /// back to 1, so the conversion never multiplies by zero.
        /// </summary>
        public decimal EfektywnyKursWaluty => string.Equals(Waluta, "PLN", StringComparison.OrdinalIgnoreCase)
            ? 1m : (KursWaluty > 0 ? KursWaluty : 1m);

        // Opakowania zwrotne
        public decimal WartoscOpakowanWydanych { get; set; }
        /// <summary>
        /// These packaging values are stored independently of PozycjeKaucji, and RazemDoZaplaty
        /// reads these fields, not the deposit lines.
        /// </summary>
        public decimal WartoscOpakowanZwroconych { get; set; }
        public string? OpisOpakowan { get; set; }

        /// <summary>
        /// Split by CzyObciazenie, so each extra settlement line lands in exactly one of the two
        /// sums.
        /// </summary>
        public decimal SumaDodatkowychObciazen => DodatkoweRozliczenia.Where(x => x.CzyObciazenie).Sum(x => x.Kwota);
        public decimal SumaDodatkowychOdliczen => DodatkoweRozliczenia.Where(x => !x.CzyObciazenie).Sum(x => x.Kwota);
        /// <summary>
        /// The same split applied to the pre-correction list.
        /// </summary>
        public decimal SumaDodatkowychObciazenPrzedKorekta => DodatkoweRozliczeniaPrzedKorekta.Where(x => x.CzyObciazenie).Sum(x => x.Kwota);
        public decimal SumaDodatkowychOdliczenPrzedKorekta => DodatkoweRozliczeniaPrzedKorekta.Where(x => !x.CzyObciazenie).Sum(x => x.Kwota);

        // KSeF
        public string? NumerKSeF { get; set; }

        // ── Uwagi, flagi VAT, dane korekty ────────────────────────────────────
        public string? Uwagi { get; set; }
        public bool MetodaKasowa { get; set; } = false;
        public bool Samofakturowanie { get; set; } = false;
        public bool OdwrotneObciazenie { get; set; } = false;
        public bool MechanizmPodzielonejPlatnosci { get; set; } = false;
        public bool ProceduraTrojstronnaUproszczona { get; set; } = false;
        public long Id { get; set; }
        /// <summary>
        /// When CzyKorekta is set, the fields below describe the corrected invoice (number, KSeF
        /// number, issue date, optional internal id) and the buyer and packaging values before the
        /// correction.
        /// </summary>
        public bool CzyKorekta { get; set; } = false;
        public string? NumerFakturyKorygowanej { get; set; }
        public string? PowodKorekty { get; set; }
        public string? OpisZmianFormalnych { get; set; }
        public long? FakturaKorygowanaId { get; set; }
        public DateTime? DataWystawieniaFakturyKorygowanej { get; set; }
        public string? NumerKsefFakturyKorygowanej { get; set; }
        public bool CzyKorektaDanychNabywcy { get; set; }
        public string? NabywcaNazwaPrzedKorekta { get; set; }
        public string? NabywcaNipPrzedKorekta { get; set; }
        public string? NabywcaAdresPrzedKorekta { get; set; }
        public decimal WartoscOpakowanWydanychPrzedKorekta { get; set; }
        public decimal WartoscOpakowanZwroconychPrzedKorekta { get; set; }

        /// <summary>
        /// Issued packaging and extra charges add; returned packaging and deductions subtract. For
        /// example, 123.00 + 50.00 − 20.00 + 10.00 − 5.00 = 158.00, with no rounding beyond what
        /// the parts already apply.
        /// </summary>
        public decimal RazemDoZaplaty =>
            SumaBrutto + WartoscOpakowanWydanych - WartoscOpakowanZwroconych + SumaDodatkowychObciazen - SumaDodatkowychOdliczen;
    }
}
