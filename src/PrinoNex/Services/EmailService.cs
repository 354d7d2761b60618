/*
 * Checks the account, builds one MIME message with the PDF attached, and hands it either to an
 * SMTP server or to Gmail. For Gmail, the message is sent as a base64url string after the stored
 * refresh token is traded for an access token. ValidateConfiguration runs before every send and
 * every connection test, so the sending paths can read the fields it checked. Network, server and
 * Google failures are rethrown as InvalidOperationException with a Polish message, keeping the
 * original as the inner exception.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Fakturki.Models;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Sends an invoice or a payment reminder with its PDF from the account in the settings: through
/// SMTP, or for a Google account (Provider "Google") through Gmail's send call with an access
/// token obtained from the stored refresh token (scope gmail.send, Help topic "gmail").
/// </summary>
public sealed class EmailService
{
    /// <summary>
    /// One client is shared by every token request and Gmail send. When the 30-second timeout
    /// elapses it throws TaskCanceledException, which the Google paths turn into a connection
    /// message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Gives the amount a decimal comma without grouping, e.g. 1234.5 becomes "1234,50".
    /// </summary>
    private static readonly CultureInfo Pl = new("pl-PL");

    /// <summary>
    /// The provider is trimmed and compared ignoring case, so " google " counts as Google, and a
    /// null provider means SMTP.
    /// </summary>
    private static bool IsGoogleAccount(EmailAccountSettings account) =>
        string.Equals(account.Provider?.Trim(), "Google", StringComparison.OrdinalIgnoreCase);

    /// <summary>What the account still lacks for sending; an empty list means it is complete.</summary>
    public static List<string> ValidateConfiguration(AppSettings settings)
    {
        var account = settings.EmailAccount;
        var errors = new List<string>();
        // A Google account is checked only for its Google fields and returns early, so its SMTP
        // fields may stay blank.
        if (IsGoogleAccount(account))
        {
            if (string.IsNullOrWhiteSpace(account.GoogleAccountEmail) || string.IsNullOrEmpty(GetRefreshToken(account)))
                errors.Add("Połącz konto Google.");
            if (string.IsNullOrWhiteSpace(settings.GoogleClientId))
                errors.Add("Brak identyfikatora klienta Google.");
            return errors;
        }

        if (string.IsNullOrWhiteSpace(account.FromAddress))
            errors.Add("Podaj adres nadawcy.");
        if (string.IsNullOrWhiteSpace(account.SmtpHost))
            errors.Add("Podaj serwer SMTP.");
        // Accepts only ports from 1 to 65535.
        if (account.SmtpPort is <= 0 or > 65535)
            errors.Add("Podaj port SMTP.");
        // Security must name a SecureSocketOptions member in any case, e.g. "starttls".
        // SendThroughSmtpAsync parses it again with Enum.Parse and relies on this check.
        if (!Enum.TryParse<SecureSocketOptions>(account.Security, true, out _))
            errors.Add("Wybierz zabezpieczenie połączenia.");
        // A server that needs no login (a relay in the office) is allowed; a login needs its password.
        if (!string.IsNullOrWhiteSpace(account.Login) && string.IsNullOrEmpty(GetPassword(account)))
            errors.Add("Podaj hasło do konta pocztowego.");
        return errors;
    }

    /// <summary>
    /// Fills {NumerFaktury}, {DataWystawienia}, {Kwota}, {Waluta}, {TerminPlatnosci}, {Sprzedawca}
    /// and {Nabywca}. The amount is the given one (a reminder's outstanding amount) or the amount
    /// payable.
    /// </summary>
    public static string RenderTemplate(string template, Faktura invoice, AppSettings settings, decimal? amount)
    {
        // Uses the seller name on the invoice and falls back to the company name from the
        // settings.
        var seller = string.IsNullOrWhiteSpace(invoice.Sprzedawca?.Nazwa) ? settings.EffectiveCompanyName : invoice.Sprzedawca.Nazwa;
        // The amount is rounded half away from zero: 100.005 payable and no given amount gives
        // 100.01, rendered as "100,01".
        var value = Math.Round(amount ?? invoice.RazemDoZaplaty, 2, MidpointRounding.AwayFromZero);
        // Each placeholder is replaced literally wherever it occurs, and unknown ones stay as
        // typed. Dates are always dd.MM.yyyy, and a null template yields an empty string.
        return (template ?? string.Empty)
            .Replace("{NumerFaktury}", invoice.Numer ?? string.Empty)
            .Replace("{DataWystawienia}", invoice.DataWystawienia.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture))
            .Replace("{Kwota}", value.ToString("F2", Pl))
            .Replace("{Waluta}", invoice.Waluta ?? string.Empty)
            .Replace("{TerminPlatnosci}", invoice.TerminPlatnosci.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture))
            .Replace("{Sprzedawca}", seller ?? string.Empty)
            .Replace("{Nabywca}", invoice.Nabywca?.Nazwa ?? string.Empty);
    }

    /// <summary>One or more addresses separated by commas or semicolons.</summary>
    public static bool TryValidateRecipients(string recipients, out string message)
    {
        var parts = SplitRecipients(recipients);
        if (parts.Count == 0)
        {
            message = "Wpisz adres e-mail odbiorcy.";
            return false;
        }

        foreach (var part in parts)
        {
            if (!MailboxAddress.TryParse(part, out var mailbox) ||
                string.IsNullOrEmpty(mailbox.LocalPart) || !mailbox.Domain.Contains('.'))
            {
                message = "Nieprawidłowy adres e-mail: " + part;
                return false;
            }
        }

        message = string.Empty;
        return true;
    }

    public async Task SendInvoiceAsync(AppSettings settings, string to, string subject, string body, string attachmentPath)
    {
        // Configuration, recipients and attachment are all checked before any connection is
        // opened.
        var errors = ValidateConfiguration(settings);
        if (errors.Count > 0)
            throw new InvalidOperationException("Konto e-mail nie jest skonfigurowane: " + string.Join(" ", errors));
        if (!TryValidateRecipients(to, out var recipientError))
            throw new InvalidOperationException(recipientError);
        if (!File.Exists(attachmentPath))
            throw new InvalidOperationException("Nie znaleziono pliku PDF: " + attachmentPath);

        var account = settings.EmailAccount;
        bool google = IsGoogleAccount(account);
        var message = new MimeMessage();
        var senderName = string.IsNullOrWhiteSpace(account.SenderName) ? settings.EffectiveCompanyName : account.SenderName;
        // A Google account sends from its connected Google address; an SMTP account sends from
        // FromAddress.
        message.From.Add(new MailboxAddress(senderName, google ? account.GoogleAccountEmail.Trim() : account.FromAddress.Trim()));
        // The recipients were already validated from the same split, so Parse receives only
        // addresses that passed TryParse.
        foreach (var recipient in SplitRecipients(to))
            message.To.Add(MailboxAddress.Parse(recipient));
        message.Subject = subject.Trim();
        var builder = new BodyBuilder { TextBody = body };
        // MimeKit names the attachment after the file and picks its content type from the
        // extension.
        await builder.Attachments.AddAsync(attachmentPath);
        message.Body = builder.ToMessageBody();

        if (google)
            await SendThroughGmailAsync(settings, message);
        else
            await SendThroughSmtpAsync(account, message);
    }

    /// <summary>
    /// The Settings window's connection test, sending nothing: an SMTP account connects and signs
    /// in, a Google account obtains an access token. Throws the same readable messages as a send.
    /// </summary>
    public async Task TestConnectionAsync(AppSettings settings)
    {
        var errors = ValidateConfiguration(settings);
        if (errors.Count > 0)
            throw new InvalidOperationException("Konto e-mail nie jest skonfigurowane: " + string.Join(" ", errors));
        if (!IsGoogleAccount(settings.EmailAccount))
        {
            // A null message makes it connect, sign in if a login is set, and disconnect without
            // sending.
            await SendThroughSmtpAsync(settings.EmailAccount, null);
            return;
        }

        try
        {
            // Only the token exchange is tried; Gmail itself is not contacted.
            await GetGoogleAccessTokenAsync(settings);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("Nie udało się połączyć z Google: " + ex.Message, ex);
        }
    }

    private static async Task SendThroughSmtpAsync(EmailAccountSettings account, MimeMessage? message)
    {
        // This is MailKit's SmtpClient, so its exceptions are the MailKit types caught below.
        using var client = new SmtpClient();
        try
        {
            await client.ConnectAsync(account.SmtpHost.Trim(), account.SmtpPort, Enum.Parse<SecureSocketOptions>(account.Security, true));
            // Without a login no AUTH is attempted, which suits a relay that needs none.
            if (!string.IsNullOrWhiteSpace(account.Login))
                await client.AuthenticateAsync(account.Login.Trim(), GetPassword(account));
            if (message != null)
                await client.SendAsync(message);
            // Passing true sends QUIT before closing the connection.
            await client.DisconnectAsync(true);
        }
        catch (AuthenticationException ex)
        {
            throw new InvalidOperationException("Serwer poczty odrzucił login lub hasło.", ex);
        }
        catch (SmtpCommandException ex)
        {
            throw new InvalidOperationException("Serwer poczty odrzucił wiadomość: " + ex.Message, ex);
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or SslHandshakeException or SmtpProtocolException or IOException)
        {
            // Socket, TLS, protocol and I/O failures become one message naming the host and port.
            // Any other exception passes through unchanged.
            throw new InvalidOperationException($"Nie udało się połączyć z serwerem {account.SmtpHost}:{account.SmtpPort}: {ex.Message}", ex);
        }
    }

    private static async Task SendThroughGmailAsync(AppSettings settings, MimeMessage message)
    {
        using var stream = new MemoryStream();
        await message.WriteToAsync(stream);
        // Gmail's raw field takes URL-safe base64 without padding, so '+' becomes '-', '/' becomes
        // '_', and trailing '=' are cut.
        var raw = Convert.ToBase64String(stream.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        try
        {
            // A fresh access token is requested for each message; none is kept between sends.
            var accessToken = await GetGoogleAccessTokenAsync(settings);
            // The relative path is resolved against GmailApiUrl. If that URL does not end in '/',
            // its last path segment is replaced rather than extended.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(settings.GmailApiUrl), "gmail/v1/users/me/messages/send"))
            {
                Content = JsonContent.Create(new { raw })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http.SendAsync(request);
            // This exception is not an HttpRequestException, so the filter below lets it reach the
            // caller with Gmail's own text.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("Gmail odrzucił wiadomość: " + await ReadGoogleErrorAsync(response));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("Nie udało się połączyć z Google: " + ex.Message, ex);
        }
    }

    private static async Task<string> GetGoogleAccessTokenAsync(AppSettings settings)
    {
        // A standard OAuth refresh-token grant, sent form-encoded with the client's id and secret.
        using var response = await Http.PostAsync(settings.GoogleTokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = settings.GoogleClientId,
            ["client_secret"] = settings.GoogleClientSecret,
            ["refresh_token"] = GetRefreshToken(settings.EmailAccount),
            ["grant_type"] = "refresh_token"
        }));
        // Google's error text goes in the brackets, and the user is told to reconnect the account.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Google odmówił dostępu do konta (" + await ReadGoogleErrorAsync(response) + "). Połącz konto Google ponownie w Ustawieniach.");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Only access_token is read; expiry and the other fields are ignored because each send
        // asks anew.
        return document.RootElement.GetProperty("access_token").GetString() ?? string.Empty;
    }

    // Google answers {"error":"invalid_grant",...} from the token endpoint and
    // {"error":{"message":...}} from Gmail.
    private static async Task<string> ReadGoogleErrorAsync(HttpResponseMessage response)
    {
        // The body is read once as text, so it can still be returned if JSON parsing fails.
        var text = await response.Content.ReadAsStringAsync();
        try
        {
            using var document = JsonDocument.Parse(text);
            var error = document.RootElement.GetProperty("error");
            // An object error gives its message and a string error gives itself; either one falls
            // back to the whole body when null.
            return error.ValueKind == JsonValueKind.Object ? error.GetProperty("message").GetString() ?? text : error.GetString() ?? text;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Used when the body is not JSON or lacks these fields, e.g. "503 Service
            // Unavailable".
            return $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }
    }

    private static List<string> SplitRecipients(string recipients) =>
        (recipients ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    // The secrets are kept only encrypted in the settings file; the plain fields are set only
    // while the Settings window holds what was just typed.
    private static string GetPassword(EmailAccountSettings account) =>
        string.IsNullOrEmpty(account.Password) ? SecretProtector.Unprotect(account.EncryptedPassword) : account.Password;

    /// <summary>
    /// As with the password, a token just obtained in the Settings window takes precedence over the
    /// stored encrypted one.
    /// </summary>
    private static string GetRefreshToken(EmailAccountSettings account) =>
        string.IsNullOrEmpty(account.GoogleRefreshToken) ? SecretProtector.Unprotect(account.EncryptedGoogleRefreshToken) : account.GoogleRefreshToken;
}
