/*
 * Tracks sending an invoice to KSeF. State names are fixed strings, one submission record holds
 * the references, error and offline retry data, and a result record is returned by a status check.
 */
namespace Fakturki.Models
{
    public static class KsefSubmissionStates
    {
        public const string Sending = "Wysyłanie";
        public const string Pending = "Oczekuje";
        public const string NeedsCheck = "Do sprawdzenia";
        public const string Accepted = "Przyjęta";
        public const string Rejected = "Odrzucona";
        public const string Error = "Błąd";
        public const string OfflineQueued = "Offline – oczekuje na wysłanie";

        /// <summary>
        /// Sending, Pending, NeedsCheck and OfflineQueued count as unfinished; Accepted, Rejected,
        /// Error and any other text do not, using exact case-sensitive matching.
        /// </summary>
        public static bool IsPending(string state)
            => state == Sending || state == Pending || state == NeedsCheck || state == OfflineQueued;
    }

    public sealed class KsefSubmission
    {
        public long InvoiceId { get; set; }
        /// <summary>
        /// A new record starts in Sending, which IsPending treats as unfinished, and SubmittedAt
        /// takes the local time at construction.
        /// </summary>
        public string Status { get; set; } = KsefSubmissionStates.Sending;
        public string SessionReference { get; set; } = string.Empty;
        public string InvoiceReference { get; set; } = string.Empty;
        public string InvoiceHash { get; set; } = string.Empty;
        public string XmlPath { get; set; } = string.Empty;
        public string LastError { get; set; } = string.Empty;
        public DateTime SubmittedAt { get; set; } = DateTime.Now;
        public DateTime? LastCheckedAt { get; set; }

        // offline mode
        public bool OfflineMode { get; set; }
        public DateTime? OfflineDeadline { get; set; }
        public string OfflineCertificateQrUrl { get; set; } = string.Empty;
        public string OfflineCertificateThumbprint { get; set; } = string.Empty;
        public int RetryCount { get; set; }
        public DateTime? NextRetryAt { get; set; }
    }

    public sealed record KsefSubmissionCheckResult(
        string Status, string Message, string KsefNumber = "", string UpoPath = "");
}
