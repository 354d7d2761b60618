/*
 * Reads and writes invoice data in SQLite. It loads one invoice with its line items and extra
 * settlements, records a KSeF acceptance, stores invoices downloaded from KSeF together with their
 * cost entries, and lists cost rules. Every public method opens its own connection from
 * ConnectionString and disposes it on return. Only SaveKsefPurchaseInvoices uses a transaction,
 * which it hands to the private SaveKsefInvoice overload so both of its commands join it. The
 * purchase import depends on SaveKsefInvoice upserting by KsefNumber, because the following cost
 * insert finds the stored row's Id through that same number.
 */
using Microsoft.Data.Sqlite;
using Fakturki.Models;

namespace Fakturki.Data
{
    public partial class Database
    {
        /// <summary>
        /// Builds the invoice in four steps on one connection: the header row, then a formal-change
        /// description filled in for older corrections, then the line items, then the extra
        /// settlements. It throws when no row has the given id.
        /// </summary>
        public Faktura GetFakturaById(long id)
        {
            // The connection stays open until the method returns, so all four queries and their
            // readers share it.
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();


            // 1. Pobieramy fakturę
            var cmd = conn.CreateCommand();

            // The reader below addresses columns by position (0 to 44), so the order of this list
            // must match the indexes used in the initializer. A column inserted in the middle
            // shifts every later index.
            cmd.CommandText = @"
                SELECT
                    Numer,
                    DataWystawienia,
                    MiejsceWystawienia,
                    DataSprzedazy,
                    TerminPlatnosci,
                    RodzajPlatnosci,

                    SprzedawcaNazwa,
                    SprzedawcaNIP,
                    SprzedawcaAdres,    
                    SprzedawcaBank,
                    SprzedawcaKonto,

                    NabywcaNazwa,
                    NabywcaNIP,
                    NabywcaAdres,

                    WartoscOpakowanWydanych,
                    WartoscOpakowanZwroconych,
                    OpisOpakowan,
                    NumerKSeF,

                    CzyKorekta,
                    NumerFakturyKorygowanej,
                    PowodKorekty,
                    FakturaKorygowanaId,
                    DataWystawieniaFakturyKorygowanej,
                    NumerKsefFakturyKorygowanej,
                    CzyKorektaDanychNabywcy,
                    NabywcaNazwaPrzedKorekta,
                    NabywcaNipPrzedKorekta,
                    NabywcaAdresPrzedKorekta,
                    WartoscOpakowanWydanychPrzedKorekta,
                    WartoscOpakowanZwroconychPrzedKorekta,
                    Uwagi,
                    MetodaKasowa,
                    Samofakturowanie,
                    OdwrotneObciazenie,
                    MechanizmPodzielonejPlatnosci,
                    ProceduraTrojstronnaUproszczona,
                    PodstawaZwolnieniaVat,
                    ProceduraMarzy,
                    PdfTemplate,
                    ShowPaymentQrCode,
                    OpisZmianFormalnych,
                    Waluta,
                    KursWaluty,
                    DataKursuWaluty,
                    NumerTabeliKursowej

                FROM Faktury
                WHERE Id=@id;
                ";

            // The id is bound as a parameter, so it is never spliced into the SQL text.
            cmd.Parameters.AddWithValue("@id", id);

            Faktura faktura;

            // The header reader lives in its own block, so it is closed before the history and
            // item commands run.
            using (var reader = cmd.ExecuteReader())
            {
                // A missing row throws instead of returning null, so callers always get a
                // populated invoice or an exception.
                if (!reader.Read())
                    throw new Exception("Faktura nie znaleziona");

                // Columns 0, 6 to 8 and 11 to 15 are read without a NULL check, so a NULL there
                // throws. Flags count as true only when the stored integer is exactly 1; a stored
                // 2 gives false. ShowPaymentQrCode is the exception: NULL gives true. Other NULL
                // defaults are "Classic", "PLN" and an exchange rate of 1.
                faktura = new Faktura
                {
                    Id = id,
                    Numer = reader.GetString(0),
                    DataWystawienia = ParseDate(reader, 1),
                    MiejsceWystawienia = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    DataSprzedazy = ParseDate(reader, 3),
                    TerminPlatnosci = ParseDate(reader, 4),
                    RodzajPlatnosci = reader.IsDBNull(5) ? "" : reader.GetString(5),

                    Sprzedawca = new Kontrahent
                    {
                        Nazwa = reader.GetString(6),
                        NIP = reader.GetString(7),
                        Adres = reader.GetString(8),
                        Bank = reader.IsDBNull(9) ? "" : reader.GetString(9),
                        Konto = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    },

                    Nabywca = new Kontrahent
                    {
                        Nazwa = reader.GetString(11),
                        NIP = reader.GetString(12),
                        Adres = reader.GetString(13)
                    },

                    WartoscOpakowanWydanych = reader.GetDecimal(14),
                    WartoscOpakowanZwroconych = reader.GetDecimal(15),
                    OpisOpakowan = reader.IsDBNull(16) ? "" : reader.GetString(16),
                    NumerKSeF = reader.IsDBNull(17) ? "" : reader.GetString(17),

                    CzyKorekta = !reader.IsDBNull(18) && reader.GetInt32(18) == 1,
                    NumerFakturyKorygowanej = reader.IsDBNull(19) ? "" : reader.GetString(19),
                    PowodKorekty = reader.IsDBNull(20) ? "" : reader.GetString(20),
                    FakturaKorygowanaId = reader.IsDBNull(21) ? null : reader.GetInt64(21),
                    DataWystawieniaFakturyKorygowanej = reader.IsDBNull(22) ? null : ParseDate(reader, 22),
                    NumerKsefFakturyKorygowanej = reader.IsDBNull(23) ? "" : reader.GetString(23),
                    CzyKorektaDanychNabywcy = !reader.IsDBNull(24) && reader.GetInt32(24) == 1,
                    NabywcaNazwaPrzedKorekta = reader.IsDBNull(25) ? "" : reader.GetString(25),
                    NabywcaNipPrzedKorekta = reader.IsDBNull(26) ? "" : reader.GetString(26),
                    NabywcaAdresPrzedKorekta = reader.IsDBNull(27) ? "" : reader.GetString(27),
                    WartoscOpakowanWydanychPrzedKorekta = reader.IsDBNull(28) ? 0 : reader.GetDecimal(28),
                    WartoscOpakowanZwroconychPrzedKorekta = reader.IsDBNull(29) ? 0 : reader.GetDecimal(29),
                    Uwagi = reader.IsDBNull(30) ? null : reader.GetString(30),
                    MetodaKasowa = !reader.IsDBNull(31) && reader.GetInt32(31) == 1,
                    Samofakturowanie = !reader.IsDBNull(32) && reader.GetInt32(32) == 1,
                    OdwrotneObciazenie = !reader.IsDBNull(33) && reader.GetInt32(33) == 1,
                    MechanizmPodzielonejPlatnosci = !reader.IsDBNull(34) && reader.GetInt32(34) == 1,
                    ProceduraTrojstronnaUproszczona = !reader.IsDBNull(35) && reader.GetInt32(35) == 1,
                    PodstawaZwolnieniaVat = reader.IsDBNull(36) ? "" : reader.GetString(36),
                    ProceduraMarzy = reader.IsDBNull(37) ? "" : reader.GetString(37),
                    PdfTemplate = reader.IsDBNull(38) ? "Classic" : reader.GetString(38),
                    ShowPaymentQrCode = reader.IsDBNull(39) || reader.GetInt32(39) == 1,
                    OpisZmianFormalnych = reader.IsDBNull(40) ? "" : reader.GetString(40),
                    Waluta = reader.IsDBNull(41) ? "PLN" : reader.GetString(41),
                    KursWaluty = reader.IsDBNull(42) ? 1m : reader.GetDecimal(42),
                    DataKursuWaluty = reader.IsDBNull(43) ? null : ParseDate(reader, 43),
                    NumerTabeliKursowej = reader.IsDBNull(44) ? "" : reader.GetString(44),

                    Pozycje = [],
                };

            }
            // 2. Uzupełniamy OpisZmianFormalnych dla faktur historycznych —
            //    porównujemy z ostatnią wcześniejszą korektą tej samej faktury
            //    (lub z fakturą oryginalną, gdy takiej korekty nie ma).
            if (faktura.CzyKorekta && !faktura.CzyKorektaDanychNabywcy && string.IsNullOrWhiteSpace(faktura.OpisZmianFormalnych) && faktura.FakturaKorygowanaId.HasValue)
            {                
                // This runs only for a correction that is not a buyer-data correction, has an
                // empty stored description and has a known corrected-invoice id. The description
                // it builds is set on the returned object only and is never written back to
                // Faktury.
                using var historyCmd = conn.CreateCommand();
                // The subquery finds the latest earlier correction of the same original invoice.
                // "Earlier" means a smaller Id, and candidates are ranked by issue date and then
                // Id. If there is none, COALESCE falls back to the original itself. Example:
                // original 10 with corrections 12 and 15 both pointing to 10. Loading 15 compares
                // it with 12, while loading 12 finds nothing below 12 and compares it with 10.
                historyCmd.CommandText = @"
                        SELECT MetodaKasowa, Samofakturowanie, OdwrotneObciazenie,
                               MechanizmPodzielonejPlatnosci, ProceduraTrojstronnaUproszczona,
                               PodstawaZwolnieniaVat, ProceduraMarzy
                        FROM Faktury
                        WHERE Id = COALESCE(
                            (SELECT Id FROM Faktury
                             WHERE CzyKorekta=1
                               AND FakturaKorygowanaId=@originalId
                               AND Id < @currentId
                             ORDER BY date(DataWystawienia) DESC, Id DESC
                             LIMIT 1),
                            @originalId);";

                historyCmd.Parameters.AddWithValue("@originalId", faktura.FakturaKorygowanaId.Value);
                historyCmd.Parameters.AddWithValue("@currentId", faktura.Id);

                using var hr = historyCmd.ExecuteReader();
                // If the compared row no longer exists, no row comes back and the description
                // stays empty.
                if (hr.Read())
                {
                    // Only these seven flag and procedure fields are filled; every other property
                    // of previous keeps its default value.
                    var previous = new Faktura
                    {
                        MetodaKasowa = !hr.IsDBNull(0) && hr.GetInt32(0) == 1,
                        Samofakturowanie = !hr.IsDBNull(1) && hr.GetInt32(1) == 1,
                        OdwrotneObciazenie = !hr.IsDBNull(2) && hr.GetInt32(2) == 1,
                        MechanizmPodzielonejPlatnosci = !hr.IsDBNull(3) && hr.GetInt32(3) == 1,
                        ProceduraTrojstronnaUproszczona = !hr.IsDBNull(4) && hr.GetInt32(4) == 1,
                        PodstawaZwolnieniaVat = hr.IsDBNull(5) ? "" : hr.GetString(5),
                        ProceduraMarzy = hr.IsDBNull(6) ? "" : hr.GetString(6)
                    };
                    // The previous state and this invoice are passed in that order.
                    faktura.OpisZmianFormalnych = FormalCorrectionFormatter.Build(previous, faktura);
                }
            }
            

            // 3. POZYCJE
            using var itemCmd = conn.CreateCommand();
            // There is no ORDER BY, so items come back in whatever order SQLite returns them.
            // Columns 0 to 3 are read without NULL checks and throw if empty.
            itemCmd.CommandText = @"
                    SELECT Nazwa, Ilosc, CenaNetto, StawkaVat,
                        IloscPrzedKorekta, CenaNettoPrzedKorekta, IloscPoKorekcie, CenaNettoPoKorekcie
                        ,JednostkaMiary, CenaBrutto, TrybCeny, CenaBruttoPrzedKorekta, CenaBruttoPoKorekcie, MagazynProduktId, KodStawkiVat, KodStawkiVatPrzedKorekta, KodStawkiVatPoKorekcie
                    FROM Pozycje
                    WHERE FakturaId = @id;
                ";
            itemCmd.Parameters.AddWithValue("@id", id);
            using var itemsReader = itemCmd.ExecuteReader();
            while (itemsReader.Read())
            {
                // NULLs fall back to 0 for the before and after correction values, "szt" for the
                // unit, "Netto" for the price mode and an empty VAT code. MagazynProduktId maps to
                // WarehouseProductId.
                faktura.Pozycje.Add(new PozycjaFaktury
                {
                    Nazwa = itemsReader.GetString(0),
                    Ilosc = itemsReader.GetDecimal(1),
                    CenaNetto = itemsReader.GetDecimal(2),
                    StawkaVat = itemsReader.GetDecimal(3),
                    IloscPrzedKorekta = itemsReader.IsDBNull(4) ? 0m : itemsReader.GetDecimal(4),
                    CenaNettoPrzedKorekta = itemsReader.IsDBNull(5) ? 0m : itemsReader.GetDecimal(5),
                    IloscPoKorekcie = itemsReader.IsDBNull(6) ? 0m : itemsReader.GetDecimal(6),
                    CenaNettoPoKorekcie = itemsReader.IsDBNull(7) ? 0m : itemsReader.GetDecimal(7),
                    JednostkaMiary = itemsReader.IsDBNull(8) ? "szt" : itemsReader.GetString(8),
                    CenaBrutto = itemsReader.IsDBNull(9) ? 0m : itemsReader.GetDecimal(9),
                    TrybCeny = itemsReader.IsDBNull(10) ? "Netto" : itemsReader.GetString(10),
                    CenaBruttoPrzedKorekta = itemsReader.IsDBNull(11) ? 0m : itemsReader.GetDecimal(11),
                    CenaBruttoPoKorekcie = itemsReader.IsDBNull(12) ? 0m : itemsReader.GetDecimal(12),
                    WarehouseProductId = itemsReader.IsDBNull(13) ? null : itemsReader.GetInt64(13),
                    KodStawkiVat = itemsReader.IsDBNull(14) ? string.Empty : itemsReader.GetString(14),
                    KodStawkiVatPrzedKorekta = itemsReader.IsDBNull(15) ? string.Empty : itemsReader.GetString(15),
                    KodStawkiVatPoKorekcie = itemsReader.IsDBNull(16) ? string.Empty : itemsReader.GetString(16)
                });
            }

            // 4. DODATKOWE ROZLICZENIA
            using var extraCmd = conn.CreateCommand();
            // Ordering by Id keeps each of the two settlement lists in insertion order.
            extraCmd.CommandText = @"SELECT Stan,Rodzaj,Powod,Kwota
                    FROM DodatkoweRozliczeniaFaktur WHERE FakturaId=@id ORDER BY Id;";
            extraCmd.Parameters.AddWithValue("@id", id);
            using var extraReader = extraCmd.ExecuteReader();
            while (extraReader.Read())
            {
                // A NULL Rodzaj defaults to "Obciążenie" and a NULL Kwota to 0.
                var p = new PozycjaDodatkowegoRozliczenia
                {
                    Rodzaj = extraReader.IsDBNull(1) ? "Obciążenie" : extraReader.GetString(1),
                    Powod = extraReader.IsDBNull(2) ? string.Empty : extraReader.GetString(2),
                    Kwota = extraReader.IsDBNull(3) ? 0m : extraReader.GetDecimal(3)
                };
                // Only a Stan of "Przed" (in any letter case) goes to the before-correction list.
                // Any other value, including NULL, goes to the current list.
                if (!extraReader.IsDBNull(0) && string.Equals(extraReader.GetString(0), "Przed", StringComparison.OrdinalIgnoreCase))
                    faktura.DodatkoweRozliczeniaPrzedKorekta.Add(p);
                else
                    faktura.DodatkoweRozliczenia.Add(p);
            }

            return faktura;
        }

