namespace Fakturki.Models
{
    /// <summary>
    /// Faktura pobrana z Krajowego Systemu e-Faktur (KSeF).
    /// Reprezentuje dokument zakupowy/przychodowy pobrany przez API KSeF.
    /// </summary>
    public class FakturaKsef
    {
        /// <summary>Wewnętrzne ID w bazie danych aplikacji.</summary>
        public int Id { get; set; }

        /// <summary>Numer KSeF przypisany przez system centralny.</summary>
        public string KsefNumber { get; set; } = "";

        /// <summary>Numer faktury nadany przez wystawcę.</summary>
        public string InvoiceNumber { get; set; } = "";

        /// <summary>Data wystawienia faktury.</summary>
        public DateTime IssueDate { get; set; }

        /// <summary>Data wpływu do KSeF.</summary>
        public DateTime InvoicingDate { get; set; }

        /// <summary>NIP sprzedawcy/wystawcy.</summary>
        public string SellerNip { get; set; } = "";

        /// <summary>Nazwa sprzedawcy.</summary>
        public string SellerName { get; set; } = "";

        /// <summary>NIP nabywcy/odbiorcy.</summary>
        public string BuyerNip { get; set; } = "";

        /// <summary>Nazwa nabywcy.</summary>
        public string BuyerName { get; set; } = "";

        /// <summary>Kwota netto.</summary>
        public decimal NetAmount { get; set; }

        /// <summary>Kwota VAT.</summary>
        public decimal VatAmount { get; set; }

        /// <summary>Kwota brutto.</summary>
        public decimal GrossAmount { get; set; }

        /// <summary>Waluta faktury.</summary>
        public string Currency { get; set; } = "";

        /// <summary>Typ faktury.</summary>
        public string InvoiceType { get; set; } = "";

        /// <summary>Hash zawartości faktury.</summary>
        public string InvoiceHash { get; set; } = "";

        /// <summary>Ścieżka do pliku XML faktury.</summary>
        public string XmlPath { get; set; } = "";

        /// <summary>Data pobrania/dodania do bazy aplikacji.</summary>
        public DateTime DownloadDate { get; set; }

        /// <summary>Kierunek faktury (otrzymana lub wystawiona).</summary>
        public string Kierunek { get; set; } = "";
    }
}
