/*
 * Reads and writes the SQLite tables for invoices, contractors and catalog items, mapping rows to
 * model objects and back. Each public method opens its own connection from ConnectionString and
 * disposes it on return, so calls share no state beyond the database file. Contractor matching by
 * tax number compares digits only: FindDuplicateKontrahent scans the list from GetKontrahenci,
 * while the three verification updates resolve row ids through FindContractorIdsByNip on their own
 * open connection before updating. Timestamps are written as round-trip "O" strings, while invoice
 * issue and due dates are read as plain yyyy-MM-dd text by ParseDate.
 */
using Fakturki.Models;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace Fakturki.Data
{
    public partial class Database
    {
        /// <summary>
        /// Builds the invoice list newest issue date first, breaking ties by higher Id, so invoices
        /// from the same day show the most recently inserted one first.
        /// </summary>
        public List<FakturaListaItem> GetFaktury()
        {
            var lista = new List<FakturaListaItem>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            // The reader below maps columns by position, so any change to this column order must
            // be mirrored in the ordinals there. Because of the LEFT JOIN, an invoice with no
            // WysylkiKsef row still appears with NULL submission columns, and an invoice with
            // several such rows appears once per row.
            cmd.CommandText = @"
                SELECT
                    Id,
                    Numer,
                    DataWystawienia,
                    RazemDoZaplaty,
                    NabywcaNazwa,
                    NumerKSeF,
                    UpoPath,
                    DataAkceptacjiKSeF,
                    CzyKorekta,
                    NumerFakturyKorygowanej,
                    PowodKorekty,
                    FakturaKorygowanaId,
                    TerminPlatnosci,
                    KwotaZaplacona,
                    DataOstatniejWplaty,
                    s.Status,
                    s.NumerSesji,
                    s.NumerReferencyjnyFaktury,
                    s.OstatniBlad,
                    s.DataOstatniegoSprawdzenia,
                    s.DataWyslania,
                    f.Waluta
                FROM Faktury f
                LEFT JOIN WysylkiKsef s ON s.FakturaId=f.Id
                ORDER BY date(f.DataWystawienia) DESC, f.Id DESC;
            ";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // NULLs become empty strings, null dates, a paid amount of 0 or the currency
                // "PLN". CzyKorekta is true only when the stored value is exactly 1. The two KSeF
                // timestamps are parsed with RoundtripKind so a stored offset or UTC marker keeps
                // its DateTimeKind, while DataOstatniejWplaty is parsed without it.
                lista.Add(new FakturaListaItem
                {
                    Id = reader.GetInt64(0),
                    Numer = reader.GetString(1),
                    DataWystawienia = ParseDate(reader, 2),
                    RazemDoZaplaty = reader.GetDecimal(3),
                    NabywcaNazwa = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    NumerKSeF = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    UpoPath = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    DataAkceptacjiKSeF = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    CzyKorekta = !reader.IsDBNull(8) && reader.GetInt32(8) == 1,
                    NumerFakturyKorygowanej = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    PowodKorekty = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    FakturaKorygowanaId = reader.IsDBNull(11) ? null : reader.GetInt64(11),
                    TerminPlatnosci = ParseDate(reader, 12),
                    KwotaZaplacona = reader.IsDBNull(13) ? 0 : reader.GetDecimal(13),
                    DataOstatniejWplaty = reader.IsDBNull(14) ? null : DateTime.Parse(reader.GetString(14), CultureInfo.InvariantCulture),
                    KsefSubmissionStatus = reader.IsDBNull(15) ? string.Empty : reader.GetString(15),
                    KsefSessionReference = reader.IsDBNull(16) ? string.Empty : reader.GetString(16),
                    KsefInvoiceReference = reader.IsDBNull(17) ? string.Empty : reader.GetString(17),
                    KsefSubmissionError = reader.IsDBNull(18) ? string.Empty : reader.GetString(18),
                    KsefLastCheckedAt = reader.IsDBNull(19) ? null : DateTime.Parse(reader.GetString(19), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    KsefSubmittedAt = reader.IsDBNull(20) ? null : DateTime.Parse(reader.GetString(20), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    Waluta = reader.IsDBNull(21) ? "PLN" : reader.GetString(21)
                });
            }
            return lista;
        }

        /// <summary>
        /// Returns all contractors sorted by name with SQLite's NOCASE collation, which folds only
        /// ASCII letters. DataModyfikacji is read without a NULL check, so every row must have it;
        /// a missing KRS risk level reads as "NotChecked", the same default the KRS update methods
        /// write.
        /// </summary>
        public List<KartotekaKontrahenta> GetKontrahenci()
        {
            var lista = new List<KartotekaKontrahenta>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id,Nazwa,NIP,Adres,Telefon,Email,OsobaKontaktowa,Notatka,DataModyfikacji,VatStatus,VatStatusCheckedAt,KrsNumber,KrsRiskLevel,KrsRiskDetails,KrsRiskCheckedAt FROM Kontrahenci ORDER BY Nazwa COLLATE NOCASE;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                lista.Add(new KartotekaKontrahenta
                {
                    Id = reader.GetInt64(0),
                    Nazwa = reader.GetString(1),
                    NIP = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Adres = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    Telefon = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    Email = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    OsobaKontaktowa = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    Notatka = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    DataModyfikacji = DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture),
                    VatStatus = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    VatStatusCheckedAt = reader.IsDBNull(10) ? null : DateTime.Parse(reader.GetString(10), CultureInfo.InvariantCulture),
                    KrsNumber = reader.IsDBNull(11) ? "" : reader.GetString(11),
                    KrsRiskLevel = reader.IsDBNull(12) ? "NotChecked" : reader.GetString(12),
                    KrsRiskDetails = reader.IsDBNull(13) ? "" : reader.GetString(13),
                    KrsRiskCheckedAt = reader.IsDBNull(14) ? null : DateTime.Parse(reader.GetString(14), CultureInfo.InvariantCulture)
                });
            }
            return lista;
        }

        /// <summary>
        /// Returns the first stored contractor, in name order, that looks like the candidate, or
        /// null if none does. The candidate's own row is skipped by Id, so re-saving an edited
        /// contractor does not match itself. Each row matches either by equal digit-only NIP or by
        /// equal whitespace-normalized name and address compared case-insensitively; the whole
        /// table is loaded for each call.
        /// </summary>
        public KartotekaKontrahenta? FindDuplicateKontrahent(KartotekaKontrahenta candidate)
        {
            var candidateNip = NormalizeContractorNip(candidate.NIP);
            var candidateName = NormalizeContractorText(candidate.Nazwa);
            var candidateAddress = NormalizeContractorText(candidate.Adres);

            foreach (var existing in GetKontrahenci())
            {
                if (existing.Id == candidate.Id)
                    continue;

                // The NIP rule applies only when the candidate NIP contains digits. For example
                // "PL 123-456-78-90" and "1234567890" both normalize to "1234567890" and match.
                // Both rules are checked per row, so a name match on an earlier row wins over a
                // NIP match on a later one.
                if (!string.IsNullOrEmpty(candidateNip) &&
                    string.Equals(NormalizeContractorNip(existing.NIP), candidateNip, StringComparison.Ordinal))
                {
                    return existing;
                }
                // Name matching needs a non-empty name. Addresses are compared even when both are
                // empty, so two contractors with the same name and no address count as duplicates.
                if (!string.IsNullOrEmpty(candidateName) &&
                    string.Equals(NormalizeContractorText(existing.Nazwa), candidateName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(NormalizeContractorText(existing.Adres), candidateAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return existing;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps only characters that char.IsDigit accepts, which includes non-ASCII decimal
        /// digits. A null input gives an empty string.
        /// </summary>
        private static string NormalizeContractorNip(string nip) =>
            new((nip ?? string.Empty).Where(char.IsDigit).ToArray());

        /// <summary>
        /// Splitting on a null separator array splits on whitespace, and RemoveEmptyEntries
        /// collapses runs of it. For example "  Foo   Sp.  z o.o. " becomes "Foo Sp. z o.o.". Case
        /// is left unchanged; callers compare case-insensitively.
        /// </summary>
        private static string NormalizeContractorText(string value) =>
            string.Join(' ', (value ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        public void SaveKontrahent(KartotekaKontrahenta item)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = item.Id == 0
                ? "INSERT INTO Kontrahenci(Nazwa,NIP,Adres,Telefon,Email,OsobaKontaktowa,Notatka,DataModyfikacji,VatStatus,VatStatusCheckedAt,KrsNumber,KrsRiskLevel,KrsRiskDetails,KrsRiskCheckedAt) VALUES(@n,@nip,@a,@t,@e,@o,@note,@d,@vat,@vatDate,@krs,@risk,@riskDetails,@riskDate);"
                : "UPDATE Kontrahenci SET Nazwa=@n,NIP=@nip,Adres=@a,Telefon=@t,Email=@e,OsobaKontaktowa=@o,Notatka=@note,DataModyfikacji=@d,VatStatus=@vat,VatStatusCheckedAt=@vatDate,KrsNumber=@krs,KrsRiskLevel=@risk,KrsRiskDetails=@riskDetails,KrsRiskCheckedAt=@riskDate WHERE Id=@id;";
            cmd.Parameters.AddWithValue("@n", item.Nazwa.Trim());
            cmd.Parameters.AddWithValue("@nip", item.NIP.Trim());
            cmd.Parameters.AddWithValue("@a", item.Adres.Trim());
            cmd.Parameters.AddWithValue("@t", item.Telefon.Trim());
            cmd.Parameters.AddWithValue("@e", item.Email.Trim());
            cmd.Parameters.AddWithValue("@o", item.OsobaKontaktowa.Trim());
            cmd.Parameters.AddWithValue("@note", item.Notatka.Trim());
            // DataModyfikacji is always the current local time in round-trip form, which
            // GetKontrahenci parses back with DateTime.Parse.
            cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@vat", item.VatStatus.Trim());
            cmd.Parameters.AddWithValue("@vatDate", item.VatStatusCheckedAt.HasValue ? item.VatStatusCheckedAt.Value.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value);
            cmd.Parameters.AddWithValue("@krs", item.KrsNumber.Trim());
            cmd.Parameters.AddWithValue("@risk", item.KrsRiskLevel.Trim());
            cmd.Parameters.AddWithValue("@riskDetails", item.KrsRiskDetails.Trim());
            cmd.Parameters.AddWithValue("@riskDate", item.KrsRiskCheckedAt.HasValue ? item.KrsRiskCheckedAt.Value.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value);
            cmd.Parameters.AddWithValue("@id", item.Id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets the VAT status on every contractor whose NIP digits equal the given NIP. If the NIP
        /// is not 10 digits or no row matches, nothing is written.
        /// </summary>
        public void UpdateKontrahentVatStatus(string nip, string status, DateTime checkedAt)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            var ids = FindContractorIdsByNip(conn, nip);
            if (ids.Length == 0)
                return;

            var cmd = conn.CreateCommand();
            // The ids are numbers read from the table and joined with commas, so ids 3 and 7 give
            // "IN (3,7)". The status and date values are still passed as parameters.
            cmd.CommandText = "UPDATE Kontrahenci SET VatStatus=@status,VatStatusCheckedAt=@date WHERE Id IN (" + string.Join(',', ids) + ");";
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@date", checkedAt.ToString("O", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Overwrites the KRS fields on every row matching the NIP. A blank level is stored as
        /// "NotChecked", a null number or details as an empty string, and a null checkedAt as NULL.
        /// </summary>
        public void UpdateKontrahentKrsRisk(string nip, string krsNumber, string level, string details, DateTime? checkedAt)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            var ids = FindContractorIdsByNip(conn, nip);
            if (ids.Length == 0)
                return;

            var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Kontrahenci SET KrsNumber=@krs,KrsRiskLevel=@level,KrsRiskDetails=@details,KrsRiskCheckedAt=@date WHERE Id IN (" + string.Join(',', ids) + ");";
            cmd.Parameters.AddWithValue("@krs", krsNumber ?? string.Empty);
            cmd.Parameters.AddWithValue("@level", string.IsNullOrWhiteSpace(level) ? "NotChecked" : level);
            cmd.Parameters.AddWithValue("@details", details ?? string.Empty);
            cmd.Parameters.AddWithValue("@date", checkedAt.HasValue ? checkedAt.Value.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        public int UpdateKontrahentVerification(string nip, string vatStatus, DateTime vatCheckedAt, string krsNumber, string riskLevel, string riskDetails, DateTime? riskCheckedAt)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            var ids = FindContractorIdsByNip(conn, nip);
            if (ids.Length == 0)
                return 0;

            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                UPDATE Kontrahenci SET
                    VatStatus=@vat,
                    VatStatusCheckedAt=@vatDate,
                    KrsNumber=CASE WHEN @riskDate IS NULL THEN KrsNumber ELSE @krs END,
                    KrsRiskLevel=CASE WHEN @riskDate IS NULL THEN KrsRiskLevel ELSE @risk END,
                    KrsRiskDetails=CASE WHEN @riskDate IS NULL THEN KrsRiskDetails ELSE @details END,
                    KrsRiskCheckedAt=CASE WHEN @riskDate IS NULL THEN KrsRiskCheckedAt ELSE @riskDate END
                WHERE Id IN (" + string.Join(',', ids) + ");";
            cmd.Parameters.AddWithValue("@vat", vatStatus ?? string.Empty);
            cmd.Parameters.AddWithValue("@vatDate", vatCheckedAt.ToString("O", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@krs", krsNumber ?? string.Empty);
            cmd.Parameters.AddWithValue("@risk", string.IsNullOrWhiteSpace(riskLevel) ? "NotChecked" : riskLevel);
            cmd.Parameters.AddWithValue("@details", riskDetails ?? string.Empty);
            cmd.Parameters.AddWithValue("@riskDate", riskCheckedAt.HasValue ? riskCheckedAt.Value.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the ids of every contractor whose stored NIP, reduced to digits, equals the
        /// given NIP reduced to digits. A NIP that does not have exactly 10 digits matches nothing.
        /// The comparison runs in C# over all rows because stored NIPs may contain separators or a
        /// prefix. The reader is disposed on return, so the caller can run its UPDATE on the same
        /// connection.
        /// </summary>
        private static long[] FindContractorIdsByNip(SqliteConnection connection, string nip)
        {
            var normalized = new string((nip ?? string.Empty).Where(char.IsDigit).ToArray());
            if (normalized.Length != 10)
                return Array.Empty<long>();

            var ids = new List<long>();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT Id,NIP FROM Kontrahenci;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var value = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                if (new string(value.Where(char.IsDigit).ToArray()) == normalized)
                    ids.Add(reader.GetInt64(0));
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Deletes the contractor with this Id; an Id that does not exist changes nothing.
        /// </summary>
        public void DeleteKontrahent(long id)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Kontrahenci WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns catalog items sorted by name ignoring ASCII case. A missing unit reads as "szt"
        /// and a missing SKU as an empty string. Any nonzero CzyMagazynowy marks a warehouse item.
        /// </summary>
        public List<PozycjaKatalogowa> GetKatalogPozycji()
        {
            var lista = new List<PozycjaKatalogowa>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id,Nazwa,JednostkaMiary,CenaNetto,StawkaVat,DataModyfikacji,CzyMagazynowy,MagazynProduktId,Sku FROM KatalogPozycji ORDER BY Nazwa COLLATE NOCASE;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                lista.Add(new PozycjaKatalogowa
                {
                    Id = reader.GetInt64(0),
                    Nazwa = reader.GetString(1),
                    JednostkaMiary = reader.IsDBNull(2) ? "szt" : reader.GetString(2),
                    CenaNetto = reader.GetDecimal(3),
                    StawkaVat = reader.GetDecimal(4),
                    DataModyfikacji = DateTime.Parse(reader.GetString(5), CultureInfo.InvariantCulture),
                    IsWarehouseItem = !reader.IsDBNull(6) && reader.GetInt64(6) != 0L,
                    WarehouseProductId = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                    Sku = reader.IsDBNull(8) ? "" : reader.GetString(8)
                });
            }
            return lista;
        }

        /// <summary>
        /// Inserts when Id is 0 and otherwise updates the row with that Id, always stamping the
        /// current local time. Nazwa and JednostkaMiary must be non-null for Trim, while a null Sku
        /// is stored as an empty string.
        /// </summary>
        public void SavePozycjaKatalogowa(PozycjaKatalogowa item)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = item.Id == 0
                ? "INSERT INTO KatalogPozycji(Nazwa,JednostkaMiary,CenaNetto,StawkaVat,DataModyfikacji,CzyMagazynowy,MagazynProduktId,Sku) VALUES(@n,@j,@c,@v,@d,@m,@mp,@sku)"
                : "UPDATE KatalogPozycji SET Nazwa=@n,JednostkaMiary=@j,CenaNetto=@c,StawkaVat=@v,DataModyfikacji=@d,CzyMagazynowy=@m,MagazynProduktId=@mp,Sku=@sku WHERE Id=@id";
            cmd.Parameters.AddWithValue("@n", item.Nazwa.Trim());
            cmd.Parameters.AddWithValue("@j", item.JednostkaMiary.Trim());
            cmd.Parameters.AddWithValue("@c", item.CenaNetto);
            cmd.Parameters.AddWithValue("@v", item.StawkaVat);
            cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@m", item.IsWarehouseItem ? 1 : 0);
            // The cast to object lets ?? combine a nullable long with DBNull, so a missing
            // warehouse product is stored as NULL.
            cmd.Parameters.AddWithValue("@mp", (object?)item.WarehouseProductId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sku", item.Sku ?? "");
            cmd.Parameters.AddWithValue("@id", item.Id);
            cmd.ExecuteNonQuery();
        }

        public void DeletePozycjaKatalogowa(long id)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM KatalogPozycji WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces the paid amount rather than adding to it, and stamps the payment date with the
        /// current local time. The amount passed must already be the running total.
        /// </summary>
        public void SetPayment(long invoiceId, decimal amount)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Faktury SET KwotaZaplacona=@amount, DataOstatniejWplaty=@date WHERE Id=@id";
            cmd.Parameters.AddWithValue("@amount", amount);
            cmd.Parameters.AddWithValue("@date", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@id", invoiceId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Turns a NULL date into DateTime.MinValue. Any other value must be exactly yyyy-MM-dd, so
        /// a stored value that includes a time part makes ParseExact throw a FormatException.
        /// </summary>
        private DateTime ParseDate(SqliteDataReader reader, int index) =>
            reader.IsDBNull(index)
                ? DateTime.MinValue
                : DateTime.ParseExact(reader.GetString(index), "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
