/*
 * Models one invoice line and derives its net, VAT and gross amounts either from the net unit
 * price or from the gross unit price, depending on TrybCeny. In net mode the net value is computed
 * first, and VAT and gross follow from it. In gross mode the gross value comes first, VAT is
 * extracted from it and net is the remainder. A parallel set of before and after fields feeds the
 * correction methods, which take their rate from the VAT code via KodVatKorekty and
 * StawkaVatKorekty rather than from StawkaVat.
 */
using System;

namespace Fakturki.Models
{
    public class PozycjaFaktury
    {
        public long? WarehouseProductId { get; set; }
        /// <summary>
        /// A null WarehouseProductId means the line is not tied to a stock item.
        /// </summary>
        public string WarehouseLinkLabel => WarehouseProductId == null ? "Bez magazynu" : "Magazyn";

        public int? Lp { get; set; }
        public string Nazwa { get; set; }
        public string JednostkaMiary { get; set; } = "szt";
        public decimal Ilosc { get; set; }
        public const string Vat23 = "23";
        public const string Vat8 = "8";
        public const string Vat5 = "5";
        public const string VatZeroKraj = "0 KR";
        public const string VatZeroWdt = "0 WDT";
        public const string VatZeroEksport = "0 EX";
        public const string VatZwolniony = "zw";
        public const string VatOdwrotneObciazenie = "oo";
        public const string VatNiePodlega = "np I";
        public const string VatNiePodlegaUe = "np II";
        public const string TrybNetto = "Netto";
        public const string TrybBrutto = "Brutto";
        public decimal CenaNetto { get; set; }
        public decimal CenaBrutto { get; set; }
        public decimal StawkaVat { get; set; }
        public string KodStawkiVat { get; set; } = string.Empty;
        public string KodStawkiVatPrzedKorekta { get; set; } = string.Empty;
        public string KodStawkiVatPoKorekcie { get; set; } = string.Empty;
        /// <summary>
        /// An explicit KodStawkiVat wins. Otherwise a nonzero StawkaVat is formatted invariantly,
        /// so 8.5 becomes "8.5", and a zero rate falls back to VatZeroKraj.
        /// </summary>
        public string EfektywnyKodStawkiVat
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(KodStawkiVat)) return KodStawkiVat;
                if (StawkaVat != 0) return StawkaVat.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                return VatZeroKraj;
            }
        }

        public string StawkaVatDisplay => EfektywnyKodStawkiVat;

        public string TrybCeny { get; set; } = TrybNetto;
        public bool CzyCenaBrutto => TrybCeny == TrybBrutto;
        public decimal CenaZrodlowa => CzyCenaBrutto ? CenaBrutto : CenaNetto;

        /// <summary>
        /// These three amounts reference each other, but each mode recurses only one way, so there
        /// is no cycle. Gross mode example: Ilosc 2, CenaBrutto 12.30 and rate 23 give gross 24.60,
        /// VAT 24.60*23/123 = 4.60 and net 20.00. Net mode example: Ilosc 3, CenaNetto 10.01 and
        /// rate 23 give net 30.03, VAT 6.9069 rounded to 6.91, and gross 36.94.
        /// </summary>
        public decimal WartoscBrutto => CzyCenaBrutto ? Math.Round(Ilosc * CenaBrutto, 2, MidpointRounding.AwayFromZero) : Math.Round(WartoscNetto + Vat, 2, MidpointRounding.AwayFromZero);
        public decimal WartoscNetto => CzyCenaBrutto ? WartoscBrutto - Vat : Math.Round(Ilosc * CenaNetto, 2, MidpointRounding.AwayFromZero);
        public decimal Vat => CzyCenaBrutto ? (StawkaVat == 0 ? 0 : Math.Round(WartoscBrutto * StawkaVat / (100 + StawkaVat), 2, MidpointRounding.AwayFromZero)) : Math.Round(WartoscNetto * (StawkaVat / 100), 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// In gross mode the unit net price is derived back from the rounded net value, to six
        /// places. A zero quantity keeps CenaNetto so there is no division by zero.
        /// </summary>
        public decimal CenaNettoDlaPrezentacji => CzyCenaBrutto && Ilosc != 0 ? Math.Round(WartoscNetto / Ilosc, 6, MidpointRounding.AwayFromZero) : CenaNetto;

        public decimal IloscPrzedKorekta { get; set; }
        public decimal CenaNettoPrzedKorekta { get; set; }
        public decimal CenaBruttoPrzedKorekta { get; set; }
        public decimal IloscPoKorekcie { get; set; }
        public decimal CenaNettoPoKorekcie { get; set; }
        public decimal CenaBruttoPoKorekcie { get; set; }

        public decimal WartoscBruttoKorekty(bool przed)
        {
            if (!CzyCenaBrutto) return WartoscNettoKorekty(przed) + VatKorekty(przed);
            return Math.Round((przed ? IloscPrzedKorekta * CenaBruttoPrzedKorekta : IloscPoKorekcie * CenaBruttoPoKorekcie), 2, MidpointRounding.AwayFromZero);
        }

        public decimal VatKorekty(bool przed)
        {
            decimal stawka = StawkaVatKorekty(przed);
            if (!CzyCenaBrutto) return Math.Round(WartoscNettoKorekty(przed) * stawka / 100, 2, MidpointRounding.AwayFromZero);
            decimal brutto = Math.Round((przed ? IloscPrzedKorekta * CenaBruttoPrzedKorekta : IloscPoKorekcie * CenaBruttoPoKorekcie), 2, MidpointRounding.AwayFromZero);
            return stawka == 0 ? 0 : Math.Round(brutto * stawka / (100 + stawka), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// A code set for that side of the correction wins; otherwise the line's effective code
        /// applies to both sides.
        /// </summary>
        public string KodVatKorekty(bool przed)
        {
            if (przed)
            {
                if (!string.IsNullOrWhiteSpace(KodStawkiVatPrzedKorekta)) return KodStawkiVatPrzedKorekta;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(KodStawkiVatPoKorekcie)) return KodStawkiVatPoKorekcie;
            }
            return EfektywnyKodStawkiVat;
        }

        /// <summary>
        /// Only Vat23, Vat8 and Vat5 yield a nonzero rate. Every other code, including numeric
        /// strings produced by EfektywnyKodStawkiVat, gives 0.
        /// </summary>
        private decimal StawkaVatKorekty(bool przed)
        {
            switch (KodVatKorekty(przed))
            {
                case Vat23: return 23m;
                case Vat8: return 8m;
                case Vat5: return 5m;
                default: return 0m;
            }
        }

        public decimal WartoscNettoKorekty(bool przed)
        {
            if (!CzyCenaBrutto) return Math.Round((przed ? IloscPrzedKorekta * CenaNettoPrzedKorekta : IloscPoKorekcie * CenaNettoPoKorekcie), 2, MidpointRounding.AwayFromZero);
            return Math.Round((przed ? IloscPrzedKorekta * CenaBruttoPrzedKorekta : IloscPoKorekcie * CenaBruttoPoKorekcie), 2, MidpointRounding.AwayFromZero) - VatKorekty(przed);
        }
    }
}
