/*
 * Checks Database on purchase costs, packaging deposit notes and correction numbering, each test
 * on its own Database. A cost is saved from a warehouse receipt, edited and read back. Packaging
 * notes are numbered per month, saved with their lines and listed with summed totals. Correction
 * numbers are checked against the numbers already used by saved invoices.
 */
using Fakturki.Data;
using Fakturki.Models;
using Microsoft.Data.Sqlite;
using Xunit;

namespace PrinoNex.Tests;

public class CostsAndNotesTests : TestBase
{
    // Made after TestBase has pointed CompanyManager at the test's own folder.
    private readonly Database _db;

    public CostsAndNotesTests() => _db = new Database();

    [Fact]
    public void UpdatedCostReadsBack()
    {
        // One line of 2 × 50 net at 23% VAT gives 23 VAT, so with 50% deduction DeductibleVat is
        // expected to read back as 11.5.
        _db.SaveManualPurchaseCost(
            new WarehouseReceiptSource { DocumentNumber = "FZ/1", DocumentDate = new DateTime(2026, 12, 1), SupplierName = "Hurtownia", SupplierNip = "5260250274" },
            [new WarehouseImportLine { ProductName = "Papier", Quantity = 2, PurchasePriceNet = 50m, VatRate = 23 }]);
        var cost = Assert.Single(_db.GetKoszty());
        cost.Category = "Materiały";
        cost.Status = "Zatwierdzony";
        cost.CostPercent = 100;
        cost.VatDeductionPercent = 50;
        cost.IsPaid = true;
        cost.PaymentDate = new DateTime(2026, 12, 5);
        cost.Note = "Zapłacono przelewem";
        _db.UpdateKoszt(cost);

        var stored = Assert.Single(_db.GetKoszty());
        Assert.Equal("Materiały", stored.Category);
        Assert.Equal("Zatwierdzony", stored.Status);
        Assert.Equal(50m, stored.VatDeductionPercent);
        Assert.Equal(11.5m, stored.DeductibleVat);
        Assert.True(stored.IsPaid);
        Assert.Equal(new DateTime(2026, 12, 5), stored.PaymentDate);
        Assert.Equal("Zapłacono przelewem", stored.Note);
    }

    [Fact]
    public void PackagingNotesAreNumberedSavedAndListedWithTheirTotals()
    {
        var date = new DateTime(2026, 12, 14);
        // Numbers run per month and year, and start at 1 while no note exists for that month.
        Assert.Equal("NO/1/12/2026", _db.GetNextPackagingNoteNumber(date));
        var invoice = NewInvoice();
        _db.SaveInvoice(invoice);
        var note = new NotaOpakowaniowa
        {
            Numer = _db.GetNextPackagingNoteNumber(date),
            DataWystawienia = date,
            FakturaId = invoice.Id,
            NumerFaktury = invoice.Numer,
            Wystawca = invoice.Sprzedawca,
            Odbiorca = invoice.Nabywca,
            Pozycje =
            {
                new PozycjaKaucji { RodzajOperacji = "Wydane", RodzajOpakowania = "Skrzynka", Ilosc = 3, KaucjaJednostkowa = 0.125m },
                new PozycjaKaucji { RodzajOperacji = "Wydane", RodzajOpakowania = "Paleta", Ilosc = 2, KaucjaJednostkowa = 40m },
                new PozycjaKaucji { RodzajOperacji = "Zwrócone", RodzajOpakowania = "Paleta", Ilosc = 1, KaucjaJednostkowa = 40m }
            }
        };
        _db.SavePackagingNote(note);
        Assert.True(note.Id > 0);
        // The saved note took 1, so the same month moves on to 2, while the next month starts
        // again at 1.
        Assert.Equal("NO/2/12/2026", _db.GetNextPackagingNoteNumber(date));
        Assert.Equal("NO/1/01/2027", _db.GetNextPackagingNoteNumber(new DateTime(2027, 1, 2)));

        var listed = Assert.Single(_db.GetPackagingNotes());
        Assert.Equal("NO/1/12/2026", listed.Numer);
        Assert.Equal("Nabywca S.A.", listed.OdbiorcaNazwa);
        Assert.Equal(3, listed.LiczbaPozycji);
        // Issued total: 3 × 0.125 + 2 × 40 = 80.375, expected rounded to 80.38. The one returned
        // pallet gives the 40 returned below.
        Assert.Equal(80.38m, listed.RazemWydano);
        Assert.Equal(40m, listed.RazemZwrocono);
        Assert.Equal("Nota obciążeniowa", listed.TypDokumentu);

        // A number already used breaks the constraint and leaves no lines behind.
        note.Pozycje.RemoveAt(0);
        Assert.Throws<SqliteException>(() => _db.SavePackagingNote(note));
        Assert.Equal(3, Assert.Single(_db.GetPackagingNotes()).LiczbaPozycji);
    }

    [Fact]
    public void CorrectionNumbersNeverRepeatAnInvoiceNumber()
    {
        var date = new DateTime(2026, 12, 14);
        Assert.Equal("KOR/1/12/2026", _db.GetNextCorrectionNumber(date));
        _db.SaveInvoice(NewInvoice("KOR/1/12/2026"));
        _db.SaveInvoice(NewInvoice("kor/3/12/2026"));
        // The next number follows the highest KOR number among invoices, ignoring case: kor/3
        // counts, so two saved invoices still lead to 4.
        Assert.Equal("KOR/4/12/2026", _db.GetNextCorrectionNumber(date));
    }
}
