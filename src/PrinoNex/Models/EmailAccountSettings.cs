/*
 * Stores one sender account's SMTP settings and its optional Google sign-in data.
 */
using System.Text.Json.Serialization;

namespace PrinoNex.Models;

public sealed class EmailAccountSettings
{
    public string Provider { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public string Login { get; set; } = string.Empty;
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; }
    public string Security { get; set; } = "SslOnConnect";
    /// <summary>
    /// System.Text.Json skips Password and GoogleRefreshToken, so only their Encrypted counterparts
    /// are written to or read from JSON, and the plain values exist only in memory.
    /// </summary>
    [JsonIgnore]
    public string Password { get; set; } = string.Empty;
    public string EncryptedPassword { get; set; } = string.Empty;
    public string GoogleAccountEmail { get; set; } = string.Empty;
    [JsonIgnore]
    public string GoogleRefreshToken { get; set; } = string.Empty;
    public string EncryptedGoogleRefreshToken { get; set; } = string.Empty;
}
