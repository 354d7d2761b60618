// Stands in for KSeF API 2.0 (Krajowy System e-Faktur, https://ksef-test.mf.gov.pl/api/v2), under
// the prefix /ksef. It does the real work: its own RSA keys and certificates, challenge + RSA-OAEP
// token or XAdES sign-in checked against stubs/data/ksef-subjects.json, access tokens, online
// sessions with the AES key, decrypting, hash and FA(3) checks, duplicates (440), KSeF numbers
// with their CRC-8, status, UPO, the invoice XML and metadata queries. Invoices that other
// sellers issued to the test companies are read from stubs/data/ksef-invoices/*.xml at start.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

public static class KsefStub
{
    private static readonly XNamespace Fa = "http://crd.gov.pl/wzor/2025/06/25/13775/";
    private static readonly RSA TokenKey = RSA.Create(2048);
    private static readonly RSA SymmetricKey = RSA.Create(2048);
    /// <summary>
    /// Challenges and access tokens are kept in memory only and never expire here. A challenge is
    /// removed only when it is used, and the validUntil given with an access token is never
    /// checked. The real service rejects expired challenges and tokens.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> Challenges = new();
    private static readonly ConcurrentDictionary<string, AuthOperation> AuthOperations = new();
    private static readonly ConcurrentDictionary<string, AuthOperation> AccessTokens = new();
    private static readonly ConcurrentDictionary<string, Session> Sessions = new();
    private static readonly List<StoredInvoice> Invoices = new();
    private static List<Subject> Subjects = new();

    private sealed record Subject(string Nip, string Name, List<string> Tokens);
    private sealed class AuthOperation
    {
        public string Nip = "", Token = "", Method = "", DocumentHash = "";
        public int Code;
        public string Description = "";
        public bool Redeemed;
    }
    private sealed class Session
    {
        public string Nip = "", Reference = "", AuthenticationHash = "";
        public byte[] Key = [], Iv = [];
        public bool Open = true;
        public DateTime Created = DateTime.Now;
        public List<StoredInvoice> Invoices = new();
    }
    private sealed class StoredInvoice
    {
        public string KsefNumber = "", InvoiceNumber = "", SellerNip = "", SellerName = "", BuyerNip = "", BuyerName = "";
        public string Currency = "PLN", Hash = "", Reference = "", SessionReference = "";
        public DateTime IssueDate, InvoicingDate;
        public decimal Net, Vat, Gross;
        public bool OfflineMode;
        public int Ordinal, Code;
        public string Description = "";
        public List<string> Details = new();
        public byte[] Xml = [];
    }

