/// <summary>
/// Odbiorca faktury (Kontrahent).
/// </summary>
public class Kontrahent
{
    /// <summary>
    /// Every field starts as an empty string, so an unset contractor gives empty text rather than
    /// null.
    /// </summary>
    public string Nazwa  { get; set; } = string.Empty;
    public string Adres  { get; set; } = string.Empty;
    public string NIP    { get; set; } = string.Empty;
    public string Bank   { get; set; } = string.Empty;
    public string Konto  { get; set; } = string.Empty;
}
