using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>Builds the start dashboard's summary from the invoices, contractors and settings.</summary>
public static class ProductionDashboardService
{
    /// <summary>A VAT status checked longer ago than this is due for a refresh.</summary>
    private const int VatCheckMaxAgeDays = 30;
    private const int BackupMaxAgeDays = 7;

    /// <summary>
    /// Missing company data, KSeF sign-in or document folder are critical; everything else is a
    /// warning.
    /// </summary>
    public static ProductionDashboardSummary Build(
        AppSettings settings,
        List<FakturaListaItem> invoices,
        List<KartotekaKontrahenta> contractors,
        DateTime? lastBackup,
        bool savePathOk,
        DateTime now)
    {
        int unsent = invoices.Count(x => x.CanSendToKsef);
        int pendingKsef = invoices.Count(x => x.KsefSubmissionPending);
        int pendingUpo = invoices.Count(x => !string.IsNullOrWhiteSpace(x.NumerKSeF) && string.IsNullOrWhiteSpace(x.UpoPath));
        // The same rule as the overdue reminder: more than half a grosz left and the due date
        // strictly before today.
        var overdue = invoices.Where(x => x.PozostaloDoZaplaty > 0.005m && x.TerminPlatnosci.Date < now.Date).ToList();
        int staleVat = contractors.Count(x =>
            new string((x.NIP ?? string.Empty).Where(char.IsDigit).ToArray()).Length == 10 &&
            (!x.VatStatusCheckedAt.HasValue || x.VatStatusCheckedAt.Value < now.AddDays(-VatCheckMaxAgeDays)));
        bool backupOk = lastBackup.HasValue && lastBackup.Value >= now.AddDays(-BackupMaxAgeDays);

        var critical = new List<string>();
        if (string.IsNullOrWhiteSpace(settings.EffectiveCompanyName) ||
            string.IsNullOrWhiteSpace(settings.EffectiveCompanyNip) ||
            string.IsNullOrWhiteSpace(settings.EffectiveCompanyAddress))
            critical.Add("Uzupełnij dane firmy (nazwa, NIP, adres) w Ustawieniach.");
        if (!settings.HasConfiguredKsefAuthentication())
            critical.Add("Brak skonfigurowanego logowania do KSeF.");
        if (!savePathOk)
            critical.Add("Folder zapisu dokumentów nie jest ustawiony albo nie istnieje.");

        var warnings = new List<string>(critical);
        if (!backupOk)
            warnings.Add(lastBackup.HasValue
                ? $"Ostatnia kopia zapasowa jest starsza niż {BackupMaxAgeDays} dni."
                : "Brak kopii zapasowej.");
        if (unsent > 0)
            warnings.Add($"Faktury niewysłane do KSeF: {unsent}");
        if (pendingKsef > 0)
            warnings.Add($"Faktury oczekujące na KSeF: {pendingKsef}");
        if (pendingUpo > 0)
            warnings.Add($"Faktury bez lokalnego UPO: {pendingUpo}");
        if (overdue.Count > 0)
            warnings.Add($"Faktury po terminie płatności: {overdue.Count}");
        if (staleVat > 0)
            warnings.Add($"Kontrahenci ze statusem VAT do odświeżenia: {staleVat}");

        return new ProductionDashboardSummary
        {
            UnsentInvoiceCount = unsent,
            PendingUpoCount = pendingUpo,
            PendingKsefSubmissionCount = pendingKsef,
            OverdueInvoiceCount = overdue.Count,
            OverdueAmount = overdue.Sum(x => x.PozostaloDoZaplaty),
            StaleVatContractorCount = staleVat,
            // Company data, KSeF sign-in, document folder and a recent backup.
            ConfigurationReadyCount = 4 - critical.Count - (backupOk ? 0 : 1),
            ConfigurationTotalCount = 4,
            LastBackupDate = lastBackup,
            HasCriticalIssues = critical.Count > 0,
            Warnings = warnings
        };
    }
}
