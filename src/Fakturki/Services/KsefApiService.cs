/*
 * Talks to the KSeF API through one HttpClient whose base address and timeout are fixed in the
 * constructor from the settings of the chosen environment. Each public operation first signs in
 * through ZalogujAsync, which answers a challenge with an encrypted token or an XAdES-signed
 * request, waits for the operation and redeems an access token. It then calls the REST endpoints
 * through WyslijJsonAsync and WyslijAsync, which turn any non-success answer into an
 * InvalidOperationException. Sending encrypts the XML with a fresh AES key wrapped by KSeF's RSA
 * key, opens an online session, uploads, polls through OczekujNaStatusAsync and closes the
 * session. The submission row is saved after each step, so SprawdzStatusWysylkiAsync can later
 * resume from the references it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;

namespace Fakturki.Services
{
    /// <summary>
    /// Client of KSeF API 2.0: sign-in with the environment's KSeF token or certificate, online
    /// sessions, sending, status, UPO, downloads. The base address comes from the settings.
    /// </summary>
    public class KsefApiService
    {
        /// <summary>
        /// Read once in the constructor, together with the environment below, so a later change to
        /// the settings does not affect an instance that already exists.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly HttpClient _http;
        private readonly string _environment;

        /// <summary>Raised with progress texts, possibly off the UI thread.</summary>
        public Action<string>? StatusChanged { get; set; }

        /// <summary>
        /// With no settings given they are loaded from AppSettings.Load(); the environment, the
        /// base address and every later lookup of token, method or certificate all come from this
        /// one snapshot.
        /// </summary>
        public KsefApiService(AppSettings? settings = null)
        {
            _settings = settings ?? AppSettings.Load();
            _environment = _settings.KsefEnvironment;
            string baseUrl = _settings.GetKsefApiUrl(_environment);
            // The base address is given a trailing slash because relative paths replace the last
            // segment of a base without one: a base ending in /v2 combined with "auth/challenge"
            // would lose v2. The 30-second timeout applies to each request and shows up as
            // TaskCanceledException.
            _http = new HttpClient
            {
                BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/"),
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Sends the XML at xmlPath in a new online session and waits for its status. Every step
        /// is recorded in the submission row; failures and cancellation come back as text, never
        /// as exceptions. A queued offline invoice (allowAutomaticOffline24OnFailure) is sent with
        /// offlineMode.
        /// </summary>
        public async Task<string> WyslijFaktureKompletnaAsync(long invoiceId, string invoiceNumber, string xmlPath,
            CancellationToken ct, bool allowAutomaticOffline24OnFailure = false)
        {
            // A new Database is created for each send; the previous row is read only so that its
            // fields survive the full overwrite below.
            var db = new Database();
            var previous = db.GetKsefSubmission(invoiceId);
            // The row is overwritten whole on every save, so the offline fields and the retry
            // count of the existing row are carried over.
            var submission = new KsefSubmission
            {
                InvoiceId = invoiceId,
                Status = KsefSubmissionStates.Sending,
                XmlPath = xmlPath,
                InvoiceHash = previous?.InvoiceHash ?? string.Empty,
                OfflineMode = previous?.OfflineMode ?? false,
                OfflineDeadline = previous?.OfflineDeadline,
                OfflineCertificateQrUrl = previous?.OfflineCertificateQrUrl ?? string.Empty,
                OfflineCertificateThumbprint = previous?.OfflineCertificateThumbprint ?? string.Empty,
                RetryCount = previous?.RetryCount ?? 0,
                NextRetryAt = previous?.NextRetryAt
            };
            // The first save marks the invoice as Sending before any network call, so an
            // interrupted run still leaves a row behind.
            db.SaveKsefSubmission(submission);

            string accessToken = string.Empty;
            try
            {
                // The hash is taken over the plain XML bytes, Base64 of SHA-256, and stays on the
                // submission even if a later step fails.
                byte[] xml = File.ReadAllBytes(xmlPath);
                submission.InvoiceHash = Convert.ToBase64String(SHA256.HashData(xml));

                // Signing in happens before any session exists, so a failure here reaches the
                // catch blocks with an empty SessionReference and is recorded as Error.
                accessToken = await ZalogujAsync(ct);

                Raise("📂 Otwieranie sesji KSeF...");
                // A fresh 32-byte key (AES-256) and 16-byte IV are made for every send; the key
                // leaves this process only wrapped by KSeF's public key.
                byte[] key = RandomNumberGenerator.GetBytes(32);
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                // The key is wrapped with RSA-OAEP SHA-256 using the certificate that KSeF lists
                // for the SymmetricKeyEncryption usage.
                var symmetricKey = await PobierzKluczPublicznyAsync("SymmetricKeyEncryption", ct);
                var session = await WyslijJsonAsync(HttpMethod.Post, "sessions/online", new JsonObject
                {
                    ["formCode"] = new JsonObject { ["systemCode"] = "FA (3)", ["schemaVersion"] = "1-0E", ["value"] = "FA" },
                    ["encryption"] = new JsonObject
                    {
                        ["encryptedSymmetricKey"] = Convert.ToBase64String(symmetricKey.Encrypt(key, RSAEncryptionPadding.OaepSHA256)),
                        ["initializationVector"] = Convert.ToBase64String(iv)
                    }
                }, accessToken, ct);
                // Saved at once: from here on the catch blocks treat the invoice as possibly in
                // KSeF and mark it NeedsCheck rather than Error.
                submission.SessionReference = (string?)session?["referenceNumber"] ?? string.Empty;
                db.SaveKsefSubmission(submission);

                Raise("📤 Wysyłanie faktury " + invoiceNumber + " do KSeF...");
                using var aes = Aes.Create();
                aes.Key = key;
                // CBC with PKCS7 padding always grows the data to the next multiple of 16, so a
                // 1000-byte XML becomes 1008 bytes; both sizes and hashes are sent.
                byte[] encrypted = aes.EncryptCbc(xml, iv, PaddingMode.PKCS7);
                // The offlineMode flag simply mirrors allowAutomaticOffline24OnFailure; nothing
                // else in the request changes for offline invoices.
                var sent = await WyslijJsonAsync(HttpMethod.Post, $"sessions/online/{submission.SessionReference}/invoices", new JsonObject
                {
                    ["invoiceHash"] = submission.InvoiceHash,
                    ["invoiceSize"] = xml.Length,
                    ["encryptedInvoiceHash"] = Convert.ToBase64String(SHA256.HashData(encrypted)),
                    ["encryptedInvoiceSize"] = encrypted.Length,
                    ["encryptedInvoiceContent"] = Convert.ToBase64String(encrypted),
                    ["offlineMode"] = allowAutomaticOffline24OnFailure
                }, accessToken, ct);
                // Pending is stored together with InvoiceReference before polling, so a wait that
                // is cancelled can be finished later by SprawdzStatusWysylkiAsync.
                submission.InvoiceReference = (string?)sent?["referenceNumber"] ?? string.Empty;
                submission.Status = KsefSubmissionStates.Pending;
                db.SaveKsefSubmission(submission);

                Raise("⏳ Faktura wysłana. Oczekiwanie na status w KSeF...");
                // Uses the default of 30 polls two seconds apart, so this waits roughly one minute
                // before giving up with NeedsCheck.
                var result = await OczekujNaStatusAsync(submission, invoiceNumber, accessToken, db, ct);
                // The session is closed whatever the outcome; ZamknijSesjeAsync swallows its own
                // errors, so closing cannot change the result.
                await ZamknijSesjeAsync(submission.SessionReference, accessToken);
                return result.Status switch
                {
                    KsefSubmissionStates.Accepted => $"✅ Faktura {invoiceNumber} została zaakceptowana przez KSeF.\n\nNumer KSeF: {result.KsefNumber}" +
                        (string.IsNullOrEmpty(result.UpoPath) ? "\n\nUPO nie jest jeszcze dostępne." : "\nUPO zapisano: " + result.UpoPath),
                    KsefSubmissionStates.Rejected => "❌ " + result.Message,
                    _ => "⏳ " + result.Message
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Once a session exists the invoice may already be in KSeF, so it is left to be
                // checked instead of being sent again.
                bool inSession = !string.IsNullOrEmpty(submission.SessionReference);
                // Reached only when the caller's token was cancelled; an HttpClient timeout also
                // throws a cancellation exception but fails this filter and falls to the next
                // catch.
                Zapisz(db, submission, inSession ? KsefSubmissionStates.NeedsCheck : KsefSubmissionStates.Error, "Wysyłanie przerwane przez użytkownika.");
                if (inSession)
                    await ZamknijSesjeAsync(submission.SessionReference, accessToken);
                return inSession
                    ? "⚠ Przerwano oczekiwanie na odpowiedź KSeF. Faktura mogła już dotrzeć do KSeF, dlatego ma status „Do sprawdzenia”."
                    : "⚠ Wysyłanie zostało przerwane przed otwarciem sesji KSeF. Faktura nie została wysłana.";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Covers network failures and timeouts; unlike the other two catches it leaves the
                // session open.
                bool inSession = !string.IsNullOrEmpty(submission.SessionReference);
                // A timeout gets a fixed text because its exception message says nothing useful
                // about the cause.
                string reason = ex is TaskCanceledException ? "przekroczono czas oczekiwania na odpowiedź" : ex.Message;
                Zapisz(db, submission, inSession ? KsefSubmissionStates.NeedsCheck : KsefSubmissionStates.Error, "Brak połączenia z KSeF: " + reason);
                return inSession
                    ? $"⚠ Brak połączenia z KSeF po otwarciu sesji ({reason}). Faktura ma status „Do sprawdzenia”."
                    : $"⚠ Nie udało się połączyć z KSeF ({reason}).\n\nSprawdź połączenie z internetem i spróbuj ponownie.";
            }
            catch (Exception ex)
            {
                // Here the split is by InvoiceReference: a failure after KSeF accepted the upload,
                // such as a KSeF error reply while polling, becomes NeedsCheck, while an
                // unreadable file or a refused session becomes Error.
                Zapisz(db, submission, string.IsNullOrEmpty(submission.InvoiceReference) ? KsefSubmissionStates.Error : KsefSubmissionStates.NeedsCheck, ex.Message);
                if (!string.IsNullOrEmpty(submission.SessionReference))
                    await ZamknijSesjeAsync(submission.SessionReference, accessToken);
                return "❌ " + ex.Message;
            }
        }

        /// <summary>
        /// Asks KSeF for the outcome of a submission that is still pending; "Przyjęta" and
        /// "Odrzucona" are final, any other status means it is still pending.
        /// </summary>
        public async Task<KsefSubmissionCheckResult> SprawdzStatusWysylkiAsync(KsefSubmission submission, string invoiceNumber, CancellationToken ct)
        {
            var db = new Database();
            // With no session reference the first send stopped before the session opened, so no
            // request about this invoice can exist in KSeF.
            if (string.IsNullOrEmpty(submission.SessionReference))
            {
                // Without a session nothing reached KSeF, so the invoice may be sent again.
                Zapisz(db, submission, KsefSubmissionStates.Error, "Faktura nie dotarła do KSeF (nie otwarto sesji). Można ją wysłać ponownie.");
                return new KsefSubmissionCheckResult(KsefSubmissionStates.Error, submission.LastError);
            }

            // Each check signs in anew; sign-in failures propagate to the caller as exceptions,
            // unlike in the send method.
            string accessToken = await ZalogujAsync(ct);
            // InvoiceReference is empty when the send stopped after the session opened but before
            // the upload answer arrived; the session's invoice list is searched for it instead.
            if (string.IsNullOrEmpty(submission.InvoiceReference))
            {
                var list = await WyslijJsonAsync(HttpMethod.Get, $"sessions/{submission.SessionReference}/invoices", null, accessToken, ct);
                // Matches by exact, case-sensitive equality of the invoice number; the first
                // matching entry wins.
                var found = list?["invoices"]?.AsArray().FirstOrDefault(i => (string?)i?["invoiceNumber"] == invoiceNumber);
                if (found == null)
                {
                    Zapisz(db, submission, KsefSubmissionStates.Error, "Faktura nie została odnaleziona w sesji KSeF. Można ją wysłać ponownie.");
                    return new KsefSubmissionCheckResult(KsefSubmissionStates.Error, submission.LastError);
                }
                submission.InvoiceReference = (string?)found["referenceNumber"] ?? string.Empty;
            }
            // One poll only: a still-processing answer is then stored as Pending rather than
            // NeedsCheck, since attempts equals 1.
            return await OczekujNaStatusAsync(submission, invoiceNumber, accessToken, db, ct, attempts: 1);
        }

        /// <summary>
        /// The Subject1 query is stored with Kierunek "Sprzedaż"; the Subject2 query below is
        /// stored as "Zakup".
        /// </summary>
        public Task<List<FakturaKsef>> PobierzFakturySprzedazAsync(DateTime from, DateTime to, CancellationToken ct) =>
            PobierzMetadaneAsync("Subject1", "Sprzedaż", from, to, ct);

        public Task<List<FakturaKsef>> PobierzFakturyZakupAsync(DateTime from, DateTime to, CancellationToken ct) =>
            PobierzMetadaneAsync("Subject2", "Zakup", from, to, ct);

        public async Task<XDocument> PobierzXmlFakturyAsync(string ksefNumber, CancellationToken ct = default)
        {
            string accessToken = await ZalogujAsync(ct);
            Raise("📥 Pobieranie XML faktury " + ksefNumber + "...");
            // The KSeF number is URL-escaped in the path, and the answer must be XML or
            // XDocument.Parse throws.
            return XDocument.Parse(await WyslijAsync(HttpMethod.Get, "invoices/ksef/" + Uri.EscapeDataString(ksefNumber), null, accessToken, ct));
        }

        /// <summary>The UPO XML of an invoice sent from this company; blank when no session holds it.</summary>
        public async Task<string> PobierzUpoAsync(string ksefNumber, DateTime invoicingDate)
        {
            // This method uses CancellationToken.None throughout, so once started it cannot be
            // cancelled.
            string accessToken = await ZalogujAsync(CancellationToken.None);
            // An unset date falls back to today. For a day D the search covers sessions created
            // from D−1 at midnight to D+2 at midnight, written without a time zone.
            DateTime day = invoicingDate == default ? DateTime.Today : invoicingDate.Date;
            var sessions = await WyslijJsonAsync(HttpMethod.Get,
                $"sessions?sessionType=Online&dateCreatedFrom={Uri.EscapeDataString(day.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss"))}&dateCreatedTo={Uri.EscapeDataString(day.AddDays(2).ToString("yyyy-MM-ddTHH:mm:ss"))}",
                null, accessToken, CancellationToken.None);
            // Sessions are tried in the order listed, one request each, and the first non-blank
            // UPO is returned.
            foreach (var session in sessions?["sessions"]?.AsArray() ?? new JsonArray())
            {
                string upo = await PobierzUpoZSesjiAsync((string?)session?["referenceNumber"] ?? string.Empty, ksefNumber, accessToken, CancellationToken.None);
                if (!string.IsNullOrWhiteSpace(upo))
                    return upo;
            }
            return string.Empty;
        }

        /// <summary>Signs in with the current settings; throws with a readable message.</summary>
        public async Task TestConnectionAsync()
        {
            try
            {
                // Only network errors and timeouts are rewrapped with the base address; an
                // InvalidOperationException from sign-in passes through unchanged.
                await ZalogujAsync(CancellationToken.None);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                throw new InvalidOperationException($"Nie udało się połączyć z KSeF ({_http.BaseAddress}): " +
                    (ex is TaskCanceledException ? "przekroczono czas oczekiwania na odpowiedź." : ex.Message), ex);
            }
        }

        /// <summary>
        /// Polls the invoice status (attempts times, two seconds apart) and records the outcome:
        /// on acceptance the UPO is saved and the KSeF number goes to the invoice.
        /// </summary>
        private async Task<KsefSubmissionCheckResult> OczekujNaStatusAsync(KsefSubmission submission, string invoiceNumber,
            string accessToken, Database db, CancellationToken ct, int attempts = 30)
        {
            // The counter starts at 1 so that attempt equals the number of polls made so far when
            // it is compared with attempts.
            for (int attempt = 1; ; attempt++)
            {
                var status = await WyslijJsonAsync(HttpMethod.Get,
                    $"sessions/{submission.SessionReference}/invoices/{submission.InvoiceReference}", null, accessToken, ct);
                // A missing status code reads as 0 and is treated like any other code below 400:
                // still processing.
                int code = (int?)status?["status"]?["code"] ?? 0;
                submission.LastCheckedAt = DateTime.Now;
                // 200 is acceptance; the KSeF number is taken from the same answer.
                if (code == 200)
                {
                    string ksefNumber = (string?)status?["ksefNumber"] ?? string.Empty;
                    string? upoPath = null;
                    // A missing UPO does not block acceptance: the invoice is marked Accepted with
                    // a null UPO path.
                    string upo = await PobierzUpoZSesjiAsync(submission.SessionReference, ksefNumber, accessToken, ct);
                    if (!string.IsNullOrWhiteSpace(upo))
                    {
                        // The UPO file path is built from the invoice's issue date, loaded from
                        // the database, together with its number and KSeF number.
                        upoPath = DocumentStorageService.GetUpoPath(_settings, db.GetFakturaById(submission.InvoiceId).DataWystawienia, invoiceNumber, ksefNumber);
                        File.WriteAllText(upoPath, upo, Encoding.UTF8);
                    }
                    // The invoice gets its KSeF number and UPO path before the submission row is
                    // marked Accepted.
                    db.UpdateKsefData(submission.InvoiceId, ksefNumber, upoPath);
                    Zapisz(db, submission, KsefSubmissionStates.Accepted, string.Empty);
                    return new KsefSubmissionCheckResult(KsefSubmissionStates.Accepted,
                        $"Faktura {invoiceNumber} została przyjęta przez KSeF.\n\nNumer KSeF: {ksefNumber}", ksefNumber, upoPath ?? string.Empty);
                }
                // Any code of 400 or more is final rejection; there is no further polling.
                if (code >= 400)
                {
                    string details = string.Join("\n", status?["status"]?["details"]?.AsArray().Select(d => (string?)d) ?? Array.Empty<string?>());
                    // For description "X", code 450 and two details d1 and d2 the reason becomes
                    // "X (kod 450):" followed by d1 and d2 on their own lines.
                    string reason = $"{(string?)status?["status"]?["description"]} (kod {code})" + (details.Length > 0 ? ":\n" + details : string.Empty);
                    Zapisz(db, submission, KsefSubmissionStates.Rejected, reason);
                    return new KsefSubmissionCheckResult(KsefSubmissionStates.Rejected,
                        $"Faktura {invoiceNumber} została odrzucona przez KSeF: {reason}");
                }
                // Out of attempts: a single check leaves Pending, a full wait leaves NeedsCheck;
                // the result text reports whichever status was saved.
                if (attempt >= attempts)
                {
                    Zapisz(db, submission, attempts == 1 ? KsefSubmissionStates.Pending : KsefSubmissionStates.NeedsCheck, string.Empty);
                    return new KsefSubmissionCheckResult(submission.Status,
                        $"KSeF nadal przetwarza fakturę {invoiceNumber}. Wysyłka ma status „{submission.Status}” – sprawdź ją później przyciskiem „Sprawdź status w KSeF”.");
                }
                // The delay observes the token, so cancellation here throws
                // OperationCanceledException to the caller.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }

        /// <summary>
        /// Pages of 100 are requested from offset 0 upward until KSeF says there are no more; every
        /// page adds to one list.
        /// </summary>
        private async Task<List<FakturaKsef>> PobierzMetadaneAsync(string subjectType, string kierunek, DateTime from, DateTime to, CancellationToken ct)
        {
            string accessToken = await ZalogujAsync(ct);
            Raise(kierunek == "Zakup" ? "📥 Pobieranie faktur zakupowych z KSeF..." : "📥 Pobieranie faktur sprzedaży z KSeF...");
            var result = new List<FakturaKsef>();
            for (int page = 0; ; page++)
            {
                // The range runs from local midnight of from to 23:59:59 of to, both with the
                // local offset; from equal to to covers that whole single day.
                var response = await WyslijJsonAsync(HttpMethod.Post, $"invoices/query/metadata?pageOffset={page}&pageSize=100", new JsonObject
                {
                    ["subjectType"] = subjectType,
                    ["dateRange"] = new JsonObject
                    {
                        ["dateType"] = "Issue",
                        ["from"] = new DateTimeOffset(from.Date).ToString("yyyy-MM-ddTHH:mm:sszzz"),
                        ["to"] = new DateTimeOffset(to.Date.AddDays(1).AddSeconds(-1)).ToString("yyyy-MM-ddTHH:mm:sszzz")
                    }
                }, accessToken, ct);
                foreach (var item in response?["invoices"]?.AsArray() ?? new JsonArray())
                {
                    // Missing fields become empty strings, zero amounts or default dates, and a
                    // missing currency becomes PLN.
                    result.Add(new FakturaKsef
                    {
                        KsefNumber = (string?)item?["ksefNumber"] ?? string.Empty,
                        InvoiceNumber = (string?)item?["invoiceNumber"] ?? string.Empty,
                        IssueDate = (DateTime?)item?["issueDate"] ?? default,
                        InvoicingDate = (DateTime?)item?["invoicingDate"] ?? default,
                        SellerNip = (string?)item?["seller"]?["nip"] ?? string.Empty,
                        SellerName = (string?)item?["seller"]?["name"] ?? string.Empty,
                        BuyerNip = (string?)item?["buyer"]?["identifier"]?["value"] ?? string.Empty,
                        BuyerName = (string?)item?["buyer"]?["name"] ?? string.Empty,
                        NetAmount = (decimal?)item?["netAmount"] ?? 0m,
                        VatAmount = (decimal?)item?["vatAmount"] ?? 0m,
                        GrossAmount = (decimal?)item?["grossAmount"] ?? 0m,
                        Currency = (string?)item?["currency"] ?? "PLN",
                        InvoiceType = (string?)item?["invoiceType"] ?? string.Empty,
                        InvoiceHash = (string?)item?["invoiceHash"] ?? string.Empty,
                        DownloadDate = DateTime.Now,
                        Kierunek = kierunek
                    });
                }
                // A missing hasMore ends paging, just like false.
                if ((bool?)response?["hasMore"] != true)
                    return result;
            }
        }

        /// <summary>
        /// Challenge, then the KSeF token (RSA-OAEP of "token|timestampMs") or a signed
        /// AuthTokenRequest, waits for the operation and redeems it for an access token.
        /// </summary>
        private async Task<string> ZalogujAsync(CancellationToken ct)
        {
            // Only digits are kept, so "123-456-78-90" becomes "1234567890"; a NIP with no digits
            // stops before any request.
            string nip = new string((_settings.EffectiveCompanyNip ?? string.Empty).Where(char.IsDigit).ToArray());
            if (nip.Length == 0)
                throw new InvalidOperationException("Uzupełnij NIP firmy w ustawieniach – KSeF wymaga go do uwierzytelnienia.");

            Raise("🔐 Logowanie do KSeF...");
            // The challenge request carries no bearer token.
            var challenge = await WyslijJsonAsync(HttpMethod.Post, "auth/challenge", new JsonObject(), null, ct);
            string challengeValue = (string?)challenge?["challenge"] ?? string.Empty;
            JsonNode? operation;
            // Only the exact method string "Certificate" selects the XAdES route; any other value
            // uses the KSeF token.
            if (_settings.GetKsefAuthenticationMethod(_environment) == "Certificate")
            {
                string xml = PodpiszAuthTokenRequest(challengeValue, nip);
                operation = JsonNode.Parse(await WyslijAsync(HttpMethod.Post, "auth/xades-signature",
                    new StringContent(xml, Encoding.UTF8, "application/xml"), null, ct));
            }
            else
            {
                string token = _settings.GetKsefToken(_environment);
                if (string.IsNullOrWhiteSpace(token))
                    throw new InvalidOperationException("Brak tokenu KSeF dla środowiska " + _environment + ". Uzupełnij go w Ustawienia → KSeF.");
                // timestampMs from the challenge is preferred, then its timestamp field, and only
                // then the local clock.
                long timestampMs = (long?)challenge?["timestampMs"] ?? ((DateTimeOffset?)challenge?["timestamp"] ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
                var tokenKey = await PobierzKluczPublicznyAsync("KsefTokenEncryption", ct);
                // The token is sent as RSA-OAEP SHA-256 of "token|timestampMs" with the key listed
                // for KsefTokenEncryption.
                operation = await WyslijJsonAsync(HttpMethod.Post, "auth/ksef-token", new JsonObject
                {
                    ["challenge"] = challengeValue,
                    ["contextIdentifier"] = new JsonObject { ["type"] = "Nip", ["value"] = nip },
                    ["encryptedToken"] = Convert.ToBase64String(tokenKey.Encrypt(Encoding.UTF8.GetBytes(token + "|" + timestampMs), RSAEncryptionPadding.OaepSHA256))
                }, null, ct);
            }

            // This temporary token is the bearer both for the status polls and for redeeming the
            // access token.
            string authenticationToken = (string?)operation?["authenticationToken"]?["token"] ?? string.Empty;
            // Code 100 means in progress: it is polled once a second, at most 31 times (attempts 0
            // to 30); any other code throws at once.
            for (int attempt = 0; ; attempt++)
            {
                var status = await WyslijJsonAsync(HttpMethod.Get, "auth/" + (string?)operation?["referenceNumber"], null, authenticationToken, ct);
                int code = (int?)status?["status"]?["code"] ?? 0;
                if (code == 200)
                    break;
                if (code != 100 || attempt >= 30)
                    throw new InvalidOperationException($"Uwierzytelnienie w KSeF nie powiodło się: {(string?)status?["status"]?["description"]} (kod {code}).");
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
            }
            // Redeeming yields the access token used by every later call; if it is missing the
            // result is an empty string.
            var tokens = await WyslijJsonAsync(HttpMethod.Post, "auth/token/redeem", new JsonObject(), authenticationToken, ct);
            return (string?)tokens?["accessToken"]?["token"] ?? string.Empty;
        }

        /// <summary>
        /// The AuthTokenRequest with an enveloped XAdES-BES signature (signing time and signing
        /// certificate) made with the authentication certificate whose thumbprint the settings
        /// hold (current user's store).
        /// </summary>
        private string PodpiszAuthTokenRequest(string challenge, string nip)
        {
            // Searches the current user's personal store; validOnly is false, so expired
            // certificates are found too, and the first with a private key is used.
            string thumbprint = _settings.GetKsefCertificateThumbprint(_environment);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)
                .FirstOrDefault(c => c.HasPrivateKey)
                ?? throw new InvalidOperationException("Nie znaleziono certyfikatu KSeF z kluczem prywatnym (odcisk " + thumbprint + ").");

            // Whitespace is preserved so the canonical form that is signed matches the XML that is
            // sent.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<AuthTokenRequest xmlns=\"http://ksef.mf.gov.pl/auth/token/2.0\">" +
                $"<Challenge>{challenge}</Challenge><ContextIdentifier><Nip>{nip}</Nip></ContextIdentifier>" +
                "<SubjectIdentifierType>certificateSubject</SubjectIdentifierType></AuthTokenRequest>");
            var properties = new XmlDocument { PreserveWhitespace = true };
            // The signed properties hold the UTC signing time, the SHA-256 digest of the
            // certificate, its escaped issuer name and its serial number written in decimal from
            // the unsigned serial bytes.
            properties.LoadXml($"<xades:QualifyingProperties xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\" xmlns:ds=\"{SignedXml.XmlDsigNamespaceUrl}\" Target=\"#Signature\">" +
                "<xades:SignedProperties Id=\"SignedProperties\"><xades:SignedSignatureProperties>" +
                $"<xades:SigningTime>{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</xades:SigningTime><xades:SigningCertificate><xades:Cert><xades:CertDigest>" +
                $"<ds:DigestMethod Algorithm=\"{SignedXml.XmlDsigSHA256Url}\"/><ds:DigestValue>{Convert.ToBase64String(SHA256.HashData(certificate.RawData))}</ds:DigestValue></xades:CertDigest>" +
                $"<xades:IssuerSerial><ds:X509IssuerName>{System.Security.SecurityElement.Escape(certificate.Issuer)}</ds:X509IssuerName>" +
                $"<ds:X509SerialNumber>{new System.Numerics.BigInteger(certificate.GetSerialNumber(), isUnsigned: true)}</ds:X509SerialNumber></xades:IssuerSerial>" +
                "</xades:Cert></xades:SigningCertificate></xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties>");

            // The subclass lets SignedXml resolve "#SignedProperties", which lives in the
            // properties document and not yet in the signed one.
            var signed = new XadesSignedXml(document, properties) { SigningKey = certificate.GetRSAPrivateKey() };
            signed.Signature.Id = "Signature";
            // Exclusive canonicalization is used for SignedInfo and for both references.
            signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            // An empty URI references the whole document; the enveloped transform leaves the
            // signature itself out of the digest.
            var reference = new Reference(string.Empty) { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signed.AddReference(reference);
            // The second reference digests the SignedProperties; its Type marks it as XAdES signed
            // properties.
            var propertiesReference = new Reference("#SignedProperties") { Type = "http://uri.etsi.org/01903#SignedProperties", DigestMethod = SignedXml.XmlDsigSHA256Url };
            propertiesReference.AddTransform(new XmlDsigExcC14NTransform());
            signed.AddReference(propertiesReference);
            // The QualifyingProperties are placed in a ds:Object inside the signature, which
            // Target="#Signature" points back to.
            signed.AddObject(new DataObject { Data = properties.ChildNodes });
            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signed.ComputeSignature();
            // The signature is computed first and then appended as the last child of
            // AuthTokenRequest; the finished string is what gets posted.
            document.DocumentElement!.AppendChild(document.ImportNode(signed.GetXml(), true));
            return document.OuterXml;
        }

        /// <summary>SignedXml finds the SignedProperties inside the signature's own object, before it is in the document.</summary>
        private sealed class XadesSignedXml(XmlDocument document, XmlDocument properties) : SignedXml(document)
        {
            /// <summary>
            /// The base lookup is tried first; only an Id it cannot find is searched for in the
            /// properties document.
            /// </summary>
            public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
                base.GetIdElement(document, idValue) ?? properties.SelectSingleNode($"//*[@Id='{idValue}']") as XmlElement;
        }

        private async Task<RSA> PobierzKluczPublicznyAsync(string usage, CancellationToken ct)
        {
            // The certificate list is fetched without a bearer token on every call; the first
            // entry whose usage array contains the requested usage is taken.
            var keys = JsonNode.Parse(await WyslijAsync(HttpMethod.Get, "security/public-key-certificates", null, null, ct))?.AsArray();
            string certificate = keys?.Where(k => k?["usage"]?.AsArray().Any(u => (string?)u == usage) == true)
                .Select(k => (string?)k?["certificate"]).FirstOrDefault()
                ?? throw new InvalidOperationException("KSeF nie udostępnił klucza publicznego " + usage + ".");
            // The Base64 DER certificate is loaded only to take its RSA public key.
            return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate)).GetRSAPublicKey()!;
        }

        private async Task<string> PobierzUpoZSesjiAsync(string sessionReference, string ksefNumber, string accessToken, CancellationToken ct)
        {
            // Unlike WyslijAsync this never throws on an error status: any non-success answer
            // gives an empty string, which callers read as "no UPO here".
            using var request = new HttpRequestMessage(HttpMethod.Get, $"sessions/{sessionReference}/invoices/ksef/{Uri.EscapeDataString(ksefNumber)}/upo");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _http.SendAsync(request, ct);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(ct) : string.Empty;
        }

        private async Task ZamknijSesjeAsync(string sessionReference, string accessToken)
        {
            try
            {
                // Runs with CancellationToken.None so a session is still closed after the caller
                // cancelled.
                await WyslijAsync(HttpMethod.Post, $"sessions/online/{sessionReference}/close", null, accessToken, CancellationToken.None);
            }
            catch
            {
                /* Niezamknięta sesja wygasa sama po 12 godzinach; wynik wysyłki już jest znany. */
            }
        }

        /// <summary>
        /// A blank answer gives null, which is why callers read fields through ?. and fall back to
        /// defaults.
        /// </summary>
        private async Task<JsonNode?> WyslijJsonAsync(HttpMethod method, string path, JsonObject? body, string? bearer, CancellationToken ct)
        {
            string text = await WyslijAsync(method, path,
                body == null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), bearer, ct);
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }

        /// <summary>Sends a request; an error answer throws with KSeF's own description.</summary>
        private async Task<string> WyslijAsync(HttpMethod method, string path, HttpContent? content, string? bearer, CancellationToken ct)
        {
            // The content is owned by the request and disposed with it.
            using var request = new HttpRequestMessage(method, path) { Content = content };
            if (!string.IsNullOrEmpty(bearer))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using var response = await _http.SendAsync(request, ct);
            // The body is read before the status check so that an error reply can be quoted in the
            // exception.
            string text = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return text;

            string description = text;
            try
            {
                // A JSON error is reduced to "description (kod n)" entries joined by "; "; a body
                // that is not JSON is quoted as it came.
                var details = JsonNode.Parse(text)?["exception"]?["exceptionDetailList"]?.AsArray();
                if (details != null)
                    description = string.Join("; ", details.Select(d => $"{(string?)d?["exceptionDescription"]} (kod {(int?)d?["exceptionCode"]})"));
            }
            catch (System.Text.Json.JsonException)
            {
            }
            throw new InvalidOperationException($"KSeF odrzucił żądanie ({(int)response.StatusCode}): {description}");
        }

        /// <summary>
        /// Sets the status and the error text, then overwrites the whole submission row with every
        /// field the object holds.
        /// </summary>
        private static void Zapisz(Database db, KsefSubmission submission, string status, string lastError)
        {
            submission.Status = status;
            submission.LastError = lastError;
            db.SaveKsefSubmission(submission);
        }

        /// <summary>
        /// Handlers run synchronously on whatever thread is executing the request at the time.
        /// </summary>
        private void Raise(string status) => StatusChanged?.Invoke(status);
    }
}
