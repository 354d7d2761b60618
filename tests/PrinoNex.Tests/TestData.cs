/*
 * Gives every test class that derives from TestBase a private company folder under the temp
 * directory, and one ready-made invoice to build on. The folder is set through the static
 * CompanyManager.RootFolder before any derived constructor runs. That shared setting is why the
 * assembly turns test parallelization off: two tests running at once would point it at each
 * other's folders.
 */
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PrinoNex.Tests;

/// <summary>
/// Points CompanyManager at a fresh folder of its own, so each test has its own companies,
/// settings and database.
/// </summary>
public abstract class TestBase : IDisposable
{
    protected readonly string Root;

    /// <summary>The stand-in server's address; .ci/run starts it there.</summary>
    protected static readonly string StubsUrl =
        (Environment.GetEnvironmentVariable("PRINONEX_STUBS_URL") ?? "http://127.0.0.1:5199").TrimEnd('/');

    protected TestBase()
    {
        Root = Path.Combine(Path.GetTempPath(), "prinonex-tests", Guid.NewGuid().ToString("N"));
        CompanyManager.RootFolder = Root;
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the test database file open, so they are released
        // first or the recursive delete could fail. A delete that still fails is ignored, so
        // cleanup never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Totals of the default invoice: 2 × 100 at 23% gives 200 net and 46 VAT, and 1 × 50 at 5%
    /// gives 50 net and 2.50 VAT. The 30 charge is kept apart from the lines.
    /// </summary>
    protected static Faktura NewInvoice(string number = "FV/1/12/2026") => new()
    {
        Numer = number,
        DataWystawienia = new DateTime(2026, 12, 10),
        DataSprzedazy = new DateTime(2026, 12, 10),
        TerminPlatnosci = new DateTime(2026, 12, 17),
        MiejsceWystawienia = "Kraków",
        RodzajPlatnosci = "Przelew",
        Sprzedawca = new Kontrahent { Nazwa = "Sprzedawca Sp. z o.o.", NIP = "5260250274", Adres = "ul. Długa 1, 31-001 Kraków", Bank = "Bank", Konto = "61109010140000071219812874" },
        Nabywca = new Kontrahent { Nazwa = "Nabywca S.A.", NIP = "7740001454", Adres = "ul. Krótka 2, 00-001 Warszawa" },
        Pozycje =
        {
            new PozycjaFaktury { Lp = 1, Nazwa = "Usługa", Ilosc = 2, CenaNetto = 100m, StawkaVat = 23, KodStawkiVat = "23" },
            new PozycjaFaktury { Lp = 2, Nazwa = "Książka", Ilosc = 1, CenaNetto = 50m, StawkaVat = 5, KodStawkiVat = "5" }
        },
        DodatkoweRozliczenia = { new PozycjaDodatkowegoRozliczenia { Rodzaj = PozycjaDodatkowegoRozliczenia.Obciazenie, Powod = "Transport", Kwota = 30m } }
    };
}
