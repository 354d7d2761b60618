using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fakturki.Data;
using Fakturki.Models;
using Microsoft.Data.Sqlite;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// The warehouse of the active company, kept in the company's own database: products, documents
/// (PZ, WZ, KOR, PW, RW, INW), their movements and the sale-effect flag of each invoice. Stock is
/// the sum of the movements of active documents. Value follows the moving weighted average:
/// receipts (PZ, and PW with a unit cost) change it, every other movement is valued at the average
/// in force on its date. Nothing is stored about the valuation; it is replayed in date order, so
/// cancelling a document recomputes everything after it.
/// </summary>
public sealed class WarehouseRepository
{
    private const string Active = "Aktywny";
    private const string Cancelled = "Anulowany";
    private const string InvoiceSource = "FakturaSprzedazy";
    private const string CorrectionSource = "KorektaSprzedazy";

    // The path whose tables were checked, so a company switch checks the new file once.
    private string? _initializedPath;

    private sealed class MovementRow
    {
        public long Id;
        public long DocumentId;
        public long ProductId;
        public string Type = string.Empty;
        public DateTime Date;
        public decimal Quantity;
        public decimal? PurchasePrice;
        public string DocumentNumber = string.Empty;
        public string ProductName = string.Empty;
        // Filled by Value: the unit cost the movement was valued at and the stock after it.
        public decimal UnitCost;
        public decimal StockAfter;
    }

