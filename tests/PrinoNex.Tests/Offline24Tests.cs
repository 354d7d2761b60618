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
        const string connectionFailure = "❌ Nie udało się połączyć z KSeF. Sprawdź połączenie z internetem.";
        Assert.True(KsefOfflineFallbackPolicy.CanUseOffline24(connectionFailure, null));
        Assert.True(KsefOfflineFallbackPolicy.CanUseOffline24(connectionFailure, new KsefSubmission { Status = KsefSubmissionStates.Error }));

        Assert.False(KsefOfflineFallbackPolicy.CanUseOffline24("❌ Błąd uwierzytelnienia w KSeF: token jest nieprawidłowy.", null));
        Assert.False(KsefOfflineFallbackPolicy.CanUseOffline24("❌ Faktura odrzucona: błąd danych.", null));
        Assert.False(KsefOfflineFallbackPolicy.CanUseOffline24(connectionFailure, new KsefSubmission { SessionReference = "20261210-SO-1" }));
    }

    [Fact]
    public void TheStoredOfflineCertificateIsFoundAcceptedAndSignsKodII()
    {
        using var stored = StoreCertificate(X509KeyUsageFlags.NonRepudiation);
        try
        {
            using var found = KsefCertificateService.Find(stored.Thumbprint);
            Assert.NotNull(found);
            KsefCertificateService.ValidateOffline(found!);

            var settings = AppSettings.Load();
            settings.CompanyNip = "5260250274";
            settings.KsefOfflineCertificateThumbprints["Test"] = stored.Thumbprint;
            string xmlPath = Path.Combine(Root, "faktura.xml");
            Directory.CreateDirectory(Root);
            File.WriteAllText(xmlPath, "<Faktura>offline</Faktura>");

            var (hash, url, thumbprint) = KsefOfflineQrService.Create(NewInvoice(), xmlPath, settings);

            Assert.Equal(Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(xmlPath))), hash);
            Assert.Equal(stored.Thumbprint, thumbprint);
            string prefix = $"https://qr-test.ksef.mf.gov.pl/certificate/Nip/5260250274/5260250274/{stored.SerialNumber}/";
            Assert.StartsWith(prefix, url);
            int lastSlash = url.LastIndexOf('/');
            byte[] signature = FromBase64Url(url[(lastSlash + 1)..]);
            byte[] signed = Encoding.UTF8.GetBytes(url["https://".Length..lastSlash]);
            using var publicKey = stored.GetRSAPublicKey()!;
            Assert.True(publicKey.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        }
        finally
        {
            RemoveCertificate(stored);
        }
    }

    [Fact]
    public void CertificatesUnfitForOfflineAreRefused()
    {
        using var withKey = CreateCertificate(X509KeyUsageFlags.NonRepudiation);
        using var publicOnly = X509CertificateLoader.LoadCertificate(withKey.RawData);
        var noKey = Assert.Throws<InvalidOperationException>(() => KsefCertificateService.ValidateOffline(publicOnly));
        Assert.Contains("klucza prywatnego", noKey.Message);

        using var authentication = CreateCertificate(X509KeyUsageFlags.DigitalSignature);
        var wrongType = Assert.Throws<InvalidOperationException>(() => KsefCertificateService.ValidateOffline(authentication));
        Assert.Contains("typu Offline", wrongType.Message);

        using var expired = CreateCertificate(X509KeyUsageFlags.NonRepudiation, DateTimeOffset.Now.AddYears(-2));
        Assert.Throws<InvalidOperationException>(() => KsefCertificateService.ValidateOffline(expired));
    }

    internal static X509Certificate2 CreateCertificate(X509KeyUsageFlags usage, DateTimeOffset? notBefore = null)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Offline, 2.5.4.97=VATPL-5260250274", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        var from = notBefore ?? DateTimeOffset.Now.AddDays(-1);
        using var created = request.CreateSelfSigned(from, from.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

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
        store.Remove(certificate);
    }

    private static byte[] FromBase64Url(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }
}
