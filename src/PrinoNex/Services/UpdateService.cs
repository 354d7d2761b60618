using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Checks the update server for a newer version, downloads its installer, verifies its SHA-256
/// and starts it. An update whose installer was started is remembered, so the next start can tell
/// whether it really installed.
/// </summary>
public sealed class UpdateService
{
    public sealed class UpdateInfo
    {
        public string Version { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
    }

    public enum UpdatePhase
    {
        Connecting,
        Downloading,
        Verifying,
        Installing
    }

    public sealed class UpdateProgress
    {
        public UpdatePhase Phase { get; set; }
        public int Percentage { get; set; }
    }

    /// <summary>The installer started for an update, kept until the next start confirms or reports it.</summary>
    private sealed class PendingUpdate
    {
        public string Installer { get; set; } = string.Empty;
        public string FromVersion { get; set; } = string.Empty;
        public string? Error { get; set; }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static string PendingUpdatePath => Path.Combine(CompanyManager.RootFolder, "update.json");

    /// <summary>The running program's version: major.minor.build of the assembly holding it.</summary>
    private static string CurrentVersion =>
        typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public string? LastError { get; private set; }

    /// <summary>The update server's manifest when it offers a version newer than the running one, else null.</summary>
    public async Task<UpdateInfo?> SprawdzAktualizacjeAsync()
    {
        try
        {
            var info = await Http.GetFromJsonAsync<UpdateInfo>(ServerUrl("manifest.json"), JsonOptions);
            return info != null && CzyNowszaWersja(info.Version) ? info : null;
        }
        catch (Exception ex)
        {
            LastError = "Nie udało się sprawdzić aktualizacji: " + ex.Message;
            return null;
        }
    }

    /// <summary>The changes listed for the versions after <paramref name="current"/> up to the update's.</summary>
    public async Task<string[]> PobierzZmianyOdWersjiAsync(string current, UpdateInfo info) =>
        await Http.GetFromJsonAsync<string[]>(
            ServerUrl($"zmiany?od={Uri.EscapeDataString(current)}&do={Uri.EscapeDataString(info.Version)}"), JsonOptions)
        ?? Array.Empty<string>();

    /// <summary>
    /// Downloads the installer, refuses it when its SHA-256 differs from the manifest's, and starts
    /// it. False with LastError set when any step fails.
    /// </summary>
    public async Task<bool> PobierzIUruchomAktualizacjeAsync(string url, string sha256, IProgress<UpdateProgress> progress)
    {
        LastError = null;
        try
        {
            progress.Report(new UpdateProgress { Phase = UpdatePhase.Connecting });
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PrinoNex-aktualizacja")).FullName;
            string fileName = Path.GetFileName(new Uri(url).LocalPath);
            string installerPath = Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? "PrinoNex-Setup.exe" : fileName);
            long? total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var target = File.Create(installerPath))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                int lastPercentage = -1;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    int percentage = total > 0 ? (int)(received * 100 / total.Value) : 0;
                    if (percentage != lastPercentage)
                    {
                        lastPercentage = percentage;
                        progress.Report(new UpdateProgress { Phase = UpdatePhase.Downloading, Percentage = percentage });
                    }
                }
            }

            progress.Report(new UpdateProgress { Phase = UpdatePhase.Verifying });
            string actual;
            await using (var downloaded = File.OpenRead(installerPath))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(downloaded));
            if (!string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(installerPath);
                LastError = $"Suma kontrolna pobranego instalatora ({actual}) nie zgadza się z oczekiwaną ({sha256}). Instalator został usunięty.";
                return false;
            }

            progress.Report(new UpdateProgress { Phase = UpdatePhase.Installing, Percentage = 100 });
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            File.WriteAllText(PendingUpdatePath, JsonSerializer.Serialize(new PendingUpdate
            {
                Installer = Path.GetFileName(installerPath),
                FromVersion = CurrentVersion
            }, JsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            LastError = "Nie udało się pobrać lub uruchomić aktualizacji: " + ex.Message;
            return false;
        }
    }

    /// <summary>True when <paramref name="version"/> is newer than the running program's version.</summary>
    public static bool CzyNowszaWersja(string version) =>
        Version.TryParse(version, out var offered)
        && Version.TryParse(CurrentVersion, out var current)
        && offered > current;

    /// <summary>
    /// Called once the program has started: an update whose installer was started is done when the
    /// running version changed; otherwise it is kept as an error for PobierzBladOstatniejAktualizacji.
    /// </summary>
    public static void PotwierdzPoprawnyStart()
    {
        try
        {
            var pending = ReadPendingUpdate();
            if (pending == null || pending.Error != null)
                return;

            if (pending.FromVersion != CurrentVersion)
            {
                File.Delete(PendingUpdatePath);
                return;
            }

            pending.Error = $"Instalator aktualizacji {pending.Installer} nie zainstalował nowej wersji. Nadal działa wersja {CurrentVersion}. Spróbuj zaktualizować ponownie.";
            File.WriteAllText(PendingUpdatePath, JsonSerializer.Serialize(pending, JsonOptions));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>The error of the last update, given once; null when there was none.</summary>
    public static string? PobierzBladOstatniejAktualizacji()
    {
        try
        {
            var pending = ReadPendingUpdate();
            if (pending?.Error == null)
                return null;

            File.Delete(PendingUpdatePath);
            return pending.Error;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static PendingUpdate? ReadPendingUpdate() =>
        File.Exists(PendingUpdatePath)
            ? JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(PendingUpdatePath), JsonOptions)
            : null;

    private static Uri ServerUrl(string path) => new(new Uri(AppSettings.Load().UpdateServerUrl), path);
}
