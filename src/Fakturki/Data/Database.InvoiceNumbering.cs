using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Fakturki.Data;

public partial class Database
{
    /// <summary>
    /// The next number for the settings' pattern on the issue date: one more than the highest
    /// sequence already used under the same date tokens, skipping any number that Faktury holds.
    /// {NR} is the sequence; {RRRR}, {RR} and {MM} are filled from the issue date. A pattern
    /// without {NR} gets the sequence appended after a slash.
    /// </summary>
    public string GetNextInvoiceNumber(string pattern, DateTime issueDate)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            pattern = "FV/{NR}/{MM}/{RRRR}";
        }
        if (!pattern.Contains("{NR}", StringComparison.OrdinalIgnoreCase))
        {
            pattern += "/{NR}";
        }

        string FillDate(string text) => Regex.Replace(text, @"\{(RRRR|RR|MM)\}", m => m.Groups[1].Value.ToUpperInvariant() switch
        {
            "RRRR" => issueDate.ToString("yyyy", CultureInfo.InvariantCulture),
            "RR" => issueDate.ToString("yy", CultureInfo.InvariantCulture),
            _ => issueDate.ToString("MM", CultureInfo.InvariantCulture)
        }, RegexOptions.IgnoreCase);

        string template = FillDate(pattern);
        string[] parts = Regex.Split(template, @"\{NR\}", RegexOptions.IgnoreCase);
        var matcher = new Regex("^" + string.Join(@"(\d+)", Array.ConvertAll(parts, Regex.Escape)) + "$", RegexOptions.IgnoreCase);

        int highest = 0;
        using (var connection = new SqliteConnection(ConnectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Numer FROM Faktury;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var match = matcher.Match(reader.GetString(0).Trim());
                if (match.Success && int.TryParse(match.Groups[1].Value, out int used) && used > highest)
                {
                    highest = used;
                }
            }
        }

        string number;
        do
        {
            highest++;
            number = Regex.Replace(template, @"\{NR\}", highest.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);
        }
        while (InvoiceNumberExists(number));

        return number;
    }
}
