/*
 * Replays what the program's windows hand to its services, against a database in the test's own
 * folder. The cases are a correction built from the correction grid, a packaging note from an
 * invoice's deposits, a cost invoice typed in gross prices, and a move of the document folder.
 * Further cases cover clearing and resetting data, the e-mail and Google sign-in checks, and a
 * KSeF certificate import. Each test builds its input the way the window's code does, passes it to
 * the service, then reads the result back through Database or the service. The e-mail and Google
 * tests need servers reached through PRINONEX_SMTP_PORT and StubsUrl.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

/// <summary>What the correction, packaging-note, purchase and settings windows hand to the program's services.</summary>
public class WindowServicesTests : TestBase
{
    // Made after TestBase has pointed CompanyManager at the test's own folder.
    private readonly Database _db;

    public WindowServicesTests() => _db = new Database();

    [Fact]
    public void RateTypedInTheCorrectionGridReachesTheSavedVatCode()
    {
        var invoice = NewInvoice();
        _db.SaveInvoice(invoice);
        // Read back from the database, so the grid starts from the lines as saved.
        var original = _db.GetFakturaById(invoice.Id);
        // As CorrectionWindow fills its grid from the invoice and the grid's VAT column sets VatRate.
        var lines = original.Pozycje.Select(p => new CorrectionLine
        {
            Name = p.Nazwa, QuantityBefore = p.Ilosc, PriceBefore = p.CenaZrodlowa, QuantityAfter = p.Ilosc, PriceAfter = p.CenaZrodlowa,
            PriceMode = p.TrybCeny, VatRate = p.StawkaVat, VatCode = p.EfektywnyKodStawkiVat, VatCodeBefore = p.EfektywnyKodStawkiVat
        }).ToList();
        // Only the first line, 2 × 100 at 23%, changes rate.
        lines[0].VatRate = 8;
        Assert.True(lines[0].VatCodeBefore != lines[0].VatCode, "a rate change alone counts as a changed line");

        // As CorrectionWindow.Save_Click builds the correction's lines.
        var correction = NewInvoice(_db.GetNextCorrectionNumber(new DateTime(2026, 12, 14)));
        correction.CzyKorekta = true;
        correction.FakturaKorygowanaId = original.Id;
        // NumericVat turns the code back into the rate stored in StawkaVat.
        correction.Pozycje = lines.Select((line, index) => new PozycjaFaktury
        {
            Lp = index + 1, Nazwa = line.Name, Ilosc = line.QuantityAfter, TrybCeny = line.PriceMode, CenaNetto = line.PriceAfter,
            StawkaVat = CorrectionLine.NumericVat(line.VatCode), KodStawkiVat = line.VatCode,
            KodStawkiVatPrzedKorekta = line.VatCodeBefore, KodStawkiVatPoKorekcie = line.VatCode,
            IloscPrzedKorekta = line.QuantityBefore, CenaNettoPrzedKorekta = line.PriceBefore,
            IloscPoKorekcie = line.QuantityAfter, CenaNettoPoKorekcie = line.PriceAfter
        }).ToList();
        _db.SaveInvoice(correction);

        // KodVatKorekty(false) gives the code after the correction and (true) the code before. VAT
        // after is 200 × 8% = 16, and before it is 200 × 23% = 46.
        var saved = _db.GetFakturaById(correction.Id).Pozycje[0];
        Assert.Equal("8", saved.KodVatKorekty(false));
        Assert.Equal("23", saved.KodVatKorekty(true));
        Assert.Equal(8m, saved.StawkaVat);
        Assert.Equal(16m, saved.VatKorekty(false));
        Assert.Equal(46m, saved.VatKorekty(true));
    }

    [Fact]
    public void CorrectionLineRateAndCodeAreOneValue()
    {
        // The rate of the code it already has keeps the code: an exemption stays "zw" at 0%.
        var exempt = new CorrectionLine { VatCode = "zw" };
        Assert.Equal(0m, exempt.VatRate);
        exempt.VatRate = 0;
        Assert.Equal("zw", exempt.VatCode);
        exempt.VatRate = 5;
        Assert.Equal("5", exempt.VatCode);
        // 0 typed over a taxed rate is the domestic zero rate; a rate Polish VAT does not have is refused.
        exempt.VatRate = 0;
        Assert.Equal(PozycjaFaktury.VatZeroKraj, exempt.VatCode);
        exempt.VatRate = 7;
        // 7 is refused, so the code stays as it was.
        Assert.Equal(PozycjaFaktury.VatZeroKraj, exempt.VatCode);
        // A new line starts at 23%.
        Assert.Equal(23m, new CorrectionLine().VatRate);
        // A code with text after the 0 still yields a rate of 0.
        Assert.Equal(0m, CorrectionLine.NumericVat("0 WDT"));
    }

    [Fact]
    public void PackagingNoteStartsFromTheInvoiceDepositsAsSaved()
    {
        var invoice = NewInvoice();
        var deposits = new List<PozycjaKaucji>
        {
            new() { RodzajOperacji = "Wydane", RodzajOpakowania = "Skrzynka", Ilosc = 4, KaucjaJednostkowa = 12.5m },
            new() { RodzajOperacji = "Zwrócone", RodzajOpakowania = "Paleta", Pojemnosc = "EUR", Ilosc = 1, KaucjaJednostkowa = 40m }
        };
        // As the main window writes the deposits of an invoice it saves.
        invoice.OpisOpakowan = JsonSerializer.Serialize(deposits);
        // OpisOpakowan holds the deposit lines as JSON, and FromInvoice turns them back into the
        // note's lines.
        _db.SaveInvoice(invoice);

        // The note is dated today, not on the invoice's date.
        var note = PackagingNoteBuilder.FromInvoice(_db.GetFakturaById(invoice.Id), _db.GetNextPackagingNoteNumber(DateTime.Today));
        Assert.Equal(invoice.Id, note.FakturaId);
        Assert.Equal(invoice.Numer, note.NumerFaktury);
        Assert.Equal("Sprzedawca Sp. z o.o.", note.Wystawca.Nazwa);
        Assert.Equal("Nabywca S.A.", note.Odbiorca.Nazwa);
        Assert.Equal(DateTime.Today, note.DataWystawienia);
        Assert.Equal(new[] { "Wydane", "Zwrócone" }, note.Pozycje.Select(x => x.RodzajOperacji));
        Assert.Equal("EUR", note.Pozycje[1].Pojemnosc);
        _db.SavePackagingNote(note);

        var listed = Assert.Single(_db.GetPackagingNotes());
        // Issued 4 × 12.50 = 50 and returned 1 × 40 = 40.
        Assert.Equal(50m, listed.RazemWydano);
        Assert.Equal(40m, listed.RazemZwrocono);
        Assert.Equal("Nota obciążeniowa", listed.TypDokumentu);

        // Free text and an empty string both give no deposit lines.
        Assert.Empty(PackagingNoteBuilder.ParseDepositLines("Skrzynki zwrotne 4 szt."));
        Assert.Empty(PackagingNoteBuilder.ParseDepositLines(""));
    }

    [Fact]
    public void CostInvoiceTypedInGrossPricesKeepsItsGrossAndReceivesOnlyMarkedLines()
    {
        var warehouse = new WarehouseRepository();
        // As WarehouseImportWindow in cost-only mode with gross prices: one line to the warehouse.
        var lines = new List<WarehouseImportLine>
        {
            new() { Include = true, AddToWarehouse = true, ProductName = "Kawa", SourceName = "Kawa", Quantity = 3, OriginalQuantity = 3, VatRate = 23, PurchasePriceNet = PurchasePrices.NetFromGross(10m, 23) },
            new() { Include = true, AddToWarehouse = false, ProductName = "Transport", SourceName = "Transport", Quantity = 1, OriginalQuantity = 1, VatRate = 8, PurchasePriceNet = PurchasePrices.NetFromGross(54m, 8) }
        };
        var source = new WarehouseReceiptSource { SourceType = "Ręczny", DocumentNumber = "FZ/7/2026", DocumentDate = new DateTime(2026, 12, 2), SupplierName = "Hurtownia", SupplierNip = "5260250274" };
        warehouse.SaveReceipt(source, lines, addToCosts: true);

        var cost = Assert.Single(_db.GetKoszty());
        // The gross typed, 30 + 54 = 84, is kept as it is, while the net is 24.39 + 50 = 74.39.
        Assert.Equal(30m + 54m, cost.GrossAmount);
        Assert.Equal(24.39m + 50m, cost.NetAmount);
        var product = Assert.Single(warehouse.GetProducts());
        Assert.Equal("Kawa", product.Name);
        Assert.Equal(3m, product.Quantity);

        // The same document number and supplier NIP again are refused.
        var again = Assert.Throws<InvalidOperationException>(() => warehouse.SaveReceipt(source, lines, addToCosts: true));
        Assert.Equal("Ta faktura spoza KSeF jest już zapisana w kosztach.", again.Message);
    }

    [Fact]
    public void DocumentsMoveWithTheSavePath()
    {
        // The PDF is written where the invoice path points under the current save path.
        var settings = AppSettings.Load();
        string pdf = DocumentStorageService.GetInvoicePdfPath(settings, NewInvoice());
        File.WriteAllText(pdf, "PDF");
        string newPath = Path.Combine(Root, "Dokumenty firmy");
        Directory.CreateDirectory(newPath);

        // MoveDocuments takes the old and the new save path; the setting changes only after the
        // move.
        DocumentStorageMigrationService.MoveDocuments(settings.SavePath, newPath);
        settings.SavePath = newPath;
        string moved = DocumentStorageService.GetInvoicePdfPath(settings, NewInvoice());
        Assert.StartsWith(newPath, moved);
        Assert.Equal("PDF", File.ReadAllText(moved));
        Assert.False(File.Exists(pdf));
        // No Dokumenty.pending folder is left in the company folder once the move has finished.
        Assert.False(Directory.Exists(Path.Combine(CompanyManager.ActiveCompanyFolder, "Dokumenty.pending")));

        // Back to the company's own folder, which meanwhile holds documents: refused, nothing moves.
        Directory.CreateDirectory(DocumentStorageService.GetCompanyRoot(""));
        File.WriteAllText(Path.Combine(DocumentStorageService.GetCompanyRoot(""), "inny.pdf"), "x");
        // The move is refused, and the PDF stays where the first move put it.
        Assert.Throws<InvalidOperationException>(() => DocumentStorageMigrationService.MoveDocuments(newPath, ""));
        Assert.True(File.Exists(moved));
    }

    [Fact]
    public void ClearingOneScopeLeavesTheOthersAndResetEmptiesTheDatabase()
    {
        var invoice = NewInvoice();
        _db.SaveInvoice(invoice);
        _db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Nabywca S.A.", NIP = "7740001454" });
        // A purchase matched to the invoice and a packaging note issued with it.
        long purchaseId = _db.SaveManualPurchaseCost(
            new WarehouseReceiptSource { DocumentNumber = "FZ/1", DocumentDate = new DateTime(2026, 12, 1), SupplierName = "Hurtownia", SupplierNip = "5260250274" },
            [new WarehouseImportLine { ProductName = "Papier", Quantity = 2, PurchasePriceNet = 50m, VatRate = 23 }]);
        _db.AddInvoiceSalesMatch((int)purchaseId, invoice.Id, 100m, 123m);
        _db.SavePackagingNote(new NotaOpakowaniowa { Numer = "NO/1/12/2026", DataWystawienia = invoice.DataWystawienia, FakturaId = invoice.Id, NumerFaktury = invoice.Numer, Wystawca = invoice.Sprzedawca, Odbiorca = invoice.Nabywca });

        // Clearing invoices also removes their sales matches. The packaging note keeps the invoice
        // number as text, and the contractor card stays.
        _db.Clear(DataScope.Invoices);
        Assert.Empty(_db.GetFaktury());
        Assert.Empty(_db.GetInvoiceSalesMatches());
        Assert.Equal("FV/1/12/2026", Assert.Single(_db.GetPackagingNotes()).NumerFaktury);
        Assert.Single(_db.GetKontrahenci());

        _db.SaveInvoice(NewInvoice());
        // Reset empties both the contractors and the invoices, and the database accepts new
        // invoices afterwards.
        _db.Reset();
        Assert.Empty(_db.GetKontrahenci());
        Assert.Empty(_db.GetFaktury());
        _db.SaveInvoice(NewInvoice());
        Assert.Single(_db.GetFaktury());
    }

    [Fact]
    public async Task EmailConnectionTestSignsInWithoutSending()
    {
        // An SMTP server is expected on this local port; the test only needs it to accept the
        // connection check.
        int port = int.Parse(Environment.GetEnvironmentVariable("PRINONEX_SMTP_PORT") ?? "2525");
        var settings = AppSettings.Load();
        settings.EmailAccount = new EmailAccountSettings { FromAddress = "faktury@sprzedawca.pl", SmtpHost = "127.0.0.1", SmtpPort = port, Security = "None" };
        await new EmailService().TestConnectionAsync(settings);

        // FreePort returns a port with no listener, so the connection is refused and the message
        // names host and port.
        settings.EmailAccount.SmtpPort = FreePort();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new EmailService().TestConnectionAsync(settings));
        Assert.StartsWith($"Nie udało się połączyć z serwerem 127.0.0.1:{settings.EmailAccount.SmtpPort}", refused.Message);

        // Default settings have no SMTP host, and the error says so.
        settings.EmailAccount = new EmailAccountSettings();
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => new EmailService().TestConnectionAsync(settings));
        Assert.Contains("Podaj serwer SMTP.", empty.Message);
    }

    [Fact]
    public async Task GoogleAccountConnectsThroughTheBrowserAndThenSends()
    {
        var settings = AppSettings.Load();
        settings.GoogleClientId = "prinonex-test.apps.googleusercontent.com";
        settings.GoogleClientSecret = "prinonex-test-secret";
        // Every Google endpoint is built from StubsUrl, so sign-in and sending stay on the local
        // test server.
        settings.GoogleAuthUrl = StubsUrl + "/google/auth";
        settings.GoogleTokenUrl = StubsUrl + "/google/token";
        settings.GmailApiUrl = StubsUrl + "/google/";
        using var browser = new HttpClient();

        // The "browser" follows the sign-in page's redirect back to the program.
        var (email, refreshToken) = await GoogleSignInService.ConnectAsync(settings, url => _ = browser.GetAsync(url));
        Assert.Equal("biuro.sprzedawca@gmail.com", email);
        Assert.Equal("1//test-refresh-biuro", refreshToken);

        // As the Settings window stores them, then the e-mail tab's test.
        settings.EmailAccount = new EmailAccountSettings
        {
            Provider = "Google", GoogleAccountEmail = email, EncryptedGoogleRefreshToken = SecretProtector.Protect(refreshToken)
        };
        // Only the protected form of the refresh token is stored; the settings are then saved and
        // loaded again, so the checks run on what was written.
        settings.Save();
        var saved = AppSettings.Load();
        // ValidateConfiguration returns a list of problems, which is empty for this Google
        // account.
        Assert.Empty(EmailService.ValidateConfiguration(saved));
        await new EmailService().TestConnectionAsync(saved);
    }

    [Fact]
    public void CertificateWithItsKeyFileIsImportedForSignIn()
    {
        // A fresh 2048-bit RSA key and a self-signed certificate with a unique name, valid from a
        // day ago for 30 days.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=PrinoNex test " + Guid.NewGuid().ToString("N"), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        string crt = Path.Combine(Root, "ksef.crt");
        string keyFile = Path.Combine(Root, "ksef.key");
        // TestBase only sets Root, so the folder is made here before files go into it.
        Directory.CreateDirectory(Root);
        File.WriteAllText(crt, certificate.ExportCertificatePem());
        // The key is written as encrypted PKCS#8 PEM under the password that the import is then
        // given.
        File.WriteAllText(keyFile, key.ExportEncryptedPkcs8PrivateKeyPem("haslo", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)));

        // Import returns the thumbprint of the certificate it stored.
        string thumbprint = KsefCertificateService.Import(crt, keyFile, "haslo");
        try
        {
            Assert.Equal(certificate.Thumbprint, thumbprint);
            Assert.Contains(KsefCertificateService.ListWithPrivateKey(), x => x.Key == thumbprint);
            using var found = KsefCertificateService.Find(thumbprint);
            Assert.True(found!.HasPrivateKey);
            // A wrong password makes the import throw.
            Assert.Throws<CryptographicException>(() => KsefCertificateService.Import(crt, keyFile, "złe hasło"));
        }
        finally
        {
            // Every certificate with this thumbprint is removed from the current user's personal
            // store, even when an assert has failed.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (var stored in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
                store.Remove(stored);
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. Stopping the listener leaves nothing on it, so
        // a connection there is refused.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
