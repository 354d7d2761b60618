using System.IO;
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Where the documents lie: under the company's chosen save path (or its own folder when none is
/// chosen), one folder per company and KSeF environment, then per kind of document, year and
/// month, e.g. ...\5260250274\Test\PDF\2026\12\FV_1_12_2026.pdf. Every folder asked for exists.
/// </summary>
public static class DocumentStorageService
{
    public static string GetEnvironmentRoot(AppSettings settings) =>
        Ensure(Path.Combine(GetCompanyRoot(settings.SavePath), AppSettings.NormalizeEnvironment(settings.KsefEnvironment)));

    /// <summary>The active company's documents of every environment under a save path (not created here).</summary>
    public static string GetCompanyRoot(string? savePath)
    {
        var company = CompanyManager.ActiveCompany;
        return string.IsNullOrWhiteSpace(savePath)
            ? Path.Combine(CompanyManager.ActiveCompanyFolder, "Dokumenty")
            : Path.Combine(savePath, SafeName(string.IsNullOrWhiteSpace(company.Nip) ? company.Id : company.Nip));
    }

    public static string GetFolder(AppSettings settings, DocumentKind kind, DateTime date)
    {
        if (kind == DocumentKind.Reports)
        {
            return GetReportsFolder(settings, date.Year);
        }

        string kindFolder = kind switch
        {
            DocumentKind.Xml => "XML",
            DocumentKind.Upo => "UPO",
            _ => "PDF"
        };
        return Ensure(Path.Combine(GetEnvironmentRoot(settings), kindFolder, date.ToString("yyyy"), date.ToString("MM")));
    }

    public static string GetReportsFolder(AppSettings settings, int year) =>
        Ensure(Path.Combine(GetEnvironmentRoot(settings), "Raporty", year.ToString()));

    public static string GetInvoiceXmlPath(AppSettings settings, Faktura invoice) =>
        Path.Combine(GetFolder(settings, DocumentKind.Xml, invoice.DataWystawienia), SafeName(invoice.Numer) + ".xml");

    public static string GetInvoicePdfPath(AppSettings settings, Faktura invoice) =>
        Path.Combine(GetFolder(settings, DocumentKind.Pdf, invoice.DataWystawienia), SafeName(invoice.Numer) + ".pdf");

    // Downloaded invoices carry the KSeF number in the name: another seller's number may equal
    // one of ours.
    public static string GetDownloadedXmlPath(AppSettings settings, DateTime issueDate, string invoiceNumber, string ksefNumber) =>
        Path.Combine(GetFolder(settings, DocumentKind.Xml, issueDate), $"{SafeName(invoiceNumber)}_{SafeName(ksefNumber)}.xml");

    public static string GetDownloadedPdfPath(AppSettings settings, DateTime issueDate, string invoiceNumber, string ksefNumber) =>
        Path.Combine(GetFolder(settings, DocumentKind.Pdf, issueDate), $"{SafeName(invoiceNumber)}_{SafeName(ksefNumber)}.pdf");

    public static string GetUpoPath(AppSettings settings, DateTime issueDate, string invoiceNumber, string ksefNumber) =>
        Path.Combine(GetFolder(settings, DocumentKind.Upo, issueDate), $"UPO_{SafeName(invoiceNumber)}_{SafeName(ksefNumber)}.xml");

    // As PackagingNotePdfWriter.GetPath: "FV/1/2026" gives "FV_1_2026".
    private static string SafeName(string? name) => string.Concat((name ?? string.Empty).Select(c =>
        Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' ? '_' : c));

    private static string Ensure(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }
}