    public static void Map(WebApplication app, string dataFolder)
    {
        Subjects = JsonSerializer.Deserialize<List<Subject>>(
            File.ReadAllText(Path.Combine(dataFolder, "ksef-subjects.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // The seed invoices get an invoicing date ten hours after their issue date and a KSeF
        // number built from the first six bytes of their SHA-256. Their numbers therefore stay the
        // same after a restart, while the real service assigns a number when it receives an
        // invoice.
        foreach (var path in Directory.GetFiles(Path.Combine(dataFolder, "ksef-invoices"), "*.xml"))
        {
            var bytes = File.ReadAllBytes(path);
            var invoice = ReadInvoice(XDocument.Parse(Encoding.UTF8.GetString(bytes)), bytes);
            invoice.InvoicingDate = invoice.IssueDate.AddHours(10);
            invoice.KsefNumber = NewKsefNumber(invoice.SellerNip, invoice.InvoicingDate, SHA256.HashData(bytes)[..6]);
            invoice.Code = 200;
            Invoices.Add(invoice);
        }

        var tokenCertificate = CreateCertificate(TokenKey, "KsefTokenEncryption");
        var symmetricCertificate = CreateCertificate(SymmetricKey, "SymmetricKeyEncryption");
        var ksef = app.MapGroup("/ksef");

        ksef.MapGet("/security/public-key-certificates", () => new[]
        {
            PublicKey(tokenCertificate, "KsefTokenEncryption"),
            PublicKey(symmetricCertificate, "SymmetricKeyEncryption")
        });

        ksef.MapPost("/auth/challenge", () =>
        {
            var now = DateTimeOffset.UtcNow;
            string challenge = now.ToString("yyyyMMdd") + "-CR-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(10));
            Challenges[challenge] = now.ToUnixTimeMilliseconds();
            return Results.Json(new { challenge, timestamp = now, timestampMs = now.ToUnixTimeMilliseconds() });
        });

        ksef.MapPost("/auth/ksef-token", (JsonObject body) =>
        {
            string challenge = (string?)body["challenge"] ?? "";
            string nip = (string?)body["contextIdentifier"]?["value"] ?? "";
            if (!Challenges.TryRemove(challenge, out long timestampMs))
                return Error(400, 21001, "Nieprawidłowe lub wygasłe wyzwanie (challenge).");
            var operation = new AuthOperation { Nip = nip, Method = "Token", DocumentHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(body.ToJsonString()))), Code = 450, Description = "Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego tokenu" };
            try
            {
                string plain = Encoding.UTF8.GetString(TokenKey.Decrypt(Convert.FromBase64String((string?)body["encryptedToken"] ?? ""), RSAEncryptionPadding.OaepSHA256));
                int bar = plain.LastIndexOf('|');
                if (bar > 0 && plain[(bar + 1)..] == timestampMs.ToString() &&
                    Subjects.Any(s => s.Nip == nip && s.Tokens.Contains(plain[..bar])))
                {
                    operation.Code = 200;
                    operation.Description = "Uwierzytelnianie zakończone sukcesem";
                }
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException) { }
            // The operation has its final code before this reply is sent. Polling
            // /auth/{reference} never sees the in-progress code 100 that the real service can
            // report first.
            return StartOperation(operation);
        });

        ksef.MapPost("/auth/xades-signature", async (HttpRequest request) =>
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            string xml = await new StreamReader(request.Body).ReadToEndAsync();
            try { document.LoadXml(xml); }
            catch (XmlException) { return Error(400, 21111, "Nieprawidłowy dokument AuthTokenRequest."); }
            string Value(string name) => document.GetElementsByTagName(name).Cast<XmlNode>().FirstOrDefault()?.InnerText.Trim() ?? "";
            string nip = Value("Nip");
            if (!Challenges.TryRemove(Value("Challenge"), out _))
                return Error(400, 21001, "Nieprawidłowe lub wygasłe wyzwanie (challenge).");
            var operation = new AuthOperation { Nip = nip, Method = "QualifiedSeal", DocumentHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(xml))), Code = 470, Description = "Uwierzytelnianie zakończone niepowodzeniem z powodu nieprawidłowego podpisu" };
            var signatureNode = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().FirstOrDefault();
            var certificateNode = document.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl).Cast<XmlNode>().FirstOrDefault();
            if (signatureNode != null && certificateNode != null)
            {
                var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificateNode.InnerText));
                var signed = new SignedXml(document);
                signed.LoadXml(signatureNode);
                // The certificate carries the NIP as organizationIdentifier (VATPL-…) or as the
                // serial number (TINPL-…); it must be the context's NIP and known here.
                string subject = certificate.Subject;
                bool nipMatches = subject.Contains("VATPL-" + nip) || subject.Contains("TINPL-" + nip);
                bool xades = signed.SignedInfo!.References.Cast<Reference>().Any(r => r.Type == "http://uri.etsi.org/01903#SignedProperties");
                if (xades && signed.CheckSignature(certificate, true) && nipMatches && Subjects.Any(s => s.Nip == nip))
                {
                    operation.Code = 200;
                    operation.Description = "Uwierzytelnianie zakończone sukcesem";
                }
                else if (!nipMatches)
                {
                    operation.Code = 415;
                    operation.Description = "Uwierzytelnianie zakończone niepowodzeniem z powodu braku uprawnień";
                }
            }
            return StartOperation(operation);
        });

        ksef.MapGet("/auth/{reference}", (string reference, HttpRequest request) =>
            AuthOperations.TryGetValue(reference, out var operation) && Bearer(request) == operation.Token
                ? Results.Json(new { startDate = DateTimeOffset.Now, authenticationMethod = operation.Method, status = new { code = operation.Code, description = operation.Description } })
                : Error(401, 401, "Brak lub nieprawidłowy token uwierzytelniania."));

        ksef.MapPost("/auth/token/redeem", (HttpRequest request) =>
        {
            var operation = AuthOperations.Values.FirstOrDefault(o => o.Token == Bearer(request));
            if (operation == null || operation.Code != 200 || operation.Redeemed)
                return Error(400, 21301, "Token uwierzytelniania nie może zostać wymieniony na token dostępowy.");
            operation.Redeemed = true;
            string accessToken = NewToken();
            AccessTokens[accessToken] = operation;
            var validUntil = DateTimeOffset.Now.AddMinutes(15);
            // The refresh token is not stored and no refresh endpoint is mapped, so it cannot be
            // used here. The real service can exchange it for a new access token.
            return Results.Json(new
            {
                accessToken = new { token = accessToken, validUntil },
                refreshToken = new { token = NewToken(), validUntil = DateTimeOffset.Now.AddDays(7) }
            });
        });

        ksef.MapPost("/sessions/online", (JsonObject body, HttpRequest request) =>
        {
            if (!AccessTokens.TryGetValue(Bearer(request), out var operation))
                return Error(401, 401, "Brak lub nieprawidłowy token dostępowy.");
            // Only systemCode is checked here. The schemaVersion and value of the form code are
            // accepted whatever they are, while the real service checks the whole form code.
            if ((string?)body["formCode"]?["systemCode"] != "FA (3)")
                return Error(400, 21405, "Nieobsługiwany kod formularza.");
            var session = new Session { Nip = operation.Nip, Reference = NewReference("SO"), AuthenticationHash = operation.DocumentHash };
            try
            {
                session.Key = SymmetricKey.Decrypt(Convert.FromBase64String((string?)body["encryption"]?["encryptedSymmetricKey"] ?? ""), RSAEncryptionPadding.OaepSHA256);
                session.Iv = Convert.FromBase64String((string?)body["encryption"]?["initializationVector"] ?? "");
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                return Error(400, 21405, "Nie udało się odszyfrować klucza symetrycznego.");
            }
            if (session.Key.Length != 32 || session.Iv.Length != 16)
                return Error(400, 21405, "Klucz symetryczny musi mieć 256 bitów, a wektor inicjujący 128 bitów.");
            Sessions[session.Reference] = session;
            return Results.Json(new { referenceNumber = session.Reference, validUntil = DateTimeOffset.Now.AddHours(12) }, statusCode: 201);
        });

        ksef.MapPost("/sessions/online/{reference}/invoices", (string reference, JsonObject body, HttpRequest request) =>
        {
            if (Context(request) is not string nip)
                return Error(401, 401, "Brak lub nieprawidłowy token dostępowy.");
            if (!Sessions.TryGetValue(reference, out var session) || session.Nip != nip || !session.Open)
                return Error(400, 21180, "Sesja nie istnieje lub jest zamknięta.");
            byte[] encrypted;
            try { encrypted = Convert.FromBase64String((string?)body["encryptedInvoiceContent"] ?? ""); }
            catch (FormatException) { return Error(400, 21405, "Zaszyfrowana treść faktury nie jest poprawnym Base64."); }
            if (Convert.ToBase64String(SHA256.HashData(encrypted)) != (string?)body["encryptedInvoiceHash"] ||
                encrypted.Length != ((long?)body["encryptedInvoiceSize"] ?? -1))
                return Error(400, 21405, "Skrót lub rozmiar zaszyfrowanej faktury nie zgadza się z przesłaną treścią.");

            var invoice = new StoredInvoice
            {
                Reference = NewReference("EE"), SessionReference = reference, Ordinal = session.Invoices.Count + 1,
                InvoicingDate = DateTime.Now, OfflineMode = (bool?)body["offlineMode"] ?? false, Code = 450,
                Description = "Błąd weryfikacji semantyki dokumentu faktury"
            };
            session.Invoices.Add(invoice);
            // Verify runs before the 202 reply, so the invoice's status is already final, 200, 440
            // or 450, at the first query. The real service processes invoices asynchronously and
            // can report in-progress codes first.
            Verify(invoice, session, encrypted, body);
            return Results.Json(new { referenceNumber = invoice.Reference }, statusCode: 202);
        });

        ksef.MapPost("/sessions/online/{reference}/close", (string reference, HttpRequest request) =>
        {
            if (Context(request) is not string nip || !Sessions.TryGetValue(reference, out var session) || session.Nip != nip)
                return Error(400, 21180, "Sesja nie istnieje.");
            session.Open = false;
            return Results.NoContent();
        });

        ksef.MapGet("/sessions", (HttpRequest request, DateTime? dateCreatedFrom, DateTime? dateCreatedTo) =>
        {
            if (Context(request) is not string nip)
                return Error(401, 401, "Brak lub nieprawidłowy token dostępowy.");
            var sessions = Sessions.Values
                .Where(s => s.Nip == nip && (dateCreatedFrom == null || s.Created >= dateCreatedFrom) && (dateCreatedTo == null || s.Created <= dateCreatedTo))
                .OrderBy(s => s.Created)
                .Select(s => new { referenceNumber = s.Reference, status = SessionStatus(s), dateCreated = s.Created, totalInvoiceCount = s.Invoices.Count });
            // The continuation token is always null, so every matching session comes back in one
            // page. No session type is filtered either; only online sessions exist here.
            return Results.Json(new { sessions, continuationToken = (string?)null });
        });

        ksef.MapGet("/sessions/{reference}", (string reference, HttpRequest request) =>
            FindSession(request, reference) is Session s
                ? Results.Json(new
                {
                    status = SessionStatus(s), dateCreated = s.Created, invoiceCount = s.Invoices.Count,
                    successfulInvoiceCount = s.Invoices.Count(i => i.Code == 200), failedInvoiceCount = s.Invoices.Count(i => i.Code >= 400)
                })
                : Error(404, 21180, "Sesja nie istnieje."));

        ksef.MapGet("/sessions/{reference}/invoices", (string reference, HttpRequest request) =>
            FindSession(request, reference) is Session s
                ? Results.Json(new { invoices = s.Invoices.Select(InvoiceStatus), continuationToken = (string?)null })
                : Error(404, 21180, "Sesja nie istnieje."));

        ksef.MapGet("/sessions/{reference}/invoices/{invoiceReference}", (string reference, string invoiceReference, HttpRequest request) =>
            FindSession(request, reference)?.Invoices.FirstOrDefault(i => i.Reference == invoiceReference) is StoredInvoice invoice
                ? Results.Json(InvoiceStatus(invoice))
                : Error(404, 21164, "Faktura o podanym numerze referencyjnym nie istnieje w sesji."));

        ksef.MapGet("/sessions/{reference}/invoices/ksef/{ksefNumber}/upo", (string reference, string ksefNumber, HttpRequest request) =>
            FindSession(request, reference) is Session s && s.Invoices.FirstOrDefault(i => i.KsefNumber == ksefNumber && i.Code == 200) is StoredInvoice invoice
                ? Results.Text(Upo(s, invoice), "application/xml", Encoding.UTF8)
                : Error(404, 21178, "Nie znaleziono UPO dla podanego numeru KSeF w tej sesji."));

        ksef.MapGet("/invoices/ksef/{ksefNumber}", (string ksefNumber, HttpRequest request) =>
        {
            if (Context(request) is not string nip)
                return Error(401, 401, "Brak lub nieprawidłowy token dostępowy.");
            var invoice = AcceptedInvoices().FirstOrDefault(i => i.KsefNumber == ksefNumber && (i.SellerNip == nip || i.BuyerNip == nip));
            return invoice == null
                ? Error(404, 21164, "Faktura o podanym numerze KSeF nie istnieje.")
                : Results.Bytes(invoice.Xml, "application/xml");
        });

        ksef.MapPost("/invoices/query/metadata", (JsonObject body, HttpRequest request, int? pageOffset, int? pageSize) =>
        {
            if (Context(request) is not string nip)
                return Error(401, 401, "Brak lub nieprawidłowy token dostępowy.");
            string subjectType = (string?)body["subjectType"] ?? "";
            string dateType = (string?)body["dateRange"]?["dateType"] ?? "Issue";
            DateTime from = ((DateTimeOffset?)body["dateRange"]?["from"])?.LocalDateTime ?? DateTime.MinValue;
            DateTime to = ((DateTimeOffset?)body["dateRange"]?["to"])?.LocalDateTime ?? DateTime.MaxValue;
            // Subject3 and SubjectAuthorized, which the real service accepts, are rejected here.
            // All other filters of the real query, such as amounts, currency or invoice number,
            // are ignored.
            if (subjectType != "Subject1" && subjectType != "Subject2")
                return Error(400, 21405, "Nieobsługiwany typ podmiotu (subjectType).");
            // Issue dates are days, so the range is compared by day; the other dates by time.
            var matching = AcceptedInvoices()
                .Where(i => subjectType == "Subject1" ? i.SellerNip == nip : i.BuyerNip == nip)
                .Where(i => dateType == "Issue"
                    ? i.IssueDate.Date >= from.Date && i.IssueDate.Date <= to.Date
                    : i.InvoicingDate >= from && i.InvoicingDate <= to)
                .OrderBy(i => dateType == "Issue" ? i.IssueDate : i.InvoicingDate)
                .ToList();
            int offset = Math.Max(0, pageOffset ?? 0), size = Math.Clamp(pageSize ?? 10, 10, 250);
            var page = matching.Skip(offset * size).Take(size).Select(i => new
            {
                ksefNumber = i.KsefNumber, invoiceNumber = i.InvoiceNumber, issueDate = i.IssueDate.ToString("yyyy-MM-dd"),
                invoicingDate = i.InvoicingDate, acquisitionDate = i.InvoicingDate, permanentStorageDate = i.InvoicingDate,
                seller = new { nip = i.SellerNip, name = i.SellerName },
                buyer = new { identifier = new { type = "Nip", value = i.BuyerNip }, name = i.BuyerName },
                netAmount = i.Net, grossAmount = i.Gross, vatAmount = i.Vat, currency = i.Currency,
                invoicingMode = i.OfflineMode ? "Offline" : "Online", invoiceType = "Vat",
                formCode = new { systemCode = "FA (3)", schemaVersion = "1-0E", value = "FA" },
                isSelfInvoicing = false, hasAttachment = false, invoiceHash = i.Hash
            });
            return Results.Json(new { hasMore = matching.Count > (offset + 1) * size, isTruncated = false, invoices = page });
        });
    }

    /// <summary>Decrypts the invoice with the session key and sets its status and KSeF number.</summary>
    private static void Verify(StoredInvoice invoice, Session session, byte[] encrypted, JsonObject body)
    {
        byte[] xml;
        try
        {
            using var aes = Aes.Create();
            aes.Key = session.Key;
            xml = aes.DecryptCbc(encrypted, session.Iv, PaddingMode.PKCS7);
        }
        catch (CryptographicException)
        {
            invoice.Details.Add("Nie udało się odszyfrować faktury kluczem sesji.");
            return;
        }
        invoice.Hash = Convert.ToBase64String(SHA256.HashData(xml));
        if (invoice.Hash != (string?)body["invoiceHash"] || xml.Length != ((long?)body["invoiceSize"] ?? -1))
        {
            invoice.Details.Add("Skrót lub rozmiar faktury nie zgadza się z odszyfrowaną treścią.");
            return;
        }
        XDocument document;
        try { document = XDocument.Parse(Encoding.UTF8.GetString(xml)); }
        catch (XmlException ex)
        {
            invoice.Details.Add("Dokument nie jest poprawnym XML: " + ex.Message);
            return;
        }
        var code = document.Root?.Element(Fa + "Naglowek")?.Element(Fa + "KodFormularza");
        // No XSD validation is done here, unlike the real service. A document passes with the
        // right root, the kodSystemowy attribute and an Fa element, and any other content is taken
        // as read by ReadInvoice.
        if (document.Root?.Name != Fa + "Faktura" || (string?)code?.Attribute("kodSystemowy") != "FA (3)" || document.Root.Element(Fa + "Fa") == null)
        {
            invoice.Details.Add("Dokument nie jest fakturą w strukturze FA(3).");
            return;
        }
        var read = ReadInvoice(document, xml);
        if (read.SellerNip != session.Nip)
        {
            invoice.Details.Add($"NIP sprzedawcy {read.SellerNip} jest inny niż NIP kontekstu sesji {session.Nip}.");
            return;
        }
        (invoice.InvoiceNumber, invoice.IssueDate, invoice.SellerNip, invoice.SellerName, invoice.BuyerNip, invoice.BuyerName) =
            (read.InvoiceNumber, read.IssueDate, read.SellerNip, read.SellerName, read.BuyerNip, read.BuyerName);
        (invoice.Net, invoice.Vat, invoice.Gross, invoice.Currency, invoice.Xml) = (read.Net, read.Vat, read.Gross, read.Currency, xml);
        lock (Invoices)
        {
            var existing = AcceptedInvoices().FirstOrDefault(i => i.SellerNip == invoice.SellerNip && i.InvoiceNumber == invoice.InvoiceNumber);
            if (existing != null)
            {
                invoice.Code = 440;
                invoice.Description = "Duplikat faktury";
                invoice.Details.Add($"Faktura o numerze {invoice.InvoiceNumber} została już przyjęta pod numerem KSeF {existing.KsefNumber}.");
                return;
            }
            invoice.KsefNumber = NewKsefNumber(invoice.SellerNip, invoice.InvoicingDate, RandomNumberGenerator.GetBytes(6));
            invoice.Code = 200;
            invoice.Description = "Sukces";
            Invoices.Add(invoice);
        }
    }

    private static StoredInvoice ReadInvoice(XDocument document, byte[] xml)
    {
        var root = document.Root!;
        var fa = root.Element(Fa + "Fa");
        string Text(XElement? element, params string[] path) =>
            path.Aggregate(element, (e, name) => e?.Element(Fa + name))?.Value.Trim() ?? "";
        decimal Sum(string prefix) => fa?.Elements().Where(e => e.Name.LocalName.StartsWith(prefix))
            .Sum(e => decimal.TryParse(e.Value, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m) ?? 0m;
        return new StoredInvoice
        {
            SellerNip = Text(root, "Podmiot1", "DaneIdentyfikacyjne", "NIP"),
            SellerName = Text(root, "Podmiot1", "DaneIdentyfikacyjne", "Nazwa"),
            BuyerNip = Text(root, "Podmiot2", "DaneIdentyfikacyjne", "NIP"),
            BuyerName = Text(root, "Podmiot2", "DaneIdentyfikacyjne", "Nazwa"),
            InvoiceNumber = Text(fa, "P_2"),
            IssueDate = DateTime.TryParse(Text(fa, "P_1"), out var issued) ? issued : DateTime.Today,
            Currency = Text(fa, "KodWaluty") is { Length: > 0 } currency ? currency : "PLN",
            Net = Sum("P_13_"), Vat = Sum("P_14_"),
            Gross = decimal.TryParse(Text(fa, "P_15"), System.Globalization.CultureInfo.InvariantCulture, out var gross) ? gross : 0m,
            Hash = Convert.ToBase64String(SHA256.HashData(xml)), Xml = xml
        };
    }

    /// <summary>NIP-YYYYMMDD-12 hex digits-CRC-8 (polynomial 0x07, start 0x00) of the first 32 characters.</summary>
    private static string NewKsefNumber(string nip, DateTime date, byte[] technical)
    {
        string data = $"{nip}-{date:yyyyMMdd}-{Convert.ToHexString(technical)}";
        byte crc = 0;
        foreach (byte b in Encoding.ASCII.GetBytes(data))
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
                crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
        }
        return $"{data}-{crc:X2}";
    }

    private static string Upo(Session session, StoredInvoice invoice)
    {
        XNamespace upo = "http://upo.schematy.mf.gov.pl/KSeF/v4-2";
        // The UPO built here carries no signature. The real UPO is signed by the Ministry of
        // Finance, so a client that verifies that signature fails against this stub.
        var document = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement(upo + "Potwierdzenie",
                new XElement(upo + "NazwaPodmiotuPrzyjmujacego", "Ministerstwo Finansów"),
                new XElement(upo + "NumerReferencyjnySesji", session.Reference),
                new XElement(upo + "Uwierzytelnienie",
                    new XElement(upo + "IdKontekstu", new XElement(upo + "Nip", session.Nip)),
                    new XElement(upo + "SkrotDokumentuUwierzytelniajacego", session.AuthenticationHash)),
                new XElement(upo + "NazwaStrukturyLogicznej", "Schemat_FA(3)_v1-0E.xsd"),
                new XElement(upo + "KodFormularza", "FA (3)"),
                new XElement(upo + "Dokument",
                    new XElement(upo + "NipSprzedawcy", invoice.SellerNip),
                    new XElement(upo + "NumerKSeFDokumentu", invoice.KsefNumber),
                    new XElement(upo + "NumerFaktury", invoice.InvoiceNumber),
                    new XElement(upo + "DataWystawieniaFaktury", invoice.IssueDate.ToString("yyyy-MM-dd")),
                    new XElement(upo + "DataPrzeslaniaDokumentu", new DateTimeOffset(invoice.InvoicingDate).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")),
                    new XElement(upo + "DataNadaniaNumeruKSeF", new DateTimeOffset(invoice.InvoicingDate).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")),
                    new XElement(upo + "SkrotDokumentu", invoice.Hash),
                    new XElement(upo + "TrybWysylki", invoice.OfflineMode ? "Offline" : "Online"))));
        return document.Declaration + "\n" + document.Root;
    }

    private static object InvoiceStatus(StoredInvoice i) => new
    {
        ordinalNumber = i.Ordinal, referenceNumber = i.Reference, invoiceNumber = i.InvoiceNumber,
        ksefNumber = i.Code == 200 ? i.KsefNumber : null, invoiceHash = i.Hash, invoicingDate = i.InvoicingDate,
        acquisitionDate = i.Code == 200 ? i.InvoicingDate : (DateTime?)null, invoicingMode = i.OfflineMode ? "Offline" : "Online",
        upoDownloadUrl = i.Code == 200 ? $"/sessions/{i.SessionReference}/invoices/ksef/{i.KsefNumber}/upo" : null,
        status = new { code = i.Code, description = i.Description, details = i.Details }
    };

    private static object SessionStatus(Session s) =>
        s.Open ? new { code = 100, description = "Sesja interaktywna otwarta" } : new { code = 200, description = "Sesja interaktywna przetworzona pomyślnie" };

    private static IEnumerable<StoredInvoice> AcceptedInvoices()
    {
        lock (Invoices) return Invoices.Where(i => i.Code == 200).ToList();
    }

    private static Session? FindSession(HttpRequest request, string reference) =>
        Context(request) is string nip && Sessions.TryGetValue(reference, out var s) && s.Nip == nip ? s : null;

    private static IResult StartOperation(AuthOperation operation)
    {
        operation.Token = NewToken();
        string reference = NewReference("AU");
        AuthOperations[reference] = operation;
        return Results.Json(new { referenceNumber = reference, authenticationToken = new { token = operation.Token, validUntil = DateTimeOffset.Now.AddMinutes(10) } }, statusCode: 202);
    }

    private static string Bearer(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header[7..] : "";
    }

    private static string? Context(HttpRequest request) => AccessTokens.TryGetValue(Bearer(request), out var operation) ? operation.Nip : null;

    private static IResult Error(int status, int code, string description) =>
        Results.Json(new { exception = new { exceptionDetailList = new[] { new { exceptionCode = code, exceptionDescription = description, details = Array.Empty<string>() } } } }, statusCode: status);

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string NewReference(string kind) =>
        $"{DateTime.Now:yyyyMMdd}-{kind}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(1))}";

    private static X509Certificate2 CreateCertificate(RSA key, string name)
    {
        var request = new CertificateRequest($"CN=KSeF stand-in {name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
    }

    private static object PublicKey(X509Certificate2 certificate, string usage) => new
    {
        certificate = Convert.ToBase64String(certificate.Export(X509ContentType.Cert)),
        validFrom = certificate.NotBefore, validTo = certificate.NotAfter, usage = new[] { usage }
    };
}
