using System;
using Microsoft.Data.Sqlite;

namespace Fakturki.Data;

public partial class Database
{
    /// <summary>
    /// Removes a purchase invoice entered by hand with its cost row, its lines and its links to
    /// sales, in one transaction. Invoices downloaded from KSeF are refused. Whether its PZ is
    /// still active is for the caller to check first (WarehouseRepository.HasActiveReceipt).
    /// </summary>
    public void DeleteManualPurchaseCost(int invoiceId)
    {
        using SqliteConnection c = new(ConnectionString);
        c.Open();
        using SqliteTransaction tx = c.BeginTransaction();
        using (SqliteCommand check = c.CreateCommand())
        {
            check.CommandText = "SELECT EXISTS(SELECT 1 FROM FakturyKsef WHERE Id=@id AND Kierunek='KosztManualny');";
            check.Parameters.AddWithValue("@id", invoiceId);
            if (Convert.ToInt64(check.ExecuteScalar()) != 1)
                throw new InvalidOperationException("Usunąć można tylko fakturę wprowadzoną spoza KSeF.");
        }
        using (SqliteCommand delete = c.CreateCommand())
        {
            delete.CommandText = """
                DELETE FROM PowiazaniaZakupSprzedaz WHERE FakturaZakupowaId=@id;
                DELETE FROM KosztPozycjeManualne WHERE FakturaKsefId=@id;
                DELETE FROM Koszty WHERE FakturaKsefId=@id;
                DELETE FROM FakturyKsef WHERE Id=@id;
                """;
            delete.Parameters.AddWithValue("@id", invoiceId);
            delete.ExecuteNonQuery();
        }
        tx.Commit();
    }
}
