using System.Linq;

namespace PrinoNex.Services;

/// <summary>
/// Checks a Polish bank account number (NRB): 26 digits whose first two are the IBAN check
/// digits of "PL" and the other 24. Spaces, dashes and a leading "PL" are accepted.
/// </summary>
public static class BankAccountValidator
{
    /// <summary>
    /// In KSeF Test the seller may be a made-up identity, so its account may be made up too: with
    /// allowSyntheticKsefTestAccount the check digits are not checked, the 26 digits still are.
    /// </summary>
    public static bool TryNormalize(string value, out string normalized, out string message, bool allowSyntheticKsefTestAccount)
    {
        var text = (value ?? string.Empty).Replace(" ", "").Replace("-", "").ToUpperInvariant();
        if (text.StartsWith("PL"))
            text = text[2..];

        normalized = string.Empty;
        if (text.Length == 0)
        {
            message = "brak numeru rachunku bankowego.";
            return false;
        }

        if (text.Length != 26 || !text.All(char.IsAsciiDigit))
        {
            message = "numer rachunku musi mieć 26 cyfr.";
            return false;
        }

        // IBAN check: the 24 digits, then "PL" as 25 21, then the check digits; mod 97 must be 1.
        var remainder = 0;
        foreach (var digit in text[2..] + "2521" + text[..2])
            remainder = (remainder * 10 + (digit - '0')) % 97;

        if (remainder != 1 && !allowSyntheticKsefTestAccount)
        {
            message = "numer rachunku ma błędne cyfry kontrolne.";
            return false;
        }

        normalized = text;
        message = string.Empty;
        return true;
    }
}
