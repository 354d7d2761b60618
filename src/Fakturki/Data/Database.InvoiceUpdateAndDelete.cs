/*
 * Saves edits to an existing invoice and deletes invoices in the SQLite store, each as a single
 * transaction on its own connection. UpdateInvoice rewrites the header row, replaces all item rows
 * and hands the additional settlements to ReplaceAdditionalSettlements on the same transaction.
 * DeleteInvoice first checks that the invoice exists, has no KSeF number, has no invoice
 * correcting it and has no pending KSeF submission, then removes child rows before the invoice
 * row. If any step throws before Commit, disposing the transaction discards every change made so
 * far.
 */
using System;
using Microsoft.Data.Sqlite;
using Fakturki.Models;

namespace Fakturki.Data;

public partial class Database
{
    /// <summary>
    /// Writes every stored field of the invoice from the object and replaces its items wholesale,
    /// so the object must carry the complete item list, not just the changed items.
    /// </summary>
    public void UpdateInvoice(Faktura faktura)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        // Every command below is attached to this transaction; a command without it would not run
        // as part of this unit of work.
        using var tx = conn.BeginTransaction();

        // UWAGA: aktualizacja jest dozwolona tylko dla faktury, której
        // numer KSeF jest pusty, a rekord nie ma żadnego
        // zgłoszenia w toku.
        var cmdInv = conn.CreateCommand();
        cmdInv.Transaction = tx;
        // The WHERE guards make the row count the permission check: a missing id, a non-blank KSeF
        // number (whitespace-only counts as blank) or a submission in one of the three listed
        // statuses all give 0 rows updated.
        cmdInv.CommandText = @"
                    UPDATE Faktury SET
                        Numer=@numer, DataWystawienia=@data, MiejsceWystawienia=@miejsce,
                        DataSprzedazy=@sprzedaz, TerminPlatnosci=@termin, RodzajPlatnosci=@platnosc,
                        MetodaKasowa=@metodaKasowa, Samofakturowanie=@samofakturowanie,
                        OdwrotneObciazenie=@odwrotneObciazenie, MechanizmPodzielonejPlatnosci=@mpp,
                        ProceduraTrojstronnaUproszczona=@trojstronna,
                        PodstawaZwolnieniaVat=@podstawaZwolnienia, ProceduraMarzy=@proceduraMarzy,
                        SprzedawcaNazwa=@sprzNazwa, SprzedawcaNIP=@sprzNip,
                        SprzedawcaAdres=@sprzAdres, SprzedawcaBank=@sprzBank, SprzedawcaKonto=@sprzKonto,
                        NabywcaNazwa=@nabNazwa, NabywcaNIP=@nabNip, NabywcaAdres=@nabAdres,
                        SumaNetto=@netto, SumaVat=@vat, SumaBrutto=@brutto,
                        WartoscOpakowanWydanych=@opakWyd, WartoscOpakowanZwroconych=@opakZwr,
                        OpisOpakowan=@opis, RazemDoZaplaty=@razem,
                        CzyKorekta=@czyKorekta, NumerFakturyKorygowanej=@numerKorygowanej,
                        PowodKorekty=@powodKorekty, OpisZmianFormalnych=@opisZmianFormalnych,
                        FakturaKorygowanaId=@fakturaKorygowanaId,
                        DataWystawieniaFakturyKorygowanej=@dataKorygowanej,
                        NumerKsefFakturyKorygowanej=@numerKsefKorygowanej,
                        CzyKorektaDanychNabywcy=@czyDaneNabywcy,
                        NabywcaNazwaPrzedKorekta=@nazwaPrzed,
                        NabywcaNipPrzedKorekta=@nipPrzed,
                        NabywcaAdresPrzedKorekta=@adresPrzed,
                        WartoscOpakowanWydanychPrzedKorekta=@wydanePrzed,
                        WartoscOpakowanZwroconychPrzedKorekta=@zwroconePrzed,
                        PdfTemplate=@pdfTemplate,
                        ShowPaymentQrCode=@showPaymentQr,
                        Waluta=@waluta,
                        KursWaluty=@kursWaluty,
                        DataKursuWaluty=@dataKursuWaluty,
                        NumerTabeliKursowej=@numerTabeliKursowej,
                        Uwagi=@uwagi
                    WHERE Id=@id
                      AND (NumerKSeF IS NULL OR TRIM(NumerKSeF)='')
                      AND NOT EXISTS (
                          SELECT 1 FROM WysylkiKsef w
                          WHERE w.FakturaId=Faktury.Id
                            AND w.Status IN ('Wysyłanie','Oczekuje','Do sprawdzenia')
                      );";

