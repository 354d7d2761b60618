// Stands in for the crash-report endpoint (AppSettings.CrashReportUrl), under /crash/. It keeps
// every report it is posted, as received, and lists them again for the tests.
using System.Collections.Concurrent;
using System.Text.Json;

public static class CrashReportStub
{
    private static readonly ConcurrentQueue<JsonElement> Reports = new();

    public static void Map(WebApplication app, string dataFolder)
    {
        app.MapPost("/crash/", async (HttpRequest request) =>
        {
            JsonElement report;
            try
            {
                report = (await JsonDocument.ParseAsync(request.Body)).RootElement.Clone();
            }
            catch (JsonException)
            {
                return Results.BadRequest("Raport nie jest poprawnym JSON.");
            }

            Reports.Enqueue(report);
            return Results.Ok(new { id = Reports.Count });
        });

        app.MapGet("/crash/reports", () => Results.Json(Reports.ToArray()));
    }
}
