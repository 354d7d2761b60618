/*
 * Keeps the list of companies and the active company's id in companies.json under RootFolder.
 * There is no cache: every member reads the file again, and every change writes it back. The
 * folder properties form a chain: the active company's id gives its folder, that folder's settings
 * give the KSeF environment, and the environment gives the subfolder holding the database and
 * backups. Reading them creates the folders on the way. Archiving moves a company's folder into
 * the archive next to an archive.json description. Restoring deletes that file and moves the
 * folder back under the company id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PrinoNex.Models;

/// <summary>
/// The companies kept on this computer and the active one. Each company has its own folder with
/// its settings, and one subfolder per KSeF environment holding the database, the backups and
/// the draft, so Test invoices never mix with Production ones. Usable before any window exists.
/// </summary>
public static class CompanyManager
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Where everything is kept; tests point it at a folder of their own.</summary>
    public static string RootFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrinoNex");

    /// <summary>
    /// Layout: companies.json, Firmy/&lt;company id&gt; for live companies, and
    /// Archiwum/&lt;archive folder&gt; for archived ones.
    /// </summary>
    private static string RegistryPath => Path.Combine(RootFolder, "companies.json");
    private static string CompaniesFolder => Path.Combine(RootFolder, "Firmy");
    private static string ArchiveFolder => Path.Combine(RootFolder, "Archiwum");

    private sealed class CompanyRegistry
    {
        public string ActiveCompanyId { get; set; } = string.Empty;
        public List<CompanyProfile> Companies { get; set; } = new();
    }

    /// <summary>
    /// Every read deserializes the registry again and returns new objects.
    /// </summary>
    public static IReadOnlyList<CompanyProfile> Companies => LoadRegistry().Companies;

    /// <summary>The chosen company; on the first start a company is created so the program can open.</summary>
    public static CompanyProfile ActiveCompany
    {
        get
        {
            // The stored id falls back to the first company. With no companies at all, a default
            // one is created.
            var registry = LoadRegistry();
            var active = registry.Companies.FirstOrDefault(c => c.Id == registry.ActiveCompanyId)
                ?? registry.Companies.FirstOrDefault();
            if (active == null)
            {
                active = new CompanyProfile { Name = "Moja firma" };
                registry.Companies.Add(active);
            }

            // The registry is written only when the chosen id differs from the stored one, for
            // example on the first start or after a stale id. A plain read writes nothing.
            if (registry.ActiveCompanyId != active.Id)
            {
                registry.ActiveCompanyId = active.Id;
                SaveRegistry(registry);
            }

            return active;
        }
    }

    public static string ActiveCompanyFolder => EnsureFolder(Path.Combine(CompaniesFolder, ActiveCompany.Id));

    /// <summary>
    /// Loads the active company's settings to find its environment, so changing KsefEnvironment
    /// changes the database and backup paths. An unknown environment value lands in the Test
    /// folder.
    /// </summary>
    public static string ActiveEnvironmentFolder =>
        EnsureFolder(Path.Combine(ActiveCompanyFolder, AppSettings.NormalizeEnvironment(AppSettings.Load().KsefEnvironment)));

    public static string ActiveDatabasePath => Path.Combine(ActiveEnvironmentFolder, "faktury.db");

    public static string ActiveBackupFolder => Path.Combine(ActiveEnvironmentFolder, "Kopie");

    /// <summary>Adds a company with its own settings (name and NIP filled in) and makes it active.</summary>
    public static CompanyProfile AddCompany(string name, string nip)
    {
        var registry = LoadRegistry();
        // The NIP is reduced to its digits, and a null NIP becomes empty.
        var company = new CompanyProfile { Name = name.Trim(), Nip = new string((nip ?? string.Empty).Where(char.IsDigit).ToArray()) };
        registry.Companies.Add(company);
        registry.ActiveCompanyId = company.Id;
        // The registry is saved before AppSettings.Load so that settings resolve to the new
        // company's folder. In the other order, the name and NIP would go into the previously
        // active company's settings.
        SaveRegistry(registry);

        var settings = AppSettings.Load();
        settings.CompanyName = company.Name;
        settings.CompanyNip = company.Nip;
        settings.Save();
        return company;
    }

    public static void SwitchTo(string companyId)
    {
        var registry = LoadRegistry();
        if (registry.Companies.All(c => c.Id != companyId))
        {
            throw new InvalidOperationException("Nie znaleziono wybranej firmy.");
        }

        registry.ActiveCompanyId = companyId;
        SaveRegistry(registry);
    }

    /// <summary>Gives the active company the name and NIP saved in its settings.</summary>
    public static void RenameActiveCompany(string name, string nip)
    {
        // The getter may itself save the registry, so the registry is loaded again only after it.
        // First throws if the id is missing.
        string activeId = ActiveCompany.Id;
        var registry = LoadRegistry();
        var company = registry.Companies.First(c => c.Id == activeId);
        company.Name = name.Trim();
        company.Nip = new string((nip ?? string.Empty).Where(char.IsDigit).ToArray());
        SaveRegistry(registry);
    }

    /// <summary>Moves a company's folder to the archive; it leaves the list until it is restored.</summary>
    public static void ArchiveCompany(string companyId)
    {
        var registry = LoadRegistry();
        var company = registry.Companies.FirstOrDefault(c => c.Id == companyId)
            ?? throw new InvalidOperationException("Nie znaleziono wybranej firmy.");
        // Refusing the last company keeps the registry from being left empty, so Companies[0]
        // below always exists.
        if (registry.Companies.Count == 1)
        {
            throw new InvalidOperationException("Nie można zarchiwizować jedynej firmy.");
        }

        // Pooled SQLite connections can keep the database file open, and an open file would make
        // the folder move fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // The folder name is the company id, an underscore, and the local time down to the second.
        var info = new ArchivedCompanyInfo
        {
            FolderName = $"{company.Id}_{DateTime.Now:yyyyMMddHHmmss}",
            CompanyName = company.Name,
            Nip = company.Nip,
            ArchivedAt = DateTime.Now
        };
        string target = Path.Combine(EnsureFolder(ArchiveFolder), info.FolderName);
        string source = Path.Combine(CompaniesFolder, company.Id);
        if (Directory.Exists(source))
        {
            // A company whose folder was never created still gets an empty archive folder, so its
            // archive.json has a place to go.
            Directory.Move(source, target);
        }
        else
        {
            Directory.CreateDirectory(target);
        }

        File.WriteAllText(Path.Combine(target, "archive.json"), JsonSerializer.Serialize(info, JsonOptions));
        registry.Companies.Remove(company);
        if (registry.ActiveCompanyId == company.Id)
        {
            // The active company was removed, so the first remaining one becomes active.
            registry.ActiveCompanyId = registry.Companies[0].Id;
        }

        SaveRegistry(registry);
    }

    public static List<ArchivedCompanyInfo> GetArchivedCompanies()
    {
        if (!Directory.Exists(ArchiveFolder))
        {
            return new List<ArchivedCompanyInfo>();
        }

        // Subfolders without archive.json are skipped. A file that deserializes to null is dropped
        // by OfType. The newest archive comes first.
        return Directory.GetDirectories(ArchiveFolder)
            .Select(folder => Path.Combine(folder, "archive.json"))
            .Where(File.Exists)
            .Select(file => JsonSerializer.Deserialize<ArchivedCompanyInfo>(File.ReadAllText(file)))
            .OfType<ArchivedCompanyInfo>()
            .OrderByDescending(a => a.ArchivedAt)
            .ToList();
    }

    /// <summary>Brings an archived company back under its own id and makes it active.</summary>
    public static CompanyProfile RestoreArchivedCompany(string folderName)
    {
        string source = Path.Combine(ArchiveFolder, folderName);
        var info = JsonSerializer.Deserialize<ArchivedCompanyInfo>(File.ReadAllText(Path.Combine(source, "archive.json")))
            ?? throw new InvalidOperationException("Nie można odczytać zarchiwizowanej firmy.");
        // The id is the text before the first underscore of the folder name, as built in
        // ArchiveCompany.
        var company = new CompanyProfile { Id = folderName.Split('_')[0], Name = info.CompanyName, Nip = info.Nip };
        var registry = LoadRegistry();
        // The check runs before any file is touched, so a duplicate id leaves the archive as it
        // was.
        if (registry.Companies.Any(c => c.Id == company.Id))
        {
            throw new InvalidOperationException("Ta firma jest już na liście.");
        }

        // archive.json is removed so the restored folder has the same contents as a live company
        // folder.
        File.Delete(Path.Combine(source, "archive.json"));
        Directory.Move(source, Path.Combine(EnsureFolder(CompaniesFolder), company.Id));
        registry.Companies.Add(company);
        registry.ActiveCompanyId = company.Id;
        SaveRegistry(registry);
        return company;
    }

    private static CompanyRegistry LoadRegistry()
    {
        // A missing file gives an empty registry, and the ActiveCompany getter then creates the
        // first company.
        if (!File.Exists(RegistryPath))
        {
            return new CompanyRegistry();
        }

        return JsonSerializer.Deserialize<CompanyRegistry>(File.ReadAllText(RegistryPath)) ?? new CompanyRegistry();
    }

    private static void SaveRegistry(CompanyRegistry registry)
    {
        EnsureFolder(RootFolder);
        File.WriteAllText(RegistryPath, JsonSerializer.Serialize(registry, JsonOptions));
    }

    private static string EnsureFolder(string path)
    {
        // CreateDirectory does nothing when the folder already exists, so this is safe to call on
        // every access.
        Directory.CreateDirectory(path);
        return path;
    }
}