        cmdInv.Parameters.AddWithValue("@id", faktura.Id);
        cmdInv.Parameters.AddWithValue("@numer", faktura.Numer ?? "");
        // Dates are stored as yyyy-MM-dd text, which sorts chronologically as plain strings; the
        // same format is used for every date column here.
        cmdInv.Parameters.AddWithValue("@data", faktura.DataWystawienia.ToString("yyyy-MM-dd"));
        cmdInv.Parameters.AddWithValue("@miejsce", faktura.MiejsceWystawienia ?? "");
        cmdInv.Parameters.AddWithValue("@sprzedaz", faktura.DataSprzedazy.ToString("yyyy-MM-dd"));
        cmdInv.Parameters.AddWithValue("@termin", faktura.TerminPlatnosci.ToString("yyyy-MM-dd"));
        cmdInv.Parameters.AddWithValue("@platnosc", faktura.RodzajPlatnosci ?? "");
        // Boolean flags are stored as 1 or 0 integers.
        cmdInv.Parameters.AddWithValue("@metodaKasowa", faktura.MetodaKasowa ? 1 : 0);
        // The SQL's @samofakturowanie, @odwrotneObciazenie, @mpp, @trojstronna,
        // @podstawaZwolnienia and @proceduraMarzy placeholders are not bound anywhere else in this
        // method, so they have to come from this call.
        AddAnnotationParameters(cmdInv, faktura);
        // A null seller or buyer is saved as empty strings in all its columns rather than failing.
        cmdInv.Parameters.AddWithValue("@sprzNazwa", faktura.Sprzedawca?.Nazwa ?? "");
        cmdInv.Parameters.AddWithValue("@sprzNip", faktura.Sprzedawca?.NIP ?? "");
        cmdInv.Parameters.AddWithValue("@sprzAdres", faktura.Sprzedawca?.Adres ?? "");
        cmdInv.Parameters.AddWithValue("@sprzBank", faktura.Sprzedawca?.Bank ?? "");
        cmdInv.Parameters.AddWithValue("@sprzKonto", faktura.Sprzedawca?.Konto ?? "");
        cmdInv.Parameters.AddWithValue("@nabNazwa", faktura.Nabywca?.Nazwa ?? "");
        cmdInv.Parameters.AddWithValue("@nabNip", faktura.Nabywca?.NIP ?? "");
        cmdInv.Parameters.AddWithValue("@nabAdres", faktura.Nabywca?.Adres ?? "");
        cmdInv.Parameters.AddWithValue("@netto", faktura.SumaNetto);
        cmdInv.Parameters.AddWithValue("@vat", faktura.SumaVat);
        cmdInv.Parameters.AddWithValue("@brutto", faktura.SumaBrutto);
        cmdInv.Parameters.AddWithValue("@opakWyd", faktura.WartoscOpakowanWydanych);
        cmdInv.Parameters.AddWithValue("@opakZwr", faktura.WartoscOpakowanZwroconych);
        cmdInv.Parameters.AddWithValue("@opis", faktura.OpisOpakowan ?? "");
        cmdInv.Parameters.AddWithValue("@razem", faktura.RazemDoZaplaty);
        cmdInv.Parameters.AddWithValue("@czyKorekta", faktura.CzyKorekta ? 1 : 0);
        cmdInv.Parameters.AddWithValue("@numerKorygowanej", faktura.NumerFakturyKorygowanej ?? "");
        cmdInv.Parameters.AddWithValue("@powodKorekty", faktura.PowodKorekty ?? "");
        cmdInv.Parameters.AddWithValue("@opisZmianFormalnych", faktura.OpisZmianFormalnych ?? "");
        // A missing corrected-invoice id is stored as NULL rather than 0, and the next line does
        // the same for its date. Most other text fields store "" instead of NULL.
        cmdInv.Parameters.AddWithValue("@fakturaKorygowanaId", (object?)faktura.FakturaKorygowanaId ?? DBNull.Value);
        cmdInv.Parameters.AddWithValue("@dataKorygowanej", faktura.DataWystawieniaFakturyKorygowanej?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmdInv.Parameters.AddWithValue("@numerKsefKorygowanej", faktura.NumerKsefFakturyKorygowanej ?? "");
        cmdInv.Parameters.AddWithValue("@czyDaneNabywcy", faktura.CzyKorektaDanychNabywcy ? 1 : 0);
        cmdInv.Parameters.AddWithValue("@nazwaPrzed", faktura.NabywcaNazwaPrzedKorekta ?? "");
        cmdInv.Parameters.AddWithValue("@nipPrzed", faktura.NabywcaNipPrzedKorekta ?? "");
        cmdInv.Parameters.AddWithValue("@adresPrzed", faktura.NabywcaAdresPrzedKorekta ?? "");
        cmdInv.Parameters.AddWithValue("@wydanePrzed", faktura.WartoscOpakowanWydanychPrzedKorekta);
        cmdInv.Parameters.AddWithValue("@zwroconePrzed", faktura.WartoscOpakowanZwroconychPrzedKorekta);
        // The stored template is the normalized value, not necessarily the one the caller set.
        cmdInv.Parameters.AddWithValue("@pdfTemplate", PrinoNex.Models.AppSettings.NormalizeInvoicePdfTemplate(faktura.PdfTemplate));
        cmdInv.Parameters.AddWithValue("@showPaymentQr", faktura.ShowPaymentQrCode ? 1 : 0);
        // A null currency is saved as PLN.
        cmdInv.Parameters.AddWithValue("@waluta", faktura.Waluta ?? "PLN");
        // The effective rate is stored, not the raw rate field.
        cmdInv.Parameters.AddWithValue("@kursWaluty", faktura.EfektywnyKursWaluty);
        cmdInv.Parameters.AddWithValue("@dataKursuWaluty", faktura.DataKursuWaluty?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmdInv.Parameters.AddWithValue("@numerTabeliKursowej", faktura.NumerTabeliKursowej ?? string.Empty);
        // Unlike the other text fields, missing remarks are stored as NULL, not an empty string.
        cmdInv.Parameters.AddWithValue("@uwagi", faktura.Uwagi ?? (object)DBNull.Value);

        // Zero rows here means one of the WHERE guards failed or the id does not exist; throwing
        // before Commit leaves the invoice, its items and settlements untouched.
        if (cmdInv.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Nie można edytować faktury wysłanej do KSeF ani dokumentu, którego status nadal wymaga sprawdzenia.");

        // --- Usuwa stare pozycje
        var cmdDel = conn.CreateCommand();
        cmdDel.Transaction = tx;
        // All existing items are dropped and re-inserted below, so item row identities change on
        // every save; an empty Pozycje list leaves the invoice with no items.
        cmdDel.CommandText = "DELETE FROM Pozycje WHERE FakturaId=@id;";
        cmdDel.Parameters.AddWithValue("@id", faktura.Id);
        cmdDel.ExecuteNonQuery();

        // --- Dodaje nowe pozycje
        foreach (var p in faktura.Pozycje)
        {
            var cmdPoz = conn.CreateCommand();
            cmdPoz.Transaction = tx;
            // Items are inserted in the order of faktura.Pozycje, one command per item.
            cmdPoz.CommandText = @"INSERT INTO Pozycje
                        (FakturaId,Nazwa,Ilosc,CenaNetto,CenaBrutto,TrybCeny,StawkaVat,KodStawkiVat,KodStawkiVatPrzedKorekta,KodStawkiVatPoKorekcie,JednostkaMiary,IloscPrzedKorekta,CenaNettoPrzedKorekta,CenaBruttoPrzedKorekta,IloscPoKorekcie,CenaNettoPoKorekcie,CenaBruttoPoKorekcie,MagazynProduktId)
                        VALUES (@id,@nazwa,@ilosc,@cena,@brutto,@tryb,@vat,@kodVat,@kodVatPrzed,@kodVatPo,@jm,@ip,@cp,@cbp,@ia,@ca,@cba,@mp);";

            cmdPoz.Parameters.AddWithValue("@id", faktura.Id);
            cmdPoz.Parameters.AddWithValue("@nazwa", p.Nazwa ?? "");
            cmdPoz.Parameters.AddWithValue("@ilosc", p.Ilosc);
            cmdPoz.Parameters.AddWithValue("@cena", p.CenaNetto);
            cmdPoz.Parameters.AddWithValue("@brutto", p.CenaBrutto);
            cmdPoz.Parameters.AddWithValue("@tryb", p.TrybCeny);
            cmdPoz.Parameters.AddWithValue("@vat", p.StawkaVat);
            // The effective VAT code is stored in KodStawkiVat, while the before and after
            // correction codes fall back to empty strings.
            cmdPoz.Parameters.AddWithValue("@kodVat", p.EfektywnyKodStawkiVat);
            cmdPoz.Parameters.AddWithValue("@kodVatPrzed", p.KodStawkiVatPrzedKorekta ?? string.Empty);
            cmdPoz.Parameters.AddWithValue("@kodVatPo", p.KodStawkiVatPoKorekcie ?? string.Empty);
            // A missing unit of measure is saved as szt.
            cmdPoz.Parameters.AddWithValue("@jm", p.JednostkaMiary ?? "szt");
            cmdPoz.Parameters.AddWithValue("@ip", p.IloscPrzedKorekta);
            cmdPoz.Parameters.AddWithValue("@cp", p.CenaNettoPrzedKorekta);
            cmdPoz.Parameters.AddWithValue("@cbp", p.CenaBruttoPrzedKorekta);
            cmdPoz.Parameters.AddWithValue("@ia", p.IloscPoKorekcie);
            cmdPoz.Parameters.AddWithValue("@ca", p.CenaNettoPoKorekcie);
            cmdPoz.Parameters.AddWithValue("@cba", p.CenaBruttoPoKorekcie);
            // Items not linked to a warehouse product get NULL here.
            cmdPoz.Parameters.AddWithValue("@mp", p.WarehouseProductId ?? (object)DBNull.Value);

            cmdPoz.ExecuteNonQuery();
        }

        // Settlements are replaced on the same connection and transaction, so a failure there also
        // rolls back the header and item changes.
        ReplaceAdditionalSettlements(conn, tx, faktura.Id, faktura);

        // Only this Commit makes the update durable.
        tx.Commit();
    }

    /// <summary>
    /// Throws InvalidOperationException and changes nothing when the invoice is missing, already
    /// has a KSeF number, is referenced as the corrected invoice by another invoice, or has a
    /// pending KSeF submission.
    /// </summary>
    public void DeleteInvoice(long invoiceId)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        using var tx = conn.BeginTransaction();

        var cmdStatus = conn.CreateCommand();
        cmdStatus.Transaction = tx;
        // One query returns both the KSeF number and a 0 or 1 flag saying whether any invoice
        // names this one in FakturaKorygowanaId.
        cmdStatus.CommandText = @"SELECT NumerKSeF,
                    EXISTS(SELECT 1 FROM Faktury WHERE FakturaKorygowanaId=@id)
                    FROM Faktury WHERE Id=@id;";
        cmdStatus.Parameters.AddWithValue("@id", invoiceId);
        // The reader is closed at the end of this block, before the next command runs on the
        // connection.
        using (var reader = cmdStatus.ExecuteReader())
        {
            if (!reader.Read()) throw new InvalidOperationException("Faktura nie istnieje.");
            // A number made only of whitespace counts as absent, matching the TRIM check in
            // UpdateInvoice.
            if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                throw new InvalidOperationException("Nie można usunąć faktury wysłanej do KSeF.");
            if (reader.GetInt64(1) == 1)
                throw new InvalidOperationException("Nie można usunąć faktury, do której istnieje korekta.");
        }
        // The check runs inside the same transaction as the deletes that follow.
        var cmdPending = conn.CreateCommand();
        cmdPending.Transaction = tx;
        cmdPending.CommandText = "SELECT Status FROM WysylkiKsef WHERE FakturaId=@id;";
        cmdPending.Parameters.AddWithValue("@id", invoiceId);
        // ExecuteScalar gives the first row's Status, or null when no submission row exists; the
        // as cast also turns a NULL status into null, and IsPending decides what null means.
        if (KsefSubmissionStates.IsPending(cmdPending.ExecuteScalar() as string))
            throw new InvalidOperationException("Nie można usunąć faktury, której status w KSeF nadal wymaga sprawdzenia.");

        var cmdPoz = conn.CreateCommand();
        cmdPoz.Transaction = tx;
        // Child rows in Pozycje, DodatkoweRozliczeniaFaktur and WysylkiKsef are deleted before the
        // invoice row, so none are left pointing at an invoice that no longer exists.
        cmdPoz.CommandText = "DELETE FROM Pozycje WHERE FakturaId=@id;";
        cmdPoz.Parameters.AddWithValue("@id", invoiceId);
        cmdPoz.ExecuteNonQuery();

        var cmdRoz = conn.CreateCommand();
        cmdRoz.Transaction = tx;
        cmdRoz.CommandText = "DELETE FROM DodatkoweRozliczeniaFaktur WHERE FakturaId=@id;";
        cmdRoz.Parameters.AddWithValue("@id", invoiceId);
        cmdRoz.ExecuteNonQuery();

        var cmdWysylki = conn.CreateCommand();
        cmdWysylki.Transaction = tx;
        // Submission rows that reach this point already passed the pending check, so only
        // non-pending records are removed with the invoice.
        cmdWysylki.CommandText = "DELETE FROM WysylkiKsef WHERE FakturaId=@id;";
        cmdWysylki.Parameters.AddWithValue("@id", invoiceId);
        cmdWysylki.ExecuteNonQuery();

        var cmdInv = conn.CreateCommand();
        cmdInv.Transaction = tx;
        cmdInv.CommandText = "DELETE FROM Faktury WHERE Id=@id;";
        cmdInv.Parameters.AddWithValue("@id", invoiceId);
        // The affected row count is not checked because the row's existence was confirmed at the
        // start of this transaction.
        cmdInv.ExecuteNonQuery();

        // Until this Commit, none of the four deletes is visible or permanent.
        tx.Commit();
    }
}
