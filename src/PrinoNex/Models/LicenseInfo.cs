/*
 * Keeps a license's identity, validity window, activation state and feature list, and answers
 * whether a named feature is granted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PrinoNex.Models;

public class LicenseInfo
{
    public string LicenseId { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string Nip { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTime IssuedAt { get; set; }
    public DateTime ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsOnlineLicense { get; set; }
    public bool IsLifetime { get; set; }
    public List<string> Features { get; set; } = new();
    public string Signature { get; set; } = "";
    /// <summary>
    /// ActivationToken is excluded from JSON, so only EncryptedActivationToken persists, and the
    /// plain token lives only in memory.
    /// </summary>
    [JsonIgnore]
    public string ActivationToken { get; set; } = "";
    public string EncryptedActivationToken { get; set; } = "";
    public string RegistryPayload { get; set; } = "";
    public string RegistrySignature { get; set; } = "";
    public DateTime LastValidatedAt { get; set; }
    public bool IsActivated { get; set; }
    public bool IsDeveloper { get; set; }

    /// <summary>
    /// Compares names ignoring case, so "Export" matches "export"; a null Features list yields
    /// false because the null-conditional result is not equal to true.
    /// </summary>
    public bool HasFeature(string feature)
    {
        return Features?.Exists(f => string.Equals(f, feature, StringComparison.OrdinalIgnoreCase)) == true;
    }
}
