using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PrinoNex.Services;

/// <summary>
/// The KSeF certificates kept in the current user's certificate store.
/// </summary>
public static class KsefCertificateService
{
    /// <summary>The certificate with this thumbprint, or null when none is stored or none is set.</summary>
    public static X509Certificate2? Find(string thumbprint)
    {
        string normalized = (thumbprint ?? string.Empty).Replace(" ", string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return null;
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, false);
        return found.Count > 0 ? found[0] : null;
    }

    /// <summary>
    /// Throws a readable message unless the certificate can sign offline invoices: it must have
    /// its private key, be within its validity period and be of the KSeF Offline type, which
    /// carries the non-repudiation key usage (an Authentication certificate does not).
    /// </summary>
    public static void ValidateOffline(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
        {
            throw new InvalidOperationException("Certyfikat KSeF nie ma klucza prywatnego, więc nie może podpisać KODU II.");
        }

        var now = DateTime.Now;
        if (now < certificate.NotBefore || now > certificate.NotAfter)
        {
            throw new InvalidOperationException($"Certyfikat KSeF jest ważny od {certificate.NotBefore:dd.MM.yyyy} do {certificate.NotAfter:dd.MM.yyyy}.");
        }

        bool offlineType = false;
        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509KeyUsageExtension usage && usage.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation))
            {
                offlineType = true;
            }
        }

        if (!offlineType)
        {
            throw new InvalidOperationException("Wybrany certyfikat nie jest certyfikatem KSeF typu Offline.");
        }

        using var rsa = certificate.GetRSAPublicKey();
        using var ecdsa = certificate.GetECDsaPublicKey();
        if ((rsa == null || rsa.KeySize < 2048) && ecdsa == null)
        {
            throw new InvalidOperationException("Certyfikat KSeF typu Offline musi mieć klucz RSA (co najmniej 2048 bitów) albo ECDSA P-256.");
        }
    }
}
