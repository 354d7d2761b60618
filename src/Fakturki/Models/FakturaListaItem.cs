/*
 * Builds one invoice row for a list view, combining stored amounts, payment data and KSeF
 * submission fields into computed display properties. Payment status comes from the total, the
 * amount paid and the due date. The document status checks the KSeF number and acceptance date
 * before the submission status string. The KSeF flags decide which actions a row allows.
 */
using System;
using Fakturki.Models;

/// Model listy faktur.
public class FakturaListaItem
{
    public long Id { get; set; }
    public string Numer { get; set; } = "";
    public DateTime DataWystawienia { get; set; }
    public decimal RazemDoZaplaty { get; set; }
    public string Waluta { get; set; } = "PLN";
    public string NabywcaNazwa { get; set; } = "";
    public string NumerKSeF { get; set; }
    public string UpoPath { get; set; } = "";
    public bool CzyKorekta { get; set; } = false;
    public long? FakturaKorygowanaId { get; set; } = null;
    public DateTime TerminPlatnosci { get; set; }
    public decimal KwotaZaplacona { get; set; } = 0;
    public DateTime? DataOstatniejWplaty { get; set; } = null;

    /// Data akceptacji z UPO KSeF
    public string DataAkceptacjiKSeF { get; set; } = "";

    /// Numer faktury korygowanej (dla wyświetlania w karcie)
    public string NumerFakturyKorygowanej { get; set; } = "";

    /// Powód korekty
    public string PowodKorekty { get; set; } = "";

    public string KsefSubmissionStatus { get; set; } = string.Empty;
    public string KsefSessionReference { get; set; } = string.Empty;
    public string KsefInvoiceReference { get; set; } = string.Empty;
    public string KsefSubmissionError { get; set; } = string.Empty;
    public DateTime? KsefLastCheckedAt { get; set; }
    public DateTime? KsefSubmittedAt { get; set; }

    public bool KsefSubmissionPending => KsefSubmissionStates.IsPending(KsefSubmissionStatus);
    /// <summary>
    /// Matches these exact strings only, so an empty status or any other spelling disables
    /// checking.
    /// </summary>
    public bool CanCheckKsefSubmission => KsefSubmissionStatus is "Wysyłanie" or "Oczekuje" or "Do sprawdzenia";
    /// <summary>
    /// Sending is allowed only when no KSeF number is assigned and the submission is not pending; a
    /// whitespace-only number counts as missing.
    /// </summary>
    public bool CanSendToKsef => string.IsNullOrWhiteSpace(NumerKSeF) && !KsefSubmissionPending;

    /// Kwota pozostała do zapłaty
    public decimal PozostaloDoZaplaty => Math.Max(0, RazemDoZaplaty - KwotaZaplacona);

    /// Status płatności
    public string StatusPlatnosci
    {
        get
        {
            // A remainder of at most half a grosz counts as paid. The remainder is clamped at
            // zero, so an overpayment (100 due, 120 paid) also lands here.
            if (RazemDoZaplaty <= 0 || PozostaloDoZaplaty <= 0.005m)
                return "Opłacona";
            // This is checked before the due date, so a partly paid overdue invoice (100 due, 40
            // paid) shows as partly paid, not overdue.
            if (KwotaZaplacona > 0)
                return "Częściowo opłacona";
            // Compares dates only, so an invoice due today is not yet overdue.
            if (TerminPlatnosci.Date < DateTime.Today)
                return "Po terminie";
            return "Nieopłacona";
        }
    }

    public string TypDokumentu => CzyKorekta ? "Faktura korygująca" : "Faktura VAT";

    /// Status na podstawie KSeF i korekty
    public string Status
    {
        get
        {
            // Priorytet: wysłana do KSeF
            if (!string.IsNullOrWhiteSpace(NumerKSeF) && !string.IsNullOrWhiteSpace(DataAkceptacjiKSeF))
                return "Zaakceptowana";
            if (!string.IsNullOrWhiteSpace(NumerKSeF))
                return "Wysłana";
            // Any status not listed here, including an empty one, falls back to the correction or
            // saved label.
            return KsefSubmissionStatus switch
            {
                "Wysyłanie" => "Wysyłanie",
                "Oczekuje" => "Oczekuje na KSeF",
                "Do sprawdzenia" => "Wymaga sprawdzenia",
                "Odrzucona" => "Odrzucona",
                "Błąd" => "Błąd wysyłki",
                "Offline – oczekuje na wysłanie" => "Wystawiona offline — oczekuje na wysłanie",
                _ => CzyKorekta ? "Korekta" : "Zapisana"
            };
        }
    }
}
