/*
 * Covers the offline24 path for sending invoices to KSeF. It checks when a failed send may fall
 * back to offline mode, how a queued offline submission is picked up and accepted, which
 * certificates may sign the offline QR code (KOD II) and how that code's URL is signed. It also
 * covers the official PDF visualisation made by an external generator. The certificate tests
 * create self-signed RSA certificates with a chosen key usage. The signing test puts one into the
 * current user's personal store for the service to find by thumbprint, and removes it in a finally
 * block. The helpers locate files from the repository root and decode the URL-safe Base64
 * signature at the end of a QR link.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class Offline24Tests : TestBase
{
    [Fact]
    public void OnlyAConnectionFailureBeforeAnySessionAllowsOffline24()
    {
        // The exact wording of a connection failure; the policy decides from this message text and
        // the submission record.
        const string connectionFailure = "❌ Nie udało się połączyć z KSeF. Sprawdź połączenie z internetem.";
        Assert.True(KsefOfflineFallbackPolicy.CanUseOffline24(connectionFailure, null));
        // A submission that ended in error still allows the fallback, as long as it holds no
        // session reference.
        Assert.True(KsefOfflineFallbackPolicy.CanUseOffline24(connectionFailure, new KsefSubmission { Status = KsefSubmissionStates.Error }));

        Assert.False(KsefOfflineFallbackPolicy.CanUseOffline24("❌ Błąd uwierzytelnienia w KSeF: token jest nieprawidłowy.", null));
        Assert.False(KsefOfflineFallbackPolicy.CanUseOffline24("❌ Faktura odrzucona: błąd danych.", null));
        // Once a session reference exists, even a connection failure does not allow offline24.
        Assert.False(KsefOfflineFallbackPolicy.CanUseOffline24(connectionFailure, new KsefSubmission { SessionReference = "20261210-SO-1" }));
    }

    [Fact]
    public async Task AQueuedOfflineInvoiceIsPickedWhenDueAndAcceptedInOfflineMode()
    {
        // Helpers from KsefTests supply the KSeF configuration and a saved invoice with its XML
        // path.
        KsefTests.ConfigureKsef();
        var (invoice, xmlPath) = KsefTests.SavedInvoice();
        var db = new Fakturki.Data.Database();
        var now = DateTime.Now;
        // As TryUseAutomaticOffline24 saves it (MainWindow.Ksef.cs).
        db.SaveKsefSubmission(new KsefSubmission
        {
            InvoiceId = invoice.Id,
            Status = KsefSubmissionStates.OfflineQueued,
            XmlPath = xmlPath,
            InvoiceHash = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(xmlPath))),
            SubmittedAt = now,
            OfflineMode = true,
            OfflineDeadline = now.Date.AddDays(2),
            NextRetryAt = now.AddMinutes(2)
        });

        // NextRetryAt is two minutes ahead, so the queue is empty at now and holds the submission
        // three minutes later.
        Assert.Empty(db.GetOfflineKsefQueueReady(now));
        var queued = Assert.Single(db.GetOfflineKsefQueueReady(now.AddMinutes(3)));

        // Sent again with the queued record's XML path and the invoice number.
        string message = await new Fakturki.Services.KsefApiService().WyslijFaktureKompletnaAsync(
            queued.InvoiceId, invoice.Numer, queued.XmlPath, CancellationToken.None, allowAutomaticOffline24OnFailure: true);

        Assert.Contains("zaakceptowana", message);
        // After acceptance the submission no longer shows as ready, even at the same later time.
        Assert.Empty(db.GetOfflineKsefQueueReady(now.AddMinutes(3)));
        var upo = System.Xml.Linq.XDocument.Load(db.GetFaktury().Single(f => f.Id == invoice.Id).UpoPath);
        // The UPO is searched by local name, so its XML namespace does not matter, and TrybWysylki
        // must record offline mode.
        Assert.Equal("Offline", upo.Descendants().Single(e => e.Name.LocalName == "TrybWysylki").Value);
    }

    [Fact]
    public void TheStoredOfflineCertificateIsFoundAcceptedAndSignsKodII()
    {
        // Made with NonRepudiation usage; the test below shows that DigitalSignature usage alone
        // is refused.
        using var stored = StoreCertificate(X509KeyUsageFlags.NonRepudiation);
        try
        {
            // Looked up by thumbprint; the result is disposed by this test, separately from the
            // stored instance.
            using var found = KsefCertificateService.Find(stored.Thumbprint);
            Assert.NotNull(found);
            // ValidateOffline throws on an unfit certificate, so passing this line means the
            // stored one is accepted.
            KsefCertificateService.ValidateOffline(found!);

            // The settings are changed in memory and passed straight to Create, not saved.
            var settings = AppSettings.Load();
            settings.CompanyNip = "5260250274";
            // With a test identity, KOD II names the test NIP that signs in and sells, not the real company.
            settings.TestCompanyNip = "1111111111";
            // Thumbprints are kept per environment name, and "Test" is the entry used here.
            settings.KsefOfflineCertificateThumbprints["Test"] = stored.Thumbprint;
            string xmlPath = Path.Combine(Root, "faktura.xml");
            Directory.CreateDirectory(Root);
            File.WriteAllText(xmlPath, "<Faktura>offline</Faktura>");

            var invoice = NewInvoice();
            // The seller NIP comes from EffectiveCompanyNip, so it agrees with the NIP the URL is
            // built from.
            invoice.Sprzedawca.NIP = settings.EffectiveCompanyNip;
            var (hash, url, thumbprint) = KsefOfflineQrService.Create(invoice, xmlPath, settings);

            // The returned hash is the Base64 SHA-256 of the XML file's bytes.
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(xmlPath))), hash);
            Assert.Equal(stored.Thumbprint, thumbprint);
            // The path holds the NIP twice and then the certificate's serial number; the signature
            // follows as the last segment.
            string prefix = $"https://qr-test.ksef.mf.gov.pl/certificate/Nip/1111111111/1111111111/{stored.SerialNumber}/";
            Assert.StartsWith(prefix, url);
            int lastSlash = url.LastIndexOf('/');
            // The segment after the last slash is the signature, written in URL-safe Base64.
            byte[] signature = FromBase64Url(url[(lastSlash + 1)..]);
            byte[] signed = Encoding.UTF8.GetBytes(url["https://".Length..lastSlash]);
            using var publicKey = stored.GetRSAPublicKey()!;
            // Verified with the stored certificate's public key using RSA-PSS over SHA-256.
            Assert.True(publicKey.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        }
        finally
        {
            // In finally, so a failed assertion does not leave the certificate in the user's
            // store.
            RemoveCertificate(stored);
        }
    }

    [Fact]
    public void CertificatesUnfitForOfflineAreRefused()
    {
        using var withKey = CreateCertificate(X509KeyUsageFlags.NonRepudiation);
        // Loaded from RawData alone, this copy holds the public certificate without a private key.
        using var publicOnly = X509CertificateLoader.LoadCertificate(withKey.RawData);
        var noKey = Assert.Throws<InvalidOperationException>(() => KsefCertificateService.ValidateOffline(publicOnly));
        Assert.Contains("klucza prywatnego", noKey.Message);

        // A certificate with DigitalSignature usage only is refused with a message about the
        // Offline type.
        using var authentication = CreateCertificate(X509KeyUsageFlags.DigitalSignature);
        var wrongType = Assert.Throws<InvalidOperationException>(() => KsefCertificateService.ValidateOffline(authentication));
        Assert.Contains("typu Offline", wrongType.Message);

        // Valid from two years ago for one year, so it expired a year ago.
        using var expired = CreateCertificate(X509KeyUsageFlags.NonRepudiation, DateTimeOffset.Now.AddYears(-2));
        Assert.Throws<InvalidOperationException>(() => KsefCertificateService.ValidateOffline(expired));
    }

    [Fact]
    public async Task TheOfficialVisualizationHoldsTheInvoiceAndKsefNumbers()
    {
        string xmlPath = Path.Combine(Root, "faktura.xml");
        Directory.CreateDirectory(Root);
        new Fakturki.Services.KsefXmlGenerator().ZapiszXmlDoPliku(NewInvoice(), xmlPath);
        var settings = AppSettings.Load();
        // The generator is an executable built under the repository's stubs folder;
        // FindRepositoryFile resolves its path from the repository root.
        settings.KsefVisualizationGeneratorPath = FindRepositoryFile("stubs/KsefPdfGenerator/bin/Debug/net10.0/KsefPdfGenerator");
        settings.Save();

        string pdfPath = Path.Combine(Root, "Previews", "wizualizacja.pdf");
        await KsefOfficialPdfService.GenerateAsync(File.ReadAllText(xmlPath),
            new KsefOfficialPdfData("5260250274-20261210-0123456789AB-CD", "https://qr-test.ksef.mf.gov.pl/invoice/5260250274/10-12-2026/abc"), pdfPath);

        // PdfText drops all whitespace, so the buyer's name is matched without its spaces.
        string text = PdfText.Read(pdfPath);
        Assert.Contains("FV/1/12/2026", text);
        Assert.Contains("5260250274-20261210-0123456789AB-CD", text);
        Assert.Contains("NabywcaS.A.", text);

        // A path where the test places no file, so GenerateAsync must throw
        // InvalidOperationException.
        settings.KsefVisualizationGeneratorPath = Path.Combine(Root, "brak-generatora");
        settings.Save();
        await Assert.ThrowsAsync<InvalidOperationException>(() => KsefOfficialPdfService.GenerateAsync("<Faktura/>", new KsefOfficialPdfData("", ""), pdfPath + "2"));
    }

    /// <summary>
    /// Walks up from the test binaries' folder to the first folder holding PrinoNex.slnx and joins
    /// the relative path to it, without checking that the result exists. It throws
    /// FileNotFoundException when no ancestor has the solution file.
    /// </summary>
    private static string FindRepositoryFile(string relativePath)
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            if (File.Exists(Path.Combine(folder.FullName, "PrinoNex.slnx")))
            {
                return Path.Combine(folder.FullName, relativePath);
            }
        }

        throw new FileNotFoundException(relativePath);
    }

    /// <summary>
    /// Builds a self-signed 2048-bit RSA certificate with the given key usage as a critical
    /// extension. It is valid for one year from notBefore, which defaults to one day ago so the
    /// certificate is already in force.
    /// </summary>
    internal static X509Certificate2 CreateCertificate(X509KeyUsageFlags usage, DateTimeOffset? notBefore = null)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Offline, 2.5.4.97=VATPL-5260250274", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        var from = notBefore ?? DateTimeOffset.Now.AddDays(-1);
        using var created = request.CreateSelfSigned(from, from.AddYears(1));
        // Exported to PFX and loaded back with the Exportable flag, so the returned certificate
        // carries its own private key and outlives the two objects disposed by using.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Adds the certificate to the current user's personal store and hands it back; the caller
    /// disposes it and must call RemoveCertificate.
    /// </summary>
    internal static X509Certificate2 StoreCertificate(X509KeyUsageFlags usage)
    {
        var certificate = CreateCertificate(usage);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        return certificate;
    }

    internal static void RemoveCertificate(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Removes the store entry that matches this certificate; disposing the certificate object
        // does not do that.
        store.Remove(certificate);
    }

    /// <summary>
    /// Turns URL-safe Base64 back into the standard form: '-' and '_' become '+' and '/', and '='
    /// padding restores a multiple of four. For example, 342 characters get two, and a multiple of
    /// four gets none.
    /// </summary>
    private static byte[] FromBase64Url(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }
}
