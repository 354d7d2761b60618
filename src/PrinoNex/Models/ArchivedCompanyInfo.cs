/*
 * Describes one archived company by its folder, name, NIP and archive time, and builds a one-line
 * label that shows the NIP only when it is present.
 */
using System;

namespace PrinoNex.Models;

public sealed class ArchivedCompanyInfo
{
    public string FolderName { get; init; } = string.Empty;
    public string CompanyName { get; init; } = "Nieznana firma";
    public string Nip { get; init; } = string.Empty;
    public DateTime ArchivedAt { get; init; }

    public string DisplayName => string.IsNullOrWhiteSpace(Nip)
        ? $"{CompanyName} — {ArchivedAt:g}"
        : $"{CompanyName} (NIP: {Nip}) — {ArchivedAt:g}";
}
