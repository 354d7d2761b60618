using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fakturki.Models;
using Microsoft.Data.Sqlite;

namespace Fakturki.Data;

public partial class Database
{
    /// <summary>
    /// The next packaging-note number for the issue date, NO/{n}/{MM}/{yyyy}: one more than the
    /// highest n already used in that month.
    /// </summary>
    public string GetNextPackagingNoteNumber(DateTime issueDate)
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        return NextMonthlyNumber(c, null, "NotyOpakowaniowe", "Numer", "NO", issueDate);
    }

    /// <summary>
    /// The next correction number, KOR/{NR}/{MM}/{RRRR}, numbered like invoices, so it never
    /// repeats a number that Faktury already holds.
    /// </summary>
    public string GetNextCorrectionNumber(DateTime issueDate) => GetNextInvoiceNumber("KOR/{NR}/{MM}/{RRRR}", issueDate);

    /// <summary>
    /// {prefix}/{n}/{MM}/{yyyy} with n one more than the highest used for that prefix and month in
    /// the given table and column (names from the code, never from the user).
    /// </summary>
    internal static string NextMonthlyNumber(SqliteConnection connection, SqliteTransaction? transaction, string table, string column, string prefix, DateTime date)
    {
        string suffix = "/" + date.ToString("MM", CultureInfo.InvariantCulture) + "/" + date.ToString("yyyy", CultureInfo.InvariantCulture);
        using SqliteCommand cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $"SELECT {column} FROM {table} WHERE {column} LIKE @pattern;";
        cmd.Parameters.AddWithValue("@pattern", prefix + "/%" + suffix);
        int highest = 0;
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            string middle = r.GetString(0)[(prefix.Length + 1)..^suffix.Length];
            if (int.TryParse(middle, NumberStyles.None, CultureInfo.InvariantCulture, out int used) && used > highest)
                highest = used;
        }
        return prefix + "/" + (highest + 1).ToString(CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>
    /// Stores the note and its lines in one transaction and writes the new id back into the note.
    /// A number already used breaks the UNIQUE constraint on Numer and nothing is stored.
    /// </summary>
    public void SavePackagingNote(NotaOpakowaniowa note)
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteTransaction tx = c.BeginTransaction();
        using (SqliteCommand cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO NotyOpakowaniowe(Numer,DataWystawienia,FakturaId,NumerFaktury,WystawcaNazwa,WystawcaNip,WystawcaAdres,OdbiorcaNazwa,OdbiorcaNip,OdbiorcaAdres,Uwagi)
                VALUES(@number,@date,@invoiceId,@invoiceNumber,@issuerName,@issuerNip,@issuerAddress,@recipientName,@recipientNip,@recipientAddress,@notes);
                SELECT last_insert_rowid();
                """;
            cmd.Parameters.AddWithValue("@number", note.Numer.Trim());
            cmd.Parameters.AddWithValue("@date", note.DataWystawienia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@invoiceId", (object?)note.FakturaId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@invoiceNumber", note.NumerFaktury ?? string.Empty);
            cmd.Parameters.AddWithValue("@issuerName", note.Wystawca?.Nazwa ?? string.Empty);
            cmd.Parameters.AddWithValue("@issuerNip", note.Wystawca?.NIP ?? string.Empty);
            cmd.Parameters.AddWithValue("@issuerAddress", note.Wystawca?.Adres ?? string.Empty);
            cmd.Parameters.AddWithValue("@recipientName", note.Odbiorca?.Nazwa ?? string.Empty);
            cmd.Parameters.AddWithValue("@recipientNip", note.Odbiorca?.NIP ?? string.Empty);
            cmd.Parameters.AddWithValue("@recipientAddress", note.Odbiorca?.Adres ?? string.Empty);
            cmd.Parameters.AddWithValue("@notes", note.Uwagi ?? string.Empty);
            note.Id = Convert.ToInt64(cmd.ExecuteScalar());
        }
        foreach (PozycjaKaucji line in note.Pozycje)
        {
            using SqliteCommand lineCmd = c.CreateCommand();
            lineCmd.Transaction = tx;
            lineCmd.CommandText = """
                INSERT INTO PozycjeNotOpakowaniowych(NotaId,RodzajOperacji,RodzajOpakowania,Pojemnosc,Ilosc,KaucjaJednostkowa)
                VALUES(@noteId,@operation,@package,@capacity,@quantity,@deposit);
                """;
            lineCmd.Parameters.AddWithValue("@noteId", note.Id);
            lineCmd.Parameters.AddWithValue("@operation", line.RodzajOperacji);
            lineCmd.Parameters.AddWithValue("@package", line.RodzajOpakowania ?? string.Empty);
            lineCmd.Parameters.AddWithValue("@capacity", line.Pojemnosc ?? string.Empty);
            lineCmd.Parameters.AddWithValue("@quantity", line.Ilosc);
            lineCmd.Parameters.AddWithValue("@deposit", line.KaucjaJednostkowa);
            lineCmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// All notes, newest first, with their line count and the issued and returned totals summed
    /// from the lines' rounded values, as NotaOpakowaniowa sums them.
    /// </summary>
    public List<NotaOpakowaniowaListaItem> GetPackagingNotes()
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        List<NotaOpakowaniowaListaItem> notes = [];
        using (SqliteCommand cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT Id,Numer,DataWystawienia,NumerFaktury,OdbiorcaNazwa,OdbiorcaNip FROM NotyOpakowaniowe ORDER BY DataWystawienia DESC, Id DESC;";
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
                notes.Add(new NotaOpakowaniowaListaItem
                {
                    Id = r.GetInt64(0),
                    Numer = r.GetString(1),
                    DataWystawienia = DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture),
                    NumerFaktury = r.IsDBNull(3) ? string.Empty : r.GetString(3),
                    OdbiorcaNazwa = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                    OdbiorcaNip = r.IsDBNull(5) ? string.Empty : r.GetString(5)
                });
        }
        var byId = notes.ToDictionary(x => x.Id);
        using SqliteCommand lines = c.CreateCommand();
        lines.CommandText = "SELECT NotaId,RodzajOperacji,Ilosc,KaucjaJednostkowa FROM PozycjeNotOpakowaniowych;";
        using SqliteDataReader lr = lines.ExecuteReader();
        while (lr.Read())
        {
            if (!byId.TryGetValue(lr.GetInt64(0), out var note)) continue;
            var line = new PozycjaKaucji { RodzajOperacji = lr.GetString(1), Ilosc = lr.GetDecimal(2), KaucjaJednostkowa = lr.GetDecimal(3) };
            note.LiczbaPozycji++;
            if (line.RodzajOperacji == "Wydane") note.RazemWydano += line.Wartosc;
            else if (line.RodzajOperacji == "Zwrócone") note.RazemZwrocono += line.Wartosc;
        }
        return notes;
    }
}
