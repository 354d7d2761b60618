// Stands in for the PrinoNex licence server (LicenseService: activate, validate, deactivate).
// It holds no licences and no signing key, so it refuses every request, with a reason built from
// what it was sent.
using System.Text.Json;

public static class LicenseStub
{
    public static void Map(WebApplication app, string dataFolder)
    {
        app.MapPost("/license/activate", (JsonElement body) =>
        {
            string key = Text(body, "licenseKey");
            string nip = Text(body, "nip");
            string reason = key.Length == 0 ? "Nie podano klucza licencyjnego."
                : nip.Length != 10 || !nip.All(char.IsDigit) ? $"NIP \"{nip}\" jest nieprawidłowy: licencja wymaga NIP-u z 10 cyfr."
                : $"Klucz licencyjny {key} nie jest przypisany do NIP {nip}. Licencja nie została aktywowana.";
            return Results.Json(new { message = reason }, statusCode: StatusCodes.Status403Forbidden);
        });

        app.MapPost("/license/validate", (JsonElement body) =>
        {
            string licenseId = Text(body, "licenseId");
            string reason = licenseId.Length == 0
                ? $"Dla NIP {Text(body, "nip")} nie ma aktywnej licencji."
                : $"Licencja {licenseId} nie jest aktywna dla NIP {Text(body, "nip")}.";
            return Results.Json(new { message = reason }, statusCode: StatusCodes.Status403Forbidden);
        });

        app.MapPost("/license/deactivate", (JsonElement body) =>
            Results.Json(new { message = $"Licencja {Text(body, "licenseId")} nie jest aktywna, więc nie ma czego zwolnić." },
                statusCode: StatusCodes.Status404NotFound));
    }

    private static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim()
            : string.Empty;
}
