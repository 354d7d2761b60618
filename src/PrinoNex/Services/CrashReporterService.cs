using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Sends a diagnostic report to <see cref="AppSettings.CrashReportUrl"/>, only when the user has
/// turned reporting on (Help: "Prywatność i raporty błędów"). A report holds technical data only:
/// what failed, where, and the program, system and KSeF environment; no invoice content, company
/// data or tokens. Reporting never throws: a failed report is dropped.
/// </summary>
public static class CrashReporterService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static Task ReportErrorAsync(string title, string details, string context) =>
        SendAsync(title, details, context);

    /// <param name="showUser">
    /// False where the caller has already shown the error. The service has no window, so it shows
    /// nothing either way; the callers show their own message.
    /// </param>
    public static Task ReportExceptionAsync(Exception exception, string context, bool showUser = true) =>
        SendAsync(exception.GetType().FullName ?? "Exception", exception.ToString(), context);

    private static async Task SendAsync(string title, string details, string context)
    {
        try
        {
            var settings = AppSettings.Load();
            if (!settings.CrashReportingEnabled)
            {
                return;
            }

            var report = new
            {
                Title = title,
                Details = details,
                Context = context,
                AppVersion = typeof(CrashReporterService).Assembly.GetName().Version?.ToString(),
                Os = RuntimeInformation.OSDescription,
                Runtime = RuntimeInformation.FrameworkDescription,
                KsefEnvironment = AppSettings.NormalizeEnvironment(settings.KsefEnvironment),
                OccurredAt = DateTimeOffset.Now
            };
            using var response = await Http.PostAsJsonAsync(settings.CrashReportUrl, report);
        }
        catch
        {
            // A report that cannot be sent must not add a second error.
        }
    }
}
