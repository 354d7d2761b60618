// Stands in for the PrinoNex update server (UpdateService): the manifest of the newest release,
// the changes between two versions and the installer download, all from stubs/data/updates.
using System.Security.Cryptography;
using System.Text.Json;

public static class UpdateStub
{
    private sealed record Release(string Version, string? Installer, string[] Changes);

    public static void Map(WebApplication app, string dataFolder)
    {
        string folder = Path.Combine(dataFolder, "updates");
        List<Release> Releases() => JsonSerializer.Deserialize<List<Release>>(
            File.ReadAllText(Path.Combine(folder, "releases.json")), JsonSerializerOptions.Web)!;

        app.MapGet("/updates/manifest.json", (HttpRequest request) =>
        {
            var newest = Releases().Where(r => r.Installer != null).MaxBy(r => Version.Parse(r.Version));
            if (newest == null)
                return Results.NotFound();
            byte[] hash = SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, newest.Installer!)));
            return Results.Json(new
            {
                version = newest.Version,
                downloadUrl = $"{request.Scheme}://{request.Host}/updates/pliki/{newest.Installer}",
                sha256 = Convert.ToHexString(hash)
            });
        });

        app.MapGet("/updates/zmiany", (string od, string @do) =>
        {
            if (!Version.TryParse(od, out var from) || !Version.TryParse(@do, out var to))
                return Results.BadRequest(new { message = "Parametry od i do muszą być numerami wersji." });
            return Results.Json(Releases()
                .Where(r => Version.Parse(r.Version) > from && Version.Parse(r.Version) <= to)
                .OrderBy(r => Version.Parse(r.Version))
                .SelectMany(r => r.Changes)
                .ToArray());
        });

        app.MapGet("/updates/pliki/{name}", (string name) =>
            Releases().Any(r => r.Installer == name)
                ? Results.File(Path.Combine(folder, name), "application/octet-stream", name)
                : Results.NotFound());
    }
}
