using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Copies of the active company's database in <see cref="CompanyManager.ActiveBackupFolder"/>.
/// The database is in WAL mode, so the copy goes through SQLite's online backup API, as the
/// backup before the costs migration does.
/// </summary>
public sealed class BackupService
{
    private const string AutomaticPrefix = "faktury_auto_";
    private const string ManualPrefix = "faktury_reczna_";
    private const int MaxAutomaticBackups = 30;

    /// <summary>
    /// Makes at most one automatic copy a day; only the newest automatic copies are kept, manual
    /// ones are never removed here.
    /// </summary>
    public void CreateAutomaticBackup()
    {
        string today = AutomaticPrefix + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        if (GetBackupFiles().Any(f => Path.GetFileName(f).StartsWith(today, StringComparison.Ordinal)))
        {
            return;
        }

        CreateBackup(AutomaticPrefix);

        // The names start with the date and time, so the name order is the age order.
        foreach (var old in GetBackupFiles()
                     .Where(f => Path.GetFileName(f).StartsWith(AutomaticPrefix, StringComparison.Ordinal))
                     .OrderByDescending(f => f, StringComparer.Ordinal)
                     .Skip(MaxAutomaticBackups))
        {
            File.Delete(old);
        }
    }

    public void CreateManualBackup() => CreateBackup(ManualPrefix);

    /// <summary>When the newest copy of any kind was made; null when there is none.</summary>
    public DateTime? GetLastBackupDate()
    {
        var files = GetBackupFiles();
        return files.Length == 0 ? null : files.Max(File.GetLastWriteTime);
    }

    private static void CreateBackup(string prefix)
    {
        string databasePath = CompanyManager.ActiveDatabasePath;
        Directory.CreateDirectory(CompanyManager.ActiveBackupFolder);
        string backupPath = Path.Combine(
            CompanyManager.ActiveBackupFolder,
            $"{prefix}{DateTime.Now:yyyyMMdd_HHmmss_fff}.db");

        // Without pooling the copy's file is closed at once, so old copies can be deleted.
        using var source = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
        using var target = new SqliteConnection($"Data Source={backupPath};Pooling=False");
        source.Open();
        target.Open();
        source.BackupDatabase(target);
    }

    private static string[] GetBackupFiles() =>
        Directory.Exists(CompanyManager.ActiveBackupFolder)
            ? Directory.GetFiles(CompanyManager.ActiveBackupFolder, "*.db")
            : Array.Empty<string>();
}
