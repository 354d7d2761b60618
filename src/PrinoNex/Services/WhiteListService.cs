using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using PrinoNex.Models;

namespace PrinoNex.Services;

public sealed class WhiteListCompany
{
    public string Name { get; set; } = string.Empty;
    public string Nip { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string VatStatus { get; set; } = string.Empty;
    public string Regon { get; set; } = string.Empty;
    public string Krs { get; set; } = string.Empty;
    public string KrsRiskLevel { get; set; } = KrsRiskLevels.NotChecked;
    public string KrsRiskDetails { get; set; } = string.Empty;
    /// <summary>Null when the KRS part failed; the stored rating is then kept.</summary>
    public DateTime? KrsRiskCheckedAt { get; set; }
    public bool GusLookupFailed { get; set; }
    public bool GusDataApplied { get; set; }
    public bool KrsDataApplied { get; set; }
}

/// <summary>
/// Company data for a NIP: VAT status, name, address, REGON and KRS number from the MF white list;
/// name, REGON and address from GUS BIR 1.1 when a GUS key is set; and for a company in KRS a
/// rating of its current KRS extract. Failures are InvalidOperationExceptions with Polish messages.
/// </summary>
public sealed class WhiteListService
{
    private const string BirNamespace = "http://CIS/BIR/PUBL/2014/07";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // Answers of the day, keyed by environment and NIP.
    private static readonly ConcurrentDictionary<string, (DateTime Day, WhiteListCompany Company)> Cache = new();

    public async Task<WhiteListCompany> FindByNipAsync(string nip, string environment, bool useCache)
    {
        var digits = DigitsOnly(nip);
        if (digits.Length != 10)
            throw new InvalidOperationException("NIP musi mieć dokładnie 10 cyfr.");

        var cacheKey = AppSettings.NormalizeEnvironment(environment) + ":" + digits;
        if (useCache && Cache.TryGetValue(cacheKey, out var cached) && cached.Day == DateTime.Today)
            return cached.Company;

        var settings = AppSettings.Load();
        using var json = await GetJsonAsync(settings.WhiteListApiUrl, $"api/search/nip/{digits}?date={DateTime.Today:yyyy-MM-dd}", "Biała Lista MF")
            ?? throw new InvalidOperationException("Biała Lista MF nie zwróciła danych.");
        var subject = json.RootElement.GetProperty("result").GetProperty("subject");
        // A NIP missing from the white list is not registered for VAT.
        var company = subject.ValueKind == JsonValueKind.Object
            ? FromSubject(subject)
            : new WhiteListCompany { Nip = digits, VatStatus = "Niezarejestrowany" };

        // Without a GUS key the GUS part is skipped, so neither GUS flag is set.
        if (!string.IsNullOrWhiteSpace(settings.GusBirApiKey))
        {
            XElement? gus;
            try
            {
                gus = await FindInGusAsync(settings, digits);
            }
            catch (Exception)
            {
                gus = null;
            }

            company.GusLookupFailed = gus == null;
            company.GusDataApplied = gus != null;
            if (gus != null)
            {
                company.Name = (string?)gus.Element("Nazwa") ?? company.Name;
                company.Regon = (string?)gus.Element("Regon") ?? company.Regon;
                company.Address = FormatGusAddress(gus);
            }
        }

        if (subject.ValueKind != JsonValueKind.Object && !company.GusDataApplied)
            throw new InvalidOperationException($"Nie znaleziono firmy o NIP {digits} w wykazie podatników VAT.");

        await RateKrsAsync(company, settings);
        // An answer whose GUS or KRS part failed is not kept, so a retry asks again.
        if (!company.GusLookupFailed && company.KrsRiskCheckedAt != null)
            Cache[cacheKey] = (DateTime.Today, company);
        return company;
    }

