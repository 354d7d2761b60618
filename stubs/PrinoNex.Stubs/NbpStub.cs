// Stands in for the NBP web API (api.nbp.pl/api/): table A average rates of one currency in a
// date range, exchangerates/rates/a/{code}/{start}/{end}/, answered from stubs/data/nbp-rates.json;
// 404 when no table in the range has the currency, 400 for a bad or over-93-day range.
using System.Globalization;
using System.Text.Json.Nodes;

static class NbpStub
{
    public static void Map(WebApplication app, string dataFolder)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "nbp-rates.json")))!;

        app.MapGet("/nbp/exchangerates/rates/{table}/{code}/{start}/{end}", (string table, string code, string start, string end) =>
        {
            if (!DateTime.TryParseExact(start, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) ||
                !DateTime.TryParseExact(end, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to) ||
                from > to)
                return Results.Text("400 BadRequest - Błędny zakres dat / Invalid date range", statusCode: 400);
            if ((to - from).TotalDays > 93)
                return Results.Text("400 BadRequest - Przekroczony limit 93 dni / Limit of 93 days has been exceeded", statusCode: 400);

            code = code.ToUpperInvariant();
            var rates = new JsonArray();
            // Tables B and C give 404 here, while the NBP API serves them too.
            if (table.Equals("a", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var t in data["tables"]!.AsArray())
                {
                    var day = DateTime.ParseExact((string)t!["effectiveDate"]!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (day >= from && day <= to && t["rates"]![code] is { } mid)
                        rates.Add(new JsonObject { ["no"] = (string?)t["no"], ["effectiveDate"] = (string?)t["effectiveDate"], ["mid"] = (decimal)mid });
                }
            }

            if (rates.Count == 0)
                return Results.Text("404 NotFound - Not Found - Brak danych", statusCode: 404);

            // This always answers JSON, while the NBP API gives XML for format=xml or an XML
            // Accept header.
            return Results.Json(new JsonObject
            {
                ["table"] = "A",
                ["currency"] = (string?)data["currencies"]![code],
                ["code"] = code,
                ["rates"] = rates,
            });
        });
    }
}
