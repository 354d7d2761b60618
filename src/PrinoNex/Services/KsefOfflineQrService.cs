using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// KOD II of an offline invoice: the certificate verification link, signed with the private key of
/// the environment's KSeF Offline certificate. KOD I comes from PdfGenerator.ZbudujLinkWeryfikacyjnyKsef.
/// </summary>
public static class KsefOfflineQrService
{
    /// <summary>
    /// Returns the Base64 SHA-256 of the XML file, the signed KOD II link and the thumbprint of the
    /// certificate that signed it.
    /// </summary>
    public static (string invoiceHash, string certificateQrUrl, string thumbprint) Create(Faktura invoice, string xmlPath, AppSettings settings)
    {
        // The hash covers the file bytes as they are on disk, so the file must not be rewritten
        // after this or the link no longer matches it.
        byte[] hash = SHA256.HashData(File.ReadAllBytes(xmlPath));
        string thumbprint = settings.GetKsefOfflineCertificateThumbprint(settings.KsefEnvironment);
        using var certificate = KsefCertificateService.Find(thumbprint)
            ?? throw new InvalidOperationException("W Ustawienia → KSeF nie ma certyfikatu typu Offline dla tego środowiska.");
        KsefCertificateService.ValidateOffline(certificate);

        // Only digits are kept, so spaces, dashes or a letter prefix in the NIP never reach the
        // URL.
        string sellerNip = new string((invoice.Sprzedawca?.NIP ?? string.Empty).Where(char.IsDigit).ToArray());
        string contextNip = new string((settings.EffectiveCompanyNip ?? string.Empty).Where(char.IsDigit).ToArray());
        // With no company NIP set, the seller's NIP is used as the context NIP.
        if (contextNip.Length == 0)
        {
            contextNip = sellerNip;
        }

        var baseUrl = new Uri(settings.GetKsefQrUrl(settings.KsefEnvironment));
        // The signed text has no scheme. The scheme is added only to the returned URL, in front of
        // the same text.
        string unsigned = $"{baseUrl.Authority}{baseUrl.AbsolutePath.TrimEnd('/')}/certificate/Nip/{contextNip}/{sellerNip}/{certificate.SerialNumber}/{Base64Url(hash)}";
        byte[] data = Encoding.UTF8.GetBytes(unsigned);

        byte[] signature;
        using (var rsa = certificate.GetRSAPrivateKey())
        using (var ecdsa = certificate.GetECDsaPrivateKey())
        {
            // An RSA key signs with PSS. Otherwise the ECDSA key signs with r and s as
            // fixed-length halves.
            signature = rsa != null
                ? rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
                : ecdsa!.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }

        return (Convert.ToBase64String(hash), $"{baseUrl.Scheme}://{unsigned}/{Base64Url(signature)}", certificate.Thumbprint);
    }

    /// <summary>
    /// Base64url without padding. A 32-byte hash gives 44 Base64 characters ending in one '=', so
    /// 43 are left.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
