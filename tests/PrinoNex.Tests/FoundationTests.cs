/*
 * Exercises the per-company SQLite invoice store. It covers opening and upgrading an existing
 * file, saving an invoice and reading it back whole, and blocking edits to invoices tied to KSeF
 * or to a correction. It also covers proposing the next number for a pattern and keeping one
 * database path per active company and KSeF environment. Each test builds a Database over
 * CompanyManager.ActiveDatabasePath and checks results through GetFakturaById and the GetFaktury
 * row list.
 */
using Fakturki.Data;
using Fakturki.Models;
using Microsoft.Data.Sqlite;
using PrinoNex.Models;
using Xunit;

namespace PrinoNex.Tests;

public class FoundationTests : TestBase
{
    [Fact]
    public void SavedInvoiceReadsBackWhole()
    {
        // An older file whose FakturyKsef has no Kierunek column yet is upgraded as it opens.
        Directory.CreateDirectory(Path.GetDirectoryName(CompanyManager.ActiveDatabasePath)!);
        // The raw connection is disposed before Database is constructed, so the table exists with
        // only Id and KsefNumber when Database opens the file.
        using (var older = new SqliteConnection($"Data Source={CompanyManager.ActiveDatabasePath}"))
        {
            older.Open();
            using var create = older.CreateCommand();
            create.CommandText = "CREATE TABLE FakturyKsef (Id INTEGER PRIMARY KEY AUTOINCREMENT, KsefNumber TEXT NOT NULL UNIQUE);";
            create.ExecuteNonQuery();
        }
        // The Database constructor opens that same file, and the rest of the test only passes if
        // saving and reading work on the upgraded table.
        var db = new Database();
        var invoice = NewInvoice();
        db.SaveInvoice(invoice);

        var stored = db.GetFakturaById(invoice.Id);
        Assert.Equal("FV/1/12/2026", stored.Numer);
        Assert.Equal("Nabywca S.A.", stored.Nabywca.Nazwa);
        Assert.Equal("7740001454", stored.Nabywca.NIP);
        Assert.Equal(new DateTime(2026, 12, 17), stored.TerminPlatnosci);
        Assert.Equal(2, stored.Pozycje.Count);
        // Worked totals: 250 net plus 48.5 VAT gives 298.5 gross, and the amount due is 328.5, so
        // the single Transport settlement accounts for the remaining 30.
        Assert.Equal(250m, stored.SumaNetto);
        Assert.Equal(48.5m, stored.SumaVat);
        var settlement = Assert.Single(stored.DodatkoweRozliczenia);
        Assert.Equal("Transport", settlement.Powod);
        Assert.Equal(328.5m, stored.RazemDoZaplaty);

        // GetFaktury returns list rows that carry the computed amount due and the buyer name
        // rather than the full invoice.
        var row = Assert.Single(db.GetFaktury());
        Assert.Equal(invoice.Id, row.Id);
        Assert.Equal(328.5m, row.RazemDoZaplaty);
        Assert.Equal("Nabywca S.A.", row.NabywcaNazwa);
    }

    [Fact]
    public void UpdateAndDeleteRefuseSentOrPendingInvoices()
    {
        var db = new Database();
        var sent = NewInvoice("FV/1/12/2026");
        // Passing a KSeF number to SaveInvoice marks the invoice as sent, which blocks both update
        // and delete; only the delete message is checked word for word.
        db.SaveInvoice(sent, "5260250274-20261210-0123456789AB-CD");
        sent.Uwagi = "zmiana";
        Assert.Throws<InvalidOperationException>(() => db.UpdateInvoice(sent));
        var error = Assert.Throws<InvalidOperationException>(() => db.DeleteInvoice(sent.Id));
        Assert.Equal("Nie można usunąć faktury wysłanej do KSeF.", error.Message);

        var pending = NewInvoice("FV/2/12/2026");
        db.SaveInvoice(pending);
        // This invoice has no KSeF number, so a Pending submission row alone is what locks it.
        db.SaveKsefSubmission(new KsefSubmission { InvoiceId = pending.Id, Status = KsefSubmissionStates.Pending });
        Assert.Throws<InvalidOperationException>(() => db.UpdateInvoice(pending));
        Assert.Throws<InvalidOperationException>(() => db.DeleteInvoice(pending.Id));

        // An invoice that a saved correction points at through FakturaKorygowanaId cannot be
        // deleted.
        var corrected = NewInvoice("FV/3/12/2026");
        db.SaveInvoice(corrected);
        var correction = NewInvoice("KOR/1/12/2026");
        correction.CzyKorekta = true;
        correction.FakturaKorygowanaId = corrected.Id;
        db.SaveInvoice(correction);
        Assert.Throws<InvalidOperationException>(() => db.DeleteInvoice(corrected.Id));

        // Control case: with no KSeF number, submission or correction, both update and delete go
        // through.
        var plain = NewInvoice("FV/4/12/2026");
        db.SaveInvoice(plain);
        plain.Uwagi = "zmiana";
        db.UpdateInvoice(plain);
        Assert.Equal("zmiana", db.GetFakturaById(plain.Id).Uwagi);
        db.DeleteInvoice(plain.Id);
        Assert.DoesNotContain(db.GetFaktury(), f => f.Id == plain.Id);
    }