    /// <summary>
    /// Opens the active company's database. The first time for a path, Database creates its own
    /// schema there and the warehouse tables are added beside it.
    /// </summary>
    private SqliteConnection Open()
    {
        string path = CompanyManager.ActiveDatabasePath;
        if (_initializedPath != path)
        {
            _ = new Database(path);
            using SqliteConnection init = new($"Data Source={path}");
            init.Open();
            using SqliteCommand cmd = init.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS MagazynProdukty (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Sku TEXT NOT NULL UNIQUE,
                    Nazwa TEXT NOT NULL,
                    JednostkaMiary TEXT NOT NULL DEFAULT 'szt',
                    Aktywny INTEGER NOT NULL DEFAULT 1,
                    DataModyfikacji TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS MagazynDokumenty (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Typ TEXT NOT NULL,
                    Numer TEXT NOT NULL UNIQUE,
                    ZrodloTyp TEXT NOT NULL DEFAULT '',
                    ZrodloKlucz TEXT NOT NULL DEFAULT '',
                    ZrodloNumer TEXT NOT NULL DEFAULT '',
                    NumerKsef TEXT NOT NULL DEFAULT '',
                    DataDokumentu TEXT NOT NULL,
                    KontrahentNazwa TEXT NOT NULL DEFAULT '',
                    KontrahentNip TEXT NOT NULL DEFAULT '',
                    KontrahentAdres TEXT NOT NULL DEFAULT '',
                    Uzasadnienie TEXT NOT NULL DEFAULT '',
                    Status TEXT NOT NULL DEFAULT 'Aktywny',
                    PowodAnulowania TEXT NOT NULL DEFAULT '',
                    FakturaId INTEGER,
                    DataModyfikacji TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS MagazynRuchy (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DokumentId INTEGER NOT NULL,
                    ProduktId INTEGER NOT NULL,
                    Typ TEXT NOT NULL,
                    Ilosc REAL NOT NULL,
                    CenaZakupuNetto REAL,
                    ZrodloLiniaKlucz TEXT NOT NULL DEFAULT '',
                    FOREIGN KEY(DokumentId) REFERENCES MagazynDokumenty(Id),
                    FOREIGN KEY(ProduktId) REFERENCES MagazynProdukty(Id)
                );
                CREATE INDEX IF NOT EXISTS IX_MagazynRuchy_DokumentId ON MagazynRuchy(DokumentId);
                CREATE TABLE IF NOT EXISTS MagazynSkutkiSprzedazy (
                    FakturaId INTEGER PRIMARY KEY,
                    Aktywny INTEGER NOT NULL
                );
                """;
            cmd.ExecuteNonQuery();
            _initializedPath = path;
        }
        SqliteConnection c = new($"Data Source={path}");
        c.Open();
        return c;
    }

    private static string DateText(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateTime ParseDate(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture);

    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    // ═══════════════════════════════════════════════════════════════════════
    // Products
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Active products by name, with stock, stock value and the last active PZ's price, date and
    /// supplier.
    /// </summary>
    public List<WarehouseProductSummary> GetProducts()
    {
        using SqliteConnection c = Open();
        var rows = Value(LoadMovements(c, null, null));
        var products = LoadProducts(c, activeOnly: true);
        foreach (var group in rows.GroupBy(x => x.ProductId))
        {
            if (!products.TryGetValue(group.Key, out var product)) continue;
            product.Quantity = group.Sum(x => x.Quantity);
            product.StockValueNet = group.Sum(x => Round2(x.Quantity * x.UnitCost));
        }

        using SqliteCommand cmd = c.CreateCommand();
        // Ordered oldest first, so the last row read for a product is its latest purchase.
        cmd.CommandText = """
            SELECT r.ProduktId, r.CenaZakupuNetto, d.DataDokumentu, d.KontrahentNazwa, d.KontrahentNip
            FROM MagazynRuchy r JOIN MagazynDokumenty d ON d.Id=r.DokumentId
            WHERE d.Typ='PZ' AND d.Status=@active
            ORDER BY d.DataDokumentu, r.Id;
            """;
        cmd.Parameters.AddWithValue("@active", Active);
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (!products.TryGetValue(r.GetInt64(0), out var product)) continue;
            product.LastPurchasePriceNet = r.IsDBNull(1) ? 0 : r.GetDecimal(1);
            product.LastPurchaseDate = ParseDate(r.GetString(2));
            product.LastSupplierName = r.GetString(3);
            product.LastSupplierNip = r.GetString(4);
        }
        return products.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// The product with the given id; else the one with exactly this non-empty SKU; else a new
    /// product under that SKU, or under the next free MAG-000001-style SKU when none is given.
    /// Only Id, Sku, Name and Unit are filled.
    /// </summary>
    public WarehouseProductSummary EnsureProduct(long? id, string name, string sku, string unit)
    {
        using SqliteConnection c = Open();
        using SqliteTransaction tx = c.BeginTransaction();
        var product = EnsureProduct(c, tx, id, name, sku, unit, out _);
        tx.Commit();
        return product;
    }

    private static WarehouseProductSummary EnsureProduct(SqliteConnection c, SqliteTransaction tx, long? id, string name, string sku, string unit, out bool created)
    {
        created = false;
        sku = sku?.Trim() ?? string.Empty;
        using (SqliteCommand find = c.CreateCommand())
        {
            find.Transaction = tx;
            find.CommandText = "SELECT Id,Sku,Nazwa,JednostkaMiary FROM MagazynProdukty WHERE Id=@id OR (@sku<>'' AND Sku=@sku) ORDER BY Id=@id DESC LIMIT 1;";
            find.Parameters.AddWithValue("@id", (object?)id ?? DBNull.Value);
            find.Parameters.AddWithValue("@sku", sku);
            using SqliteDataReader r = find.ExecuteReader();
            if (r.Read())
                return new WarehouseProductSummary { Id = r.GetInt64(0), Sku = r.GetString(1), Name = r.GetString(2), Unit = r.GetString(3) };
        }

        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Podaj nazwę produktu magazynowego.");
        if (sku.Length == 0)
            sku = NextAutomaticSku(c, tx);
        unit = string.IsNullOrWhiteSpace(unit) ? "szt" : unit.Trim();
        using SqliteCommand insert = c.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = "INSERT INTO MagazynProdukty(Sku,Nazwa,JednostkaMiary,Aktywny,DataModyfikacji) VALUES(@sku,@name,@unit,1,@now); SELECT last_insert_rowid();";
        insert.Parameters.AddWithValue("@sku", sku);
        insert.Parameters.AddWithValue("@name", name.Trim());
        insert.Parameters.AddWithValue("@unit", unit);
        insert.Parameters.AddWithValue("@now", Now());
        created = true;
        return new WarehouseProductSummary { Id = Convert.ToInt64(insert.ExecuteScalar()), Sku = sku, Name = name.Trim(), Unit = unit };
    }

    private static string NextAutomaticSku(SqliteConnection c, SqliteTransaction tx)
    {
        using SqliteCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT Sku FROM MagazynProdukty WHERE Sku LIKE 'MAG-%';";
        int highest = 0;
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
            if (int.TryParse(r.GetString(0)[4..], NumberStyles.None, CultureInfo.InvariantCulture, out int used) && used > highest)
                highest = used;
        return "MAG-" + (highest + 1).ToString("000000", CultureInfo.InvariantCulture);
    }

    private static Dictionary<long, WarehouseProductSummary> LoadProducts(SqliteConnection c, bool activeOnly)
    {
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id,Sku,Nazwa,JednostkaMiary FROM MagazynProdukty WHERE @all=1 OR Aktywny=1;";
        cmd.Parameters.AddWithValue("@all", activeOnly ? 0 : 1);
        using SqliteDataReader r = cmd.ExecuteReader();
        var products = new Dictionary<long, WarehouseProductSummary>();
        while (r.Read())
            products[r.GetInt64(0)] = new WarehouseProductSummary { Id = r.GetInt64(0), Sku = r.GetString(1), Name = r.GetString(2), Unit = r.GetString(3) };
        return products;
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Valuation
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// The movements of active documents in date order (id within a day), optionally as if one
    /// document were not there.
    /// </summary>
    private static List<MovementRow> LoadMovements(SqliteConnection c, SqliteTransaction? tx, long? withoutDocumentId)
    {
        using SqliteCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT r.Id, r.DokumentId, r.ProduktId, r.Typ, d.DataDokumentu, r.Ilosc, r.CenaZakupuNetto, d.Numer, COALESCE(p.Nazwa, '')
            FROM MagazynRuchy r
            JOIN MagazynDokumenty d ON d.Id=r.DokumentId
            LEFT JOIN MagazynProdukty p ON p.Id=r.ProduktId
            WHERE d.Status=@active AND (@without IS NULL OR d.Id<>@without)
            ORDER BY d.DataDokumentu, r.Id;
            """;
        cmd.Parameters.AddWithValue("@active", Active);
        cmd.Parameters.AddWithValue("@without", (object?)withoutDocumentId ?? DBNull.Value);
        using SqliteDataReader r = cmd.ExecuteReader();
        List<MovementRow> rows = [];
        while (r.Read())
            rows.Add(new MovementRow
            {
                Id = r.GetInt64(0),
                DocumentId = r.GetInt64(1),
                ProductId = r.GetInt64(2),
                Type = r.GetString(3),
                Date = ParseDate(r.GetString(4)),
                Quantity = r.GetDecimal(5),
                PurchasePrice = r.IsDBNull(6) ? null : r.GetDecimal(6),
                DocumentNumber = r.GetString(7),
                ProductName = r.GetString(8)
            });
        return rows;
    }

    /// <summary>
    /// Replays the movements per product. A receipt with a purchase price enters at that price and
    /// changes the average; every other movement is valued at the average in force (to 4 places),
    /// so an issue never changes it. The last average is kept while stock is zero, so a return
    /// after a sell-out comes back at the price it left at.
    /// </summary>
    private static List<MovementRow> Value(List<MovementRow> rows)
    {
        var state = new Dictionary<long, (decimal Quantity, decimal Value, decimal Average)>();
        foreach (var row in rows)
        {
            state.TryGetValue(row.ProductId, out var s);
            row.UnitCost = row.Quantity > 0 && row.PurchasePrice is decimal price ? price : s.Average;
            s.Quantity += row.Quantity;
            s.Value += Round2(row.Quantity * row.UnitCost);
            if (s.Quantity > 0)
                s.Average = Math.Round(s.Value / s.Quantity, 4, MidpointRounding.AwayFromZero);
            else
                s.Value = Round2(s.Quantity * s.Average);
            row.StockAfter = s.Quantity;
            state[row.ProductId] = s;
        }
        return rows;
    }

    private static decimal Stock(SqliteConnection c, SqliteTransaction? tx, long productId)
        => LoadMovements(c, tx, null).Where(x => x.ProductId == productId).Sum(x => x.Quantity);

    // ═══════════════════════════════════════════════════════════════════════
    // Documents
    // ═══════════════════════════════════════════════════════════════════════

    private static long InsertDocument(SqliteConnection c, SqliteTransaction tx, string type, DateTime date,
        string sourceType, string sourceKey, string sourceNumber, string ksefNumber,
        string contractorName, string contractorNip, string contractorAddress, string reason, long? invoiceId)
    {
        using SqliteCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO MagazynDokumenty(Typ,Numer,ZrodloTyp,ZrodloKlucz,ZrodloNumer,NumerKsef,DataDokumentu,KontrahentNazwa,KontrahentNip,KontrahentAdres,Uzasadnienie,Status,FakturaId,DataModyfikacji)
            VALUES(@type,@number,@sourceType,@sourceKey,@sourceNumber,@ksef,@date,@name,@nip,@address,@reason,@active,@invoiceId,@now);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("@type", type);
        cmd.Parameters.AddWithValue("@number", Database.NextMonthlyNumber(c, tx, "MagazynDokumenty", "Numer", type, date));
        cmd.Parameters.AddWithValue("@sourceType", sourceType);
        cmd.Parameters.AddWithValue("@sourceKey", sourceKey);
        cmd.Parameters.AddWithValue("@sourceNumber", sourceNumber);
        cmd.Parameters.AddWithValue("@ksef", ksefNumber);
        cmd.Parameters.AddWithValue("@date", DateText(date));
        cmd.Parameters.AddWithValue("@name", contractorName);
        cmd.Parameters.AddWithValue("@nip", contractorNip);
        cmd.Parameters.AddWithValue("@address", contractorAddress);
        cmd.Parameters.AddWithValue("@reason", reason);
        cmd.Parameters.AddWithValue("@active", Active);
        cmd.Parameters.AddWithValue("@invoiceId", (object?)invoiceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@now", Now());
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static void InsertMovement(SqliteConnection c, SqliteTransaction tx, long documentId, long productId, string type, decimal quantity, decimal? purchasePrice, string sourceLineKey = "")
    {
        using SqliteCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO MagazynRuchy(DokumentId,ProduktId,Typ,Ilosc,CenaZakupuNetto,ZrodloLiniaKlucz) VALUES(@document,@product,@type,@quantity,@price,@lineKey);";
        cmd.Parameters.AddWithValue("@document", documentId);
        cmd.Parameters.AddWithValue("@product", productId);
        cmd.Parameters.AddWithValue("@type", type);
        cmd.Parameters.AddWithValue("@quantity", quantity);
        cmd.Parameters.AddWithValue("@price", (object?)purchasePrice ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@lineKey", sourceLineKey ?? string.Empty);
        cmd.ExecuteNonQuery();
    }

    private static void SetStatus(SqliteConnection c, SqliteTransaction tx, long documentId, string reason)
    {
        using SqliteCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE MagazynDokumenty SET Status=@cancelled, PowodAnulowania=@reason, DataModyfikacji=@now WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@cancelled", Cancelled);
        cmd.Parameters.AddWithValue("@reason", reason);
        cmd.Parameters.AddWithValue("@now", Now());
        cmd.Parameters.AddWithValue("@id", documentId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Every document, newest first, with its line count, total quantity and net value (purchase
    /// price where one was entered, otherwise the average it was valued at).
    /// </summary>
    public List<WarehouseDocumentSummary> GetDocuments()
    {
        using SqliteConnection c = Open();
        var unitCosts = Value(LoadMovements(c, null, null)).ToDictionary(x => x.Id, x => x.UnitCost);
        List<WarehouseDocumentSummary> documents = [];
        using (SqliteCommand cmd = c.CreateCommand())
        {
            cmd.CommandText = """
                SELECT Id,Typ,Numer,ZrodloTyp,ZrodloNumer,DataDokumentu,KontrahentNazwa,KontrahentNip,Status,PowodAnulowania
                FROM MagazynDokumenty ORDER BY DataDokumentu DESC, Id DESC;
                """;
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
                documents.Add(new WarehouseDocumentSummary
                {
                    Id = r.GetInt64(0),
                    Type = r.GetString(1),
                    Number = r.GetString(2),
                    SourceType = r.GetString(3),
                    SourceNumber = r.GetString(4),
                    DocumentDate = ParseDate(r.GetString(5)),
                    ContractorName = r.GetString(6),
                    ContractorNip = r.GetString(7),
                    Status = r.GetString(8),
                    CancellationReason = r.GetString(9)
                });
        }
        var byId = documents.ToDictionary(x => x.Id);
        using SqliteCommand lines = c.CreateCommand();
        lines.CommandText = "SELECT Id,DokumentId,Ilosc,CenaZakupuNetto FROM MagazynRuchy;";
        using SqliteDataReader lr = lines.ExecuteReader();
        while (lr.Read())
        {
            if (!byId.TryGetValue(lr.GetInt64(1), out var document)) continue;
            decimal quantity = Math.Abs(lr.GetDecimal(2));
            decimal price = lr.IsDBNull(3) ? unitCosts.GetValueOrDefault(lr.GetInt64(0)) : lr.GetDecimal(3);
            document.LineCount++;
            document.Quantity += quantity;
            document.ValueNet += Round2(quantity * price);
        }
        return documents;
    }

    /// <summary>
    /// Cancels a document with a required reason; it stays in the list but its movements stop
    /// counting. Refused only when, without it, a later issue would take a product's stock below
    /// zero where it was not below zero before.
    /// </summary>
    public void CancelDocument(long id, string reason)
    {
        reason = reason?.Trim() ?? string.Empty;
        if (reason.Length == 0)
            throw new InvalidOperationException("Wpisz powód anulowania dokumentu magazynowego.");
        using SqliteConnection c = Open();
        using SqliteTransaction tx = c.BeginTransaction();
        string number;
        using (SqliteCommand cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT Numer, Status FROM MagazynDokumenty WHERE Id=@id;";
            cmd.Parameters.AddWithValue("@id", id);
            using SqliteDataReader r = cmd.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("Dokument magazynowy nie istnieje.");
            if (r.GetString(1) == Cancelled) throw new InvalidOperationException("Dokument jest już anulowany.");
            number = r.GetString(0);
        }

        var before = Value(LoadMovements(c, tx, null)).ToDictionary(x => x.Id, x => x.StockAfter);
        var blocking = Value(LoadMovements(c, tx, id)).FirstOrDefault(x => x.Quantity < 0 && x.StockAfter < 0 && before[x.Id] >= 0);
        if (blocking != null)
            throw new InvalidOperationException(
                $"Nie można anulować dokumentu {number}: późniejszy rozchód {blocking.DocumentNumber} z dnia {blocking.Date:dd.MM.yyyy} " +
                $"spowodowałby stan ujemny produktu „{blocking.ProductName}”. Najpierw skoryguj lub anuluj ten rozchód.");

        SetStatus(c, tx, id, reason);
        tx.Commit();
    }

    /// <summary>
    /// A manual PW, RW or INW document for one product, dated as given, with a required reason.
    /// PW adds the quantity (a unit cost, when given, enters the average); RW takes it away and may
    /// not exceed the current stock; INW takes the counted quantity and books the difference.
    /// </summary>
    public void SaveMovement(long productId, string type, DateTime date, decimal quantity, decimal? unitCost, string reason)
    {
        reason = reason?.Trim() ?? string.Empty;
        if (reason.Length == 0)
            throw new InvalidOperationException("Wpisz uzasadnienie ruchu magazynowego.");
        using SqliteConnection c = Open();
        using SqliteTransaction tx = c.BeginTransaction();
        decimal stock = Stock(c, tx, productId);
        decimal change = type switch
        {
            "PW" or "RW" when quantity <= 0 => throw new InvalidOperationException("Ilość musi być większa od zera."),
            "PW" => quantity,
            "RW" when quantity > stock => throw new InvalidOperationException(
                $"Nie można wydać więcej niż wynosi aktualny stan ({stock.ToString("0.####", CultureInfo.CurrentCulture)})."),
            "RW" => -quantity,
            "INW" when quantity < 0 => throw new InvalidOperationException("Policzona ilość nie może być ujemna."),
            "INW" when quantity == stock => throw new InvalidOperationException("Policzona ilość jest równa stanowi w ewidencji."),
            "INW" => quantity - stock,
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
        long documentId = InsertDocument(c, tx, type, date, "Ręczny", string.Empty, string.Empty, string.Empty,
            string.Empty, string.Empty, string.Empty, reason, null);
        InsertMovement(c, tx, documentId, productId, type, change, type == "PW" && unitCost > 0 ? unitCost : null);
        tx.Commit();
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Receipts (PZ)
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// The quantity already received from each line of a source document (SourceLineKey → sum of
    /// its active PZ movements).
    /// </summary>
    public Dictionary<string, decimal> GetImportedQuantities(string sourceKey)
    {
        using SqliteConnection c = Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT r.ZrodloLiniaKlucz, r.Ilosc FROM MagazynRuchy r JOIN MagazynDokumenty d ON d.Id=r.DokumentId
            WHERE d.Typ='PZ' AND d.Status=@active AND d.ZrodloKlucz=@key AND r.ZrodloLiniaKlucz<>'';
            """;
        cmd.Parameters.AddWithValue("@active", Active);
        cmd.Parameters.AddWithValue("@key", sourceKey ?? string.Empty);
        using SqliteDataReader r = cmd.ExecuteReader();
        var imported = new Dictionary<string, decimal>();
        while (r.Read())
            imported[r.GetString(0)] = imported.GetValueOrDefault(r.GetString(0)) + r.GetDecimal(1);
        return imported;
    }

    /// <summary>
    /// Whether an active PZ was received from the source (a KSeF number or a manual cost's MANUAL:
    /// key); a cost is not to be deleted while it is.
    /// </summary>
    public bool HasActiveReceipt(string sourceKey)
    {
        using SqliteConnection c = Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM MagazynDokumenty WHERE Typ='PZ' AND Status=@active AND ZrodloKlucz=@key AND ZrodloKlucz<>'');";
        cmd.Parameters.AddWithValue("@active", Active);
        cmd.Parameters.AddWithValue("@key", sourceKey ?? string.Empty);
        return Convert.ToInt64(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// One PZ from the included lines marked AddToWarehouse, each into its chosen product or a new
    /// one (found by exact SKU, else created and added to the catalog as a warehouse item). With
    /// addToCosts the purchase is also stored as a manual cost 'Do klasyfikacji', in the same
    /// transaction, so either both are saved or neither. A line may not take more than what remains
    /// of its source line.
    /// </summary>
    public void SaveReceipt(WarehouseReceiptSource source, IReadOnlyCollection<WarehouseImportLine> lines, bool addToCosts)
    {
        var receiptLines = lines.Where(x => x.Include && x.AddToWarehouse && x.Quantity > 0).ToList();
        if (receiptLines.Count == 0 && !addToCosts)
            throw new InvalidOperationException("Dodaj co najmniej jedną pozycję do przyjęcia.");
        var imported = string.IsNullOrEmpty(source.SourceKey) ? new Dictionary<string, decimal>() : GetImportedQuantities(source.SourceKey);
        foreach (var line in receiptLines.Where(x => x.SourceLineKey.Length > 0 && x.OriginalQuantity > 0))
        {
            decimal remaining = Math.Max(0, line.OriginalQuantity - imported.GetValueOrDefault(line.SourceLineKey));
            if (line.Quantity > remaining)
                throw new InvalidOperationException(
                    $"Pozycja „{line.SourceName}”: do przyjęcia pozostało {remaining.ToString("0.####", CultureInfo.CurrentCulture)} {line.Unit}.");
        }

        using SqliteConnection c = Open();
        using SqliteTransaction tx = c.BeginTransaction();
        string sourceKey = source.SourceKey ?? string.Empty;
        if (addToCosts)
        {
            long costId = Database.InsertManualPurchaseCost(c, tx, source, lines);
            // A purchase entered by hand has no key of its own: its PZ takes the cost's MANUAL: key,
            // so the cost can tell while its PZ is active.
            if (sourceKey.Length == 0)
            {
                using SqliteCommand key = c.CreateCommand();
                key.Transaction = tx;
                key.CommandText = "SELECT KsefNumber FROM FakturyKsef WHERE Id=@id;";
                key.Parameters.AddWithValue("@id", costId);
                sourceKey = (string)key.ExecuteScalar()!;
            }
        }
        if (receiptLines.Count > 0)
        {
            long documentId = InsertDocument(c, tx, "PZ", source.DocumentDate, source.SourceType, sourceKey,
                source.DocumentNumber.Trim(), source.SourceType == "KSeF" ? source.SourceKey ?? string.Empty : string.Empty,
                source.SupplierName.Trim(), source.SupplierNip.Trim(), source.SupplierAddress.Trim(), string.Empty, null);
            foreach (var line in receiptLines)
            {
                var product = EnsureProduct(c, tx, line.WarehouseProductId, line.ProductName, line.Sku, line.Unit, out bool created);
                if (created)
                {
                    using SqliteCommand catalog = c.CreateCommand();
                    catalog.Transaction = tx;
                    catalog.CommandText = "INSERT INTO KatalogPozycji(Nazwa,JednostkaMiary,CenaNetto,StawkaVat,DataModyfikacji,CzyMagazynowy,MagazynProduktId,Sku) VALUES(@name,@unit,0,@vat,@now,1,@product,@sku);";
                    catalog.Parameters.AddWithValue("@name", product.Name);
                    catalog.Parameters.AddWithValue("@unit", product.Unit);
                    catalog.Parameters.AddWithValue("@vat", line.VatRate);
                    catalog.Parameters.AddWithValue("@now", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                    catalog.Parameters.AddWithValue("@product", product.Id);
                    catalog.Parameters.AddWithValue("@sku", product.Sku);
                    catalog.ExecuteNonQuery();
                }
                InsertMovement(c, tx, documentId, product.Id, "PZ", line.Quantity, line.PurchasePriceNet, line.SourceLineKey);
            }
        }
        tx.Commit();
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Sales (WZ) and corrections (KOR)
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Whether the invoice has its warehouse effect switched on; false when never set.
    /// </summary>
    public bool GetSaleEffect(long invoiceId)
    {
        using SqliteConnection c = Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM MagazynSkutkiSprzedazy WHERE FakturaId=@id AND Aktywny=1);";
        cmd.Parameters.AddWithValue("@id", invoiceId);
        return Convert.ToInt64(cmd.ExecuteScalar()) == 1;
    }

    public void SetSaleEffect(long invoiceId, bool on)
    {
        using SqliteConnection c = Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO MagazynSkutkiSprzedazy(FakturaId,Aktywny) VALUES(@id,@on) ON CONFLICT(FakturaId) DO UPDATE SET Aktywny=excluded.Aktywny;";
        cmd.Parameters.AddWithValue("@id", invoiceId);
        cmd.Parameters.AddWithValue("@on", on ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Cancels the invoice's active warehouse documents (its WZ, or a correction's KOR). They stay
    /// in the list as cancelled and the goods come back on stock.
    /// </summary>
    public void RemoveSale(long invoiceId)
    {
        using SqliteConnection c = Open();
        using SqliteTransaction tx = c.BeginTransaction();
        foreach (long documentId in ActiveInvoiceDocuments(c, tx, invoiceId))
            SetStatus(c, tx, documentId, "Wycofano skutek magazynowy faktury");
        tx.Commit();
    }

    /// <summary>
    /// Creates the invoice's WZ, or replaces the lines of its active one, from the lines linked to
    /// a product. An invoice with no such line keeps no active WZ.
    /// </summary>
    public void SyncSale(long invoiceId, string number, DateTime saleDate, List<PozycjaFaktury> lines, string buyerName, string buyerNip)
    {
        var movements = lines.Where(x => x.WarehouseProductId.HasValue && x.Ilosc > 0)
            .Select(x => (x.WarehouseProductId!.Value, "WZ", -x.Ilosc)).ToList();
        SaveInvoiceDocument(invoiceId, "WZ", InvoiceSource, number, saleDate, buyerName, buyerNip, movements);
    }

    /// <summary>
    /// The KOR document of a correction, replacing that correction's earlier one: for each linked
    /// line, a quantity increase (after minus before) is issued as WZK and a decrease comes back as
    /// PZK. Price-only lines move nothing. Nothing stays active when the corrected invoice has no
    /// warehouse effect.
    /// </summary>
    public void SyncCorrection(Faktura correction)
    {
        bool originalHasEffect = correction.FakturaKorygowanaId is long originalId && GetSaleEffect(originalId);
        var movements = originalHasEffect
            ? correction.Pozycje.Where(x => x.WarehouseProductId.HasValue && x.IloscPoKorekcie != x.IloscPrzedKorekta)
                .Select(x => (x.WarehouseProductId!.Value, x.IloscPoKorekcie > x.IloscPrzedKorekta ? "WZK" : "PZK", x.IloscPrzedKorekta - x.IloscPoKorekcie)).ToList()
            : [];
        SaveInvoiceDocument(correction.Id, "KOR", CorrectionSource, correction.Numer ?? string.Empty, correction.DataWystawienia,
            correction.Nabywca?.Nazwa ?? string.Empty, correction.Nabywca?.NIP ?? string.Empty, movements);
    }

    private void SaveInvoiceDocument(long invoiceId, string type, string sourceType, string number, DateTime date,
        string buyerName, string buyerNip, List<(long ProductId, string Type, decimal Quantity)> movements)
    {
        using SqliteConnection c = Open();
        using SqliteTransaction tx = c.BeginTransaction();
        long? documentId = ActiveInvoiceDocuments(c, tx, invoiceId).Cast<long?>().FirstOrDefault();
        if (movements.Count == 0)
        {
            if (documentId.HasValue) SetStatus(c, tx, documentId.Value, "Faktura nie ma pozycji magazynowych");
            tx.Commit();
            return;
        }
        if (documentId.HasValue)
        {
            using SqliteCommand update = c.CreateCommand();
            update.Transaction = tx;
            update.CommandText = """
                DELETE FROM MagazynRuchy WHERE DokumentId=@id;
                UPDATE MagazynDokumenty SET ZrodloNumer=@number, DataDokumentu=@date, KontrahentNazwa=@name, KontrahentNip=@nip, DataModyfikacji=@now WHERE Id=@id;
                """;
            update.Parameters.AddWithValue("@id", documentId.Value);
            update.Parameters.AddWithValue("@number", number);
            update.Parameters.AddWithValue("@date", DateText(date));
            update.Parameters.AddWithValue("@name", buyerName);
            update.Parameters.AddWithValue("@nip", buyerNip);
            update.Parameters.AddWithValue("@now", Now());
            update.ExecuteNonQuery();
        }
        else
        {
            documentId = InsertDocument(c, tx, type, date, sourceType, invoiceId.ToString(CultureInfo.InvariantCulture), number, string.Empty,
                buyerName, buyerNip, string.Empty, string.Empty, invoiceId);
        }
        foreach (var movement in movements)
            InsertMovement(c, tx, documentId.Value, movement.ProductId, movement.Type, movement.Quantity, null);
        tx.Commit();
    }

    private static List<long> ActiveInvoiceDocuments(SqliteConnection c, SqliteTransaction? tx, long invoiceId)
    {
        using SqliteCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT Id FROM MagazynDokumenty WHERE FakturaId=@id AND Status=@active ORDER BY Id;";
        cmd.Parameters.AddWithValue("@id", invoiceId);
        cmd.Parameters.AddWithValue("@active", Active);
        using SqliteDataReader r = cmd.ExecuteReader();
        List<long> ids = [];
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>
    /// The products an invoice would take below zero. A normal invoice needs the quantities of its
    /// linked lines; a correction only its quantity increases, and only when the corrected invoice
    /// has a warehouse effect. A saved invoice's own active WZ or KOR is counted back first, so an
    /// edit does not count its own issue twice.
    /// </summary>
    public List<WarehouseStockShortage> GetShortages(Faktura invoice)
    {
        if (invoice.CzyKorekta && !(invoice.FakturaKorygowanaId is long originalId && GetSaleEffect(originalId)))
            return [];
        var required = invoice.Pozycje.Where(x => x.WarehouseProductId.HasValue)
            .GroupBy(x => x.WarehouseProductId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => invoice.CzyKorekta ? Math.Max(0, x.IloscPoKorekcie - x.IloscPrzedKorekta) : x.Ilosc));
        if (required.Count == 0) return [];

        using SqliteConnection c = Open();
        var rows = LoadMovements(c, null, null);
        HashSet<long> own = invoice.Id == 0 ? [] : ActiveInvoiceDocuments(c, null, invoice.Id).ToHashSet();
        var products = LoadProducts(c, activeOnly: false);
        List<WarehouseStockShortage> shortages = [];
        foreach (var (productId, quantity) in required)
        {
            decimal available = rows.Where(x => x.ProductId == productId && !own.Contains(x.DocumentId)).Sum(x => x.Quantity);
            if (quantity <= 0 || quantity <= available) continue;
            products.TryGetValue(productId, out var product);
            shortages.Add(new WarehouseStockShortage
            {
                ProductName = product?.Name ?? string.Empty,
                Unit = product?.Unit ?? "szt",
                Available = available,
                Required = quantity
            });
        }
        return shortages;
    }

    // ═══════════════════════════════════════════════════════════════════════
    // History and report
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// The product's movements on active documents, newest first, with the unit price each was
    /// valued at. A WZ with no buyer stored takes it from its saved invoice.
    /// </summary>
    public List<WarehouseMovementHistoryItem> GetProductHistory(long productId)
    {
        using SqliteConnection c = Open();
        var unitCosts = Value(LoadMovements(c, null, null)).ToDictionary(x => x.Id, x => x.UnitCost);
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT r.Id, d.DataDokumentu, r.Typ, d.Numer, d.NumerKsef, d.ZrodloTyp,
                   COALESCE(NULLIF(d.KontrahentNazwa, ''), f.NabywcaNazwa, ''),
                   COALESCE(NULLIF(d.KontrahentNip, ''), f.NabywcaNIP, ''),
                   COALESCE(NULLIF(d.KontrahentAdres, ''), f.NabywcaAdres, ''),
                   r.Ilosc, d.ZrodloNumer, d.Uzasadnienie
            FROM MagazynRuchy r
            JOIN MagazynDokumenty d ON d.Id=r.DokumentId
            LEFT JOIN Faktury f ON f.Id=d.FakturaId
            WHERE r.ProduktId=@id AND d.Status=@active
            ORDER BY d.DataDokumentu DESC, r.Id DESC;
            """;
        cmd.Parameters.AddWithValue("@id", productId);
        cmd.Parameters.AddWithValue("@active", Active);
        using SqliteDataReader r = cmd.ExecuteReader();
        List<WarehouseMovementHistoryItem> history = [];
        while (r.Read())
            history.Add(new WarehouseMovementHistoryItem
            {
                MovementId = r.GetInt64(0),
                MovementDate = ParseDate(r.GetString(1)),
                MovementType = r.GetString(2),
                DocumentNumber = r.GetString(3),
                KsefNumber = r.GetString(4),
                SourceType = r.GetString(5),
                SupplierName = r.GetString(6),
                SupplierNip = r.GetString(7),
                SupplierAddress = r.GetString(8),
                Quantity = r.GetDecimal(9),
                PurchasePriceNet = unitCosts.GetValueOrDefault(r.GetInt64(0)),
                Description = r.GetString(11).Length > 0 ? r.GetString(11) : r.GetString(10)
            });
        return history;
    }

    /// <summary>
    /// Per product for the period: quantity sold and cost of goods from WZ and WZK less PZK (valued
    /// at the average on their dates), and net sales from the linked lines of the invoices with a
    /// warehouse effect (by sale date) and of their corrections (after minus before, by issue
    /// date, so a price-only correction counts too), in PLN. Stock alerts list every active product
    /// at or below the threshold.
    /// </summary>
    public WarehouseReport GetWarehouseReport(DateTime from, DateTime to, decimal threshold)
    {
        using SqliteConnection c = Open();
        var products = LoadProducts(c, activeOnly: false);
        var rows = Value(LoadMovements(c, null, null));
        var profit = new Dictionary<long, WarehouseProfitRow>();
        WarehouseProfitRow Row(long productId)
        {
            if (!profit.TryGetValue(productId, out var row))
            {
                products.TryGetValue(productId, out var product);
                profit[productId] = row = new WarehouseProfitRow
                {
                    ProductId = productId,
                    Sku = product?.Sku ?? string.Empty,
                    ProductName = product?.Name ?? string.Empty,
                    Unit = product?.Unit ?? "szt"
                };
            }
            return row;
        }

        foreach (var movement in rows.Where(x => x.Type is "WZ" or "WZK" or "PZK" && x.Date >= from.Date && x.Date <= to.Date))
        {
            var row = Row(movement.ProductId);
            row.QuantitySold -= movement.Quantity;
            row.CostOfGoodsNet -= Round2(movement.Quantity * movement.UnitCost);
        }

        List<long> invoiceIds = [];
        using (SqliteCommand cmd = c.CreateCommand())
        {
            cmd.CommandText = """
                SELECT f.Id FROM Faktury f
                WHERE (COALESCE(f.CzyKorekta, 0)=0 AND date(f.DataSprzedazy) BETWEEN @from AND @to
                       AND EXISTS(SELECT 1 FROM MagazynSkutkiSprzedazy s WHERE s.FakturaId=f.Id AND s.Aktywny=1))
                   OR (f.CzyKorekta=1 AND date(f.DataWystawienia) BETWEEN @from AND @to
                       AND EXISTS(SELECT 1 FROM MagazynSkutkiSprzedazy s WHERE s.FakturaId=f.FakturaKorygowanaId AND s.Aktywny=1));
                """;
            cmd.Parameters.AddWithValue("@from", DateText(from));
            cmd.Parameters.AddWithValue("@to", DateText(to));
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read()) invoiceIds.Add(r.GetInt64(0));
        }
        var db = new Database(CompanyManager.ActiveDatabasePath);
        foreach (long invoiceId in invoiceIds)
        {
            var invoice = db.GetFakturaById(invoiceId);
            foreach (var line in invoice.Pozycje.Where(x => x.WarehouseProductId.HasValue))
            {
                decimal net = invoice.CzyKorekta ? line.WartoscNettoKorekty(false) - line.WartoscNettoKorekty(true) : line.WartoscNetto;
                Row(line.WarehouseProductId!.Value).SalesNet += Round2(net * invoice.EfektywnyKursWaluty);
            }
        }

        var stock = rows.GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        return new WarehouseReport
        {
            DateFrom = from.Date,
            DateTo = to.Date,
            ProfitRows = profit.Values.OrderBy(x => x.ProductName, StringComparer.CurrentCultureIgnoreCase).ToList(),
            StockAlerts = LoadProducts(c, activeOnly: true).Values
                .Select(x => new WarehouseStockAlertRow { ProductId = x.Id, Sku = x.Sku, ProductName = x.Name, Unit = x.Unit, Quantity = stock.GetValueOrDefault(x.Id) })
                .Where(x => x.Quantity <= threshold)
                .OrderBy(x => x.Quantity).ThenBy(x => x.ProductName, StringComparer.CurrentCultureIgnoreCase)
                .ToList()
        };
    }
}
