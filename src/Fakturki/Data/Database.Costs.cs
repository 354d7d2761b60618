/*
 * Reads and writes cost data in SQLite. This covers per-seller cost rules in RegulyKosztow, stored
 * KSeF invoice XML and metadata in FakturyKsef, the cost list joined from FakturyKsef and Koszty,
 * and manually entered purchase invoices whose lines go to KosztPozycjeManualne. Each public
 * method opens its own connection from ConnectionString, runs parameterized SQL and disposes the
 * connection before returning, so calls share nothing but the database. Dates are kept as text and
 * parsed back with the invariant culture. A manual purchase cost is written inside one
 * transaction: the FakturyKsef row comes first, because the Koszty row and the line rows need its
 * new id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Fakturki.Models;
using Microsoft.Data.Sqlite;

namespace Fakturki.Data;

public partial class Database
{
    /// <summary>
    /// Looks up the cost rule for a seller after reducing the NIP to its digits. For example, "PL
    /// 123-456-78-90" becomes "1234567890". Returns null when no digits remain or no rule row
    /// matches.
    /// </summary>
    public RegulaKosztu? GetRegulaKosztu(string sprzedawcaNip)
    {
        // A null NIP yields an empty string here rather than throwing, and the next check turns
        // that into a null result.
        string nip = new(sprzedawcaNip?.Where(char.IsDigit).ToArray() ?? []);
        if (string.IsNullOrWhiteSpace(nip)) return null;

        // LIMIT 1 only guards the read. The upsert in SaveRegulaKosztu targets SprzedawcaNip, so
        // SQLite needs a unique index on it and each NIP has at most one rule.
        const string sql = """
                SELECT Id, SprzedawcaNip, SprzedawcaNazwa, Kategoria,
                       ProcentKosztu, ProcentOdliczeniaVat, DataModyfikacji
                FROM RegulyKosztow WHERE SprzedawcaNip=@nip LIMIT 1;
                """;

        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteCommand cm = c.CreateCommand();
        cm.CommandText = sql;
        cm.Parameters.AddWithValue("@nip", nip);
        using SqliteDataReader r = cm.ExecuteReader();
        if (!r.Read()) return null;
        // SprzedawcaNazwa and DataModyfikacji tolerate NULL, falling back to empty and
        // DateTime.MinValue. Kategoria and both percentages are read directly.
        return new RegulaKosztu
        {
            Id = r.GetInt64(0),
            SprzedawcaNip = r.GetString(1),
            SprzedawcaNazwa = r.IsDBNull(2) ? string.Empty : r.GetString(2),
            Kategoria = r.GetString(3),
            ProcentKosztu = r.GetDecimal(4),
            ProcentOdliczeniaVat = r.GetDecimal(5),
            DataModyfikacji = r.IsDBNull(6)
                ? DateTime.MinValue
                : DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Inserts or replaces the rule for a seller, keyed by digit-only NIP, after validation.
    /// "123-456-78-90" passes with 10 digits, while "12345" throws ArgumentException. A blank
    /// category also throws, and so does either percentage outside 0 to 100; both ends are allowed.
    /// </summary>
    public void SaveRegulaKosztu(RegulaKosztu regula)
    {
        string nip = new(regula.SprzedawcaNip?.Where(char.IsDigit).ToArray() ?? []);
        if (nip.Length != 10)
            throw new ArgumentException("NIP reguły kosztu musi zawierać 10 cyfr.", nameof(regula));
        if (string.IsNullOrWhiteSpace(regula.Kategoria))
            throw new ArgumentException("Kategoria reguły kosztu jest wymagana.", nameof(regula));
        if (regula.ProcentKosztu is < 0 or > 100 ||
            regula.ProcentOdliczeniaVat is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(regula), "Procenty reguły muszą mieścić się od 0 do 100.");

        // On an existing NIP the row is updated in place, so its Id stays the same; regula.Id is
        // never read.
        const string sql = """
                INSERT INTO RegulyKosztow
                    (SprzedawcaNip, SprzedawcaNazwa, Kategoria, ProcentKosztu,
                     ProcentOdliczeniaVat, DataModyfikacji)
                VALUES (@nip, @name, @category, @cost, @vat, @modified)
                ON CONFLICT(SprzedawcaNip) DO UPDATE SET
                    SprzedawcaNazwa=excluded.SprzedawcaNazwa,
                    Kategoria=excluded.Kategoria,
                    ProcentKosztu=excluded.ProcentKosztu,
                    ProcentOdliczeniaVat=excluded.ProcentOdliczeniaVat,
                    DataModyfikacji=excluded.DataModyfikacji;
                """;
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteCommand cm = c.CreateCommand();
        cm.CommandText = sql;
        cm.Parameters.AddWithValue("@nip", nip);
        cm.Parameters.AddWithValue("@name", regula.SprzedawcaNazwa?.Trim() ?? string.Empty);
        cm.Parameters.AddWithValue("@category", regula.Kategoria.Trim());
        cm.Parameters.AddWithValue("@cost", regula.ProcentKosztu);
        cm.Parameters.AddWithValue("@vat", regula.ProcentOdliczeniaVat);
        // Local time in the same text form that GetRegulaKosztu parses back with DateTime.Parse.
        cm.Parameters.AddWithValue("@modified", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cm.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes a rule by row Id. An unknown id simply affects no rows and raises no error.
    /// </summary>
    public void DeleteRegulaKosztu(long id)
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteCommand cm = c.CreateCommand();
        cm.CommandText = "DELETE FROM RegulyKosztow WHERE Id=@id;";
        cm.Parameters.AddWithValue("@id", id);
        cm.ExecuteNonQuery();
    }


    /// <summary>
    /// Returns the stored XML text, or null when there is no row for the KSeF number or its
    /// XmlContent is NULL, as it is for manual costs.
    /// </summary>
    public string? GetKsefInvoiceXml(string ksefNumber)
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteCommand cm = c.CreateCommand();
        cm.CommandText = "SELECT XmlContent FROM FakturyKsef WHERE KsefNumber=@ksef LIMIT 1;";
        cm.Parameters.AddWithValue("@ksef", ksefNumber);
        object? result = cm.ExecuteScalar();
        return result is null || result == DBNull.Value ? null : Convert.ToString(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Loads the header fields of one stored invoice. NULL text columns become empty strings, and
    /// the two dates go through ParseDatabaseDate, so bad date text does not throw here.
    /// </summary>
    public FakturaKsef? GetKsefInvoiceMetadata(string ksefNumber)
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteCommand cm = c.CreateCommand();
        cm.CommandText = """
                SELECT KsefNumber, InvoiceNumber, IssueDate, InvoicingDate, SellerNip, SellerName,
                       InvoiceHash
                FROM FakturyKsef
                WHERE KsefNumber=@ksef
                LIMIT 1;
                """;
        cm.Parameters.AddWithValue("@ksef", ksefNumber);
        using SqliteDataReader r = cm.ExecuteReader();
        if (!r.Read()) return null;
        return new FakturaKsef
        {
            KsefNumber = r.IsDBNull(0) ? string.Empty : r.GetString(0),
            InvoiceNumber = r.IsDBNull(1) ? string.Empty : r.GetString(1),
            IssueDate = ParseDatabaseDate(r, 2),
            InvoicingDate = ParseDatabaseDate(r, 3),
            SellerNip = r.IsDBNull(4) ? string.Empty : r.GetString(4),
            SellerName = r.IsDBNull(5) ? string.Empty : r.GetString(5),
            InvoiceHash = r.IsDBNull(6) ? string.Empty : r.GetString(6)
        };
    }

    /// <summary>
    /// Lenient date reader. NULL or unparseable text yields DateTime.MinValue instead of an
    /// exception, and text without an offset is taken as local time. Surrounding and inner
    /// whitespace are accepted.
    /// </summary>
    private static DateTime ParseDatabaseDate(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return DateTime.MinValue;
        return DateTime.TryParse(reader.GetString(ordinal), CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeLocal | DateTimeStyles.AllowLeadingWhite |
                   DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite,
                   out DateTime value)
            ? value
            : DateTime.MinValue;
    }

    /// <summary>
    /// Attaches XML to an invoice row that must already exist. It only updates, so an unknown KSeF
    /// number changes zero rows and throws InvalidOperationException. Blank XML is refused before
    /// any database work.
    /// </summary>
    public void SaveKsefInvoiceXml(string ksefNumber, string xmlContent)
    {
        if (string.IsNullOrWhiteSpace(xmlContent))
            throw new ArgumentException("Treść XML faktury jest pusta.", nameof(xmlContent));
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteCommand cm = c.CreateCommand();
        cm.CommandText = "UPDATE FakturyKsef SET XmlContent=@xml WHERE KsefNumber=@ksef;";
        cm.Parameters.AddWithValue("@xml", xmlContent);
        cm.Parameters.AddWithValue("@ksef", ksefNumber);
        if (cm.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Nie znaleziono faktury KSeF do zapisania szczegółów XML.");
    }
    // KOSZTY — lista kosztów
    // ═══════════════════════════════════════════════════════════════════════

    public List<KosztListaItem> GetKoszty(DateTime? from = null, DateTime? to = null)
    {
        // The inner join lists only invoices that have a Koszty row. Both date bounds compare
        // calendar days of IssueDate and are inclusive. Sorting uses InvoicingDate, then
        // DownloadDate when that is empty, then IssueDate, newest first, with Id breaking ties.
        const string sql = """
                SELECT fk.Id, fk.KsefNumber, fk.InvoiceNumber, fk.IssueDate, fk.SellerNip,
                       fk.SellerName, fk.NetAmount, fk.VatAmount, fk.GrossAmount, fk.Currency,
                       k.Kategoria, k.Status, k.ProcentKosztu, k.ProcentOdliczeniaVat,
                       k.CzyOplacony, k.DataPlatnosci, k.Notatka,
                       fk.InvoicingDate, fk.DownloadDate, k.CzyNowa
                FROM FakturyKsef fk
                INNER JOIN Koszty k ON k.FakturaKsefId=fk.Id
                WHERE (@from IS NULL OR date(fk.IssueDate) >= date(@from))
                  AND (@to IS NULL OR date(fk.IssueDate) <= date(@to))
                ORDER BY datetime(COALESCE(NULLIF(fk.InvoicingDate, ''), NULLIF(fk.DownloadDate, ''), fk.IssueDate)) DESC,
                         fk.Id DESC;
                """;
        using SqliteConnection conn = new(ConnectionString);
        conn.Open();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // A missing bound is sent as NULL, which makes its "@x IS NULL" branch true, so that side
        // of the filter is off.
        cmd.Parameters.AddWithValue("@from", from.HasValue ? from.Value.ToString("yyyy-MM-dd") : DBNull.Value);
        cmd.Parameters.AddWithValue("@to", to.HasValue ? to.Value.ToString("yyyy-MM-dd") : DBNull.Value);
        List<KosztListaItem> list = [];
        using SqliteDataReader r = cmd.ExecuteReader();
        // Text dates here use DateTime.Parse, so non-NULL text it cannot read throws from the
        // whole call. The defaults are PLN, "Nieprzypisany", "Do sprawdzenia" and 0, and the two
        // flags count as true only for the value 1.
        while (r.Read())
            list.Add(new KosztListaItem
            {
                FakturaKsefId = r.GetInt32(0),
                KsefNumber = r.IsDBNull(1) ? "" : r.GetString(1),
                InvoiceNumber = r.IsDBNull(2) ? "" : r.GetString(2),
                IssueDate = r.IsDBNull(3) ? DateTime.MinValue : DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture),
                SellerNip = r.IsDBNull(4) ? "" : r.GetString(4),
                SellerName = r.IsDBNull(5) ? "" : r.GetString(5),
                NetAmount = r.IsDBNull(6) ? 0 : r.GetDecimal(6),
                VatAmount = r.IsDBNull(7) ? 0 : r.GetDecimal(7),
                GrossAmount = r.IsDBNull(8) ? 0 : r.GetDecimal(8),
                Currency = r.IsDBNull(9) ? "PLN" : r.GetString(9),
                Category = r.IsDBNull(10) ? "Nieprzypisany" : r.GetString(10),
                Status = r.IsDBNull(11) ? "Do sprawdzenia" : r.GetString(11),
                CostPercent = r.IsDBNull(12) ? 0 : r.GetDecimal(12),
                VatDeductionPercent = r.IsDBNull(13) ? 0 : r.GetDecimal(13),
                IsPaid = !r.IsDBNull(14) && r.GetInt32(14) == 1,
                PaymentDate = r.IsDBNull(15) ? null : DateTime.Parse(r.GetString(15), CultureInfo.InvariantCulture),
                Note = r.IsDBNull(16) ? "" : r.GetString(16),
                InvoicingDate = r.IsDBNull(17) ? DateTime.MinValue : DateTime.Parse(r.GetString(17), CultureInfo.InvariantCulture),
                DownloadDate = r.IsDBNull(18) ? DateTime.MinValue : DateTime.Parse(r.GetString(18), CultureInfo.InvariantCulture),
                IsNew = !r.IsDBNull(19) && r.GetInt32(19) == 1
            });
        return list;
    }

    /// <summary>
    /// Clears the new-item flag for one invoice's cost. The CzyNowa&lt;&gt;0 condition leaves rows
    /// that are already cleared untouched.
    /// </summary>
    public void MarkKosztAsViewed(int invoiceId)
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Koszty SET CzyNowa=0 WHERE FakturaKsefId=@id AND CzyNowa<>0;";
        cmd.Parameters.AddWithValue("@id", invoiceId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores the classification of one cost, keyed on its FakturaKsefId. The payment date is
    /// written as yyyy-MM-dd, the form GetKoszty parses back; an unpaid cost keeps none.
    /// </summary>
    public void UpdateKoszt(KosztListaItem koszt)
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteCommand cmd = c.CreateCommand();
        // Matches on FakturaKsefId. An invoice without a Koszty row is left unchanged without any
        // error.
        cmd.CommandText = """
                UPDATE Koszty SET Kategoria=@category, Status=@status, ProcentKosztu=@cost,
                    ProcentOdliczeniaVat=@vat, CzyOplacony=@paid, DataPlatnosci=@paymentDate,
                    Notatka=@note, DataModyfikacji=@modified
                WHERE FakturaKsefId=@id;
                """;
        cmd.Parameters.AddWithValue("@category", koszt.Category);
        cmd.Parameters.AddWithValue("@status", koszt.Status);
        cmd.Parameters.AddWithValue("@cost", koszt.CostPercent);
        cmd.Parameters.AddWithValue("@vat", koszt.VatDeductionPercent);
        // Stored as 1 or 0, which matches GetKoszty reading only 1 as paid.
        cmd.Parameters.AddWithValue("@paid", koszt.IsPaid ? 1 : 0);
        cmd.Parameters.AddWithValue("@paymentDate", koszt.PaymentDate.HasValue ? koszt.PaymentDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DBNull.Value);
        cmd.Parameters.AddWithValue("@note", koszt.Note ?? string.Empty);
        cmd.Parameters.AddWithValue("@modified", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@id", koszt.FakturaKsefId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Wraps InsertManualPurchaseCost in its own transaction. If that method throws, the
    /// transaction is disposed without Commit and none of the rows are kept. Returns the new
    /// FakturyKsef id.
    /// </summary>
    public long SaveManualPurchaseCost(WarehouseReceiptSource source, IReadOnlyCollection<WarehouseImportLine> lines)
    {
        using SqliteConnection connection = new(ConnectionString);
        connection.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        long invoiceId = InsertManualPurchaseCost(connection, transaction, source, lines);
        transaction.Commit();
        return invoiceId;
    }

    /// <summary>
    /// Returns a manual invoice's lines in insertion order. The stored name fills both ProductName
    /// and SourceName, and the quantity fills both Quantity and OriginalQuantity. A NULL unit
    /// becomes "szt" and a NULL SKU becomes empty.
    /// </summary>
    public List<WarehouseImportLine> GetManualPurchaseCostLines(int invoiceId)
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Nazwa,Ilosc,Jednostka,CenaNetto,StawkaVat,Sku FROM KosztPozycjeManualne WHERE FakturaKsefId=@id ORDER BY Id;";
        cmd.Parameters.AddWithValue("@id", invoiceId);
        using SqliteDataReader r = cmd.ExecuteReader();
        List<WarehouseImportLine> lines = [];
        while (r.Read()) lines.Add(new WarehouseImportLine
        {
            ProductName=r.GetString(0), SourceName=r.GetString(0), Quantity=r.GetDecimal(1), OriginalQuantity=r.GetDecimal(1),
            Unit=r.IsDBNull(2)?"szt":r.GetString(2), PurchasePriceNet=r.GetDecimal(3), VatRate=r.GetDecimal(4), Sku=r.IsDBNull(5)?string.Empty:r.GetString(5)
        });
        return lines;
    }

    /// <summary>
    /// Writes one manual purchase on a connection and transaction owned by the caller. Every
    /// command is bound to that transaction, and nothing is committed here. The order is validate,
    /// check for a duplicate, insert the invoice, insert the cost, then insert the lines.
    /// </summary>
    internal static long InsertManualPurchaseCost(SqliteConnection connection, SqliteTransaction transaction, WarehouseReceiptSource source, IReadOnlyCollection<WarehouseImportLine> lines)
    {
        // Keeps only lines that are included, have a positive quantity and have a non-blank name.
        // If none remain, it throws before anything is written.
        var validLines = lines.Where(x => x.Include && x.Quantity > 0 && !string.IsNullOrWhiteSpace(x.ProductName)).ToList();
        if (validLines.Count == 0)
            throw new InvalidOperationException("Dodaj co najmniej jedną prawidłową pozycję faktury.");
        using SqliteCommand duplicateCommand = connection.CreateCommand();
        duplicateCommand.Transaction = transaction;
        // A duplicate means a manual cost with the same trimmed document number and supplier NIP.
        // Invoices downloaded from KSeF are not part of this check.
        duplicateCommand.CommandText = "SELECT EXISTS(SELECT 1 FROM FakturyKsef WHERE Kierunek='KosztManualny' AND InvoiceNumber=@number AND SellerNip=@nip);";
        duplicateCommand.Parameters.AddWithValue("@number", source.DocumentNumber.Trim());
        duplicateCommand.Parameters.AddWithValue("@nip", source.SupplierNip.Trim());
        if (Convert.ToInt64(duplicateCommand.ExecuteScalar()) != 0)
            throw new InvalidOperationException("Ta faktura spoza KSeF jest już zapisana w kosztach.");

        // Totals come from the kept lines only, and gross is net plus VAT. For example, two lines
        // with NetValue 100 and 50 and VatValue 23 and 11.5 give net 150, VAT 34.5 and gross
        // 184.5.
        decimal net = validLines.Sum(x => x.NetValue); decimal vat = validLines.Sum(x => x.VatValue);
        using SqliteCommand invoiceCommand = connection.CreateCommand();
        invoiceCommand.Transaction = transaction;
        // KsefNumber gets "MANUAL:" plus a 32-hex-digit GUID, so each manual row has its own key.
        // The document date fills both IssueDate and InvoicingDate, and last_insert_rowid returns
        // the id of this insert on this connection.
        invoiceCommand.CommandText = """
            INSERT INTO FakturyKsef(KsefNumber,InvoiceNumber,IssueDate,InvoicingDate,SellerNip,SellerName,NetAmount,VatAmount,GrossAmount,Currency,InvoiceType,InvoiceHash,Kierunek,DownloadDate,XmlContent)
            VALUES(@key,@number,@date,@date,@nip,@name,@net,@vat,@gross,'PLN','VAT','','KosztManualny',@now,NULL); SELECT last_insert_rowid();
            """;
        invoiceCommand.Parameters.AddWithValue("@key", "MANUAL:" + Guid.NewGuid().ToString("N"));
        invoiceCommand.Parameters.AddWithValue("@number", source.DocumentNumber.Trim());
        invoiceCommand.Parameters.AddWithValue("@date", source.DocumentDate.ToString("yyyy-MM-dd"));
        invoiceCommand.Parameters.AddWithValue("@nip", source.SupplierNip.Trim());
        invoiceCommand.Parameters.AddWithValue("@name", source.SupplierName.Trim());
        invoiceCommand.Parameters.AddWithValue("@net", net);
        invoiceCommand.Parameters.AddWithValue("@vat", vat);
        invoiceCommand.Parameters.AddWithValue("@gross", net + vat);
        // DownloadDate uses the round-trip "O" format, which feeds the date ordering in GetKoszty.
        invoiceCommand.Parameters.AddWithValue("@now", DateTime.Now.ToString("O"));
        long id = Convert.ToInt64(invoiceCommand.ExecuteScalar());

        using (SqliteCommand costCommand = connection.CreateCommand())
        {
            costCommand.Transaction = transaction;
            // Every manual invoice starts unassigned at 100% cost and 100% VAT deduction, unpaid,
            // with a fixed note saying it was entered by hand.
            costCommand.CommandText = """
            INSERT INTO Koszty(FakturaKsefId,Kategoria,Status,ProcentKosztu,ProcentOdliczeniaVat,CzyOplacony,Notatka,DataModyfikacji)
            VALUES(@id,'Nieprzypisany','Do klasyfikacji',100,100,0,'Faktura zakupu wprowadzona ręcznie spoza KSeF',@now);
            """;
            costCommand.Parameters.AddWithValue("@id", id);
            costCommand.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            costCommand.ExecuteNonQuery();
        }
        // One row per kept line, all tied to the new invoice id. A null SKU is stored as empty,
        // which GetManualPurchaseCostLines reads back unchanged.
        foreach (WarehouseImportLine line in validLines)
        {
            using SqliteCommand lineCommand = connection.CreateCommand();
            lineCommand.Transaction = transaction;
            lineCommand.CommandText = "INSERT INTO KosztPozycjeManualne(FakturaKsefId,Nazwa,Ilosc,Jednostka,CenaNetto,StawkaVat,Sku) VALUES(@id,@name,@quantity,@unit,@price,@vat,@sku);";
            lineCommand.Parameters.AddWithValue("@id", id);
            lineCommand.Parameters.AddWithValue("@name", line.ProductName.Trim());
            lineCommand.Parameters.AddWithValue("@quantity", line.Quantity);
            lineCommand.Parameters.AddWithValue("@unit", line.Unit);
            lineCommand.Parameters.AddWithValue("@price", line.PurchasePriceNet);
            lineCommand.Parameters.AddWithValue("@vat", line.VatRate);
            lineCommand.Parameters.AddWithValue("@sku", line.Sku ?? string.Empty);
            lineCommand.ExecuteNonQuery();
        }
        return id;
    }

}
