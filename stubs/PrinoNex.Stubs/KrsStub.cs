// Stands in for the KRS open API of the Ministry of Justice (api-krs.ms.gov.pl): the current
// extract api/krs/OdpisAktualny/{krs}?rejestr=P|S&format=json, built from stubs/data/companies.json
// (section 6, liquidation/bankruptcy/restructuring, from each company's "krsSection6"); 404 when
// the number is not in the register asked.
using System.Text.Json.Nodes;

static class KrsStub
{
    public static void Map(WebApplication app, string dataFolder)
    {
        var companies = WhiteListStub.LoadCompanies(dataFolder);

        app.MapGet("/krs/api/krs/OdpisAktualny/{krs}", (string krs, string? rejestr) =>
        {
            // Every company in the data is in the register of entrepreneurs (P).
            var c = krs.Length == 10 && (rejestr ?? "P").Equals("P", StringComparison.OrdinalIgnoreCase)
                ? WhiteListStub.FindCompany(companies, "krs", krs)
                : null;
            if (c == null)
                return Results.NotFound();

            // Sections 2 to 5 are always empty objects in this stub, while the real KRS extract
            // fills them, for instance with the representation body in section 2.
            return Results.Json(new JsonObject
            {
                ["odpis"] = new JsonObject
                {
                    ["rodzaj"] = "Aktualny",
                    ["naglowekA"] = new JsonObject
                    {
                        ["rejestr"] = "RejP",
                        ["numerKRS"] = krs,
                        ["dataCzasOdpisu"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                        ["stanZDnia"] = DateTime.Today.ToString("dd.MM.yyyy"),
                    },
                    ["dane"] = new JsonObject
                    {
                        ["dzial1"] = new JsonObject
                        {
                            ["danePodmiotu"] = new JsonObject
                            {
                                ["formaPrawna"] = (string?)c["legalForm"],
                                ["identyfikatory"] = new JsonObject { ["regon"] = (string?)c["regon"], ["nip"] = (string?)c["nip"] },
                                ["nazwa"] = (string?)c["name"],
                            },
                            ["siedzibaIAdres"] = new JsonObject
                            {
                                ["adres"] = new JsonObject
                                {
                                    ["ulica"] = (string?)c["street"],
                                    ["nrDomu"] = (string?)c["building"],
                                    ["nrLokalu"] = (string?)c["flat"],
                                    ["miejscowosc"] = (string?)c["place"],
                                    ["kodPocztowy"] = (string?)c["postalCode"],
                                    ["poczta"] = (string?)c["postOffice"],
                                    ["kraj"] = "POLSKA",
                                }
                            }
                        },
                        ["dzial2"] = new JsonObject(),
                        ["dzial3"] = new JsonObject(),
                        ["dzial4"] = new JsonObject(),
                        ["dzial5"] = new JsonObject(),
                        ["dzial6"] = c["krsSection6"]?.DeepClone() ?? new JsonObject(),
                    }
                }
            });
        });
    }
}
