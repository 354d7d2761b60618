using System;
using System.Collections.Generic;
using System.Linq;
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

    /// <summary>The certificates with a private key in the current user's store: thumbprint → description.</summary>
    public static List<KeyValuePair<string, string>> ListWithPrivateKey()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Where(c => c.HasPrivateKey)
            .OrderBy(c => c.GetNameInfo(X509NameType.SimpleName, false))
            .Select(c => new KeyValuePair<string, string>(c.Thumbprint,
                $"{c.GetNameInfo(X509NameType.SimpleName, false)} — ważny do {c.NotAfter:dd.MM.yyyy} — {c.Thumbprint}"))
            .ToList();
    }

    /// <summary>
    /// Puts a certificate with its private key into the current user's store and gives its
    /// thumbprint: a PFX/P12 file, or a certificate (.crt, .pem, .cer) with its PEM key file. The
    /// password opens the PFX or the encrypted key; it is not kept.
    /// </summary>
    public static string Import(string certificatePath, string? keyPath, string password)
    {
        using var loaded = keyPath == null
            ? X509CertificateLoader.LoadPkcs12FromFile(certificatePath, password, X509KeyStorageFlags.Exportable)
            : string.IsNullOrEmpty(password)
                ? X509Certificate2.CreateFromPemFile(certificatePath, keyPath)
                : X509Certificate2.CreateFromEncryptedPemFile(certificatePath, password, keyPath);
        if (!loaded.HasPrivateKey)
        {
            throw new InvalidOperationException("Plik nie zawiera klucza prywatnego certyfikatu.");
        }

        // A key read from PEM lives only in memory; going through PKCS#12 keeps it in the store.
        using var persisted = X509CertificateLoader.LoadPkcs12(loaded.Export(X509ContentType.Pkcs12), null,
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(persisted);
        return persisted.Thumbprint;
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
