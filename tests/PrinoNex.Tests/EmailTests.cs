using Fakturki.Data;
using Fakturki.Models;
using MimeKit;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class EmailTests : TestBase
{
    // aiosmtpd keeps what it receives in this Maildir; .ci/run starts it there.
    private static readonly int SmtpPort = int.Parse(Environment.GetEnvironmentVariable("PRINONEX_SMTP_PORT") ?? "2525");
    private static readonly string SmtpFolder = Environment.GetEnvironmentVariable("PRINONEX_SMTP_FOLDER") ?? "/tmp/prinonex-smtp";
    // Where the Gmail stand-in keeps the messages it was sent (GoogleStub.SentFolder).
    private static readonly string GmailFolder = Path.Combine(Path.GetTempPath(), "prinonex-gmail");

    [Fact]
    public async Task InvoicePdfSentOverSmtpArrivesAndIsRecordedInHistory()
    {
        var db = new Database();
        var invoice = NewInvoice($"FV/{Random.Shared.Next(100000, 999999)}/12/2026");
        db.SaveInvoice(invoice);
        var settings = AppSettings.Load();
        settings.EmailAccount = new EmailAccountSettings
        {
            SenderName = "Biuro Sprzedawcy", FromAddress = "faktury@sprzedawca.pl",
            SmtpHost = "127.0.0.1", SmtpPort = SmtpPort, Security = "None"
        };
        // Security None with no Login needs no password, so this account is expected to validate
        // with no messages.
        Assert.Empty(EmailService.ValidateConfiguration(settings));
        string pdf = WriteInvoicePdf(invoice, settings);
        string subject = EmailService.RenderTemplate(settings.EmailSubjectTemplate, invoice, settings, null);
        string body = EmailService.RenderTemplate(settings.EmailBodyTemplate, invoice, settings, null);
        Assert.True(EmailService.TryValidateRecipients("ksiegowosc@nabywca.pl", out _));

        // Taken before sending, stored as SentAt and later compared for exact equality, so the
        // history must keep the full time value.
        var attemptedAt = DateTime.Now;
        await new EmailService().SendInvoiceAsync(settings, "ksiegowosc@nabywca.pl", subject, body, pdf);
        db.AddEmailHistory(new EmailSendHistory
        {
            InvoiceId = invoice.Id, InvoiceNumber = invoice.Numer, Recipient = "ksiegowosc@nabywca.pl",
            Subject = subject, AttachmentPath = pdf, MessageType = "Faktura", Status = "Wysłano", SentAt = attemptedAt
        });

        // A Maildir puts newly delivered messages in its new subfolder.
        var message = FindMessage(Path.Combine(SmtpFolder, "new"), "Faktura " + invoice.Numer);
        // aiosmtpd records the envelope recipient as X-RcptTo, so this checks the SMTP recipient
        // rather than the To header.
        Assert.Equal("ksiegowosc@nabywca.pl", message.Headers["X-RcptTo"]);
        Assert.Equal("faktury@sprzedawca.pl", ((MailboxAddress)message.From.Single()).Address);
        // The body template filled in for this invoice, with the amount written with a decimal
        // comma and two places; line endings are normalised and trailing newlines trimmed before
        // comparing.
        Assert.Equal(
            $"Dzień dobry,\n\nw załączniku przesyłamy fakturę {invoice.Numer} z dnia 10.12.2026 na kwotę 328,50 PLN, płatną do 17.12.2026.\n\nPozdrawiamy\nSprzedawca Sp. z o.o.",
            message.TextBody.Replace("\r\n", "\n").TrimEnd('\n'));
        AssertPdfAttached(message, pdf);

        var latest = db.GetLatestEmailHistory(invoice.Id);
        Assert.Equal("Wysłano", latest.Status);
        Assert.Equal("ksiegowosc@nabywca.pl", latest.Recipient);
        Assert.Equal(subject, latest.Subject);
        Assert.Equal(attemptedAt, latest.SentAt);
        // Exactly one history row exists for the invoice, and it is the latest one.
        Assert.Equal(latest.Id, Assert.Single(db.GetEmailHistory(invoice.Id)).Id);
    }

    [Fact]
    public async Task ReminderSentThroughGmailWithStoredGoogleAccount()
    {
        var invoice = NewInvoice($"FV/{Random.Shared.Next(100000, 999999)}/12/2026");
        var settings = GoogleSettings("1//test-refresh-biuro");
        settings.Save();
        // The refresh token reaches the settings file only encrypted.
        Assert.DoesNotContain("1//test-refresh-biuro", File.ReadAllText(Path.Combine(CompanyManager.ActiveCompanyFolder, "settings.json")));
        // After reloading from disk, the account with the encrypted token must still validate with
        // no messages.
        settings = AppSettings.Load();
        Assert.Empty(EmailService.ValidateConfiguration(settings));
        string pdf = WriteInvoicePdf(invoice, settings);
        // The amount 1234.5 is expected in the text as 1234,50: decimal comma, two places, no
        // thousands separator.
        string subject = EmailService.RenderTemplate(settings.PaymentReminderSubjectTemplate, invoice, settings, 1234.5m);
        string body = EmailService.RenderTemplate(settings.PaymentReminderBodyTemplate, invoice, settings, 1234.5m);

        // Two addresses separated by a semicolon must become two To mailboxes, in the same order.
        await new EmailService().SendInvoiceAsync(settings, "jan@nabywca.pl; anna@nabywca.pl", subject, body, pdf);

        var message = FindMessage(GmailFolder, "Przypomnienie o płatności: faktura " + invoice.Numer);
        Assert.Equal(new[] { "jan@nabywca.pl", "anna@nabywca.pl" }, message.To.Mailboxes.Select(m => m.Address));
        // With the Google provider, the sender is the connected Google address; no FromAddress is
        // set here.
        Assert.Equal("biuro.sprzedawca@gmail.com", ((MailboxAddress)message.From.Single()).Address);
        Assert.Contains($"przypominamy o płatności 1234,50 PLN za fakturę {invoice.Numer} z dnia 10.12.2026, której termin minął 17.12.2026.", message.TextBody);
        AssertPdfAttached(message, pdf);
    }

    [Fact]
    public async Task SendFailuresThrowReadableMessages()
    {
        var invoice = NewInvoice();
        var google = GoogleSettings("1//revoked-token");
        string pdf = WriteInvoicePdf(invoice, google);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new EmailService().SendInvoiceAsync(google, "jan@nabywca.pl", "Faktura", "Treść", pdf));
        Assert.Equal("Google odmówił dostępu do konta (invalid_grant). Połącz konto Google ponownie w Ustawieniach.", error.Message);

        // Nothing is expected to accept a connection on loopback port 9, which should give the
        // message naming the server and port.
        var smtp = new AppSettings { EmailAccount = new EmailAccountSettings { FromAddress = "faktury@sprzedawca.pl", SmtpHost = "127.0.0.1", SmtpPort = 9, Security = "None" } };
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => new EmailService().SendInvoiceAsync(smtp, "jan@nabywca.pl", "Faktura", "Treść", pdf));
        Assert.StartsWith("Nie udało się połączyć z serwerem 127.0.0.1:9: ", error.Message);

        // The SMTP server is still unreachable, yet the missing-file message is expected, so the
        // PDF is checked before any connection is made.
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => new EmailService().SendInvoiceAsync(smtp, "jan@nabywca.pl", "Faktura", "Treść", pdf + ".brak"));
        Assert.Equal("Nie znaleziono pliku PDF: " + pdf + ".brak", error.Message);
    }

    [Fact]
    public void ValidateConfigurationNamesWhatTheAccountLacks()
    {
        // An empty AppSettings lacks the sender, the server and the port, reported in that order;
        // no password is asked for because no Login is set.
        Assert.Equal(new[] { "Podaj adres nadawcy.", "Podaj serwer SMTP.", "Podaj port SMTP." }, EmailService.ValidateConfiguration(new AppSettings()));

        var withLogin = new AppSettings { EmailAccount = new EmailAccountSettings { FromAddress = "a@b.pl", SmtpHost = "smtp.b.pl", SmtpPort = 465, Login = "a@b.pl" } };
        // A Login without a stored password is the only gap, and storing a protected password
        // clears it.
        Assert.Equal(new[] { "Podaj hasło do konta pocztowego." }, EmailService.ValidateConfiguration(withLogin));
        withLogin.EmailAccount.EncryptedPassword = SecretProtector.Protect("tajne");
        Assert.Empty(EmailService.ValidateConfiguration(withLogin));

        var google = new AppSettings { EmailAccount = new EmailAccountSettings { Provider = "Google" } };
        // A Google account with nothing else set lacks both the connected token and the client id.
        Assert.Equal(new[] { "Połącz konto Google.", "Brak identyfikatora klienta Google." }, EmailService.ValidateConfiguration(google));
    }

    [Fact]
    public void BadRecipientListsAreRefusedWithTheirMessage()
    {
        // Whitespace alone counts as an empty recipient.
        Assert.False(EmailService.TryValidateRecipients("  ", out var message));
        Assert.Equal("Wpisz adres e-mail odbiorcy.", message);
        // The first invalid address in the list is the one named.
        Assert.False(EmailService.TryValidateRecipients("jan@nabywca.pl; anna.nabywca.pl", out message));
        Assert.Equal("Nieprawidłowy adres e-mail: anna.nabywca.pl", message);
        // An address whose domain has no dot is refused.
        Assert.False(EmailService.TryValidateRecipients("jan@nabywca", out message));
        Assert.Equal("Nieprawidłowy adres e-mail: jan@nabywca", message);
        // Commas and semicolons both separate addresses, the display-name form is accepted, a
        // trailing separator is ignored, and success gives an empty message rather than null.
        Assert.True(EmailService.TryValidateRecipients("jan@nabywca.pl, Anna Nowak <anna@nabywca.pl>;", out message));
        Assert.Equal(string.Empty, message);
    }

    [Fact]
    public void EmailHistoryListsNewestAttemptFirst()
    {
        var db = new Database();
        var invoice = NewInvoice();
        db.SaveInvoice(invoice);
        var sentAt = new DateTime(2026, 12, 11, 9, 30, 0);
        db.AddEmailHistory(new EmailSendHistory { InvoiceId = invoice.Id, InvoiceNumber = invoice.Numer, Recipient = "jan@nabywca.pl", Subject = "Faktura", Status = "Wysłano", SentAt = sentAt });
        // A later failed reminder with the same timestamp: the later insert wins.
        db.AddEmailHistory(new EmailSendHistory { InvoiceId = invoice.Id, InvoiceNumber = invoice.Numer, Recipient = "jan@nabywca.pl", Subject = "Przypomnienie", MessageType = "Przypomnienie", Status = "Błąd", ErrorMessage = "Serwer poczty odrzucił login lub hasło.", SentAt = sentAt });

        var latest = db.GetLatestEmailHistory(invoice.Id);
        Assert.Equal(("Błąd", "Przypomnienie", "Serwer poczty odrzucił login lub hasło."), (latest.Status, latest.MessageType, latest.ErrorMessage));
        Assert.Equal(new[] { "Przypomnienie", "Faktura" }, db.GetEmailHistory(invoice.Id).Select(h => h.Subject));
        // An invoice with no history gives null and an empty list.
        Assert.Null(db.GetLatestEmailHistory(invoice.Id + 1));
        Assert.Empty(db.GetEmailHistory(invoice.Id + 1));
    }

    private static AppSettings GoogleSettings(string refreshToken) => new()
    {
        GoogleClientId = "prinonex-test.apps.googleusercontent.com",
        GoogleClientSecret = "prinonex-test-secret",
        GoogleTokenUrl = StubsUrl + "/google/token",
        GmailApiUrl = StubsUrl + "/google/",
        EmailAccount = new EmailAccountSettings
        {
            Provider = "Google", GoogleAccountEmail = "biuro.sprzedawca@gmail.com",
            EncryptedGoogleRefreshToken = SecretProtector.Protect(refreshToken)
        }
    };

    // As MainWindow.GeneratePdfForEmail writes it for an invoice not yet accepted by KSeF.
    private static string WriteInvoicePdf(Faktura invoice, AppSettings settings) =>
        new PdfGenerator().GenerujPdf(invoice, null, false, null, settings.KsefEnvironment, null);

    /// <summary>
    /// Polls for up to five seconds. Each pass loads every file in the folder and returns the first
    /// message whose Subject matches, so a message written shortly after the send is still found.
    /// </summary>
    private static MimeMessage FindMessage(string folder, string subject)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    var message = MimeMessage.Load(file);
                    if (message.Subject == subject) return message;
                }
            }
            // A pass that finds nothing once the deadline has passed fails the test, naming the
            // missing subject.
            Assert.True(DateTime.UtcNow < deadline, "Nie dotarła wiadomość: " + subject);
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Expects exactly one MimePart attachment, named like the PDF file and typed application/pdf,
    /// whose decoded content equals the file byte for byte.
    /// </summary>
    private static void AssertPdfAttached(MimeMessage message, string pdfPath)
    {
        var attachment = Assert.Single(message.Attachments.OfType<MimePart>());
        Assert.Equal(Path.GetFileName(pdfPath), attachment.FileName);
        Assert.Equal("application/pdf", attachment.ContentType.MimeType);
        using var content = new MemoryStream();
        attachment.Content.DecodeTo(content);
        Assert.Equal(File.ReadAllBytes(pdfPath), content.ToArray());
    }
}
