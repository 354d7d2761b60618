/*
 * Stores and reads one submission record per invoice in the WysylkiKsef table, checks invoice
 * numbers for duplicates, and holds helpers that the schema setup and invoice writers of the
 * partial Database class use. Each public method opens its own connection from ConnectionString,
 * runs one command and disposes everything before returning. SaveKsefSubmission writes at most one
 * row per invoice id. The three readers share the same fifteen-column SELECT list, which
 * ReadKsefSubmission maps back by position. The Ensure helpers add missing columns to existing
 * tables, while AddAnnotationParameters and ReplaceAdditionalSettlements work on a command or
 * transaction supplied by the caller.
 */
namespace Fakturki.Data;

using Fakturki.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;

public partial class Database
{
    /// <summary>
    /// Upserts the submission row for submission.InvoiceId, so repeated calls for the same invoice
    /// overwrite every stored column instead of adding rows. The caller must send the whole current
    /// state: a field left null is stored as an empty string or NULL, not kept from the earlier
    /// row.
    /// </summary>
    public void SaveKsefSubmission(KsefSubmission submission)
    {
        using SqliteConnection connection=new(ConnectionString);connection.Open();
        using SqliteCommand command=connection.CreateCommand();
        // ON CONFLICT(FakturaId) relies on FakturaId being the table's primary key; excluded.*
        // refers to the values this INSERT tried to write.
        command.CommandText=@"
                INSERT INTO WysylkiKsef
                    (FakturaId, Status, NumerSesji, NumerReferencyjnyFaktury, HashFaktury,
                     SciezkaXml, OstatniBlad, DataWyslania, DataOstatniegoSprawdzenia,
                     TrybOffline, KodIICertyfikatu, OdciskCertyfikatuOffline, TerminWysylkiOffline, LiczbaProb, NastepnaProba)
                VALUES
                    (@invoiceId, @status, @sessionReference, @invoiceReference, @invoiceHash,
                     @xmlPath, @lastError, @submittedAt, @lastCheckedAt,
                     @offlineMode, @offlineQr, @offlineThumbprint, @offlineDeadline, @retryCount, @nextRetryAt)
                ON CONFLICT(FakturaId) DO UPDATE SET
                    Status=excluded.Status,
                    NumerSesji=excluded.NumerSesji,
                    NumerReferencyjnyFaktury=excluded.NumerReferencyjnyFaktury,
                    HashFaktury=excluded.HashFaktury,
                    SciezkaXml=excluded.SciezkaXml,
                    OstatniBlad=excluded.OstatniBlad,
                    DataWyslania=excluded.DataWyslania,
                    DataOstatniegoSprawdzenia=excluded.DataOstatniegoSprawdzenia,
                    TrybOffline=excluded.TrybOffline,
                    KodIICertyfikatu=excluded.KodIICertyfikatu,
                    OdciskCertyfikatuOffline=excluded.OdciskCertyfikatuOffline,
                    TerminWysylkiOffline=excluded.TerminWysylkiOffline,
                    LiczbaProb=excluded.LiczbaProb,
                    NastepnaProba=excluded.NastepnaProba;";
        command.Parameters.AddWithValue("@invoiceId", submission.InvoiceId);
        // A missing status falls back to 'Wysyłanie', which is one of the statuses
        // GetPendingKsefSubmissions picks up, so a record saved without a status is still polled.
        command.Parameters.AddWithValue("@status", submission.Status ?? "Wysyłanie");
        // Null texts are stored as empty strings rather than NULL, so a round trip through
        // ReadKsefSubmission gives empty strings, never nulls, for these fields.
        command.Parameters.AddWithValue("@sessionReference", submission.SessionReference ?? string.Empty);
        command.Parameters.AddWithValue("@invoiceReference", submission.InvoiceReference ?? string.Empty);
        command.Parameters.AddWithValue("@invoiceHash", submission.InvoiceHash ?? string.Empty);
        command.Parameters.AddWithValue("@xmlPath", submission.XmlPath ?? string.Empty);
        command.Parameters.AddWithValue("@lastError", submission.LastError ?? string.Empty);
        // Dates are stored as round-trip "O" text, which keeps the DateTimeKind and offset.
        // ReadKsefSubmission parses them back with RoundtripKind, and the SQL ORDER BY and <=
        // comparisons work on this text.
        command.Parameters.AddWithValue("@submittedAt", submission.SubmittedAt.ToString("O", CultureInfo.InvariantCulture));
        // A missing check time becomes SQL NULL rather than an empty string, which
        // ReadKsefSubmission turns back into a null DateTime.
        command.Parameters.AddWithValue("@lastCheckedAt", submission.LastCheckedAt.HasValue ? submission.LastCheckedAt.Value.ToString("O", CultureInfo.InvariantCulture) : (object)DBNull.Value);
        // The comparison with true maps both false and a missing value to 0, and the column stores
        // only 0 or 1.
        command.Parameters.AddWithValue("@offlineMode", submission.OfflineMode == true ? 1 : 0);
        command.Parameters.AddWithValue("@offlineQr", submission.OfflineCertificateQrUrl ?? string.Empty);
        command.Parameters.AddWithValue("@offlineThumbprint", submission.OfflineCertificateThumbprint ?? string.Empty);
        command.Parameters.AddWithValue("@offlineDeadline", submission.OfflineDeadline.HasValue ? submission.OfflineDeadline.Value.ToString("O", CultureInfo.InvariantCulture) : (object)DBNull.Value);
        command.Parameters.AddWithValue("@retryCount", submission.RetryCount);
        command.Parameters.AddWithValue("@nextRetryAt", submission.NextRetryAt.HasValue ? submission.NextRetryAt.Value.ToString("O", CultureInfo.InvariantCulture) : (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the stored submission for one invoice, or null when that invoice has no row yet.
    /// </summary>
    public KsefSubmission GetKsefSubmission(long invoiceId)
    {
        using SqliteConnection connection=new(ConnectionString);connection.Open();
        using SqliteCommand command=connection.CreateCommand();
        command.CommandText=@"
                SELECT FakturaId, Status, NumerSesji, NumerReferencyjnyFaktury, HashFaktury,
                       SciezkaXml, OstatniBlad, DataWyslania, DataOstatniegoSprawdzenia,
                       TrybOffline, KodIICertyfikatu, OdciskCertyfikatuOffline, TerminWysylkiOffline, LiczbaProb, NastepnaProba
                FROM WysylkiKsef WHERE FakturaId=@invoiceId;";
        command.Parameters.AddWithValue("@invoiceId", invoiceId);
        using SqliteDataReader reader=command.ExecuteReader();
        // At most one row can match because FakturaId is the primary key, so only the first Read
        // is needed.
        return reader.Read() ? ReadKsefSubmission(reader) : null;
    }

    /// <summary>
    /// Lists submissions still in progress, oldest send first. The result is empty when nothing
    /// matches.
    /// </summary>
    public List<KsefSubmission> GetPendingKsefSubmissions()
    {
        var result=new List<KsefSubmission>();
        using SqliteConnection connection=new(ConnectionString);connection.Open();
        using SqliteCommand command=connection.CreateCommand();
        // The IN list must spell each status exactly as it is saved, including the Polish letters
        // and the en dash in the offline status. Any other status, such as a finished or failed
        // one, is left out. DataWyslania is sorted as round-trip text.
        command.CommandText=@"
                SELECT FakturaId, Status, NumerSesji, NumerReferencyjnyFaktury, HashFaktury,
                       SciezkaXml, OstatniBlad, DataWyslania, DataOstatniegoSprawdzenia,
                       TrybOffline, KodIICertyfikatu, OdciskCertyfikatuOffline, TerminWysylkiOffline, LiczbaProb, NastepnaProba
                FROM WysylkiKsef
                WHERE Status IN ('Wysyłanie','Oczekuje','Do sprawdzenia','Offline – oczekuje na wysłanie')
                ORDER BY DataWyslania;";
        using SqliteDataReader reader=command.ExecuteReader();
        while(reader.Read()) result.Add(ReadKsefSubmission(reader));
        return result;
    }

    /// <summary>
    /// Maps one row by column position, so any SELECT that feeds it must list the fifteen columns
    /// in exactly this order. Status and DataWyslania are read without a null check because the
    /// schema declares them NOT NULL.
    /// </summary>
    private static KsefSubmission ReadKsefSubmission(SqliteDataReader reader)
    {
        // OfflineMode is true only when column 9 holds exactly 1. RetryCount falls back to 0 and
        // the optional dates fall back to null when their columns are NULL.
        return new KsefSubmission
        {
            InvoiceId=reader.GetInt64(0),
            Status=reader.GetString(1),
            SessionReference=reader.IsDBNull(2)?string.Empty:reader.GetString(2),
            InvoiceReference=reader.IsDBNull(3)?string.Empty:reader.GetString(3),
            InvoiceHash=reader.IsDBNull(4)?string.Empty:reader.GetString(4),
            XmlPath=reader.IsDBNull(5)?string.Empty:reader.GetString(5),
            LastError=reader.IsDBNull(6)?string.Empty:reader.GetString(6),
            SubmittedAt=DateTime.Parse(reader.GetString(7),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),
            LastCheckedAt=reader.IsDBNull(8)?null:DateTime.Parse(reader.GetString(8),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),
            OfflineMode=!reader.IsDBNull(9)&&reader.GetInt32(9)==1,
            OfflineCertificateQrUrl=reader.IsDBNull(10)?string.Empty:reader.GetString(10),
            OfflineCertificateThumbprint=reader.IsDBNull(11)?string.Empty:reader.GetString(11),
            OfflineDeadline=reader.IsDBNull(12)?null:DateTime.Parse(reader.GetString(12),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),
            RetryCount=reader.IsDBNull(13)?0:reader.GetInt32(13),
            NextRetryAt=reader.IsDBNull(14)?null:DateTime.Parse(reader.GetString(14),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind)
        };
    }

    /// <summary>
    /// Returns offline-queued submissions whose retry time is missing, blank or not later than now,
    /// oldest send first.
    /// </summary>
    public List<KsefSubmission> GetOfflineKsefQueueReady(DateTime now)
    {
        var result=new List<KsefSubmission>();
        using SqliteConnection connection=new(ConnectionString);connection.Open();
        using SqliteCommand command=connection.CreateCommand();
        // NastepnaProba<=@now compares round-trip strings as text. This matches time order when
        // both values were written with the same DateTimeKind, because the "O" format puts the
        // fields from year down to fractions of a second at fixed positions.
        command.CommandText=@"
                SELECT FakturaId, Status, NumerSesji, NumerReferencyjnyFaktury, HashFaktury,
                       SciezkaXml, OstatniBlad, DataWyslania, DataOstatniegoSprawdzenia,
                       TrybOffline, KodIICertyfikatu, OdciskCertyfikatuOffline, TerminWysylkiOffline, LiczbaProb, NastepnaProba
                FROM WysylkiKsef
                WHERE Status='Offline – oczekuje na wysłanie'
                  AND (NastepnaProba IS NULL OR NastepnaProba='' OR NastepnaProba<=@now)
                ORDER BY DataWyslania;";
        // now is formatted the same way SaveKsefSubmission formats NastepnaProba, so the text
        // comparison in the query lines up field by field.
        command.Parameters.AddWithValue("@now", now.ToString("O", CultureInfo.InvariantCulture));
        using SqliteDataReader reader=command.ExecuteReader();
        while(reader.Read()) result.Add(ReadKsefSubmission(reader));
        return result;
    }

    private static void EnsureTableColumn(SqliteConnection connection, string tableName, string columnName, string definition)
    {
        using SqliteCommand checkCommand=connection.CreateCommand();checkCommand.CommandText=$"PRAGMA table_info({tableName});";
        // Column 1 of each table_info row is the column name. The reader is closed inside this
        // block before ALTER TABLE runs.
        using(SqliteDataReader reader=checkCommand.ExecuteReader())
        {while(reader.Read()){if(string.Equals(reader.GetString(1),columnName,StringComparison.OrdinalIgnoreCase))return;}}
        using SqliteCommand addCommand=connection.CreateCommand();addCommand.CommandText=$"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition};";
        addCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Same check-then-add as EnsureTableColumn, fixed to the Faktury table.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, string columnName, string definition)
    {
        using SqliteCommand checkCommand=connection.CreateCommand();
        checkCommand.CommandText="PRAGMA table_info(Faktury);";
        using SqliteDataReader reader=checkCommand.ExecuteReader();
        while(reader.Read())
        {
            if(string.Equals(reader.GetString(1),columnName,StringComparison.OrdinalIgnoreCase))
                return;
        }
        using SqliteCommand addCommand=connection.CreateCommand();
        addCommand.CommandText=$"ALTER TABLE Faktury ADD COLUMN {columnName} {definition};";
        addCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Same check-then-add as EnsureTableColumn, fixed to the Pozycje table.
    /// </summary>
    private static void EnsurePozycjaColumn(SqliteConnection connection, string columnName, string definition)
    {
        using SqliteCommand checkCommand=connection.CreateCommand();
        checkCommand.CommandText="PRAGMA table_info(Pozycje);";
        using SqliteDataReader reader=checkCommand.ExecuteReader();
        while(reader.Read())
        {
            if(string.Equals(reader.GetString(1),columnName,StringComparison.OrdinalIgnoreCase))
                return;
        }
        using SqliteCommand addCommand=connection.CreateCommand();
        addCommand.CommandText=$"ALTER TABLE Pozycje ADD COLUMN {columnName} {definition};";
        addCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Reports whether any invoice already uses this number. Both sides are trimmed and compared
    /// case-insensitively, so ' fv/1 ' matches a stored 'FV/1'.
    /// </summary>
    public bool InvoiceNumberExists(string invoiceNumber)
    {
        using SqliteConnection connection=new(ConnectionString);connection.Open();
        using SqliteCommand command=connection.CreateCommand();
        // COLLATE NOCASE folds only ASCII letters, so two numbers that differ only in the case of
        // a Polish letter still count as different.
        command.CommandText="SELECT EXISTS(SELECT 1 FROM Faktury WHERE TRIM(Numer) = TRIM(@numer) COLLATE NOCASE);";
        // A null number is searched as an empty string, so it matches only invoices whose trimmed
        // number is empty.
        command.Parameters.AddWithValue("@numer", invoiceNumber ?? string.Empty);
        return Convert.ToInt64(command.ExecuteScalar())==1;
    }

    /// <summary>
    /// Same duplicate check as InvoiceNumberExists, but ignores the row with the given id, so an
    /// invoice being edited does not collide with itself.
    /// </summary>
    public bool InvoiceNumberExistsForOtherInvoice(string invoiceNumber, long invoiceId)
    {
        using SqliteConnection connection=new(ConnectionString);connection.Open();
        using SqliteCommand command=connection.CreateCommand();
        // EXISTS yields the integer 0 or 1, which is converted to a long and compared with 1.
        command.CommandText="SELECT EXISTS(SELECT 1 FROM Faktury WHERE TRIM(Numer) = TRIM(@numer) COLLATE NOCASE AND Id <> @id);";
        command.Parameters.AddWithValue("@numer", invoiceNumber ?? string.Empty);
        command.Parameters.AddWithValue("@id", invoiceId);
        return Convert.ToInt64(command.ExecuteScalar())==1;
    }

    /// <summary>
    /// Adds the six invoice-annotation parameters to a command whose SQL must use exactly these
    /// parameter names. Flags become 0 or 1, with a missing value counted as 0, and missing texts
    /// become empty strings.
    /// </summary>
    private static void AddAnnotationParameters(SqliteCommand command, Faktura faktura)
    {
        command.Parameters.AddWithValue("@samofakturowanie", faktura.Samofakturowanie == true ? 1 : 0);
        command.Parameters.AddWithValue("@odwrotneObciazenie", faktura.OdwrotneObciazenie == true ? 1 : 0);
        command.Parameters.AddWithValue("@mpp", faktura.MechanizmPodzielonejPlatnosci == true ? 1 : 0);
        command.Parameters.AddWithValue("@trojstronna", faktura.ProceduraTrojstronnaUproszczona == true ? 1 : 0);
        command.Parameters.AddWithValue("@podstawaZwolnienia", faktura.PodstawaZwolnieniaVat ?? string.Empty);
        command.Parameters.AddWithValue("@proceduraMarzy", faktura.ProceduraMarzy ?? string.Empty);
    }

    /// <summary>
    /// Replaces all settlement rows of one invoice within the caller's transaction: it deletes them
    /// first and then inserts the current lists. A rollback by the caller therefore restores the
    /// old rows.
    /// </summary>
    private static void ReplaceAdditionalSettlements(SqliteConnection connection,
        SqliteTransaction transaction, long invoiceId, Faktura invoice)
    {
        // Inserts each item as its own row tagged with state. Passing the same transaction to
        // every command keeps the deletes and inserts in one atomic unit.
        void InsertItems(SqliteConnection conn,SqliteTransaction tx,long id,IEnumerable<PozycjaDodatkowegoRozliczenia> items,string state)
        {
            foreach(var item in items)
            {
                using var command=conn.CreateCommand();
                command.Transaction=tx;
                command.CommandText=@"INSERT INTO DodatkoweRozliczeniaFaktur(FakturaId,Stan,Rodzaj,Powod,Kwota)
                            VALUES(@invoiceId,@state,@type,@reason,@amount);";
                command.Parameters.AddWithValue("@invoiceId",id);
                command.Parameters.AddWithValue("@state",state);
                // The boolean is stored as one of two fixed words, so readers of Rodzaj must
                // compare against these exact strings.
                command.Parameters.AddWithValue("@type",item.CzyObciazenie?"Obciążenie":"Odliczenie");
                // The reason is trimmed before it is stored and a null reason becomes an empty
                // string, which fits the NOT NULL column.
                command.Parameters.AddWithValue("@reason",item.Powod?.Trim()??string.Empty);
                command.Parameters.AddWithValue("@amount",item.Kwota);
                command.ExecuteNonQuery();
            }
        }

        // Deleting first means items removed from the invoice disappear instead of being left
        // beside the new rows.
        using var delete=connection.CreateCommand();
        delete.Transaction=transaction;
        delete.CommandText="DELETE FROM DodatkoweRozliczeniaFaktur WHERE FakturaId=@id;";
        delete.Parameters.AddWithValue("@id",invoiceId);
        delete.ExecuteNonQuery();

        // 'Po' rows come from DodatkoweRozliczenia and 'Przed' rows from
        // DodatkoweRozliczeniaPrzedKorekta. A null list inserts nothing, so an invoice with
        // neither list ends up with no settlement rows at all.
        InsertItems(connection,transaction,invoiceId,invoice.DodatkoweRozliczenia??new List<PozycjaDodatkowegoRozliczenia>(),"Po");
        InsertItems(connection,transaction,invoiceId,invoice.DodatkoweRozliczeniaPrzedKorekta??new List<PozycjaDodatkowegoRozliczenia>(),"Przed");
    }
}
