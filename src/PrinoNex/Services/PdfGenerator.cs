using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex;

/// <summary>
/// The invoice PDF, drawn by MigraDocInvoiceWriter in the invoice's own template, and the texts
/// of its two QR codes: the bank payment and the KSeF verification (KOD I).
/// </summary>
public class PdfGenerator
{
    /// <summary>
    /// Writes the PDF to path, or beside the invoice's other documents when path is null, and
    /// returns where it went. The KSeF code is drawn only for an accepted invoice with its hash.
    /// </summary>
    public string GenerujPdf(Faktura faktura, string? path, bool ksefAccepted = false, string? invoiceHash = null,
        string? ksefEnvironment = null, string? offlineCertificateQrUrl = null)
    {
        var settings = AppSettings.Load();
        path ??= DocumentStorageService.GetInvoicePdfPath(settings, faktura);
        return MigraDocInvoiceWriter.Write(faktura, path, ksefAccepted, invoiceHash ?? string.Empty,
            ksefEnvironment ?? settings.KsefEnvironment, faktura.PdfTemplate, faktura.ShowPaymentQrCode, offlineCertificateQrUrl);
    }

    /// <summary>
    /// The transfer code of the Polish Bank Association (ZBP) recommendation: recipient NIP,
    /// country, 26-digit account, amount in grosze on 6 digits, name (20 characters), title (32)
    /// and three reserved fields, separated by "|".
    /// </summary>
    public static string ZbudujTekstKoduPlatnosciZbp(string account, decimal amount, string name, string title)
    {
        string nrb = new string((account ?? string.Empty).Where(char.IsDigit).ToArray());
        long grosze = (long)Math.Round(amount * 100, 0, MidpointRounding.AwayFromZero);
        return string.Join("|", string.Empty, "PL", nrb, grosze.ToString("000000"),
            Cut(name, 20), Cut(title, 32), string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// KOD I: {environment's QR address}/invoice/{seller NIP}/{issue date DD-MM-RRRR}/{SHA-256 of
    /// the invoice XML in Base64URL}. The hash arrives as plain Base64 of that SHA-256.
    /// </summary>
    public static string ZbudujLinkWeryfikacyjnyKsef(Faktura faktura, string hash, string environment)
    {
        string baseUrl = AppSettings.Load().GetKsefQrUrl(environment).TrimEnd('/');
        string nip = new string((faktura.Sprzedawca?.NIP ?? string.Empty).Where(char.IsDigit).ToArray());
        string hashUrl = hash.Trim().TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{baseUrl}/invoice/{nip}/{faktura.DataWystawienia:dd-MM-yyyy}/{hashUrl}";
    }

    private static string Cut(string? text, int length)
    {
        string clean = (text ?? string.Empty).Replace("|", " ").Trim();
        return clean.Length <= length ? clean : clean[..length];
    }
}
