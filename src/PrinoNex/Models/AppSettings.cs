/*
 * Holds one company's settings and stores them as indented JSON in settings.json inside the active
 * company's folder. The file path is worked out again on every Load and Save, so after a company
 * switch the same calls reach the new company's file. KSeF values are kept in dictionaries keyed
 * by the name that NormalizeEnvironment returns, so each environment keeps its own sign-in method,
 * token, certificates and reminder day. Properties marked JsonIgnore are derived views and are
 * never written. They choose the test seller identity only in the Test environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrinoNex.Services;

namespace PrinoNex.Models;

/// <summary>
/// The active company's settings, kept as settings.json in its folder. Every address of an
/// outside service is a member whose default is the real address, so runs and tests can point
/// them elsewhere.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Shared by Load and Save so the file is read with the same options it was written with.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // Company
    public string CompanyName { get; set; } = string.Empty;
    public string CompanyNip { get; set; } = string.Empty;
    public string CompanyAddress { get; set; } = string.Empty;
    public string CompanyBankName { get; set; } = string.Empty;
    public string CompanyBankAccount { get; set; } = string.Empty;
    public string IssuePlace { get; set; } = string.Empty;
    public string KodUrzeduSkarbowego { get; set; } = string.Empty;
    public string JpkEmail { get; set; } = string.Empty;
    public string OwnerFirstName { get; set; } = string.Empty;
    public string OwnerLastName { get; set; } = string.Empty;
    public string OwnerBirthDate { get; set; } = string.Empty;
    public bool IsOsobaFizyczna { get; set; }
    public string SavePath { get; set; } = string.Empty;

    // In KSeF Test the seller may be a test identity (a made-up NIP), not the licensed company.
    public string TestCompanyName { get; set; } = string.Empty;
    public string TestCompanyNip { get; set; } = string.Empty;

    // KSeF
    public string KsefEnvironment { get; set; } = "Test";
    /// <summary>
    /// This and the next three dictionaries are keyed by "Test", "Demo" or "Production", as given
    /// by NormalizeEnvironment. Keys are not the raw environment text.
    /// </summary>
    public Dictionary<string, string> KsefAuthenticationMethods { get; set; } = new();
    /// <summary>
    /// Values here are the output of SecretProtector.Protect. GetKsefToken and SetKsefToken are the
    /// only members that convert them.
    /// </summary>
    public Dictionary<string, string> EncryptedKsefTokens { get; set; } = new();
    public Dictionary<string, string> KsefCertificateThumbprints { get; set; } = new();
    public Dictionary<string, string> KsefOfflineCertificateThumbprints { get; set; } = new();
    public bool AutomaticallyUseOffline24OnConnectionFailure { get; set; }
    public string KsefTestApiUrl { get; set; } = "https://ksef-test.mf.gov.pl/api/v2/";
    public string KsefDemoApiUrl { get; set; } = "https://ksef-demo.mf.gov.pl/api/v2/";
    public string KsefProductionApiUrl { get; set; } = "https://ksef.mf.gov.pl/api/v2/";
    public string KsefTestQrUrl { get; set; } = "https://qr-test.ksef.mf.gov.pl/";
    public string KsefDemoQrUrl { get; set; } = "https://qr-demo.ksef.mf.gov.pl/";
    public string KsefProductionQrUrl { get; set; } = "https://qr.ksef.mf.gov.pl/";

    // Numbering and new invoices
    public bool UseAutomaticInvoiceNumbering { get; set; } = true;
    /// <summary>Tokens: {NR} the sequence number, {RRRR} the year, {RR} its last two digits, {MM} the month.</summary>
    public string InvoiceNumberPattern { get; set; } = "FV/{NR}/{MM}/{RRRR}";
    public string DefaultInvoiceNotes { get; set; } = string.Empty;
    public bool DefaultCashAccountingMethod { get; set; }
    public bool DefaultSelfBilling { get; set; }
    public bool DefaultReverseCharge { get; set; }
    public bool DefaultSplitPayment { get; set; }
    public bool DefaultTriangularSimplification { get; set; }
    public string DefaultVatExemptionBasis { get; set; } = string.Empty;
    public string DefaultMarginScheme { get; set; } = string.Empty;
    public string InvoicePdfTemplate { get; set; } = "Classic";
    public bool ShowPaymentQrCode { get; set; } = true;
    public string InvoiceFormLayout { get; set; } = "Classic";

    // Optional modules
    public bool EnableReturnablePackagingModule { get; set; }
    public bool EnableAdditionalInvoiceSettlements { get; set; }
    public bool EnableForeignCurrencyInvoices { get; set; }
    /// <summary>
    /// System.Text.Json replaces a list property by default, so a list in the saved file takes the
    /// place of these defaults rather than being added to them.
    /// </summary>
    public List<string> DepositPackageTypes { get; set; } = new() { "Skrzynka", "Paleta", "Butelka" };
    public List<string> CostCategories { get; set; } = new() { "Towary", "Usługi", "Materiały", "Paliwo", "Media", "Inne" };

    // E-mail
    public EmailAccountSettings EmailAccount { get; set; } = new();
    public string EmailSubjectTemplate { get; set; } = "Faktura {NumerFaktury}";
    public string EmailBodyTemplate { get; set; } =
        "Dzień dobry,\n\nw załączniku przesyłamy fakturę {NumerFaktury} z dnia {DataWystawienia} na kwotę {Kwota} {Waluta}, płatną do {TerminPlatnosci}.\n\nPozdrawiamy\n{Sprzedawca}";
    public string PaymentReminderSubjectTemplate { get; set; } = "Przypomnienie o płatności: faktura {NumerFaktury}";
    public string PaymentReminderBodyTemplate { get; set; } =
        "Dzień dobry,\n\nprzypominamy o płatności {Kwota} {Waluta} za fakturę {NumerFaktury} z dnia {DataWystawienia}, której termin minął {TerminPlatnosci}.\n\nPozdrawiamy\n{Sprzedawca}";
    public string GoogleClientId { get; set; } = string.Empty;
    public string GoogleClientSecret { get; set; } = string.Empty;
    public string GoogleAuthUrl { get; set; } = "https://accounts.google.com/o/oauth2/v2/auth";
    public string GoogleTokenUrl { get; set; } = "https://oauth2.googleapis.com/token";
    public string GmailApiUrl { get; set; } = "https://gmail.googleapis.com/";

    // Contractor checks and rates
    public string WhiteListApiUrl { get; set; } = "https://wl-api.mf.gov.pl/";
    public string GusBirApiUrl { get; set; } = "https://wyszukiwarkaregon.stat.gov.pl/wsBIR/UslugaBIRzewnPubl.svc";
    public string GusBirApiKey { get; set; } = string.Empty;
    public string KrsApiUrl { get; set; } = "https://api-krs.ms.gov.pl/";
    public string NbpApiUrl { get; set; } = "https://api.nbp.pl/api/";

    // Licence, updates, diagnostics
    public string LicenseServerUrl { get; set; } = "https://licencje.prinonex.pl/api/";
    public string UpdateServerUrl { get; set; } = "https://aktualizacje.prinonex.pl/";
    public string CrashReportUrl { get; set; } = "https://raporty.prinonex.pl/api/crash";
    public bool CrashReportingEnabled { get; set; }
    public string KsefVisualizationGeneratorPath { get; set; } = string.Empty;

    /// <summary>
    /// One entry per environment holding the last day as "yyyy-MM-dd"; a new day overwrites the old
    /// one.
    /// </summary>
    public Dictionary<string, string> OverdueReminderShownDates { get; set; } = new();

    /// <summary>
    /// True only when the environment is Test, in any letter case, and a test NIP is set. For
    /// example, "test" with TestCompanyNip "1111111111" gives true, while "Demo" with the same NIP
    /// gives false.
    /// </summary>
    [JsonIgnore]
    public bool UsesTestCompanyIdentity =>
        string.Equals(KsefEnvironment, "Test", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(TestCompanyNip);

    /// <summary>
    /// The name falls back to CompanyName when the test name is blank, but the NIP below has no
    /// fallback. With the test identity on, a blank TestCompanyName therefore gives the real name
    /// together with the test NIP. Address, bank and issue place are always the real company's
    /// values.
    /// </summary>
    [JsonIgnore] public string EffectiveCompanyName => UsesTestCompanyIdentity && !string.IsNullOrWhiteSpace(TestCompanyName) ? TestCompanyName : CompanyName;
    [JsonIgnore] public string EffectiveCompanyNip => UsesTestCompanyIdentity ? TestCompanyNip : CompanyNip;
    [JsonIgnore] public string EffectiveCompanyAddress => CompanyAddress;
    [JsonIgnore] public string EffectiveCompanyBankName => CompanyBankName;
    [JsonIgnore] public string EffectiveCompanyBankAccount => CompanyBankAccount;
    [JsonIgnore] public string EffectiveIssuePlace => IssuePlace;
    [JsonIgnore] public string EmailFromAddress => EmailAccount.FromAddress;

    /// <summary>
    /// Reading this goes through CompanyManager.ActiveCompanyFolder, which loads the company
    /// registry and creates the company folder if needed.
    /// </summary>
    private static string SettingsPath => Path.Combine(CompanyManager.ActiveCompanyFolder, "settings.json");

    /// <summary>Reads the active company's settings; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file holding just "null" deserializes to null, and the defaults are used
                // instead.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
            }
        }
        catch (JsonException)
        {
        }

        return new AppSettings();
    }

    public void Save()
    {
        // Makes sure the company folder exists before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // The text is written to a side file first, and settings.json is replaced only once that
        // write has finished. A failed write leaves the previous settings.json untouched.
        string tmp = SettingsPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(tmp, SettingsPath, true);
    }

    /// <summary>
    /// Case and spaces are ignored, so " MODERN " gives "Modern". Null or any unknown name gives
    /// "Classic".
    /// </summary>
    public static string NormalizeInvoicePdfTemplate(string? template) => (template?.Trim().ToLowerInvariant()) switch
    {
        "modern" => "Modern",
        "compact" => "Compact",
        _ => "Classic"
    };

    /// <summary>
    /// Only "Modern", in any case and with spaces trimmed, is kept. Everything else, null included,
    /// becomes "Classic".
    /// </summary>
    public static string NormalizeInvoiceFormLayout(string? layout) =>
        string.Equals(layout?.Trim(), "Modern", StringComparison.OrdinalIgnoreCase) ? "Modern" : "Classic";

    /// <summary>
    /// An unknown environment, or null, resolves to Test, so "prod" returns KsefTestApiUrl.
    /// </summary>
    public string GetKsefApiUrl(string environment) => NormalizeEnvironment(environment) switch
    {
        "Production" => KsefProductionApiUrl,
        "Demo" => KsefDemoApiUrl,
        _ => KsefTestApiUrl
    };

    public string GetKsefQrUrl(string environment) => NormalizeEnvironment(environment) switch
    {
        "Production" => KsefProductionQrUrl,
        "Demo" => KsefDemoQrUrl,
        _ => KsefTestQrUrl
    };

    /// <summary>"Certificate" or "Token" (the default) for the environment.</summary>
    public string GetKsefAuthenticationMethod(string environment) =>
        KsefAuthenticationMethods.TryGetValue(NormalizeEnvironment(environment), out var method) &&
        string.Equals(method, "Certificate", StringComparison.OrdinalIgnoreCase)
            ? "Certificate"
            : "Token";

    /// <summary>
    /// The method is stored exactly as passed. Reading accepts "Certificate" in any case and turns
    /// every other value into "Token".
    /// </summary>
    public void SetKsefAuthenticationMethod(string environment, string method) =>
        KsefAuthenticationMethods[NormalizeEnvironment(environment)] = method;

    /// <summary>
    /// An environment with no stored token gives an empty string without calling SecretProtector.
    /// </summary>
    public string GetKsefToken(string environment) =>
        EncryptedKsefTokens.TryGetValue(NormalizeEnvironment(environment), out var encrypted)
            ? SecretProtector.Unprotect(encrypted)
            : string.Empty;

    /// <summary>
    /// The token is passed through SecretProtector.Protect before it is stored.
    /// </summary>
    public void SetKsefToken(string environment, string token) =>
        EncryptedKsefTokens[NormalizeEnvironment(environment)] = SecretProtector.Protect(token);

    /// <summary>
    /// A missing entry gives an empty string, which HasConfiguredKsefAuthentication treats as not
    /// configured.
    /// </summary>
    public string GetKsefCertificateThumbprint(string environment) =>
        KsefCertificateThumbprints.TryGetValue(NormalizeEnvironment(environment), out var value) ? value : string.Empty;

    public string GetKsefOfflineCertificateThumbprint(string environment) =>
        KsefOfflineCertificateThumbprints.TryGetValue(NormalizeEnvironment(environment), out var value) ? value : string.Empty;

    /// <summary>True when the current environment has what its sign-in method needs.</summary>
    public bool HasConfiguredKsefAuthentication() =>
        GetKsefAuthenticationMethod(KsefEnvironment) == "Certificate"
            ? !string.IsNullOrWhiteSpace(GetKsefCertificateThumbprint(KsefEnvironment))
            : !string.IsNullOrWhiteSpace(GetKsefToken(KsefEnvironment));

    /// <summary>
    /// Only the calendar day is compared, because both sides are formatted as "yyyy-MM-dd". Two
    /// different times on the same day match.
    /// </summary>
    public bool WasOverdueReminderShownOn(string environment, DateTime day) =>
        OverdueReminderShownDates.TryGetValue(NormalizeEnvironment(environment), out var shown) &&
        shown == day.ToString("yyyy-MM-dd");

    /// <summary>
    /// Overwrites the environment's previous day, so only the most recent showing is remembered.
    /// </summary>
    public void MarkOverdueReminderShown(string environment, DateTime day) =>
        OverdueReminderShownDates[NormalizeEnvironment(environment)] = day.ToString("yyyy-MM-dd");

    /// <summary>"Test", "Demo" or "Production"; anything unknown is Test.</summary>
    public static string NormalizeEnvironment(string? environment) => (environment?.Trim().ToLowerInvariant()) switch
    {
        "production" => "Production",
        "demo" => "Demo",
        _ => "Test"
    };
}
