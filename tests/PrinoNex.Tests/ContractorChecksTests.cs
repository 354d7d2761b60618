using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

/// <summary>White list, GUS BIR and KRS checks, NBP rates and bank accounts, against the stand-ins.</summary>
public class ContractorChecksTests : TestBase
{
    public ContractorChecksTests()
    {
        var settings = AppSettings.Load();
        settings.WhiteListApiUrl = StubsUrl + "/whitelist/";
        settings.GusBirApiUrl = StubsUrl + "/gus/wsBIR/UslugaBIRzewnPubl.svc";
        settings.GusBirApiKey = "abcde12345abcde12345";
        settings.KrsApiUrl = StubsUrl + "/krs/";
        settings.NbpApiUrl = StubsUrl + "/nbp/";
        settings.Save();
    }

    [Fact]
    public async Task NipLookupFillsCompanyAndIsStoredOnTheContractor()
    {
        var db = new Database();
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Zielony Magazyn", NIP = "521-301-23-43" });

        var company = await new WhiteListService().FindByNipAsync("521-301-23-43", "Production", useCache: false);

        Assert.Equal("ZIELONY MAGAZYN SPÓŁKA Z OGRANICZONĄ ODPOWIEDZIALNOŚCIĄ", company.Name);
        Assert.Equal("5213012343", company.Nip);
        Assert.Equal("ul. Przykładowa 12/3, 00-950 Warszawa", company.Address);
        Assert.Equal("Czynny", company.VatStatus);
        Assert.Equal("141234562", company.Regon);
        Assert.Equal("0000412345", company.Krs);
        Assert.True(company.GusDataApplied);
        Assert.True(company.KrsDataApplied);
        Assert.Equal(KrsRiskLevels.Clear, company.KrsRiskLevel);

        // Expects exactly one updated row: the contractor saved above with the dashed NIP, found
        // through the digit-only NIP the lookup returned.
        Assert.Equal(1, db.UpdateKontrahentVerification(company.Nip, company.VatStatus, DateTime.Now, company.Krs,
            company.KrsRiskLevel, company.KrsRiskDetails, company.KrsRiskCheckedAt));
        var stored = Assert.Single(db.GetKontrahenci());
        Assert.Equal("Czynny", stored.VatStatus);
        Assert.Equal("0000412345", stored.KrsNumber);
        // The Clear level is expected to be stored and read back as this label.
        Assert.Equal("✓ Brak ostrzeżeń", stored.KrsRiskLabel);
    }

    [Fact]
    public async Task KrsRatingFollowsTheExtract()
    {
        var service = new WhiteListService();

        // A company whose KRS extract shows liquidation is expected to rate High, with the details
        // naming the liquidation.
        var inLiquidation = await service.FindByNipAsync("6771004565", "Production", useCache: false);
        Assert.Equal(KrsRiskLevels.High, inLiquidation.KrsRiskLevel);
        Assert.Contains("likwidacji", inLiquidation.KrsRiskDetails);

        // A sole trader is outside KRS: it rates OutsideKrs but still counts as checked, so
        // KrsRiskCheckedAt is set.
        var soleTrader = await service.FindByNipAsync("9452007896", "Production", useCache: false);
        Assert.Equal(KrsRiskLevels.OutsideKrs, soleTrader.KrsRiskLevel);
        Assert.NotNull(soleTrader.KrsRiskCheckedAt);
        Assert.Equal("Rynek 7, 44-100 Gliwice", soleTrader.Address);

        // KRS not answering leaves the rating unchecked, so the stored one is kept.
        var settings = AppSettings.Load();
        settings.KrsApiUrl = StubsUrl + "/brak-krs/";
        settings.Save();
        var krsDown = await service.FindByNipAsync("6771004565", "Production", useCache: false);
        Assert.Equal("Czynny", krsDown.VatStatus);
        // Null here, against a set value for the sole trader above, is what tells a failed KRS
        // check apart from a company outside KRS.
        Assert.Null(krsDown.KrsRiskCheckedAt);
        Assert.False(krsDown.KrsDataApplied);
    }

    [Fact]
    public async Task BatchReturnsOneEntryPerNip()
    {
        // Six inputs but five entries: 521-301-23-43 and 5213012343 are the same NIP, and results
        // are keyed by the digit-only form.
        var results = await new WhiteListService().FindManyByNipsAsync(
            new[] { "521-301-23-43", "6771004565", "9452007896", "6341003215", "8512006547", "5213012343" }, "Production");

        Assert.Equal(5, results.Count);
        Assert.Equal(KrsRiskLevels.Clear, results["5213012343"].KrsRiskLevel);
        Assert.Equal(KrsRiskLevels.High, results["6771004565"].KrsRiskLevel);
        Assert.Equal(KrsRiskLevels.OutsideKrs, results["9452007896"].KrsRiskLevel);
        // 6341003215 has no white-list entry, yet it is expected as a result with status
        // Niezarejestrowany rather than left out.
        Assert.Equal("Niezarejestrowany", results["6341003215"].VatStatus);
        Assert.Equal("Zwolniony", results["8512006547"].VatStatus);
    }

