/*
 * Exercises licence activation, the signature check on a stored licence file, and the update check
 * and installer download against the license and updates endpoints under StubsUrl. The constructor
 * writes the company NIP and both server addresses into the saved settings before each test, so
 * every service built later reads them through AppSettings.Load. The licence tests look at
 * license.json in the active company folder. The update tests read the served manifest, which
 * offers 1.1.0 with a SHA-256 that differs from the one passed in.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class LicenseAndUpdateTests : TestBase
{
    public LicenseAndUpdateTests()
    {
        var settings = AppSettings.Load();
        // The NIP is stored with a country prefix and dashes, while the refusal message expected
        // below names it as ten bare digits.
        settings.CompanyNip = "PL 526-025-02-74";
        settings.LicenseServerUrl = StubsUrl + "/license/";
        settings.UpdateServerUrl = StubsUrl + "/updates/";
        settings.Save();
    }

    /// <summary>
    /// Resolved on each read, so it follows whichever company folder TestBase made active for the
    /// running test.
    /// </summary>
    private static string LicensePath => Path.Combine(CompanyManager.ActiveCompanyFolder, "license.json");

    [Fact]
    public async Task ActivationIsRefusedWithServerMessageAndLeavesNoLicence()
    {
        var service = new LicenseService();
        var (success, message) = await service.ActivateLicenseAsync("PNX-1234-5678", AppSettings.Load().CompanyNip);

        Assert.False(success);
        Assert.Equal("Klucz licencyjny PNX-1234-5678 nie jest przypisany do NIP 5260250274. Licencja nie została aktywowana.", message);
        // A refused activation must leave no license.json behind, so loading, the activation flag
        // and online validation all report nothing.
        Assert.False(File.Exists(LicensePath));
        Assert.Null(service.LoadLicense());
        Assert.False(service.IsLicenseActivated());
        Assert.False(await service.ValidateOnlineAsync(AppSettings.Load().CompanyNip));
    }

    [Fact]
    public async Task LicenceSignedByAnotherKeyDoesNotPassEvenOffline()
    {
        // This exact string is what gets signed, and it is stored verbatim as registryPayload next
        // to its signature.
        var payload = JsonSerializer.Serialize(new
        {
            licenseId = "L-1",
            nip = "5260250274",
            isLifetime = true,
            features = new[] { "warehouse", "invoice-matching" }
        });
        // A freshly generated P-256 key: the signature it makes is well formed, but the service
        // must not accept it.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(new
        {
            licenseId = "L-1",
            nip = "5260250274",
            isLifetime = true,
            isActivated = true,
            features = new[] { "warehouse", "invoice-matching" },
            lastValidatedAt = DateTime.Now,
            registryPayload = payload,
            registrySignature = Convert.ToBase64String(otherKey.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256))
        }));

        var service = new LicenseService();
        // Rejected at load time already, so the file counts as no licence even though it claims to
        // be activated and lifetime.
        Assert.Null(service.LoadLicense());
        Assert.False(service.IsLicenseActivated());
        Assert.False(await service.ValidateOnlineAsync("5260250274"));

        // With the server out of reach, the offline grace period must not take the file either.
        var settings = AppSettings.Load();
        // The saved settings now point at an address the test treats as unreachable, while the
        // same service instance is reused.
        settings.LicenseServerUrl = "http://127.0.0.1:9/license/";
        settings.Save();
        Assert.False(await service.ValidateOnlineAsync("5260250274"));
    }

    [Fact]
    public async Task NewerVersionInManifestIsFoundWithItsChanges()
    {
        // The tests compile the program's classes, so the running version is this assembly's.
        Assert.Equal("1.0.0", typeof(UpdateService).Assembly.GetName().Version!.ToString(3));

        var service = new UpdateService();
        var update = await service.SprawdzAktualizacjeAsync();

        Assert.NotNull(update);
        Assert.Equal("1.1.0", update.Version);
        // CzyNowszaWersja compares against the running 1.0.0: 1.1.0 is newer, and both an equal
        // and an older version are not.
        Assert.True(UpdateService.CzyNowszaWersja(update.Version));
        Assert.False(UpdateService.CzyNowszaWersja("1.0.0"));
        Assert.False(UpdateService.CzyNowszaWersja("0.9.5"));

        // Asked from 1.0.0 with the found update, the service returns the change lines as plain
        // strings in the order asserted below.
        string[] changes = await service.PobierzZmianyOdWersjiAsync("1.0.0", update);
        Assert.Equal(new[]
        {
            "Poprawiono zapis szkicu faktury po zmianie firmy.",
            "Raport VAT pokazuje korekty w osobnej sekcji.",
            "Szybsze pobieranie faktur zakupowych z KSeF."
        }, changes);
    }

    [Fact]
    public async Task InstallerDownloadsWithProgressAndWrongSha256IsRefused()
    {
        var service = new UpdateService();
        var update = await service.SprawdzAktualizacjeAsync();
        Assert.NotNull(update);
        var progress = new RecordedProgress();

        // The expected checksum passed here does not match the served file, so the download runs
        // to its end and verification refuses it.
        bool started = await service.PobierzIUruchomAktualizacjeAsync(update.DownloadUrl, new string('0', 64), progress);

        Assert.False(started);
        // LastError begins with the checksum actually computed from the downloaded file, which
        // equals the manifest's Sha256.
        Assert.StartsWith("Suma kontrolna pobranego instalatora (" + update.Sha256 + ")", service.LastError);
        Assert.Equal(UpdateService.UpdatePhase.Connecting, progress.Reports[0].Phase);
        var downloading = progress.Reports.Where(r => r.Phase == UpdateService.UpdatePhase.Downloading).Select(r => r.Percentage).ToList();
        Assert.True(downloading.Count > 1);
        // Order() sorts ascending, so equality with the original list means the percentages never
        // went down.
        Assert.Equal(downloading.Order(), downloading);
        Assert.Equal(100, downloading[^1]);
        Assert.Equal(UpdateService.UpdatePhase.Verifying, progress.Reports[^1].Phase);
    }

    /// <summary>
    /// Appends each report synchronously, in call order. Progress&lt;T&gt; posts its callbacks
    /// through the captured context or the thread pool, so its list could still be filling after
    /// the awaited call returns.
    /// </summary>
    private sealed class RecordedProgress : IProgress<UpdateService.UpdateProgress>
    {
        public List<UpdateService.UpdateProgress> Reports { get; } = new();
        public void Report(UpdateService.UpdateProgress value) => Reports.Add(value);
    }
}