    /// <summary>White list and KRS only (no GUS), 30 NIPs a request, keyed by digits-only NIP.</summary>
    public async Task<IReadOnlyDictionary<string, WhiteListCompany>> FindManyByNipsAsync(IEnumerable<string> nips, string environment)
    {
        var settings = AppSettings.Load();
        var result = new Dictionary<string, WhiteListCompany>();
        foreach (var batch in nips.Select(DigitsOnly).Where(x => x.Length == 10).Distinct().Chunk(30))
        {
            using var json = await GetJsonAsync(settings.WhiteListApiUrl, $"api/search/nips/{string.Join(',', batch)}?date={DateTime.Today:yyyy-MM-dd}", "Biała Lista MF")
                ?? throw new InvalidOperationException("Biała Lista MF nie zwróciła danych.");
            foreach (var entry in json.RootElement.GetProperty("result").GetProperty("entries").EnumerateArray())
            {
                // An entry with an error (e.g. a wrong check digit) is left out of the result.
                if (entry.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                    continue;

                var nip = DigitsOnly(entry.GetProperty("identifier").GetString());
                var subject = entry.TryGetProperty("subjects", out var subjects) && subjects.ValueKind == JsonValueKind.Array
                    ? subjects.EnumerateArray().FirstOrDefault()
                    : default;
                var company = subject.ValueKind == JsonValueKind.Object
                    ? FromSubject(subject)
                    : new WhiteListCompany { Nip = nip, VatStatus = "Niezarejestrowany" };
                await RateKrsAsync(company, settings);
                result[nip] = company;
            }
        }

        return result;
    }

    /// <summary>
    /// Incomplete means no number before the postal code or no town after it, e.g. "Kraków" or
    /// "ul. Długa, 31-001 Kraków"; "ul. Długa 1, 31-001 Kraków" is complete.
    /// </summary>
    public static bool IsIncompleteAddress(string address) =>
        !Regex.IsMatch(address ?? string.Empty, @"\d.*\b\d{2}-\d{3}\s+\p{L}");

    private static WhiteListCompany FromSubject(JsonElement subject)
    {
        string Text(string name) =>
            subject.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;

        var working = Text("workingAddress");
        return new WhiteListCompany
        {
            Name = Text("name"),
            Nip = Text("nip"),
            VatStatus = Text("statusVat"),
            Regon = Text("regon"),
            Krs = Text("krs"),
            Address = working.Length > 0 ? working : Text("residenceAddress"),
        };
    }

    /// <summary>
    /// Rates section 6 of the current KRS extract (liquidation, dissolution, bankruptcy,
    /// restructuring): any such entry is "High", any other entry there "Attention", none "Clear".
    /// </summary>
    private static async Task RateKrsAsync(WhiteListCompany company, AppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(company.Krs))
        {
            company.KrsRiskLevel = KrsRiskLevels.OutsideKrs;
            company.KrsRiskCheckedAt = DateTime.Now;
            return;
        }

        try
        {
            JsonDocument? extract = null;
            // Companies are in register P; associations and foundations in register S.
            foreach (var register in new[] { "P", "S" })
            {
                extract = await GetJsonAsync(settings.KrsApiUrl, $"api/krs/OdpisAktualny/{company.Krs}?rejestr={register}&format=json", "KRS");
                if (extract != null)
                    break;
            }

            using var document = extract ?? throw new InvalidOperationException($"KRS nie zwrócił odpisu dla numeru {company.Krs}.");
            var entries = new List<string>();
            var high = false;
            if (document.RootElement.GetProperty("odpis").GetProperty("dane").TryGetProperty("dzial6", out var section6) &&
                section6.ValueKind == JsonValueKind.Object)
            {
                foreach (var entry in section6.EnumerateObject().Where(x => !IsEmpty(x.Value)))
                {
                    var key = entry.Name.ToLowerInvariant();
                    var description = key.Contains("likwidac") ? "otwarcie likwidacji"
                        : key.Contains("upadl") ? "postępowanie upadłościowe"
                        : key.Contains("restruktur") || key.Contains("naprawcz") ? "postępowanie restrukturyzacyjne"
                        : key.Contains("rozwiazan") ? "rozwiązanie lub unieważnienie spółki"
                        : null;
                    high |= description != null;
                    entries.Add(description ?? entry.Name);
                }
            }

            company.KrsRiskLevel = high ? KrsRiskLevels.High : entries.Count > 0 ? KrsRiskLevels.Attention : KrsRiskLevels.Clear;
            company.KrsRiskDetails = entries.Count > 0 ? "Aktualny odpis KRS zawiera wpisy: " + string.Join(", ", entries) + "." : string.Empty;
            company.KrsRiskCheckedAt = DateTime.Now;
            company.KrsDataApplied = true;
        }
        catch (Exception)
        {
            // The KRS part failed: the rating stays "NotChecked" and KrsRiskCheckedAt null.
        }
    }

