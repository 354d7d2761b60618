// Stands in for the MF white list of VAT payers (wl-api.mf.gov.pl): search by one NIP
// (api/search/nip/{nip}?date=) and by up to 30 NIPs (api/search/nips/{nip,nip}?date=), answered
// from stubs/data/companies.json (a company with a null vatStatus is not on the list).
using System.Text.Json.Nodes;

static class WhiteListStub
{
    public static void Map(WebApplication app, string dataFolder)
    {
        var companies = LoadCompanies(dataFolder);

        // No daily query limit is kept here, unlike the MF API, which caps search requests per
        // day.
        app.MapGet("/whitelist/api/search/nip/{nip}", (string nip, string? date) =>
        {
            var error = CheckDate(date) ?? CheckNip(nip);
            if (error != null)
                return Results.Json(error, statusCode: 400);
            return Results.Json(new JsonObject
            {
                ["result"] = new JsonObject
                {
                    ["subject"] = Subject(companies, nip),
                    ["requestDateTime"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    ["requestId"] = RequestId(),
                }
            });
        });

        app.MapGet("/whitelist/api/search/nips/{nips}", (string nips, string? date) =>
        {
            var list = nips.Split(',');
            if (CheckDate(date) is { } error)
                return Results.Json(error, statusCode: 400);
            if (list.Length > 30)
                return Results.Json(Error("WL-130", "Przekroczono maksymalną liczbę 30 wyszukiwanych podmiotów."), statusCode: 400);

            var entries = new JsonArray();
            foreach (var nip in list)
            {
                var entry = new JsonObject { ["identifier"] = nip };
                if (CheckNip(nip) is { } nipError)
                    entry["error"] = nipError;
                else
                    entry["subjects"] = Subject(companies, nip) is { } subject ? new JsonArray(subject) : new JsonArray();
                entries.Add(entry);
            }

            return Results.Json(new JsonObject
            {
                ["result"] = new JsonObject
                {
                    ["entries"] = entries,
                    ["requestDateTime"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    ["requestId"] = RequestId(),
                }
            });
        });
    }

    /// <summary>The companies that the white list, GUS and KRS stand-ins answer from.</summary>
    public static JsonArray LoadCompanies(string dataFolder) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "companies.json")))!.AsArray();

    public static JsonNode? FindCompany(JsonArray companies, string field, string value) =>
        companies.FirstOrDefault(c => (string?)c![field] == value);

    private static JsonObject? Subject(JsonArray companies, string nip)
    {
        var c = FindCompany(companies, "nip", nip);
        if (c == null || c["vatStatus"] == null)
            return null;

        var flat = (string)c["flat"]! is { Length: > 0 } f ? "/" + f : "";
        var street = (string)c["street"]! is { Length: > 0 } s ? s : (string)c["place"]!;
        var address = $"{street} {c["building"]}{flat}, {c["postalCode"]} {c["postOffice"]}".ToUpperInvariant();
        var isCompany = (string?)c["krs"] is { Length: > 0 };
        // In this stub representatives, authorizedClerks and partners are always empty and
        // hasVirtualAccounts is always false, whereas the MF API fills them from the register for
        // subjects that have them.
        return new JsonObject
        {
            ["name"] = (string)c["name"]!,
            ["nip"] = nip,
            ["statusVat"] = (string)c["vatStatus"]!,
            ["regon"] = (string)c["regon"]!,
            ["pesel"] = null,
            ["krs"] = isCompany ? (string)c["krs"]! : null,
            ["residenceAddress"] = isCompany ? null : address,
            ["workingAddress"] = isCompany ? address : null,
            ["representatives"] = new JsonArray(),
            ["authorizedClerks"] = new JsonArray(),
            ["partners"] = new JsonArray(),
            ["registrationLegalDate"] = (string?)c["registeredForVatOn"],
            ["registrationDenialBasis"] = null,
            ["registrationDenialDate"] = null,
            ["restorationBasis"] = null,
            ["restorationDate"] = null,
            ["removalBasis"] = null,
            ["removalDate"] = null,
            ["accountNumbers"] = c["accountNumbers"]?.DeepClone() ?? new JsonArray(),
            ["hasVirtualAccounts"] = false,
        };
    }

    private static JsonObject? CheckDate(string? date)
    {
        if (string.IsNullOrEmpty(date))
            return Error("WL-101", "Pole 'data' nie może być puste.");
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var day))
            return Error("WL-103", "Pole 'data' ma nieprawidłowy format. Wymagany format to RRRR-MM-DD.");
        return day.Date > DateTime.Today ? Error("WL-111", "Data nie może być datą przyszłą.") : null;
    }

    private static JsonObject? CheckNip(string nip)
    {
        if (nip.Length != 10)
            return Error("WL-113", "Pole 'NIP' ma nieprawidłową długość. Wymagane 10 znaków.");
        if (!nip.All(char.IsAsciiDigit))
            return Error("WL-114", "Pole 'NIP' zawiera niedozwolone znaki. Wymagane tylko cyfry.");
        int[] weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];
        var sum = weights.Select((w, i) => w * (nip[i] - '0')).Sum() % 11;
        return sum == nip[9] - '0' ? null : Error("WL-115", "Nieprawidłowy NIP.");
    }

    private static JsonObject Error(string code, string message) => new() { ["code"] = code, ["message"] = message };

    private static string RequestId() => Guid.NewGuid().ToString("N")[..5] + "-" + Guid.NewGuid().ToString("N")[..8];
}
