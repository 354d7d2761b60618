/*
 * Holds a contractor's contact card together with the results and timestamps of its VAT status and
 * KRS risk checks.
 */
namespace Fakturki.Models
{
    public class KartotekaKontrahenta
    {
        public long Id { get; set; }
        public string Nazwa { get; set; } = "";
        public string NIP { get; set; } = "";
        public string Adres { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Email { get; set; } = "";
        public string OsobaKontaktowa { get; set; } = "";
        public string Notatka { get; set; } = "";
        public string VatStatus { get; set; } = "";
        public DateTime? VatStatusCheckedAt { get; set; }
        public string KrsNumber { get; set; } = "";
        public string KrsRiskLevel { get; set; } = "NotChecked";
        public string KrsRiskDetails { get; set; } = "";
        public DateTime? KrsRiskCheckedAt { get; set; }
        public DateTime DataModyfikacji { get; set; }

        /// <summary>
        /// Maps the stored risk level code to a display label. The default "NotChecked", empty text
        /// and any unknown code all show "Nie sprawdzono", and matching is case-sensitive.
        /// </summary>
        public string KrsRiskLabel =>
            KrsRiskLevel switch
            {
                "Clear" => "✓ Brak ostrzeżeń",
                "Attention" => "! Wymaga uwagi",
                "High" => "⚠ Wysokie ryzyko",
                "OutsideKrs" => "Poza KRS",
                _ => "Nie sprawdzono",
            };
    }
}
