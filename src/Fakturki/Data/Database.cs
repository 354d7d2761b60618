/*
 * Owns one SQLite database file, either the active company's file or a given path. The constructor
 * builds the connection string, creates the folder, may take a backup, and then calls Initialize
 * to create or upgrade the schema. Initialize creates missing tables, adds columns that older
 * files lack and runs a status update; each step checks what already exists, so it can run every
 * time the database is opened. Reset and Clear wipe all data or one area and leave a usable schema
 * behind. The email-history methods write and read HistoriaEmail rows, each on its own short-lived
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Fakturki.Models;

namespace Fakturki.Data
{
    public partial class Database
    {
        /// <summary>
        /// Holds only "Data Source=" followed by the file path. Reset and the constructor recover
        /// the path by removing that prefix, so adding more keywords here would break that step.
        /// </summary>
        private readonly string ConnectionString;

        /// <summary>
        /// Builds the connection string, makes sure the folder exists, then upgrades the schema
        /// through Initialize, so a new instance is ready to use as soon as it is constructed.
        /// </summary>
        public Database(string databasePath = null)
        {
            // The flag is true for null, empty or whitespace, and only then does the pre-migration
            // backup run. An explicit path never triggers it.
            bool usingActiveCompany = string.IsNullOrWhiteSpace(databasePath);
            // ??= replaces only null, so the active company's path from CompanyManager is used
            // when no path was passed.
            databasePath ??= PrinoNex.Models.CompanyManager.ActiveDatabasePath;

            ConnectionString =
                $"Data Source={databasePath}";

            // For a bare file name GetDirectoryName returns an empty string. Then no folder is
            // created and the file is opened relative to the working directory.
            string folder =
                System.IO.Path.GetDirectoryName(
                    ConnectionString.Replace("Data Source=", ""));

            if (!string.IsNullOrEmpty(folder) &&
                !System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);

            if (usingActiveCompany)
            {
                // This must run before Initialize, because Initialize creates the Koszty table and
                // the backup looks for that table to decide whether it is still needed.
                CreateBackupBeforeCostsMigration(databasePath);
            }

            Initialize();
        }

        /// <summary>
        /// Copies the database into the active backup folder once, when the file exists but has no
        /// Koszty table yet. After Initialize has created Koszty, later starts find the table and
        /// skip the copy.
        /// </summary>
        private static void CreateBackupBeforeCostsMigration(string databasePath)
        {
            // A missing file means a brand-new database with nothing to back up.
            if (!System.IO.File.Exists(databasePath))
            {
                return;
            }

            // Opened read-only so that this check can neither create the file nor change it.
            using (var checkConnection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly"))
            {
                checkConnection.Open();
                using var command = checkConnection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Koszty';";
                if (Convert.ToInt64(command.ExecuteScalar()) > 0)
                {
                    return;
                }
            }

            System.IO.Directory.CreateDirectory(PrinoNex.Models.CompanyManager.ActiveBackupFolder);
            // The millisecond timestamp in the file name keeps two backups taken in quick
            // succession from overwriting each other.
            string backupPath = System.IO.Path.Combine(
                PrinoNex.Models.CompanyManager.ActiveBackupFolder,
                $"faktury_przed_modulem_kosztow_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db");

            using var source = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly");
            using var target = new SqliteConnection($"Data Source={backupPath}");
            source.Open();
            target.Open();
            // BackupDatabase uses SQLite's online backup, which copies the pages of the source
            // database into the target file.
            source.BackupDatabase(target);
        }

        /// <summary>
        /// Deletes the database file with its WAL and shared-memory side files, then rebuilds an
        /// empty schema. All data is lost.
        /// </summary>
        public void Reset()
        {
            string path =
                ConnectionString.Replace("Data Source=", "");

            // Pooled connections keep the file open, so the pools are cleared before the deletes.
            // Otherwise deleting could fail while a handle is held.
            SqliteConnection.ClearAllPools();

            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);

            // In WAL mode, set by Initialize, recent changes can live in the -wal file. If only
            // the main file were deleted, a leftover -wal could later be replayed into the new
            // database.
            if (System.IO.File.Exists(path + "-wal"))
                System.IO.File.Delete(path + "-wal");

            if (System.IO.File.Exists(path + "-shm"))
                System.IO.File.Delete(path + "-shm");

            // Recreates the tables on a new file and switches WAL mode back on.
            Initialize();
        }

        /// <summary>
        /// Empties one area of data inside a single transaction. The script for the chosen scope
        /// runs as one batch and is committed only after every statement has succeeded.
        /// </summary>
        public void Clear(DataScope scope)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            using var transaction = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = transaction;
            // An unknown scope throws before anything runs, and the transaction is disposed
            // without a commit, so nothing changes.
            cmd.CommandText = scope switch
            {
                // Purchase-sale links and settlement rows go with the invoices; packaging notes stay
                // as documents of their own, keeping the invoice number as text.
                DataScope.Invoices => @"
                    DELETE FROM HistoriaEmail;
                    DELETE FROM WysylkiKsef;
                    DELETE FROM PowiazaniaZakupSprzedaz;
                    DELETE FROM DodatkoweRozliczeniaFaktur;
                    UPDATE NotyOpakowaniowe SET FakturaId=NULL;
                    DELETE FROM Pozycje;
                    DELETE FROM Faktury;
                    DELETE FROM sqlite_sequence WHERE name IN ('HistoriaEmail','Pozycje','Faktury');",
                DataScope.Contractors => @"
                    DELETE FROM Kontrahenci;
                    DELETE FROM sqlite_sequence WHERE name='Kontrahenci';",
                DataScope.Catalog => @"
                    DELETE FROM KatalogPozycji;
                    DELETE FROM sqlite_sequence WHERE name='KatalogPozycji';",
                _ => throw new ArgumentOutOfRangeException(nameof(scope))
            };
            // Deleting the sqlite_sequence rows resets the AUTOINCREMENT counters, so new rows in
            // the cleared tables get ids starting again at 1.
            cmd.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Builds or upgrades the schema in three steps: create missing tables, add missing
        /// columns, then adjust existing Koszty rows. Each step leaves existing data in place and
        /// can be repeated.
        /// </summary>
        private void Initialize()
        {
            using var conn =
                new SqliteConnection(ConnectionString);

            conn.Open();

            using (var pragma = conn.CreateCommand())
            {
                // journal_mode=WAL is stored in the database file and stays on for later
                // connections. busy_timeout (5000 ms of waiting on a lock) and synchronous apply
                // only to this connection.
                pragma.CommandText =
                    "PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000; PRAGMA synchronous = NORMAL;";
                pragma.ExecuteNonQuery();
            }

            var cmd = conn.CreateCommand();

            cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS Faktury (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Numer TEXT NOT NULL,
                DataWystawienia TEXT NOT NULL,
                MiejsceWystawienia TEXT,
                DataSprzedazy TEXT,
                TerminPlatnosci TEXT,
                RodzajPlatnosci TEXT,
                MetodaKasowa INTEGER NOT NULL DEFAULT 0,
                Samofakturowanie INTEGER NOT NULL DEFAULT 0,
                OdwrotneObciazenie INTEGER NOT NULL DEFAULT 0,
                MechanizmPodzielonejPlatnosci INTEGER NOT NULL DEFAULT 0,
                ProceduraTrojstronnaUproszczona INTEGER NOT NULL DEFAULT 0,
                PodstawaZwolnieniaVat TEXT,
                ProceduraMarzy TEXT,

                SprzedawcaNazwa TEXT,
                SprzedawcaNIP TEXT,
                SprzedawcaAdres TEXT,
                SprzedawcaBank TEXT,
                SprzedawcaKonto TEXT,

                NabywcaNazwa TEXT,
                NabywcaNIP TEXT,
                NabywcaAdres TEXT,

                SumaNetto REAL,
                SumaVat REAL,
                SumaBrutto REAL,
                WartoscOpakowanWydanych REAL,
                WartoscOpakowanZwroconych REAL,
                OpisOpakowan TEXT,
                RazemDoZaplaty REAL,
                NumerKSeF TEXT,
                UpoPath TEXT,
                DataAkceptacjiKSeF TEXT,
                CzyKorekta INTEGER DEFAULT 0,
                NumerFakturyKorygowanej TEXT,
                PowodKorekty TEXT,
                OpisZmianFormalnych TEXT,
                FakturaKorygowanaId INTEGER,
                DataWystawieniaFakturyKorygowanej TEXT,
                NumerKsefFakturyKorygowanej TEXT,
                CzyKorektaDanychNabywcy INTEGER DEFAULT 0,
                NabywcaNazwaPrzedKorekta TEXT,
                NabywcaNipPrzedKorekta TEXT,
                NabywcaAdresPrzedKorekta TEXT,
                WartoscOpakowanWydanychPrzedKorekta REAL,
                WartoscOpakowanZwroconychPrzedKorekta REAL,
                PdfTemplate TEXT NOT NULL DEFAULT 'Classic',
                ShowPaymentQrCode INTEGER NOT NULL DEFAULT 1,
                Waluta TEXT NOT NULL DEFAULT 'PLN',
                KursWaluty REAL NOT NULL DEFAULT 1,
                DataKursuWaluty TEXT,
                NumerTabeliKursowej TEXT
            );

            CREATE TABLE IF NOT EXISTS Pozycje (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FakturaId INTEGER,
                Nazwa TEXT,
                Ilosc REAL,
                CenaNetto REAL,
                StawkaVat REAL,
                KodStawkiVat TEXT,
                KodStawkiVatPrzedKorekta TEXT,
                KodStawkiVatPoKorekcie TEXT,
                JednostkaMiary TEXT DEFAULT 'szt',
                IloscPrzedKorekta REAL,
                CenaNettoPrzedKorekta REAL,
                IloscPoKorekcie REAL,
                CenaNettoPoKorekcie REAL,
                FOREIGN KEY(FakturaId) REFERENCES Faktury(Id)
            );
            CREATE TABLE IF NOT EXISTS FakturyKsef (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,

                KsefNumber TEXT NOT NULL UNIQUE,
                InvoiceNumber TEXT,

                IssueDate TEXT,
                InvoicingDate TEXT,

                SellerNip TEXT,
                SellerName TEXT,

                BuyerNip TEXT,
                BuyerName TEXT,

                NetAmount REAL,
                VatAmount REAL,
                GrossAmount REAL,

                Currency TEXT,
                InvoiceType TEXT,

                InvoiceHash TEXT,
                Kierunek TEXT,
                DownloadDate TEXT,
                XmlContent TEXT
            );
            CREATE TABLE IF NOT EXISTS DodatkoweRozliczeniaFaktur (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FakturaId INTEGER NOT NULL,
                Stan TEXT NOT NULL DEFAULT 'Po',
                Rodzaj TEXT NOT NULL,
                Powod TEXT NOT NULL,
                Kwota REAL NOT NULL,
                FOREIGN KEY(FakturaId) REFERENCES Faktury(Id) ON DELETE CASCADE
            );
            CREATE TABLE IF NOT EXISTS NotyOpakowaniowe (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Numer TEXT NOT NULL UNIQUE,
                DataWystawienia TEXT NOT NULL,
                FakturaId INTEGER,
                NumerFaktury TEXT,
                WystawcaNazwa TEXT, WystawcaNip TEXT, WystawcaAdres TEXT,
                OdbiorcaNazwa TEXT, OdbiorcaNip TEXT, OdbiorcaAdres TEXT,
                Uwagi TEXT,
                FOREIGN KEY(FakturaId) REFERENCES Faktury(Id)
            );
            CREATE TABLE IF NOT EXISTS PozycjeNotOpakowaniowych (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                NotaId INTEGER NOT NULL,
                RodzajOperacji TEXT NOT NULL,
                RodzajOpakowania TEXT NOT NULL,
                Pojemnosc TEXT,
                Ilosc REAL NOT NULL,
                KaucjaJednostkowa REAL NOT NULL,
                FOREIGN KEY(NotaId) REFERENCES NotyOpakowaniowe(Id) ON DELETE CASCADE
            );
            CREATE TABLE IF NOT EXISTS Koszty (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FakturaKsefId INTEGER NOT NULL UNIQUE,
                Kategoria TEXT NOT NULL DEFAULT 'Nieprzypisany',
                Status TEXT NOT NULL DEFAULT 'Do sprawdzenia',
                ProcentKosztu REAL NOT NULL DEFAULT 100,
                ProcentOdliczeniaVat REAL NOT NULL DEFAULT 100,
                CzyOplacony INTEGER NOT NULL DEFAULT 0,
                DataPlatnosci TEXT,
                Notatka TEXT,
                CzyNowa INTEGER NOT NULL DEFAULT 0,
                DataModyfikacji TEXT NOT NULL,
                FOREIGN KEY(FakturaKsefId) REFERENCES FakturyKsef(Id)
            );
            CREATE TABLE IF NOT EXISTS KosztPozycjeManualne (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FakturaKsefId INTEGER NOT NULL,
                Nazwa TEXT NOT NULL,
                Ilosc REAL NOT NULL,
                Jednostka TEXT NOT NULL DEFAULT 'szt',
                CenaNetto REAL NOT NULL,
                StawkaVat REAL NOT NULL,
                Sku TEXT NOT NULL DEFAULT '',
                FOREIGN KEY(FakturaKsefId) REFERENCES FakturyKsef(Id)
            );
            CREATE TABLE IF NOT EXISTS RegulyKosztow (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SprzedawcaNip TEXT NOT NULL UNIQUE,
                SprzedawcaNazwa TEXT NOT NULL DEFAULT '',
                Kategoria TEXT NOT NULL,
                ProcentKosztu REAL NOT NULL DEFAULT 0,
                ProcentOdliczeniaVat REAL NOT NULL DEFAULT 0,
                DataModyfikacji TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS PowiazaniaZakupSprzedaz (
                FakturaZakupowaId INTEGER NOT NULL,
                FakturaSprzedazowaId INTEGER NOT NULL,
                Utworzono TEXT NOT NULL,
                KwotaNetto REAL NOT NULL DEFAULT 0,
                KwotaBrutto REAL NOT NULL DEFAULT 0,
                PRIMARY KEY(FakturaZakupowaId, FakturaSprzedazowaId),
                FOREIGN KEY(FakturaZakupowaId) REFERENCES FakturyKsef(Id),
                FOREIGN KEY(FakturaSprzedazowaId) REFERENCES Faktury(Id)
            );

            CREATE TABLE IF NOT EXISTS Kontrahenci (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Nazwa TEXT NOT NULL,
                NIP TEXT,
                Adres TEXT,
                Telefon TEXT,
                Email TEXT,
                OsobaKontaktowa TEXT,
                Notatka TEXT,
                DataModyfikacji TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS KatalogPozycji (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Nazwa TEXT NOT NULL,
                JednostkaMiary TEXT,
                CenaNetto REAL NOT NULL DEFAULT 0,
                StawkaVat REAL NOT NULL DEFAULT 23,
                DataModyfikacji TEXT NOT NULL,
                CzyMagazynowy INTEGER NOT NULL DEFAULT 0,
                MagazynProduktId INTEGER,
                Sku TEXT NOT NULL DEFAULT ''
            );
            CREATE TABLE IF NOT EXISTS HistoriaEmail (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FakturaId INTEGER NOT NULL,
                NumerFaktury TEXT NOT NULL,
                Odbiorca TEXT NOT NULL,
                Temat TEXT NOT NULL,
                SciezkaZalacznika TEXT,
                TypWiadomosci TEXT NOT NULL DEFAULT 'Faktura',
                Status TEXT NOT NULL,
                Blad TEXT,
                DataWyslania TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_HistoriaEmail_FakturaId_DataWyslania
                ON HistoriaEmail(FakturaId, DataWyslania DESC);
            CREATE TABLE IF NOT EXISTS WysylkiKsef (
                FakturaId INTEGER PRIMARY KEY,
                Status TEXT NOT NULL,
                NumerSesji TEXT,
                NumerReferencyjnyFaktury TEXT,
                HashFaktury TEXT,
                SciezkaXml TEXT,
                OstatniBlad TEXT,
                DataWyslania TEXT NOT NULL,
                DataOstatniegoSprawdzenia TEXT,
                TrybOffline INTEGER NOT NULL DEFAULT 0,
                KodIICertyfikatu TEXT,
                OdciskCertyfikatuOffline TEXT,
                TerminWysylkiOffline TEXT,
                LiczbaProb INTEGER NOT NULL DEFAULT 0,
                NastepnaProba TEXT,
                FOREIGN KEY(FakturaId) REFERENCES Faktury(Id)
            );
            CREATE INDEX IF NOT EXISTS IX_WysylkiKsef_Status ON WysylkiKsef(Status);
            ";

            // The whole script is one command, run as a batch.
            cmd.ExecuteNonQuery();

            // CREATE TABLE IF NOT EXISTS never changes a table that already exists, so older files
            // get their new columns here. Some columns, such as KwotaZaplacona, Uwagi and
            // DataOstatniejWplaty, appear only in these calls, so fresh databases also get them
            // here.
            EnsureColumn(conn, "SprzedawcaBank", "TEXT");
            EnsureColumn(conn, "SprzedawcaKonto", "TEXT");
            EnsureColumn(conn, "DataSprzedazy", "TEXT");
            EnsureColumn(conn, "TerminPlatnosci", "TEXT");
            EnsureColumn(conn, "RodzajPlatnosci", "TEXT");
            EnsureColumn(conn, "MetodaKasowa", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(conn, "Samofakturowanie", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(conn, "OdwrotneObciazenie", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(conn, "MechanizmPodzielonejPlatnosci", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(conn, "ProceduraTrojstronnaUproszczona", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(conn, "PodstawaZwolnieniaVat", "TEXT");
            EnsureColumn(conn, "ProceduraMarzy", "TEXT");
            EnsureColumn(conn, "UpoPath", "TEXT");
            EnsureColumn(conn, "DataAkceptacjiKSeF", "TEXT");
            EnsureColumn(conn, "CzyKorekta", "INTEGER DEFAULT 0");
            EnsureColumn(conn, "NumerFakturyKorygowanej", "TEXT");
            EnsureColumn(conn, "PowodKorekty", "TEXT");
            EnsureColumn(conn, "OpisZmianFormalnych", "TEXT");
            EnsureColumn(conn, "FakturaKorygowanaId", "INTEGER");
            EnsureColumn(conn, "DataWystawieniaFakturyKorygowanej", "TEXT");
            EnsureColumn(conn, "NumerKsefFakturyKorygowanej", "TEXT");
            EnsureColumn(conn, "CzyKorektaDanychNabywcy", "INTEGER DEFAULT 0");
            EnsureColumn(conn, "NabywcaNazwaPrzedKorekta", "TEXT");
            EnsureColumn(conn, "NabywcaNipPrzedKorekta", "TEXT");
            EnsureColumn(conn, "NabywcaAdresPrzedKorekta", "TEXT");
            EnsureColumn(conn, "WartoscOpakowanWydanychPrzedKorekta", "REAL");
            EnsureColumn(conn, "WartoscOpakowanZwroconychPrzedKorekta", "REAL");
            // Columns added with NOT NULL carry a DEFAULT, which SQLite requires for ADD COLUMN
            // and which also fills existing rows, for example 0 for KwotaZaplacona.
            EnsureColumn(conn, "KwotaZaplacona", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(conn, "Uwagi", "TEXT");
            EnsureColumn(conn, "DataOstatniejWplaty", "TEXT");
            EnsureColumn(conn, "PdfTemplate", "TEXT NOT NULL DEFAULT 'Classic'");
            EnsureColumn(conn, "ShowPaymentQrCode", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(conn, "Waluta", "TEXT NOT NULL DEFAULT 'PLN'");
            EnsureColumn(conn, "KursWaluty", "REAL NOT NULL DEFAULT 1");
            EnsureColumn(conn, "DataKursuWaluty", "TEXT");
            EnsureColumn(conn, "NumerTabeliKursowej", "TEXT");
            EnsurePozycjaColumn(conn, "IloscPrzedKorekta", "REAL");
            EnsurePozycjaColumn(conn, "CenaNettoPrzedKorekta", "REAL");
            EnsurePozycjaColumn(conn, "IloscPoKorekcie", "REAL");
            EnsurePozycjaColumn(conn, "CenaNettoPoKorekcie", "REAL");
            EnsurePozycjaColumn(conn, "JednostkaMiary", "TEXT DEFAULT 'szt'");
            // CenaBrutto, TrybCeny and the gross-price columns before and after correction exist
            // only through these calls, so existing item rows start with 0 and 'Netto'.
            EnsurePozycjaColumn(conn, "CenaBrutto", "REAL NOT NULL DEFAULT 0");
            EnsurePozycjaColumn(conn, "TrybCeny", "TEXT NOT NULL DEFAULT 'Netto'");
            EnsurePozycjaColumn(conn, "CenaBruttoPrzedKorekta", "REAL NOT NULL DEFAULT 0");
            EnsurePozycjaColumn(conn, "CenaBruttoPoKorekcie", "REAL NOT NULL DEFAULT 0");
            EnsurePozycjaColumn(conn, "KodStawkiVat", "TEXT");
            EnsurePozycjaColumn(conn, "KodStawkiVatPrzedKorekta", "TEXT");
            EnsurePozycjaColumn(conn, "KodStawkiVatPoKorekcie", "TEXT");
            EnsureTableColumn(conn, "PowiazaniaZakupSprzedaz", "KwotaNetto", "REAL NOT NULL DEFAULT 0");
            EnsureTableColumn(conn, "PowiazaniaZakupSprzedaz", "KwotaBrutto", "REAL NOT NULL DEFAULT 0");
            EnsureTableColumn(conn, "Kontrahenci", "Telefon", "TEXT");
            EnsureTableColumn(conn, "Kontrahenci", "Email", "TEXT");
            EnsureTableColumn(conn, "Kontrahenci", "OsobaKontaktowa", "TEXT");
            EnsureTableColumn(conn, "Kontrahenci", "Notatka", "TEXT");
            // All VatStatus and Krs columns are added only here, never in the CREATE script, so
            // Kontrahenci reaches its full shape only after this step.
            EnsureTableColumn(conn, "Kontrahenci", "VatStatus", "TEXT");
            EnsureTableColumn(conn, "Kontrahenci", "VatStatusCheckedAt", "TEXT");
            EnsureTableColumn(conn, "Kontrahenci", "KrsNumber", "TEXT");
            EnsureTableColumn(conn, "Kontrahenci", "KrsRiskLevel", "TEXT NOT NULL DEFAULT 'NotChecked'");
            EnsureTableColumn(conn, "Kontrahenci", "KrsRiskDetails", "TEXT");
            EnsureTableColumn(conn, "Kontrahenci", "KrsRiskCheckedAt", "TEXT");
            EnsureTableColumn(conn, "FakturyKsef", "Kierunek", "TEXT");
            EnsureTableColumn(conn, "FakturyKsef", "XmlContent", "TEXT");
            EnsureTableColumn(conn, "Koszty", "CzyNowa", "INTEGER NOT NULL DEFAULT 0");
            EnsureTableColumn(conn, "HistoriaEmail", "TypWiadomosci", "TEXT NOT NULL DEFAULT 'Faktura'");
            EnsureTableColumn(conn, "KatalogPozycji", "CzyMagazynowy", "INTEGER NOT NULL DEFAULT 0");
            EnsureTableColumn(conn, "KatalogPozycji", "MagazynProduktId", "INTEGER");
            EnsureTableColumn(conn, "KatalogPozycji", "Sku", "TEXT NOT NULL DEFAULT ''");
            // Pozycje gets MagazynProduktId only here, next to the matching KatalogPozycji column
            // added just above.
            EnsurePozycjaColumn(conn, "MagazynProduktId", "INTEGER");
            EnsureTableColumn(conn, "WysylkiKsef", "TrybOffline", "INTEGER NOT NULL DEFAULT 0");
            EnsureTableColumn(conn, "WysylkiKsef", "KodIICertyfikatu", "TEXT");
            EnsureTableColumn(conn, "WysylkiKsef", "OdciskCertyfikatuOffline", "TEXT");
            EnsureTableColumn(conn, "WysylkiKsef", "TerminWysylkiOffline", "TEXT");
            EnsureTableColumn(conn, "WysylkiKsef", "LiczbaProb", "INTEGER NOT NULL DEFAULT 0");
            EnsureTableColumn(conn, "WysylkiKsef", "NastepnaProba", "TEXT");

            // Runs on every start, after the calls above have given an older FakturyKsef its
            // Kierunek column. It moves manual-cost rows still left at the old default status over
            // to 'Do klasyfikacji'.
            cmd.CommandText = @"
            UPDATE Koszty SET Status='Do klasyfikacji'
            WHERE Status='Do sprawdzenia' AND FakturaKsefId IN
                (SELECT Id FROM FakturyKsef WHERE Kierunek='KosztManualny');";
            // The update is idempotent: once rows have moved to 'Do klasyfikacji', they no longer
            // match the WHERE clause on later runs.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts one email-send record and writes the new row id back into history.Id.
        /// </summary>
        public void AddEmailHistory(EmailSendHistory history)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The INSERT and last_insert_rowid() run on the same fresh connection, so the id
            // returned belongs to this insert and not to one made by another connection.
            cmd.CommandText = @"
                INSERT INTO HistoriaEmail
                    (FakturaId, NumerFaktury, Odbiorca, Temat, SciezkaZalacznika, TypWiadomosci, Status, Blad, DataWyslania)
                VALUES
                    (@invoiceId, @number, @recipient, @subject, @attachment, @messageType, @status, @error, @sentAt);
                SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@invoiceId", history.InvoiceId);
            cmd.Parameters.AddWithValue("@number", history.InvoiceNumber ?? string.Empty);
            cmd.Parameters.AddWithValue("@recipient", history.Recipient ?? string.Empty);
            cmd.Parameters.AddWithValue("@subject", history.Subject ?? string.Empty);
            cmd.Parameters.AddWithValue("@attachment", history.AttachmentPath ?? string.Empty);
            // A missing message type is stored as 'Faktura', the same default the column and the
            // readers use.
            cmd.Parameters.AddWithValue("@messageType", history.MessageType ?? "Faktura");
            cmd.Parameters.AddWithValue("@status", history.Status ?? string.Empty);
            cmd.Parameters.AddWithValue("@error", history.ErrorMessage ?? string.Empty);
            // SentAt is stored as round-trip text so that ORDER BY DataWyslania sorts sends by
            // time, and the readers parse it back with RoundtripKind.
            cmd.Parameters.AddWithValue("@sentAt", history.SentAt.ToString("O", CultureInfo.InvariantCulture));
            // ExecuteScalar returns the first value of the first result set, which here comes from
            // the SELECT because the INSERT returns no rows.
            history.Id = Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Returns the most recent send for one invoice, or null when the invoice has no email
        /// history.
        /// </summary>
        public EmailSendHistory GetLatestEmailHistory(long invoiceId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Id DESC breaks ties between sends with the same DataWyslania text, so the row
            // inserted later wins. The FakturaId, DataWyslania DESC index serves this lookup.
            cmd.CommandText = @"
                SELECT Id, FakturaId, NumerFaktury, Odbiorca, Temat, SciezkaZalacznika, TypWiadomosci, Status, Blad, DataWyslania
                FROM HistoriaEmail
                WHERE FakturaId=@invoiceId
                ORDER BY DataWyslania DESC, Id DESC
                LIMIT 1;";
            cmd.Parameters.AddWithValue("@invoiceId", invoiceId);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            // Columns declared NOT NULL are read directly. The nullable ones fall back to empty
            // strings, and a NULL message type falls back to 'Faktura'.
            return new EmailSendHistory
            {
                Id = reader.GetInt64(0),
                InvoiceId = reader.GetInt64(1),
                InvoiceNumber = reader.GetString(2),
                Recipient = reader.GetString(3),
                Subject = reader.GetString(4),
                AttachmentPath = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                MessageType = reader.IsDBNull(6) ? "Faktura" : reader.GetString(6),
                Status = reader.GetString(7),
                ErrorMessage = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                SentAt = DateTime.Parse(reader.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            };
        }

        /// <summary>
        /// Returns every send for one invoice, newest first, using the same order and mapping as
        /// GetLatestEmailHistory. The list is empty when there are none.
        /// </summary>
        public List<EmailSendHistory> GetEmailHistory(long invoiceId)
        {
            var result = new List<EmailSendHistory>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT Id, FakturaId, NumerFaktury, Odbiorca, Temat, SciezkaZalacznika, TypWiadomosci, Status, Blad, DataWyslania
                FROM HistoriaEmail
                WHERE FakturaId=@invoiceId
                ORDER BY DataWyslania DESC, Id DESC;";
            cmd.Parameters.AddWithValue("@invoiceId", invoiceId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new EmailSendHistory
                {
                    Id = reader.GetInt64(0),
                    InvoiceId = reader.GetInt64(1),
                    InvoiceNumber = reader.GetString(2),
                    Recipient = reader.GetString(3),
                    Subject = reader.GetString(4),
                    AttachmentPath = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    MessageType = reader.IsDBNull(6) ? "Faktura" : reader.GetString(6),
                    Status = reader.GetString(7),
                    ErrorMessage = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                    SentAt = DateTime.Parse(reader.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                });
            }

            return result;
        }
    }
}
