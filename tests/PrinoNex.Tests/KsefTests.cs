/*
 * Runs KsefApiService end to end against the KSeF endpoint under StubsUrl. It sends a saved
 * invoice and records its KSeF number, UPO and submission row, refuses a repeated number, and
 * returns failures as messages. It resumes a cancelled wait with a status check, queries sales and
 * purchases by date, downloads XML and UPO by KSeF number and tests the connection by token or
 * certificate. Each test calls ConfigureKsef first to save the NIP, API address and token.
 * SavedInvoice then stores an invoice and writes its FA(3) XML before the service is asked to send
 * it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Fakturki.Data;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

/// <summary>The KSeF client against the stand-in (stubs/PrinoNex.Stubs/KsefStub.cs).</summary>
public class KsefTests : TestBase
{
    // The token of NIP 5260250274 in stubs/data/ksef-subjects.json.
    private const string Token = "20261201-EC-2A6F1C3B9D-4E5F6A7B8C-01|nip-5260250274|c0ffee5a1e5b0a7d9e3f41c2b6d8e0f1a2b3c4d5e6f708192a3b4c5d6e7f8091";

    /// <summary>
    /// Points the Test environment at the KSeF endpoint under StubsUrl unless apiUrl is given, then
    /// stores the token for Test and saves. It returns the saved settings for constructors that
    /// take them.
    /// </summary>
    internal static AppSettings ConfigureKsef(string token = Token, string? apiUrl = null)
    {
        var settings = AppSettings.Load();
        settings.CompanyNip = "5260250274";
        settings.KsefTestApiUrl = apiUrl ?? StubsUrl + "/ksef/";
        settings.SetKsefToken("Test", token);
        settings.Save();
        return settings;
    }

    /// <summary>An invoice saved in the database and written as FA(3) XML, as the program does before sending.</summary>
    internal static (Faktura invoice, string xmlPath) SavedInvoice(string? number = null)
    {
        // Default numbers take eight hex characters of a new GUID so repeated sends do not
        // collide, since a repeated number is refused as a duplicate.
        var invoice = NewInvoice(number ?? $"FV/{Guid.NewGuid().ToString("N")[..8]}/12/2026");
        new Database().SaveInvoice(invoice);
        string xmlPath = DocumentStorageService.GetInvoiceXmlPath(AppSettings.Load(), invoice);
        new KsefXmlGenerator().ZapiszXmlDoPliku(invoice, xmlPath);
        return (invoice, xmlPath);
    }

    private async Task<(Faktura invoice, string ksefNumber)> SendAsync()
    {
        var (invoice, xmlPath) = SavedInvoice();
        string message = await new KsefApiService().WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, CancellationToken.None);
        // The KSeF number is cut from the message text, and when the message carries none the
        // group value is an empty string.
        return (invoice, Regex.Match(message, @"Numer KSeF: (\S+)").Groups[1].Value);
    }

    [Fact]
    public async Task SavedInvoiceIsSentAndAcceptedWithKsefNumberAndUpo()
    {
        ConfigureKsef();
        var (invoice, xmlPath) = SavedInvoice();
        var steps = new List<string>();

        // StatusChanged collects each progress text so the test can check that steps were
        // reported.
        string message = await new KsefApiService { StatusChanged = steps.Add }
            .WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, CancellationToken.None);

        Assert.Contains("zaakceptowana", message);
        string ksefNumber = Regex.Match(message, @"Numer KSeF: (\S+)").Groups[1].Value;
        // A KSeF number is the seller NIP, eight digits, twelve hex characters and two hex
        // characters, joined by hyphens.
        Assert.Matches(@"^5260250274-\d{8}-[0-9A-F]{12}-[0-9A-F]{2}$", ksefNumber);
        Assert.NotEmpty(steps);
        var db = new Database();
        Assert.Equal(ksefNumber, db.GetFakturaById(invoice.Id).NumerKSeF);
        var row = db.GetFaktury().Single(f => f.Id == invoice.Id);
        // The list row points at a UPO file whose NumerKSeFDokumentu repeats the assigned number.
        Assert.Equal(ksefNumber, XDocument.Load(row.UpoPath).Descendants().Single(e => e.Name.LocalName == "NumerKSeFDokumentu").Value);
        var submission = db.GetKsefSubmission(invoice.Id);
        Assert.Equal(KsefSubmissionStates.Accepted, submission.Status);
        Assert.NotEmpty(submission.SessionReference);
        Assert.NotEmpty(submission.InvoiceReference);
        // The recorded hash is the Base64 SHA-256 of the XML file's bytes.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(xmlPath))), submission.InvoiceHash);
    }

    [Fact]
    public async Task SameNumberSentAgainIsRefusedAsDuplicate()
    {
        ConfigureKsef();
        var (first, ksefNumber) = await SendAsync();
        // Another database (a second company with the same NIP) sends the same number again.
        CompanyManager.AddCompany("Druga kopia", "5260250274");
        // ConfigureKsef runs again for the newly active company, giving it the same NIP and token
        // as the first.
        ConfigureKsef();
        // Saving under the first invoice's number recreates the clash in the second database.
        var (again, xmlPath) = SavedInvoice(first.Numer);

        string message = await new KsefApiService().WyslijFaktureKompletnaAsync(again.Id, again.Numer, xmlPath, CancellationToken.None);

        Assert.Contains("Duplikat", message);
        Assert.DoesNotContain("zaakceptowana", message, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Numer KSeF", message, StringComparison.OrdinalIgnoreCase);
        var submission = new Database().GetKsefSubmission(again.Id);
        Assert.Equal(KsefSubmissionStates.Rejected, submission.Status);
        // The refusal stays on the submission row as Rejected with the first KSeF number quoted in
        // LastError, and no number is stored on the invoice.
        Assert.Contains(ksefNumber, submission.LastError);
        Assert.True(string.IsNullOrEmpty(new Database().GetFakturaById(again.Id).NumerKSeF));
    }

    [Fact]
    public async Task FailuresComeBackAsMessagesWithoutSession()
    {
        // A wrong token: the authentication message, no session.
        ConfigureKsef(token: "20261201-EC-0000000000-0000000000-00|nip-5260250274|bad");
        var (invoice, xmlPath) = SavedInvoice();
        string message = await new KsefApiService().WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, CancellationToken.None);
        Assert.Contains("Uwierzytelnienie w KSeF nie powiodło się", message);
        var submission = new Database().GetKsefSubmission(invoice.Id);
        Assert.Equal(KsefSubmissionStates.Error, submission.Status);
        // Authentication fails before any session opens, so SessionReference stays empty.
        Assert.Empty(submission.SessionReference);

        // An unreachable address: a connection failure, returned rather than thrown.
        ConfigureKsef(apiUrl: "http://127.0.0.1:9/ksef/");
        // The same invoice is sent again, and its submission row ends as Error with no session
        // once more.
        message = await new KsefApiService().WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, CancellationToken.None);
        Assert.Contains("Nie udało się połączyć z KSeF", message);
        submission = new Database().GetKsefSubmission(invoice.Id);
        Assert.Equal(KsefSubmissionStates.Error, submission.Status);
        Assert.Empty(submission.SessionReference);
    }

    [Fact]
    public async Task CancelledWaitLeavesRowToCheckAndTheCheckReachesAccepted()
    {
        ConfigureKsef();
        var (invoice, xmlPath) = SavedInvoice();
        using var cancellation = new CancellationTokenSource();
        // Cancelling from inside StatusChanged once the wait-for-status step begins interrupts
        // polling after the invoice has been handed over.
        var service = new KsefApiService { StatusChanged = s => { if (s.Contains("Oczekiwanie na status")) cancellation.Cancel(); } };

        string message = await service.WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, cancellation.Token);

        Assert.Contains("Do sprawdzenia", message);
        var db = new Database();
        var pending = db.GetKsefSubmission(invoice.Id);
        // The row is left as NeedsCheck, with the invoice reference kept for the later check.
        Assert.Equal(KsefSubmissionStates.NeedsCheck, pending.Status);
        Assert.NotEmpty(pending.InvoiceReference);

        // A new service with an uncancelled token resumes from the stored submission and completes
        // the number, UPO file and Accepted status.
        var result = await new KsefApiService().SprawdzStatusWysylkiAsync(pending, invoice.Numer, CancellationToken.None);

        Assert.Equal("Przyjęta", result.Status);
        Assert.Equal(result.KsefNumber, db.GetFakturaById(invoice.Id).NumerKSeF);
        Assert.True(File.Exists(result.UpoPath));
        Assert.Equal(KsefSubmissionStates.Accepted, db.GetKsefSubmission(invoice.Id).Status);
    }

    [Fact]
    public async Task SalesAndPurchasesForADateRangeComeFromTheMetadataQuery()
    {
        ConfigureKsef();
        var (invoice, ksefNumber) = await SendAsync();
        var service = new KsefApiService();

        // The filtered Assert.Single tolerates other invoices in the result and picks the sent one
        // by its KSeF number.
        var sales = await service.PobierzFakturySprzedazAsync(invoice.DataWystawienia, invoice.DataWystawienia, CancellationToken.None);
        var sent = Assert.Single(sales, f => f.KsefNumber == ksefNumber);
        Assert.Equal(invoice.Numer, sent.InvoiceNumber);
        Assert.Equal("7740001454", sent.BuyerNip);
        Assert.Equal(298.5m, sent.GrossAmount);
        // The listed hash matches the SHA-256 of the local XML file.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(DocumentStorageService.GetInvoiceXmlPath(AppSettings.Load(), invoice)))), sent.InvoiceHash);

        // Purchases: invoices from other sellers whose buyer is this NIP, in the range only.
        var purchases = await service.PobierzFakturyZakupAsync(new DateTime(2026, 12, 4), new DateTime(2026, 12, 31), CancellationToken.None);
        // Worked purchase: 150 net plus 27 VAT gives 177 gross, and the hash decodes to 32 bytes,
        // the size of a SHA-256 digest.
        var purchase = Assert.Single(purchases);
        Assert.Equal(("7/12/2026/MAT", "6770065406", "Zakup"), (purchase.InvoiceNumber, purchase.SellerNip, purchase.Kierunek));
        Assert.Equal((150m, 27m, 177m), (purchase.NetAmount, purchase.VatAmount, purchase.GrossAmount));
        Assert.Equal(new DateTime(2026, 12, 8), purchase.IssueDate);
        Assert.Equal(32, Convert.FromBase64String(purchase.InvoiceHash).Length);
        // Starting the range three days earlier adds a second purchase, so the lower date bound is
        // applied.
        Assert.Equal(2, (await service.PobierzFakturyZakupAsync(new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), CancellationToken.None)).Count);
    }

    [Fact]
    public async Task SentInvoiceXmlAndUpoComeBackByKsefNumber()
    {
        ConfigureKsef();
        var (invoice, ksefNumber) = await SendAsync();
        var service = new KsefApiService();

        // P_2 is the invoice number field of FA(3), so the downloaded XML is the one that was
        // sent.
        var xml = await service.PobierzXmlFakturyAsync(ksefNumber);
        Assert.Equal(invoice.Numer, xml.Descendants().Single(e => e.Name.LocalName == "P_2").Value);

        string upo = await service.PobierzUpoAsync(ksefNumber, DateTime.Now);
        Assert.Equal(ksefNumber, XDocument.Parse(upo).Descendants().Single(e => e.Name.LocalName == "NumerKSeFDokumentu").Value);
        // A KSeF number with no UPO yields an empty string, not an exception.
        Assert.Equal(string.Empty, await service.PobierzUpoAsync("7740001454-20261203-000000000000-00", DateTime.Now));
    }

    [Fact]
    public async Task TestConnectionPassesWithTheTokenOrCertificateAndExplainsABadToken()
    {
        // A valid token passes silently, because TestConnectionAsync reports failure by throwing
        // InvalidOperationException.
        await new KsefApiService(ConfigureKsef()).TestConnectionAsync();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new KsefApiService(ConfigureKsef(token: "zly-token")).TestConnectionAsync());
        Assert.Contains("Uwierzytelnienie w KSeF nie powiodło się", error.Message);

        // Certificate sign-in: a company seal with the NIP as organizationIdentifier, in the user's store.
        using var key = RSA.Create(2048);
        // A self-signed RSA certificate valid from a day before now to a day after, carrying the
        // NIP under OID 2.5.4.97.
        var request = new CertificateRequest("CN=Sprzedawca, O=Sprzedawca Sp. z o.o., OID.2.5.4.97=VATPL-5260250274, C=PL", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            // The token is deliberately bad, so success can only come from certificate sign-in,
            // selected for Test by method and thumbprint.
            var settings = ConfigureKsef(token: "zly-token");
            settings.SetKsefAuthenticationMethod("Test", "Certificate");
            settings.KsefCertificateThumbprints["Test"] = certificate.Thumbprint;
            await new KsefApiService(settings).TestConnectionAsync();
        }
        finally
        {
            // The certificate is removed in finally so it leaves the user's store even if the
            // connection check throws.
            store.Remove(certificate);
        }
    }
}
