/*
 * Fetches the NBP table A mid rate for a currency, taking the latest rate published on a day
 * strictly before a reference date. The result is a record holding the code, rate, effective date
 * and table number. PLN short-circuits to a rate of 1 without any request. The API base address is
 * read from saved settings on every call, and the shared HttpClient waits at most twelve seconds.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PrinoNex.Services;

public sealed record NbpExchangeRate(
    string Currency,
    decimal Rate,
    DateTime EffectiveDate,
    string TableNumber);

/// <summary>Pobiera oficjalny kurs średni NBP obowiązujący przed datą wymagalności.</summary>
public sealed class NbpExchangeRateService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(12),
    };

    public async Task<NbpExchangeRate> GetRateBeforeAsync(
        string currency,
        DateTime referenceDate,
        CancellationToken cancellationToken = default)
    {
        // Missing or invalid codes normalise to PLN, so they also receive the 1:1 rate rather than
        // an error.
        var code = NormalizeCurrency(currency);
        if (code == "PLN")
        {
            return new NbpExchangeRate(
                "PLN",
                1m,
                referenceDate.Date,
                "PLN");
        }

        // The window ends the day before the reference date and covers 15 days inclusive, from
        // D-15 to D-1, so weekends and holidays without a table still leave some rate to pick.
        var end = referenceDate.Date.AddDays(-1);
        var start = end.AddDays(-14);
        var url =
            $"exchangerates/rates/a/{code.ToLowerInvariant()}/{start:yyyy-MM-dd}/{end:yyyy-MM-dd}/?format=json";
        using var response = await Http.GetAsync(new Uri(new Uri(Models.AppSettings.Load().NbpApiUrl), url), cancellationToken);
        // The API answers 404 when the range holds no rates; this is turned into a readable
        // message before the generic status check.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(
                $"NBP nie opublikował kursu {code} dla daty poprzedzającej {referenceDate:dd.MM.yyyy}.");
        }

        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var ratesJson = document.RootElement.GetProperty("rates");
        if (ratesJson.GetArrayLength() == 0)
        {
            throw new InvalidOperationException($"NBP nie zwrócił kursu {code}.");
        }

        // The last array entry is taken as the newest rate within the window.
        var newest = ratesJson.EnumerateArray().Last();
        var rate = newest.GetProperty("mid").GetDecimal();
        var date = DateTime.ParseExact(
            newest.GetProperty("effectiveDate").GetString()!,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture);
        var table = newest.GetProperty("no").GetString() ?? string.Empty;
        return new NbpExchangeRate(code, rate, date, table);
    }

    public static string NormalizeCurrency(string? value)
    {
        // For example, " usd " becomes "USD", while null, "US" or "EUR1" all give "PLN".
        var code = (value ?? "PLN").Trim().ToUpperInvariant();
        return code.Length == 3 && code.All(char.IsLetter)
            ? code
            : "PLN";
    }
}