    [Fact]
    public async Task GusMissingOrOffKeepsWhiteListData()
    {
        var service = new WhiteListService();

        // GUS does not know this company: the white list's name and VAT status stay.
        var unknownToGus = await service.FindByNipAsync("8512006547", "Production", useCache: false);
        Assert.True(unknownToGus.GusLookupFailed);
        Assert.False(unknownToGus.GusDataApplied);
        Assert.Equal("Zwolniony", unknownToGus.VatStatus);
        Assert.Equal("Piotr Zieliński Transport", unknownToGus.Name);

        // Not on the white list but in GUS: not registered for VAT, data from GUS.
        var notVat = await service.FindByNipAsync("6341003215", "Production", useCache: false);
        Assert.Equal("Niezarejestrowany", notVat.VatStatus);
        Assert.Equal("Zawada 14, 42-256 Olsztyn", notVat.Address);

        // The white list refuses a NIP with a wrong check digit, with its own reason.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.FindByNipAsync("1234567890", "Production", useCache: false));
        Assert.Contains("Nieprawidłowy NIP", refused.Message);
    }

    [Fact]
    public async Task SameDayAnswerIsKeptOnlyWithCache()
    {
        var service = new WhiteListService();
        // This answer must be cached, because the Assert.Same check below runs after the white
        // list stops answering.
        var first = await service.FindByNipAsync("9452007896", "Demo", useCache: true);
        // An answer whose GUS part failed is not kept, so the retry the popup offers asks again.
        Assert.True((await service.FindByNipAsync("8512006547", "Demo", useCache: true)).GusLookupFailed);

        var settings = AppSettings.Load();
        // Nothing is expected to accept connections on loopback port 9, so from here on only
        // cached answers can succeed.
        settings.WhiteListApiUrl = "http://127.0.0.1:9/";
        settings.Save();

        // The dashed form gets the very same object back, so the cache is expected to be keyed by
        // the normalised NIP and no request goes out.
        Assert.Same(first, await service.FindByNipAsync("945-200-78-96", "Demo", useCache: true));
        var offline = await Assert.ThrowsAsync<InvalidOperationException>(() => service.FindByNipAsync("9452007896", "Demo", useCache: false));
        // The answer whose GUS part failed was not cached, so even with useCache this call reaches
        // the unreachable white list and throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.FindByNipAsync("8512006547", "Demo", useCache: true));
        Assert.StartsWith("Biała Lista MF nie odpowiada", offline.Message);
    }

    [Fact]
    public void IncompleteAddressNeedsNumberPostalCodeAndTown()
    {
        // A complete address needs a building number, a postal code and a town; each failing
        // example lacks at least one of them.
        Assert.False(WhiteListService.IsIncompleteAddress("ul. Długa 1, 31-001 Kraków"));
        Assert.True(WhiteListService.IsIncompleteAddress("Kraków"));
        Assert.True(WhiteListService.IsIncompleteAddress("ul. Długa, 31-001 Kraków"));
        Assert.True(WhiteListService.IsIncompleteAddress("ul. Długa 1"));
    }

    [Fact]
    public async Task NbpRateIsTheLastBeforeTheDate()
    {
        // Lower-case eur is expected to work. The date asked for is a Monday and the expected
        // table is from the Friday before, so the rate is the latest one published strictly before
        // the date.
        var rate = await new NbpExchangeRateService().GetRateBeforeAsync("eur", new DateTime(2026, 12, 7));

        Assert.Equal(4.1767m, rate.Rate);
        Assert.Equal(new DateTime(2026, 12, 4), rate.EffectiveDate);
        Assert.Equal("236/A/NBP/2026", rate.TableNumber);
    }

    [Fact]
    public async Task NbpWithoutRateInTheWindowGivesItsMessage()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new NbpExchangeRateService().GetRateBeforeAsync("EUR", new DateTime(2026, 6, 10)));

        Assert.Equal("NBP nie opublikował kursu EUR dla daty poprzedzającej 10.06.2026.", error.Message);
    }

    [Fact]
    public void BankAccountCheckDigits()
    {
        // The PL prefix and the spaces are stripped, leaving 26 digits that pass the check digits.
        Assert.True(BankAccountValidator.TryNormalize("PL 61 1090 1014 0000 0712 1981 2874", out var normalized, out _, false));
        Assert.Equal("61109010140000071219812874", normalized);

        // Changing the check digits from 61 to 62 breaks them, so with the last argument false the
        // number is refused with this message.
        Assert.False(BankAccountValidator.TryNormalize("62109010140000071219812874", out _, out var message, false));
        Assert.Equal("numer rachunku ma błędne cyfry kontrolne.", message);
        // A made-up account passes in KSeF Test, but still needs 26 digits.
        Assert.True(BankAccountValidator.TryNormalize("62109010140000071219812874", out _, out _, true));
        Assert.False(BankAccountValidator.TryNormalize("6210901014000007121981287", out _, out message, true));
        Assert.Equal("numer rachunku musi mieć 26 cyfr.", message);
        // Empty input is refused even when the check digits are skipped.
        Assert.False(BankAccountValidator.TryNormalize("", out _, out _, true));
    }
}
