/*
 * Tests the services around the main window rather than invoicing itself. These are manual and
 * automatic database backups and their retention, the dashboard summary built from invoices,
 * contractors and settings, crash reporting to the crash endpoint under StubsUrl, and cleanup of a
 * half-finished document folder move. The backup tests find copies by listing
 * CompanyManager.ActiveBackupFolder, and the retention check seeds it with empty files whose names
 * carry earlier dates. The dashboard is built from explicit inputs and a fixed current time, so
 * its counts do not follow the clock.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class ShellServicesTests : TestBase
{
    [Fact]
    public void ManualBackupOpensAsDatabaseWithTheInvoice()
    {
        var db = new Database();
        db.SaveInvoice(NewInvoice("FV/5/12/2026"));
        var service = new BackupService();
        // No copy exists yet in the fresh company folder, so no date is reported.
        Assert.Null(service.GetLastBackupDate());

        // One second of slack on each side, so the date stamped by the service falls inside the
        // window.
        var before = DateTime.Now.AddSeconds(-1);
        service.CreateManualBackup();

        var copy = Assert.Single(Directory.GetFiles(CompanyManager.ActiveBackupFolder, "*.db"));
        // The copy opens through Database's path constructor and holds the saved invoice.
        Assert.Equal("FV/5/12/2026", Assert.Single(new Database(copy).GetFaktury()).Numer);
        Assert.InRange(service.GetLastBackupDate()!.Value, before, DateTime.Now.AddSeconds(1));
    }

    [Fact]
    public void AutomaticBackupRunsOnceADayAndKeepsABoundedNumber()
    {
        // Constructed and dropped; only its effect on the company folder matters before backing
        // up.
        new Database();
        var service = new BackupService();
        service.CreateAutomaticBackup();
        // A second run on the same day adds no copy.
        service.CreateAutomaticBackup();
        Assert.Single(Directory.GetFiles(CompanyManager.ActiveBackupFolder, "*.db"));

        // Copies of earlier days: the oldest beyond the kept number go, a manual one stays.
        var folder = CompanyManager.ActiveBackupFolder;
        // Empties the folder, today's copy included, so the count below covers only the seeded
        // files and the next run.
        foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
        for (int day = 1; day <= 31; day++)
            File.WriteAllText(Path.Combine(folder, $"faktury_auto_{DateTime.Today.AddDays(-day):yyyyMMdd}_120000_000.db"), "");
        // A manual copy, older than every automatic one.
        File.WriteAllText(Path.Combine(folder, $"faktury_reczna_{DateTime.Today.AddDays(-40):yyyyMMdd}_120000_000.db"), "");

        // With today's new copy there are 32 automatic ones, and keeping 30 drops the two oldest,
        // from 31 and 30 days back.
        service.CreateAutomaticBackup();

        var names = Directory.GetFiles(folder).Select(Path.GetFileName).ToList();
        Assert.Equal(30, names.Count(n => n!.StartsWith("faktury_auto_")));
        Assert.Contains(names, n => n!.StartsWith($"faktury_auto_{DateTime.Today:yyyyMMdd}"));
        Assert.DoesNotContain(names, n => n!.StartsWith($"faktury_auto_{DateTime.Today.AddDays(-30):yyyyMMdd}"));
        // The manual copy survives even though it is the oldest file.
        Assert.Contains(names, n => n!.StartsWith("faktury_reczna_"));
    }

    [Fact]
    public void DashboardCountsOverdueUnsentAndStaleVat()
    {
        var db = new Database();
        var now = new DateTime(2027, 1, 10, 9, 0, 0);

        var overdue = NewInvoice("FV/1/12/2026");
        db.SaveInvoice(overdue);
        // Sent to KSeF with a UPO, but only 100 of its 328.50 is paid, so 228.50 is overdue.
        db.UpdateKsefData(overdue.Id, "5260250274-20261210-0123456789AB-CD", "upo.xml");
        db.SetPayment(overdue.Id, 100m);
        var unsentPaid = NewInvoice("FV/2/12/2026");
        db.SaveInvoice(unsentPaid);
        // Fully paid but never sent, so it counts only as unsent.
        db.SetPayment(unsentPaid.Id, 328.5m);

        // Checked 45 days before now, so its VAT status is stale. The contractor checked a day ago
        // is not stale, and the one with no NIP or check date is not counted.
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Stary", NIP = "526-025-02-74", VatStatusCheckedAt = now.AddDays(-45) });
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Świeży", NIP = "7740001454", VatStatusCheckedAt = now.AddDays(-1) });
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Konsument" });

        var settings = AppSettings.Load();
        settings.CompanyName = "Sprzedawca Sp. z o.o.";
        settings.CompanyNip = "5260250274";
        settings.CompanyAddress = "ul. Długa 1, 31-001 Kraków";
        // Not followed by Save; the settings object itself is passed to Build.
        settings.SetKsefToken("Test", "token");

        // After the contractor lists come the last backup (a day ago), a flag passed as true here,
        // and the time treated as now.
        var summary = ProductionDashboardService.Build(settings, db.GetFaktury(), db.GetKontrahenci(), now.AddDays(-1), true, now);

        Assert.Equal(1, summary.OverdueInvoiceCount);
        Assert.Equal(228.5m, summary.OverdueAmount);
        Assert.Equal(1, summary.UnsentInvoiceCount);
        Assert.Equal(0, summary.PendingUpoCount);
        Assert.Equal(1, summary.StaleVatContractorCount);
        // With name, NIP, address and a KSeF token set, four items count as ready.
        Assert.Equal(4, summary.ConfigurationReadyCount);
        Assert.False(summary.HasCriticalIssues);
        Assert.Equal(3, summary.Warnings.Count);
    }

    [Fact]
    public void DashboardMarksMissingConfigurationCritical()
    {
        var settings = new AppSettings { CompanyName = "Firma", CompanyNip = "5260250274", CompanyAddress = "Kraków" };
        var now = new DateTime(2027, 1, 10);

        // Empty invoice and contractor lists, a backup eight days old, the flag false and no KSeF
        // token set.
        var summary = ProductionDashboardService.Build(settings, new(), new(), now.AddDays(-8), false, now);

        Assert.True(summary.HasCriticalIssues);
        Assert.Equal(1, summary.ConfigurationReadyCount);
        Assert.Equal(3, summary.Warnings.Count);
        Assert.Contains(summary.Warnings, w => w.Contains("kopia zapasowa"));
    }

    [Fact]
    public async Task CrashReportReachesTheStandInOnlyWhenTurnedOn()
    {
        var settings = AppSettings.Load();
        settings.CrashReportUrl = StubsUrl + "/crash/";
        settings.Save();
        // A fresh GUID as the context tells this test's report apart from others kept by the same
        // server.
        string off = Guid.NewGuid().ToString("N");
        // Reporting is not switched on yet, so this report must not reach the server.
        await CrashReporterService.ReportErrorAsync("Błąd", "szczegóły", off);

        settings.CrashReportingEnabled = true;
        settings.Save();
        string on = Guid.NewGuid().ToString("N");
        await CrashReporterService.ReportExceptionAsync(new InvalidOperationException("awaria"), on, showUser: false);

        using var http = new HttpClient();
        // The crash endpoint lists the reports it has received as JSON objects with context, title
        // and details.
        var reports = await http.GetFromJsonAsync<List<JsonElement>>(StubsUrl + "/crash/reports");
        Assert.DoesNotContain(reports!, r => r.GetProperty("context").GetString() == off);
        var report = Assert.Single(reports!, r => r.GetProperty("context").GetString() == on);
        // The title is the exception's full type name, and the details include its message.
        Assert.Equal("System.InvalidOperationException", report.GetProperty("title").GetString());
        Assert.Contains("awaria", report.GetProperty("details").GetString());
    }

    [Fact]
    public async Task CrashReportToAnUnreachableAddressDoesNotThrow()
    {
        var settings = AppSettings.Load();
        settings.CrashReportingEnabled = true;
        settings.CrashReportUrl = "http://127.0.0.1:9/crash/";
        settings.Save();

        // The test passes only if the call absorbs the connection failure instead of throwing.
        await CrashReporterService.ReportErrorAsync("Błąd", "szczegóły", "kontekst");
    }

    [Fact]
    public void CleanupRemovesTheLeftoverOfAnInterruptedMove()
    {
        var pending = Path.Combine(CompanyManager.ActiveCompanyFolder, "Dokumenty.pending", "2026");
        Directory.CreateDirectory(pending);
        File.WriteAllText(Path.Combine(pending, "FV_1.pdf"), "część");

        // Called twice: the second call finds nothing left and must not throw.
        DocumentStorageMigrationService.TryCleanupPendingFolder();
        DocumentStorageMigrationService.TryCleanupPendingFolder();

        // The whole Dokumenty.pending folder goes, not just the year subfolder and its file.
        Assert.False(Directory.Exists(Path.GetDirectoryName(pending)));
    }
}
