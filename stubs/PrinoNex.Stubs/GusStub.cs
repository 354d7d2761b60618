// Stands in for GUS BIR 1.1 (the REGON database, SOAP 1.2 at wsBIR/UslugaBIRzewnPubl.svc):
// Zaloguj (a 20-character user key gives a session id) and DaneSzukajPodmioty by NIP with the
// session id in the "sid" header, answered from stubs/data/companies.json ("inGus": false = unknown).
using System.Collections.Concurrent;
using System.Xml.Linq;

static class GusStub
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Bir = "http://CIS/BIR/PUBL/2014/07";
    private static readonly XNamespace Contract = "http://CIS/BIR/PUBL/2014/07/DataContract";
    private static readonly ConcurrentDictionary<string, string> Sessions = new();

    public static void Map(WebApplication app, string dataFolder)
    {
        var companies = WhiteListStub.LoadCompanies(dataFolder);

        app.MapPost("/gus/{**path}", async (HttpRequest request) =>
        {
            var body = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync())
                .Descendants(Soap + "Body").Single().Elements().Single();
            string result;
            if (body.Name == Bir + "Zaloguj")
            {
                var key = ((string?)body.Element(Bir + "pKluczUzytkownika"))?.Trim() ?? "";
                // Any 20-character key made only of letters and digits opens a session here, while
                // the real BIR accepts only keys it has issued. The session id is the first 20 hex
                // characters of a new GUID.
                result = key.Length == 20 && key.All(char.IsLetterOrDigit) ? Guid.NewGuid().ToString("N")[..20] : "";
                if (result.Length > 0)
                    Sessions[result] = key;
            }
            else if (body.Name == Bir + "DaneSzukajPodmioty")
            {
                // An unknown session gets an empty result, as BIR gives.
                var nip = (string?)body.Descendants(Contract + "Nip").FirstOrDefault() ?? "";
                result = Sessions.ContainsKey(request.Headers["sid"].ToString()) ? Search(companies, nip) : "";
            }
            else
            {
                // Other BIR operations, such as Wyloguj or the full-report calls, get HTTP 400
                // here instead of a SOAP answer.
                return Results.BadRequest();
            }

            var action = body.Name.LocalName;
            var envelope = new XElement(Soap + "Envelope",
                new XElement(Soap + "Header",
                    new XElement(XName.Get("Action", "http://www.w3.org/2005/08/addressing"), $"{Bir.NamespaceName}/IUslugaBIRzewnPubl/{action}Response")),
                new XElement(Soap + "Body",
                    new XElement(Bir + (action + "Response"), new XElement(Bir + (action + "Result"), result))));
            return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8");
        });
    }

    private static string Search(System.Text.Json.Nodes.JsonArray companies, string nip)
    {
        var c = WhiteListStub.FindCompany(companies, "nip", nip);
        if (c == null || (bool?)c["inGus"] != true)
        {
            return new XElement("root", new XElement("dane",
                new XElement("ErrorCode", 4),
                new XElement("ErrorMessagePl", "Nie znaleziono podmiotu dla podanych kryteriów wyszukiwania."),
                new XElement("ErrorMessageEn", "No data found for the specified search criteria."),
                new XElement("Nip", nip))).ToString();
        }

        var isCompany = (string?)c["krs"] is { Length: > 0 };
        return new XElement("root", new XElement("dane",
            new XElement("Regon", (string?)c["regon"]),
            new XElement("Nip", nip),
            new XElement("StatusNip", ""),
            new XElement("Nazwa", (string?)c["name"]),
            new XElement("Miejscowosc", (string?)c["place"]),
            new XElement("KodPocztowy", (string?)c["postalCode"]),
            new XElement("Ulica", (string?)c["street"]),
            new XElement("NrNieruchomosci", (string?)c["building"]),
            new XElement("NrLokalu", (string?)c["flat"]),
            new XElement("Typ", isCompany ? "P" : "F"),
            new XElement("SilosID", isCompany ? 6 : 1),
            new XElement("DataZakonczeniaDzialalnosci", ""),
            new XElement("MiejscowoscPoczty", (string?)c["postOffice"]))).ToString();
    }
}
