/*
 * Names the four document categories: PDF, XML, UPO and reports.
 */
namespace PrinoNex.Services;

public enum DocumentKind
{
    Pdf,
    Xml,
    Upo,
    Reports
}