    private static bool IsEmpty(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => !value.EnumerateObject().Any(),
        JsonValueKind.Array => value.GetArrayLength() == 0,
        JsonValueKind.String => string.IsNullOrWhiteSpace(value.GetString()),
        JsonValueKind.Null or JsonValueKind.Undefined or JsonValueKind.False => true,
        _ => false
    };

    /// <summary>Null on 404; other failures become readable exceptions.</summary>
    private static async Task<JsonDocument?> GetJsonAsync(string baseUrl, string path, string service)
    {
        try
        {
            using var response = await Http.GetAsync(new Uri(new Uri(baseUrl), path));
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;

            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The white list gives its reason in "message", e.g. for a NIP with a wrong check digit.
                var match = Regex.Match(text, "\"message\"\\s*:\\s*(\"(?:[^\"\\\\]|\\\\.)*\")");
                var reason = match.Success ? JsonSerializer.Deserialize<string>(match.Groups[1].Value) : $"HTTP {(int)response.StatusCode}";
                throw new InvalidOperationException($"{service}: zapytanie odrzucone — {reason}");
            }

            return JsonDocument.Parse(text);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            throw new InvalidOperationException($"{service} nie odpowiada: {ex.Message}", ex);
        }
    }

    /// <summary>Signs in with the GUS key and searches by NIP; null when GUS has no such company.</summary>
    private static async Task<XElement?> FindInGusAsync(AppSettings settings, string nip)
    {
        var sid = await CallGusAsync(settings.GusBirApiUrl, "Zaloguj",
            $"<ns:pKluczUzytkownika>{SecurityElement.Escape(settings.GusBirApiKey.Trim())}</ns:pKluczUzytkownika>", null);
        if (string.IsNullOrWhiteSpace(sid))
            return null;

        var data = await CallGusAsync(settings.GusBirApiUrl, "DaneSzukajPodmioty",
            $"<ns:pParametryWyszukiwania><dat:Nip>{nip}</dat:Nip></ns:pParametryWyszukiwania>", sid);
        if (string.IsNullOrWhiteSpace(data))
            return null;

        // Not found is a "dane" element holding ErrorCode.
        var dane = XElement.Parse(data).Element("dane");
        return dane == null || dane.Element("ErrorCode") != null ? null : dane;
    }

    private static async Task<string> CallGusAsync(string url, string action, string parameters, string? sid)
    {
        var envelope =
            $"<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:ns=\"{BirNamespace}\" xmlns:dat=\"{BirNamespace}/DataContract\">" +
            $"<soap:Header xmlns:wsa=\"http://www.w3.org/2005/08/addressing\"><wsa:To>{SecurityElement.Escape(url)}</wsa:To>" +
            $"<wsa:Action>{BirNamespace}/IUslugaBIRzewnPubl/{action}</wsa:Action></soap:Header>" +
            $"<soap:Body><ns:{action}>{parameters}</ns:{action}></soap:Body></soap:Envelope>";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml")
        };
        if (sid != null)
            request.Headers.Add("sid", sid);

        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // BIR answers in MTOM (multipart), so the result is cut out of the text, not parsed as XML.
        var text = await response.Content.ReadAsStringAsync();
        var match = Regex.Match(text, $"<{action}Result>(.*?)</{action}Result>", RegexOptions.Singleline);
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : string.Empty;
    }

    private static string FormatGusAddress(XElement dane)
    {
        string Value(string name) => ((string?)dane.Element(name) ?? string.Empty).Trim();

        var number = Value("NrNieruchomosci") + (Value("NrLokalu").Length > 0 ? "/" + Value("NrLokalu") : string.Empty);
        var street = Value("Ulica").Length > 0 ? Value("Ulica") : Value("Miejscowosc");
        var post = Value("MiejscowoscPoczty").Length > 0 ? Value("MiejscowoscPoczty") : Value("Miejscowosc");
        return $"{street} {number}, {Value("KodPocztowy")} {post}".Trim();
    }

    private static string DigitsOnly(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());
}