    [Fact]
    public void NumberingGivesTheNextFreeNumberForThePattern()
    {
        var db = new Database();
        var date = new DateTime(2026, 12, 10);
        // With no saved invoices the counter starts at 1, and {NR}, {MM} and {RRRR} become the
        // number, the two-digit month and the four-digit year.
        Assert.Equal("FV/1/12/2026", db.GetNextInvoiceNumber("FV/{NR}/{MM}/{RRRR}", date));

        db.SaveInvoice(NewInvoice("FV/1/12/2026"));
        db.SaveInvoice(NewInvoice("FV/7/12/2026"));
        db.SaveInvoice(NewInvoice("FV/9/11/2026"));
        // The next number is one above the highest in the same month, not the first gap. December
        // holds 1 and 7, giving 8, and November holds 9, giving 10.
        Assert.Equal("FV/8/12/2026", db.GetNextInvoiceNumber("FV/{NR}/{MM}/{RRRR}", date));
        Assert.Equal("FV/10/11/2026", db.GetNextInvoiceNumber("FV/{NR}/{MM}/{RRRR}", new DateTime(2026, 11, 3)));

        // A number already taken under another pattern is skipped.
        db.SaveInvoice(NewInvoice("1/26"));
        // Under {NR}/{RR} the year becomes 26, and 1/26 is already saved, so the proposal moves on
        // to 2/26.
        Assert.Equal("2/26", db.GetNextInvoiceNumber("{NR}/{RR}", date));
    }

    [Fact]
    public void SwitchingTheActiveCompanySwitchesTheDatabasePath()
    {
        var first = CompanyManager.ActiveCompany;
        string firstPath = CompanyManager.ActiveDatabasePath;
        new Database().SaveInvoice(NewInvoice());

        // AddCompany makes the new company active and stores its NIP as digits only, so PL
        // 774-000-14-54 becomes 7740001454.
        var second = CompanyManager.AddCompany("Druga firma", "PL 774-000-14-54");
        Assert.Equal(second.Id, CompanyManager.ActiveCompany.Id);
        Assert.Equal("7740001454", AppSettings.Load().CompanyNip);
        Assert.NotEqual(firstPath, CompanyManager.ActiveDatabasePath);
        // The new company gets a separate, empty database.
        Assert.Empty(new Database().GetFaktury());

        // Switching back restores the first path and its one saved invoice.
        CompanyManager.SwitchTo(first.Id);
        Assert.Equal(firstPath, CompanyManager.ActiveDatabasePath);
        Assert.Single(new Database().GetFaktury());

        // The name and NIP saved in Ustawienia → Firma name the active company in the list and header.
        CompanyManager.RenameActiveCompany("Pierwsza firma", "526-025-02-74");
        // Each company shows as its name plus a digit-only NIP, so 526-025-02-74 is listed as
        // 5260250274.
        Assert.Equal(["Pierwsza firma (NIP: 5260250274)", "Druga firma (NIP: 7740001454)"],
            CompanyManager.Companies.Select(c => c.ToString()));

        // Another KSeF environment keeps its own database.
        var settings = AppSettings.Load();
        // Changing and saving KsefEnvironment alone is enough to move the active database path.
        settings.KsefEnvironment = "Production";
        settings.Save();
        Assert.NotEqual(firstPath, CompanyManager.ActiveDatabasePath);
    }
}