        /// <summary>
        /// Runs two statements without a transaction. If the first succeeds and the second fails,
        /// the invoice row keeps its KSeF number but WysylkiKsef is not updated.
        /// </summary>
        public void UpdateKsefData(
        long fakturaId,
        string numerKSeF,
        string? upoPath)
        {
            using var conn =
                new SqliteConnection(ConnectionString);

            conn.Open();

            var cmd = conn.CreateCommand();

            cmd.CommandText = @"
                    UPDATE Faktury
                    SET 
                        NumerKSeF = @ksef,
                        UpoPath = @upo,
                        DataAkceptacjiKSeF = @data
                    WHERE Id = @id;
                ";

            cmd.Parameters.AddWithValue("@ksef", numerKSeF);
            // A null UPO path is stored as SQL NULL, because AddWithValue needs DBNull.Value
            // rather than null.
            cmd.Parameters.AddWithValue("@upo", upoPath ?? (object)DBNull.Value);
            // Uses local time without fractional seconds. The WysylkiKsef timestamp below uses a
            // different, round-trip format.
            cmd.Parameters.AddWithValue("@data", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@id", fakturaId);

            var rows = cmd.ExecuteNonQuery();
            // Throwing here, before the status insert, keeps WysylkiKsef from getting a row for an
            // invoice that does not exist.
            if (rows == 0)
                throw new Exception($"Nie znaleziono faktury o ID [{fakturaId}]");

            var statusCmd = conn.CreateCommand();
            // Upserts on FakturaId. A first acceptance inserts a row with empty session,
            // reference, hash and path fields. A repeat acceptance changes only Status,
            // OstatniBlad and DataOstatniegoSprawdzenia and keeps the original DataWyslania.
            statusCmd.CommandText = @"
                        INSERT INTO WysylkiKsef
                            (FakturaId, Status, NumerSesji, NumerReferencyjnyFaktury, HashFaktury,
                             SciezkaXml, OstatniBlad, DataWyslania, DataOstatniegoSprawdzenia)
                        VALUES (@id, 'Przyjęta', '', '', '', '', '', @now, @now)
                        ON CONFLICT(FakturaId) DO UPDATE SET
                            Status='Przyjęta', OstatniBlad='', DataOstatniegoSprawdzenia=@now;";
            statusCmd.Parameters.AddWithValue("@id", fakturaId);
            // The "O" format on local DateTime.Now includes fractional seconds and the UTC offset.
            // One value is bound to both @now placeholders.
            statusCmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            statusCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A standalone save outside any transaction; each statement commits on its own.
        /// </summary>
        public void SaveKsefInvoice(FakturaKsef faktura)
        {
            using var conn =
                new SqliteConnection(ConnectionString);

            conn.Open();
            SaveKsefInvoice(conn, null, faktura);
        }

        /// <summary>
        /// A null transaction leaves the command in autocommit mode. A non-null one must belong to
        /// the given connection.
        /// </summary>
        private static void SaveKsefInvoice(
            SqliteConnection connection,
            SqliteTransaction? transaction,
            FakturaKsef faktura)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // Upserts on KsefNumber. Downloading the same number again overwrites every listed
            // field, including DownloadDate, while the row keeps its Id. Cost rows linked through
            // FakturaKsefId therefore stay attached.
            cmd.CommandText = @"
                INSERT INTO FakturyKsef
                (KsefNumber, InvoiceNumber, IssueDate, InvoicingDate, SellerNip, SellerName,
                 BuyerNip, BuyerName, NetAmount, VatAmount, GrossAmount, Currency, InvoiceType,
                 InvoiceHash, Kierunek, DownloadDate)
                VALUES
                (@ksef, @invoice, @issue, @invoicing, @snip, @sname, @bnip, @bname,
                 @net, @vat, @gross, @currency, @type, @hash, @kierunek, @download)
                ON CONFLICT(KsefNumber) DO UPDATE SET
                    InvoiceNumber=excluded.InvoiceNumber,
                    IssueDate=excluded.IssueDate,
                    InvoicingDate=excluded.InvoicingDate,
                    SellerNip=excluded.SellerNip,
                    SellerName=excluded.SellerName,
                    BuyerNip=excluded.BuyerNip,
                    BuyerName=excluded.BuyerName,
                    NetAmount=excluded.NetAmount,
                    VatAmount=excluded.VatAmount,
                    GrossAmount=excluded.GrossAmount,
                    Currency=excluded.Currency,
                    InvoiceType=excluded.InvoiceType,
                    InvoiceHash=excluded.InvoiceHash,
                    Kierunek=excluded.Kierunek,
                    DownloadDate=excluded.DownloadDate;";

            cmd.Parameters.AddWithValue("@ksef", faktura.KsefNumber);
            cmd.Parameters.AddWithValue("@invoice", faktura.InvoiceNumber);
            // The issue date is stored date-only, while the invoicing date keeps its time of day.
            cmd.Parameters.AddWithValue("@issue", faktura.IssueDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@invoicing", faktura.InvoicingDate.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@snip", faktura.SellerNip);
            cmd.Parameters.AddWithValue("@sname", faktura.SellerName);
            cmd.Parameters.AddWithValue("@bnip", faktura.BuyerNip);
            cmd.Parameters.AddWithValue("@bname", faktura.BuyerName);
            cmd.Parameters.AddWithValue("@net", faktura.NetAmount);
            cmd.Parameters.AddWithValue("@vat", faktura.VatAmount);
            cmd.Parameters.AddWithValue("@gross", faktura.GrossAmount);
            cmd.Parameters.AddWithValue("@currency", faktura.Currency);
            cmd.Parameters.AddWithValue("@type", faktura.InvoiceType);
            cmd.Parameters.AddWithValue("@hash", faktura.InvoiceHash);
            cmd.Parameters.AddWithValue("@kierunek", faktura.Kierunek);
            // DownloadDate is the local time of this save, not a value from the invoice.
            cmd.Parameters.AddWithValue("@download", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// All invoices are saved in one transaction. An exception before Commit leaves it
        /// uncommitted, and disposing it rolls back the whole batch, so a partial import is never
        /// stored.
        /// </summary>
        public void SaveKsefPurchaseInvoices(IEnumerable<FakturaKsef> invoices)
        {
            using var conn =
                new SqliteConnection(ConnectionString);

            conn.Open();
            using SqliteTransaction transaction = conn.BeginTransaction();

            foreach (var faktura in invoices)
            {
                // Changes the caller's objects in place: every passed invoice comes out marked as
                // a purchase with a digits-only seller NIP.
                faktura.Kierunek = "Zakup";
                // Keeps only digits, for example "PL 123-456-78-90" becomes "1234567890", and a
                // null NIP becomes an empty string. The cost-rule join below compares NIPs by
                // exact string equality, so a rule matches only if its stored NIP equals this
                // digits-only form.
                faktura.SellerNip = new string((faktura.SellerNip ?? string.Empty)
                    .Where(char.IsDigit).ToArray());
                SaveKsefInvoice(conn, transaction, faktura);

                using var costCommand = conn.CreateCommand();
                costCommand.Transaction = transaction;
                // Reads back the Id of the invoice just upserted by its KSeF number. Without a
                // matching rule, the category becomes "Nieprzypisany" and both percentages 100,
                // and the entry starts unpaid, flagged as new and "Do sprawdzenia". OR IGNORE
                // turns a constraint conflict into a no-op instead of an error. If several rules
                // share one NIP, the join yields one candidate row per rule.
                costCommand.CommandText = @"
                    INSERT OR IGNORE INTO Koszty
                    (FakturaKsefId, Kategoria, Status, ProcentKosztu, ProcentOdliczeniaVat,
                     CzyOplacony, Notatka, CzyNowa, DataModyfikacji)
                    SELECT fk.Id,
                           COALESCE(r.Kategoria, 'Nieprzypisany'),
                           'Do sprawdzenia',
                            COALESCE(r.ProcentKosztu, 100),
                            COALESCE(r.ProcentOdliczeniaVat, 100),
                           0, '', 1, @modified
                    FROM FakturyKsef fk
                    LEFT JOIN RegulyKosztow r ON r.SprzedawcaNip=fk.SellerNip
                    WHERE fk.KsefNumber=@ksef;";
                costCommand.Parameters.AddWithValue("@ksef", faktura.KsefNumber);
                // The modification time is taken separately for each invoice, so entries in one
                // batch can differ by a second.
                costCommand.Parameters.AddWithValue("@modified", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                costCommand.ExecuteNonQuery();
            }

            // Nothing from the batch is visible to other connections until this commit.
            transaction.Commit();
        }

        /// <summary>
        /// Returns every cost rule, sorted by seller name ignoring letter case and then by NIP.
        /// With no rules the list is empty.
        /// </summary>
        public List<RegulaKosztu> GetRegulyKosztow()
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT Id, SprzedawcaNip, SprzedawcaNazwa, Kategoria,
                       ProcentKosztu, ProcentOdliczeniaVat, DataModyfikacji
                FROM RegulyKosztow
                ORDER BY SprzedawcaNazwa COLLATE NOCASE, SprzedawcaNip;";
            var result = new List<RegulaKosztu>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Id, NIP, category and both percentages must be non-NULL. A NULL modification
                // date becomes DateTime.MinValue. A date that cannot be parsed with the invariant
                // culture throws FormatException and aborts the whole listing.
                result.Add(new RegulaKosztu
                {
                    Id = reader.GetInt64(0),
                    SprzedawcaNip = reader.GetString(1),
                    SprzedawcaNazwa = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    Kategoria = reader.GetString(3),
                    ProcentKosztu = reader.GetDecimal(4),
                    ProcentOdliczeniaVat = reader.GetDecimal(5),
                    DataModyfikacji = reader.IsDBNull(6) ? DateTime.MinValue : DateTime.Parse(reader.GetString(6), System.Globalization.CultureInfo.InvariantCulture)
                });
            }
            return result;
        }
    }
}
