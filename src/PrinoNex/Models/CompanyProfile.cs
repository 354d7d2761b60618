/*
 * Company record whose id defaults to a new GUID without dashes; ToString appends the NIP only
 * when it is not blank.
 */
using System;

namespace PrinoNex.Models;

public sealed class CompanyProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Nip { get; set; } = string.Empty;

    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Nip)
            ? Name
            : $"{Name} (NIP: {Nip})";
    }
}
