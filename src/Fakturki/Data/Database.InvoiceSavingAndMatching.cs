/*
 * Saves invoices with their line items, and manages links between purchase invoices (rows in
 * FakturyKsef) and sales invoices (rows in Faktury), each link carrying allocated net and gross
 * amounts. SaveInvoice inserts the invoice header and reads back its new row id on the same
 * connection. It then writes one Pozycje row per item under that id, hands the id to
 * ReplaceAdditionalSettlements, and commits last. The matching methods list sales invoices, list
 * existing links joined to both invoices, and add, update or delete a link. AddInvoiceSalesMatch
 * checks within one transaction that an allocation fits the still-unallocated part of both
 * invoices. Each method opens and disposes its own connection.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using Fakturki.Models;

namespace Fakturki.Data
{
    public partial class Database
    {
        /// <summary>
        /// Sets faktura.Id to the generated key as a side effect. Commit is the last step, so an
        /// exception from any insert or from ReplaceAdditionalSettlements skips it, and disposing
        /// tr rolls the transaction back.
        /// </summary>
        public void SaveInvoice(Faktura faktura, string? numerKSeF = null)
        {
            using var db = new SqliteConnection(ConnectionString);
            db.Open();

            using var tr = db.BeginTransaction();

            var cmd = db.CreateCommand();
            cmd.CommandText = @"
                                INSERT INTO Faktury (
                                    Numer,
                                    DataWystawienia,
                                    MiejsceWystawienia,
                                    DataSprzedazy,
                                    TerminPlatnosci,
                                    RodzajPlatnosci,
                                    MetodaKasowa,
                                    Samofakturowanie,
                                    OdwrotneObciazenie,
                                    MechanizmPodzielonejPlatnosci,
                                    ProceduraTrojstronnaUproszczona,
                                    PodstawaZwolnieniaVat,
                                    ProceduraMarzy,

                                    SprzedawcaNazwa,
                                    SprzedawcaNIP,
                                    SprzedawcaAdres,
                                    SprzedawcaBank,
                                    SprzedawcaKonto,

                                    NabywcaNazwa,
                                    NabywcaNIP,
                                    NabywcaAdres,

                                    SumaNetto,
                                    SumaVat,
                                    SumaBrutto,
                                    WartoscOpakowanWydanych,
                                    WartoscOpakowanZwroconych,
                                    OpisOpakowan,
                                    RazemDoZaplaty,
                                    NumerKSeF,
                                    CzyKorekta,
                                    NumerFakturyKorygowanej,
                                    PowodKorekty,
                                    OpisZmianFormalnych,
                                    FakturaKorygowanaId,
                                    DataWystawieniaFakturyKorygowanej,
                                    NumerKsefFakturyKorygowanej,
                                    CzyKorektaDanychNabywcy,
                                    NabywcaNazwaPrzedKorekta,
                                    NabywcaNipPrzedKorekta,
                                    NabywcaAdresPrzedKorekta,
                                    WartoscOpakowanWydanychPrzedKorekta,
                                    WartoscOpakowanZwroconychPrzedKorekta,
                                    PdfTemplate,
                                    ShowPaymentQrCode,
                                    Waluta,
                                    KursWaluty,
                                    DataKursuWaluty,
                                    NumerTabeliKursowej,
                                    Uwagi
                                )
                                VALUES (
                                    @numer,
                                    @data,
                                    @miejsce,
                                    @sprzedaz,
                                    @termin,
                                    @platnosc,
                                    @metodaKasowa,
                                    @samofakturowanie,
                                    @odwrotneObciazenie,
                                    @mpp,
                                    @trojstronna,
                                    @podstawaZwolnienia,
                                    @proceduraMarzy,

                                    @sprzNazwa,
                                    @sprzNip,
                                    @sprzAdres,
                                    @sprzBank,
                                    @sprzKonto,

                                    @nabNazwa,
                                    @nabNip,
                                    @nabAdres,

                                    @netto,
                                    @vat,
                                    @brutto,
                                    @opakWyd,
                                    @opakZwr,
                                    @opis,
                                    @razem,
                                    @ksef,
                                    @czyKorekta,
                                    @numerKorygowanej,
                                    @powodKorekty,
                                    @opisZmianFormalnych,
                                    @fakturaKorygowanaId,
                                    @dataWystawieniaKorygowanej,
                                    @numerKsefKorygowanej,
                                    @czyKorektaDanychNabywcy,
                                    @nabywcaNazwaPrzed,
                                    @nabywcaNipPrzed,
                                    @nabywcaAdresPrzed,
                                    @opakWydPrzed,
                                    @opakZwrPrzed,
                                    @pdfTemplate,
                                    @showPaymentQr,
                                    @waluta,
                                    @kursWaluty,
                                    @dataKursuWaluty,
                                    @numerTabeliKursowej,
                                    @uwagi
                                );
                                ";

            cmd.Parameters.AddWithValue("@numer", faktura.Numer);
            // Dates are stored as yyyy-MM-dd text, which SQLite's date() understands; the read
            // methods below sort on date(DataWystawienia) and parse this text back with the
            // invariant culture.
            cmd.Parameters.AddWithValue("@data", faktura.DataWystawienia.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@miejsce", faktura.MiejsceWystawienia ?? "");
            cmd.Parameters.AddWithValue("@sprzedaz", faktura.DataSprzedazy.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@termin", faktura.TerminPlatnosci.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@platnosc", faktura.RodzajPlatnosci ?? "");
            // The `!= false` test maps any value other than false to 1, including null if the
            // property is nullable; the other flag columns below use the same pattern.
            cmd.Parameters.AddWithValue("@metodaKasowa", faktura.MetodaKasowa != false ? 1 : 0);
            // This must add every annotation placeholder from @samofakturowanie through
            // @proceduraMarzy. A placeholder in the SQL left without a parameter makes
            // ExecuteNonQuery throw.
            AddAnnotationParameters(cmd, faktura);

            cmd.Parameters.AddWithValue("@netto", faktura.SumaNetto);
            cmd.Parameters.AddWithValue("@vat", faktura.SumaVat);
            cmd.Parameters.AddWithValue("@brutto", faktura.SumaBrutto);
            cmd.Parameters.AddWithValue("@opakWyd", faktura.WartoscOpakowanWydanych);
            cmd.Parameters.AddWithValue("@opakZwr", faktura.WartoscOpakowanZwroconych);
            cmd.Parameters.AddWithValue("@opis", faktura.OpisOpakowan ?? "");
            cmd.Parameters.AddWithValue("@razem", faktura.RazemDoZaplaty);

            // Parameters are matched by name, so the order of the AddWithValue calls need not
            // follow the column list. For example, @sprzBank and @sprzKonto are only added at the
            // end.
            cmd.Parameters.AddWithValue("@sprzNazwa", faktura.Sprzedawca.Nazwa);
            cmd.Parameters.AddWithValue("@sprzNip", faktura.Sprzedawca.NIP);
            cmd.Parameters.AddWithValue("@sprzAdres", faktura.Sprzedawca.Adres);

            cmd.Parameters.AddWithValue("@nabNazwa", faktura.Nabywca.Nazwa);
            cmd.Parameters.AddWithValue("@nabNip", faktura.Nabywca.NIP);
            cmd.Parameters.AddWithValue("@nabAdres", faktura.Nabywca.Adres);

            // Unlike most text fields, which fall back to an empty string, a missing KSeF number
            // is stored as SQL NULL.
            cmd.Parameters.AddWithValue("@ksef", numerKSeF ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@czyKorekta", faktura.CzyKorekta != false ? 1 : 0);
            cmd.Parameters.AddWithValue("@numerKorygowanej", faktura.NumerFakturyKorygowanej ?? "");
            cmd.Parameters.AddWithValue("@powodKorekty", faktura.PowodKorekty ?? "");
            cmd.Parameters.AddWithValue("@opisZmianFormalnych", faktura.OpisZmianFormalnych ?? "");
            // Links to the corrected invoice stay NULL when absent. For the corrected invoice's
            // KSeF number, a whitespace-only value also counts as absent.
            cmd.Parameters.AddWithValue("@fakturaKorygowanaId", (object?)faktura.FakturaKorygowanaId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dataWystawieniaKorygowanej", faktura.DataWystawieniaFakturyKorygowanej?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@numerKsefKorygowanej", !string.IsNullOrWhiteSpace(faktura.NumerKsefFakturyKorygowanej) ? faktura.NumerKsefFakturyKorygowanej : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@czyKorektaDanychNabywcy", faktura.CzyKorektaDanychNabywcy != false ? 1 : 0);
            cmd.Parameters.AddWithValue("@nabywcaNazwaPrzed", faktura.NabywcaNazwaPrzedKorekta ?? "");
            cmd.Parameters.AddWithValue("@nabywcaNipPrzed", faktura.NabywcaNipPrzedKorekta ?? "");
            cmd.Parameters.AddWithValue("@nabywcaAdresPrzed", faktura.NabywcaAdresPrzedKorekta ?? "");
            cmd.Parameters.AddWithValue("@opakWydPrzed", faktura.WartoscOpakowanWydanychPrzedKorekta);
            cmd.Parameters.AddWithValue("@opakZwrPrzed", faktura.WartoscOpakowanZwroconychPrzedKorekta);
            // The template name is normalized before storage, so the column holds whatever
            // NormalizeInvoicePdfTemplate returns for the given value.
            cmd.Parameters.AddWithValue("@pdfTemplate", PrinoNex.Models.AppSettings.NormalizeInvoicePdfTemplate(faktura.PdfTemplate));
            cmd.Parameters.AddWithValue("@showPaymentQr", faktura.ShowPaymentQrCode != false ? 1 : 0);
            // A null currency is stored as "PLN". The stored rate comes from EfektywnyKursWaluty
            // rather than from a raw rate field.
            cmd.Parameters.AddWithValue("@waluta", faktura.Waluta ?? "PLN");
            cmd.Parameters.AddWithValue("@kursWaluty", faktura.EfektywnyKursWaluty);
            cmd.Parameters.AddWithValue("@dataKursuWaluty", faktura.DataKursuWaluty?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@numerTabeliKursowej", faktura.NumerTabeliKursowej ?? string.Empty);
            cmd.Parameters.AddWithValue("@uwagi", (object?)faktura.Uwagi ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sprzBank", faktura.Sprzedawca.Bank ?? "");
            cmd.Parameters.AddWithValue("@sprzKonto", faktura.Sprzedawca.Konto ?? "");

            cmd.ExecuteNonQuery();

            // last_insert_rowid() is scoped to the connection, so it must run right after the
            // Faktury insert and before any other insert on db. Otherwise it would return the id
            // of a different row.
            using var idCmd = db.CreateCommand();
            idCmd.CommandText = "SELECT last_insert_rowid();";
            long fakturaId = Convert.ToInt64(idCmd.ExecuteScalar());
            // Assigns the key back so the caller's object carries the new id once the method
            // returns.
            faktura.Id = fakturaId;

            // Each item gets a fresh command bound to the header's id. An empty Pozycje collection
            // writes no item rows, and the header is still saved.
            foreach (var poz in faktura.Pozycje)
            {
                var posCmd = db.CreateCommand();
                posCmd.CommandText = @"
                    INSERT INTO Pozycje (FakturaId, Nazwa, Ilosc, CenaNetto, CenaBrutto, TrybCeny, StawkaVat, KodStawkiVat, KodStawkiVatPrzedKorekta, KodStawkiVatPoKorekcie, JednostkaMiary,
                        IloscPrzedKorekta, CenaNettoPrzedKorekta, CenaBruttoPrzedKorekta, IloscPoKorekcie, CenaNettoPoKorekcie, CenaBruttoPoKorekcie, MagazynProduktId)
                    VALUES (@fid, @nazwa, @ilosc, @cena, @brutto, @tryb, @vat, @kodVat, @kodVatPrzed, @kodVatPo, @jm,
                        @iloscPrzed, @cenaPrzed, @bruttoPrzed, @iloscPo, @cenaPo, @bruttoPo, @mp);
                    ";

                posCmd.Parameters.AddWithValue("@fid", fakturaId);
                posCmd.Parameters.AddWithValue("@nazwa", poz.Nazwa);
                posCmd.Parameters.AddWithValue("@ilosc", poz.Ilosc);
                posCmd.Parameters.AddWithValue("@cena", poz.CenaNetto);
                posCmd.Parameters.AddWithValue("@brutto", poz.CenaBrutto);
                posCmd.Parameters.AddWithValue("@tryb", poz.TrybCeny);
                posCmd.Parameters.AddWithValue("@vat", poz.StawkaVat);
                // The stored VAT code is EfektywnyKodStawkiVat. The before and after correction
                // codes fall back to empty strings rather than NULL.
                posCmd.Parameters.AddWithValue("@kodVat", poz.EfektywnyKodStawkiVat);
                posCmd.Parameters.AddWithValue("@kodVatPrzed", poz.KodStawkiVatPrzedKorekta ?? string.Empty);
                posCmd.Parameters.AddWithValue("@kodVatPo", poz.KodStawkiVatPoKorekcie ?? string.Empty);
                // A null unit of measure defaults to "szt", and a null warehouse product id below
                // is stored as NULL.
                posCmd.Parameters.AddWithValue("@jm", poz.JednostkaMiary ?? "szt");
                posCmd.Parameters.AddWithValue("@iloscPrzed", poz.IloscPrzedKorekta);
                posCmd.Parameters.AddWithValue("@cenaPrzed", poz.CenaNettoPrzedKorekta);
                posCmd.Parameters.AddWithValue("@bruttoPrzed", poz.CenaBruttoPrzedKorekta);
                posCmd.Parameters.AddWithValue("@iloscPo", poz.IloscPoKorekcie);
                posCmd.Parameters.AddWithValue("@cenaPo", poz.CenaNettoPoKorekcie);
                posCmd.Parameters.AddWithValue("@bruttoPo", poz.CenaBruttoPoKorekcie);
                posCmd.Parameters.AddWithValue("@mp", (object?)poz.WarehouseProductId ?? DBNull.Value);

                posCmd.ExecuteNonQuery();
            }

            // Runs before the commit and receives the same connection, transaction and new invoice
            // id.
            ReplaceAdditionalSettlements(db, tr, fakturaId, faktura);

            tr.Commit();
        }
        /// <summary>
        /// Returns every sales invoice, newest first by issue date, with Id descending to order
        /// invoices sharing a date. Null columns become "", DateTime.MinValue or 0 instead of
        /// throwing.
        /// </summary>
        public List<PrinoNex.Models.InvoiceMatchingSale> GetInvoiceMatchingSales()
        {
            var result = new List<PrinoNex.Models.InvoiceMatchingSale>();
            using var c = new SqliteConnection(ConnectionString); c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT Id,Numer,DataWystawienia,NabywcaNazwa,SumaNetto,SumaBrutto FROM Faktury ORDER BY date(DataWystawienia) DESC, Id DESC";
            using var r = cmd.ExecuteReader(); while(r.Read()) result.Add(new PrinoNex.Models.InvoiceMatchingSale{Id=r.GetInt64(0),Number=r.IsDBNull(1)?"":r.GetString(1),IssueDate=r.IsDBNull(2)?DateTime.MinValue:DateTime.Parse(r.GetString(2),CultureInfo.InvariantCulture),Customer=r.IsDBNull(3)?"":r.GetString(3),Net=r.IsDBNull(4)?0:r.GetDecimal(4),Gross=r.IsDBNull(5)?0:r.GetDecimal(5)});
            return result;
        }
        /// <summary>
        /// The inner joins return only links whose purchase row and sales row both still exist.
        /// COALESCE turns nulls into "" or 0 so the typed getters can read them. The purchase id is
        /// read as Int32 and the sales id as Int64, matching the parameter types of
        /// AddInvoiceSalesMatch.
        /// </summary>
        public List<PrinoNex.Models.InvoiceSalesMatch> GetInvoiceSalesMatches()
        {
            var result = new List<PrinoNex.Models.InvoiceSalesMatch>();
            using var c=new SqliteConnection(ConnectionString);c.Open();
            using var cmd=c.CreateCommand();
            cmd.CommandText=@"SELECT p.FakturaZakupowaId,p.FakturaSprzedazowaId,COALESCE(k.InvoiceNumber,''),f.Numer,f.DataWystawienia,COALESCE(f.NabywcaNazwa,''),COALESCE(f.SumaNetto,0),COALESCE(f.SumaBrutto,0),COALESCE(p.KwotaNetto,0),COALESCE(p.KwotaBrutto,0) FROM PowiazaniaZakupSprzedaz p JOIN FakturyKsef k ON k.Id=p.FakturaZakupowaId JOIN Faktury f ON f.Id=p.FakturaSprzedazowaId ORDER BY date(f.DataWystawienia) DESC";
            using var r=cmd.ExecuteReader();
            while(r.Read()) result.Add(new PrinoNex.Models.InvoiceSalesMatch{PurchaseInvoiceId=r.GetInt32(0),SalesInvoiceId=r.GetInt64(1),PurchaseNumber=r.GetString(2),SalesNumber=r.GetString(3),SalesIssueDate=r.IsDBNull(4)?DateTime.MinValue:DateTime.Parse(r.GetString(4),CultureInfo.InvariantCulture),Customer=r.GetString(5),SalesNet=r.GetDecimal(6),SalesGross=r.GetDecimal(7),AllocatedNet=r.GetDecimal(8),AllocatedGross=r.GetDecimal(9)});
            return result;
        }
        /// <summary>
        /// Validates and upserts one purchase–sale allocation. Worked case: purchase net 1000 with
        /// 600 already linked to other sales, and sale net 500 with nothing linked elsewhere. Then
        /// allocatedNet 400 passes, since 400 ≤ 1000−600 and 400 ≤ 500, while 401 throws. Gross
        /// amounts are checked the same way, independently of net.
        /// </summary>
        public void AddInvoiceSalesMatch(int purchaseInvoiceId,long salesInvoiceId,decimal allocatedNet,decimal allocatedGross)
        {
            // Runs a scalar query inside the transaction and binds both ids, whichever of them the
            // SQL uses. A missing row or a NULL column throws InvalidOperationException. The SUM
            // queries wrap in COALESCE so that having no links yields 0 instead of throwing.
            decimal ReadAmount(SqliteConnection connection,SqliteTransaction transaction,string sql,int purchaseId,long saleId)
            {
                using var cmd=connection.CreateCommand();cmd.Transaction=transaction;cmd.CommandText=sql;cmd.Parameters.AddWithValue("@purchaseId",purchaseId);cmd.Parameters.AddWithValue("@saleId",saleId);
                var value=cmd.ExecuteScalar();
                if(value==null||value==DBNull.Value)throw new InvalidOperationException("Nie znaleziono dokumentu wybranego do powiązania.");
                return Convert.ToDecimal(value,CultureInfo.InvariantCulture);
            }
            // Both amounts must be non-negative and not both zero. For example, (0, 123) is
            // accepted and (0, 0) is rejected.
            if(allocatedNet<0||allocatedGross<0||(allocatedNet==0&&allocatedGross==0))throw new ArgumentOutOfRangeException(nameof(allocatedNet),"Kwoty powiązania muszą być nieujemne, a co najmniej jedna z nich musi być dodatnia.");
            using var c=new SqliteConnection(ConnectionString);c.Open();using var tr=c.BeginTransaction();
            var purchaseNet=ReadAmount(c,tr,"SELECT NetAmount FROM FakturyKsef WHERE Id=@purchaseId",purchaseInvoiceId,salesInvoiceId);
            var purchaseGross=ReadAmount(c,tr,"SELECT GrossAmount FROM FakturyKsef WHERE Id=@purchaseId",purchaseInvoiceId,salesInvoiceId);
            var saleNet=ReadAmount(c,tr,"SELECT SumaNetto FROM Faktury WHERE Id=@saleId",purchaseInvoiceId,salesInvoiceId);
            var saleGross=ReadAmount(c,tr,"SELECT SumaBrutto FROM Faktury WHERE Id=@saleId",purchaseInvoiceId,salesInvoiceId);
            // The used totals exclude the pair being saved (the <> conditions). Re-saving an
            // existing link therefore replaces its old amounts rather than counting them twice,
            // which matches the ON CONFLICT update below.
            var usedPurchaseNet=ReadAmount(c,tr,"SELECT COALESCE(SUM(KwotaNetto),0) FROM PowiazaniaZakupSprzedaz WHERE FakturaZakupowaId=@purchaseId AND FakturaSprzedazowaId<>@saleId",purchaseInvoiceId,salesInvoiceId);
            var usedPurchaseGross=ReadAmount(c,tr,"SELECT COALESCE(SUM(KwotaBrutto),0) FROM PowiazaniaZakupSprzedaz WHERE FakturaZakupowaId=@purchaseId AND FakturaSprzedazowaId<>@saleId",purchaseInvoiceId,salesInvoiceId);
            var usedSaleNet=ReadAmount(c,tr,"SELECT COALESCE(SUM(KwotaNetto),0) FROM PowiazaniaZakupSprzedaz WHERE FakturaSprzedazowaId=@saleId AND FakturaZakupowaId<>@purchaseId",purchaseInvoiceId,salesInvoiceId);
            var usedSaleGross=ReadAmount(c,tr,"SELECT COALESCE(SUM(KwotaBrutto),0) FROM PowiazaniaZakupSprzedaz WHERE FakturaSprzedazowaId=@saleId AND FakturaZakupowaId<>@purchaseId",purchaseInvoiceId,salesInvoiceId);
            // Any one of the four limits being exceeded throws before anything is written, and the
            // uncommitted transaction is rolled back on disposal.
            if(allocatedNet>purchaseNet-usedPurchaseNet||allocatedGross>purchaseGross-usedPurchaseGross||allocatedNet>saleNet-usedSaleNet||allocatedGross>saleGross-usedSaleGross)
                throw new InvalidOperationException("Kwota przekracza nieprzypisaną wartość zakupu lub sprzedaży.");
            // The ON CONFLICT target requires a unique constraint on the (FakturaZakupowaId,
            // FakturaSprzedazowaId) pair; SQLite rejects the statement without one. On conflict
            // the timestamp and both amounts are overwritten. The timestamp is UTC in round-trip
            // "O" format.
            using var cmd=c.CreateCommand();cmd.Transaction=tr;cmd.CommandText=@"INSERT INTO PowiazaniaZakupSprzedaz
                    (FakturaZakupowaId,FakturaSprzedazowaId,Utworzono,KwotaNetto,KwotaBrutto)
                VALUES(@p,@s,@d,@net,@gross)
                ON CONFLICT(FakturaZakupowaId,FakturaSprzedazowaId) DO UPDATE SET
                    Utworzono=excluded.Utworzono,
                    KwotaNetto=excluded.KwotaNetto,
                    KwotaBrutto=excluded.KwotaBrutto";cmd.Parameters.AddWithValue("@p",purchaseInvoiceId);cmd.Parameters.AddWithValue("@s",salesInvoiceId);cmd.Parameters.AddWithValue("@d",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@net",allocatedNet);cmd.Parameters.AddWithValue("@gross",allocatedGross);cmd.ExecuteNonQuery();tr.Commit();
        }
        /// <summary>
        /// Removes the link for exactly this pair and does nothing if no such link exists. As a
        /// single statement it needs no explicit transaction.
        /// </summary>
        public void DeleteInvoiceSalesMatch(int purchaseInvoiceId,long salesInvoiceId)
        {using var c=new SqliteConnection(ConnectionString);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="DELETE FROM PowiazaniaZakupSprzedaz WHERE FakturaZakupowaId=@p AND FakturaSprzedazowaId=@s";cmd.Parameters.AddWithValue("@p",purchaseInvoiceId);cmd.Parameters.AddWithValue("@s",salesInvoiceId);cmd.ExecuteNonQuery();}
    }
}
