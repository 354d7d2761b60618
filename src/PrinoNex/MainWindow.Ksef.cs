/*
 * Handles the invoice-list screen's KSeF work: sending the form's invoice to KSeF, falling back to
 * offline24 mode, re-sending queued offline invoices, and preparing invoices for e-mail. A send
 * validates the form, asks for confirmation, saves the invoice, writes its PDF and XML, and calls
 * KsefApiService. If that attempt fails and the policy allows it, TryUseAutomaticOffline24 records
 * an offline submission with a deadline. ProcessOfflineKsefQueueAsync later retries those records,
 * with a growing delay between attempts. The selection handler, detail panel and e-mail composer
 * read the same local database records, so list state, submission status and PDFs stay in step.
 */
using Fakturki.Models;
using Fakturki.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrinoNex
{
    public partial class MainWindow
    {
        // =====================================================================
        // PRZYCISK: Wyślij pobraną fakturę / Wyślij do KSeF
        // =====================================================================

        private async void btnKseF_Click(object sender, RoutedEventArgs e)
        {
            // Budujemy fakturę z formularza BEZ zapisywania do historii –
            // zapisujemy tylko gdy wybranie "Wyślij" w dialogu potwierdzenia
            var fakturaZFormularza = TworzObiektFakturyZFormularza();
            // The form's identity step runs on the invoice number before validation, and a false
            // result stops the whole send with nothing saved.
            if (!PrzygotujTozsamoscFormularzaPrzedKsef(fakturaZFormularza.Numer ?? string.Empty))
                return;

            // This first validation runs on the unsaved form object, so a data error is caught
            // before anything is written to the database.
            var bledy = WalidujFakturePrzedKsef(fakturaZFormularza);
            if (bledy.Any())
            {
                PokazInfoPopup(PopupType.Warning, "Błędy danych faktury",
                    string.Join(Environment.NewLine, bledy.Select(x => "• " + x)));
                return;
            }

            // A declined warehouse-shortage prompt aborts the send before any number check or
            // saving takes place.
            if (!await ConfirmWarehouseShortageAsync(fakturaZFormularza))
                return;

            // A new invoice, with no current id, must not reuse a number already in the local
            // database. An edited invoice is checked later, at the update step, against every
            // other invoice except itself.
            if (!AktualnaFakturaId.HasValue)
            {
                var numer = fakturaZFormularza.Numer ?? string.Empty;
                if (db.InvoiceNumberExists(numer))
                {
                    PokazInfoPopup(PopupType.Warning, "Numer faktury już istnieje",
                        $"Faktura o numerze „{numer}” jest już w lokalnej bazie. Nie zostanie ponownie zapisana ani wysłana do KSeF.");
                    txtNumerFaktury.Focus();
                    return;
                }
            }

            // A submission still pending in KSeF blocks a second send for the same invoice, so two
            // sessions cannot exist for one document.
            if (AktualnaFakturaId.HasValue)
            {
                var lokalnaWysylka = db.GetKsefSubmission(AktualnaFakturaId.Value);
                if (lokalnaWysylka != null && KsefSubmissionStates.IsPending(lokalnaWysylka.Status))
                {
                    PokazInfoPopup(PopupType.Warning, "Wysyłka już rozpoczęta",
                        "Ta faktura ma niedokończoną operację w KSeF. Otwórz Sprzedaż i użyj „Sprawdź status w KSeF”. Ponowne wysłanie zostało zablokowane.");
                    return;
                }
            }

            try
            {
                var numerFaktury = fakturaZFormularza.Numer ?? string.Empty;

                // Settings are loaded here only to decide whether to add the offline24 note to the
                // prompt. Cancelling returns before the invoice is saved.
                if (!await PokazConfirmPopupAsync(
                        "Potwierdzenie wysyłki do KSeF",
                        $"Czy na pewno chcesz wysłać fakturę do KSeF?\n\nNumer faktury: {numerFaktury}" +
                        (PrinoNex.Models.AppSettings.Load().AutomaticallyUseOffline24OnConnectionFailure
                            ? "\n\nJeżeli połączenie zawiedzie przed utworzeniem sesji, program bezpiecznie użyje trybu offline24."
                            : string.Empty),
                        "Wyślij",
                        "Anuluj",
                        false,
                        true))
                    return;

                // --- Zapisz / aktualizuj w historii po potwierdzeniu ---
                Faktura faktura;
                // With a current id, the form object takes that id and updates the stored record.
                // The number is first checked against all other invoices, and a clash returns
                // without updating.
                if (AktualnaFakturaId.HasValue)
                {
                    faktura = fakturaZFormularza;
                    faktura.Id = AktualnaFakturaId.Value;
                    var noweNumer = faktura.Numer ?? "";
                    if (db.InvoiceNumberExistsForOtherInvoice(noweNumer, faktura.Id))
                    {
                        PokazInfoPopup(PopupType.Warning, "Numer już istnieje", "Inna faktura ma już podany numer.");
                        return;
                    }
                    db.UpdateInvoice(faktura);
                }
                else
                {
                    // SaveInvoice assigns the id, which is then kept in AktualnaFakturaId. If a
                    // later step stops the send, the next click takes the update branch instead of
                    // inserting a duplicate.
                    faktura = fakturaZFormularza;
                    db.SaveInvoice(faktura, null);
                    AktualnaFakturaId = faktura.Id;
                }

                // The warehouse sale effect is applied right after saving and before any KSeF
                // call, so it stays in place even when a later check returns early.
                ApplyWarehouseSaleEffect(faktura);

                // A correction needs the date and number of the original invoice. By this point
                // the correction is already saved, so the user sees the message with the record
                // stored locally.
                if (faktura.CzyKorekta)
                {
                    if (!faktura.DataWystawieniaFakturyKorygowanej.HasValue ||
                        string.IsNullOrWhiteSpace(faktura.NumerFakturyKorygowanej))
                    {
                        PokazInfoPopup(PopupType.Warning, "Brak danych faktury pierwotnej",
                            "Ta korekta nie ma zapisanej daty lub numeru dokumentu pierwotnego, więc nie można jej wysłać do KSeF. Utwórz ją ponownie z faktury pierwotnej.");
                        return;
                    }
                }

                // Validation is repeated on the saved object, which is the one used for the XML
                // and the send.
                var bledyPoZapisie = WalidujFakturePrzedKsef(faktura);
                if (bledyPoZapisie.Any())
                {
                    PokazInfoPopup(PopupType.Warning, "Błędy danych faktury",
                        string.Join(Environment.NewLine, bledyPoZapisie.Select(x => "• " + x)));
                    return;
                }

                // PDF generation errors are caught and ignored here, so a PDF problem does not
                // stop the XML from being written or the invoice from being sent.
                try
                {
                    var pdfGen = new PdfGenerator();
                    pdfGen.GenerujPdf(faktura, null);
                }
                catch { }

                var ksefSettings = PrinoNex.Models.AppSettings.Load();
                // The XML folder is chosen by issue date. An unset date (default DateTime) falls
                // back to today, so the folder path is still valid.
                var ksefXmlFolder = PrinoNex.Services.DocumentStorageService.GetFolder(
                    ksefSettings,
                    PrinoNex.Services.DocumentKind.Xml,
                    faktura.DataWystawienia == default ? DateTime.Today : faktura.DataWystawienia);
                if (!Directory.Exists(ksefXmlFolder))
                    Directory.CreateDirectory(ksefXmlFolder);

                var xmlPath = PrinoNex.Services.DocumentStorageService.GetInvoiceXmlPath(
                    ksefSettings,
                    faktura);
                var xmlGen = new KsefXmlGenerator();
                // The XML file written here is the exact payload sent online, and the offline path
                // hashes this same file.
                xmlGen.ZapiszXmlDoPliku(faktura, xmlPath);

                var ksef = new KsefApiService();
                // Status callbacks are routed through Dispatcher.Invoke, so the popup is updated
                // on the UI thread whichever thread raises the callback.
                ksef.StatusChanged = status =>
                    Dispatcher.Invoke(() => PokazKsefPopup(status, false));

                // The returned text is the only result the rest of this method works from.
                // Acceptance, failure and the offline decision are all read from this message.
                var resultMessage = await WyslijDoKsefZAnulowaniemAsync(ksef, faktura.Id, faktura.Numer ?? string.Empty, xmlPath);

                string offline24Message;
                // The online result is passed on as onlineFailure. The helper decides for itself
                // whether that text and the stored submission allow offline24, and it returns
                // false with an empty message when they do not.
                bool offline24Succeeded = TryUseAutomaticOffline24(
                    faktura,
                    xmlPath,
                    ksefSettings,
                    resultMessage,
                    out offline24Message);

                // A non-empty offline message replaces the online text, even when offline24 could
                // not be started, because that message already contains the online failure.
                if (!string.IsNullOrWhiteSpace(offline24Message))
                    resultMessage = offline24Message;

                // After a successful offline24 fallback the invoice is treated as issued, so the
                // form is cleared and detached from the saved record, just as after online
                // acceptance.
                if (offline24Succeeded)
                {
                    PokazKsefPopup(resultMessage, true);
                    AktualnaFakturaId = null;
                    WyczyscFormularzPoWysylce();
                    ZaladujListeFaktur();
                    return;
                }

                PokazKsefPopup(resultMessage, true);
                ZaladujListeFaktur();

                // Acceptance is recognised only by these two phrases in the result text. Any other
                // message leaves the form loaded with the current id, so the user can correct it
                // and retry.
                bool ksefAccepted = resultMessage.Contains("zaakceptowana", StringComparison.OrdinalIgnoreCase)
                                 || resultMessage.Contains("Numer KSeF", StringComparison.OrdinalIgnoreCase);
                if (ksefAccepted)
                {
                    // The PDF is refreshed from the accepted XML before the form is cleared, so
                    // the e-mail offer that follows works with the final document.
                    OdswiezPdfPoAkceptacjiKsef(faktura.Id, xmlPath, ksefSettings);
                    AktualnaFakturaId = null;
                    WyczyscFormularzPoWysylce();
                    ZaladujListeFaktur();
                    await OfferEmailAfterKsefAsync(faktura.Id);
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled inside the send flow ends here. Steps already done,
                // such as saving or writing the XML, are not rolled back.
                PokazKsefPopup("❌ Nieoczekiwany błąd:\n\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// Offline24 runs only when all of these hold: the setting is on, the fallback policy
        /// accepts the failure text and earlier submission, a correction carries its original's
        /// KSeF number, and an offline certificate exists for the active environment. It returns
        /// true only after the submission row is saved, and resultMessage always describes the
        /// outcome shown to the user.
        /// </summary>
        private bool TryUseAutomaticOffline24(
            Faktura invoice,
            string xmlPath,
            PrinoNex.Models.AppSettings settings,
            string onlineFailure,
            out string resultMessage)
        {
            resultMessage = string.Empty;
            // The earlier submission is read before the policy check, so the policy can refuse an
            // invoice that already has an online record.
            var previousSubmission = db.GetKsefSubmission(invoice.Id);

            if (!settings.AutomaticallyUseOffline24OnConnectionFailure ||
                !PrinoNex.Services.KsefOfflineFallbackPolicy.CanUseOffline24(onlineFailure, previousSubmission))
                return false;

            // A correction sent offline must reference the KSeF number of the invoice it corrects,
            // so a correction without that number stays on the online failure message.
            if (invoice.CzyKorekta && string.IsNullOrWhiteSpace(invoice.NumerKsefFakturyKorygowanej))
                return false;

            // The certificate is looked up by the thumbprint stored for the current KSEF
            // environment, and the using declaration disposes it when the method returns.
            using var offlineCertificate =
                PrinoNex.Services.KsefCertificateService.Find(
                    settings.GetKsefOfflineCertificateThumbprint(settings.KsefEnvironment));

            if (offlineCertificate == null)
            {
                resultMessage = onlineFailure +
                    "\n\nAutomatyczne offline24 nie zostało użyte, ponieważ w Ustawienia → KSeF nie ma certyfikatu typu Offline.";
                return false;
            }

            try
            {
                // Validation and QR package creation both run inside the try block, so an invalid
                // certificate or a package error turns into a returned message instead of an
                // exception for the caller.
                PrinoNex.Services.KsefCertificateService.ValidateOffline(offlineCertificate);
                var offlinePackage = PrinoNex.Services.KsefOfflineQrService.Create(
                    invoice,
                    xmlPath,
                    settings);

                var deadline = GetOffline24Deadline(invoice.DataWystawienia);
                // This status string is the same one the offline queue and the detail panel
                // compare against. The first retry is set two minutes ahead, and the hash and QR
                // link are kept so that later PDFs can show the offline codes.
                db.SaveKsefSubmission(new KsefSubmission
                {
                    InvoiceId = invoice.Id,
                    Status = "Offline – oczekuje na wysłanie",
                    XmlPath = xmlPath,
                    InvoiceHash = offlinePackage.invoiceHash,
                    SubmittedAt = DateTime.Now,
                    OfflineMode = true,
                    OfflineCertificateQrUrl = offlinePackage.certificateQrUrl,
                    OfflineCertificateThumbprint = offlinePackage.thumbprint,
                    OfflineDeadline = deadline,
                    NextRetryAt = DateTime.Now.AddMinutes(2)
                });

                string pdfNotice = string.Empty;
                try
                {
                    // The PDF is regenerated with the invoice hash and the certificate QR link. A
                    // failure here still counts as an offline success and only adds a note to the
                    // message.
                    new PdfGenerator().GenerujPdf(
                        invoice,
                        null,
                        true,
                        offlinePackage.invoiceHash,
                        settings.KsefEnvironment,
                        offlinePackage.certificateQrUrl);
                }
                catch (Exception pdfEx)
                {
                    pdfNotice = "\n\nNie udało się teraz odświeżyć PDF: " + pdfEx.Message;
                }

                resultMessage =
                    "✅ Nie udało się połączyć z KSeF, dlatego faktura została automatycznie wystawiona w trybie offline24.\n\n" +
                    $"Termin przekazania do KSeF: {deadline:dd.MM.yyyy HH:mm}.\n" +
                    "Program będzie ponawiał wysyłkę po odzyskaniu połączenia. PDF zawiera KOD I i KOD II." +
                    pdfNotice;
                return true;
            }
            catch (Exception offlineEx)
            {
                resultMessage = onlineFailure + "\n\nAutomatyczne offline24 nie mogło zostać uruchomione:\n" + offlineEx.Message;
                return false;
            }
        }

        /// <summary>
        /// The deadline is the end of the first business day after the issue date. An invoice
        /// issued on a Friday gets the following Monday at 23:59:59.9999999, or Tuesday if that
        /// Monday is Easter Monday. The time part of the issue date is dropped.
        /// </summary>
        private static DateTime GetOffline24Deadline(DateTime issueDate)
        {
            DateTime candidate = issueDate.Date.AddDays(1);
            while (candidate.DayOfWeek == DayOfWeek.Sunday || candidate.DayOfWeek == DayOfWeek.Saturday || IsPolishPublicHoliday(candidate))
                candidate = candidate.AddDays(1);

            // End of that business day.
            return candidate.Date.AddDays(1).AddTicks(-1);
        }

        /// <summary>
        /// Fixed-date holidays are matched by month and day. Easter Sunday and the fiftieth day
        /// after it always fall on a Sunday, so the weekend test in the caller already covers them,
        /// and only Easter Monday (Easter + 1) and Corpus Christi (Easter + 60) need a separate
        /// check.
        /// </summary>
        private static bool IsPolishPublicHoliday(DateTime date)
        {
            if ((date.Month == 1 && (date.Day == 1 || date.Day == 6)) ||
                (date.Month == 5 && (date.Day == 1 || date.Day == 3)) ||
                (date.Month == 8 && date.Day == 15) ||
                (date.Month == 11 && (date.Day == 1 || date.Day == 11)) ||
                (date.Month == 12 && (date.Day == 24 || date.Day == 25 || date.Day == 26)))
                return true;

            DateTime easter = GetGregorianEaster(date.Year);
            return date.Date == easter.AddDays(1) || date.Date == easter.AddDays(60);
        }

        /// <summary>
        /// Computes the date of Gregorian Easter Sunday with the standard integer-only computus,
        /// using no floating point or tables. For 2024: a=10, b=20, c=24, h=4, l=5, m=0, so
        /// (4+5+114)=123 gives month 123/31=3 and day 123%31+1=31, which is March 31.
        /// </summary>
        private static DateTime GetGregorianEaster(int year)
        {
            int a = year % 19;
            int b = year / 100;
            int c = year % 100;
            int d = b / 4;
            int e = b % 4;
            int f = (b + 8) / 25;
            int g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4;
            int k = c % 4;
            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;
            int monthValue = (h + l - 7 * m + 114) / 31;
            int day = ((h + l - 7 * m + 114) % 31) + 1;

            return new DateTime(year, monthValue, day);
        }

        private async Task ProcessOfflineKsefQueueAsync(bool showNotification)
        {
            // The flag stops a second run from starting while one is still awaiting the network,
            // and a run is skipped altogether when Windows reports no network.
            if (_ksefOfflineQueueInProgress || !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                return;

            // Only submissions that the database returns as ready at the current time are
            // processed. An empty list returns before the flag is set or the list is reloaded.
            var ready = db.GetOfflineKsefQueueReady(DateTime.Now);
            if (ready.Count == 0)
                return;

            _ksefOfflineQueueInProgress = true;
            int accepted = 0;
            try
            {
                // Submissions are sent one at a time, each with a new service instance and no
                // cancellation. A failure in one is caught inside the loop, so the others are
                // still tried.
                foreach (var submission in ready)
                {
                    try
                    {
                        var invoice = db.GetFakturaById(submission.InvoiceId);
                        var ksef = new KsefApiService();
                        var result = await ksef.WyslijFaktureKompletnaAsync(
                            invoice.Id,
                            invoice.Numer ?? string.Empty,
                            submission.XmlPath,
                            CancellationToken.None,
                            allowAutomaticOffline24OnFailure: true);

                        if (result.Contains("zaakceptowana", StringComparison.OrdinalIgnoreCase) ||
                            result.Contains("Numer KSeF", StringComparison.OrdinalIgnoreCase))
                        {
                            accepted++;
                            OdswiezPdfPoAkceptacjiKsef(
                                invoice.Id,
                                submission.XmlPath!,
                                PrinoNex.Models.AppSettings.Load());
                        }
                        else
                        {
                            // The stored record is re-read because the send may have updated it.
                            // Only a record with no session reference is put back to offline
                            // waiting; one that reached a session keeps the status the send wrote.
                            var refreshed = db.GetKsefSubmission(submission.InvoiceId);
                            if (refreshed != null && string.IsNullOrWhiteSpace(refreshed.SessionReference) &&
                                refreshed.Status != "Offline – oczekuje na wysłanie")
                            {
                                refreshed.Status = "Offline – oczekuje na wysłanie";
                                refreshed.RetryCount++;
                                // RetryCount is increased before the delay is computed, so the
                                // waits run 2, 4, 8 and then 16 minutes, and stay at 16 from the
                                // fourth failure on.
                                refreshed.NextRetryAt = DateTime.Now.AddMinutes(Math.Min(30, Math.Pow(2, Math.Min(4, refreshed.RetryCount))));
                                db.SaveKsefSubmission(refreshed);
                            }
                        }
                    }
                    catch
                    {
                        // An exception is handled like a failed send. The record returns to
                        // offline waiting with the same backoff, provided no session was started.
                        var refreshed = db.GetKsefSubmission(submission.InvoiceId);
                        if (refreshed != null && string.IsNullOrWhiteSpace(refreshed.SessionReference))
                        {
                            refreshed.Status = "Offline – oczekuje na wysłanie";
                            refreshed.RetryCount++;
                            refreshed.NextRetryAt = DateTime.Now.AddMinutes(Math.Min(30, Math.Pow(2, Math.Min(4, refreshed.RetryCount))));
                            db.SaveKsefSubmission(refreshed);
                        }
                    }
                }
            }
            finally
            {
                // The flag is cleared and the list reloaded in finally, so a failure partway
                // through neither blocks later runs nor leaves stale rows on screen.
                _ksefOfflineQueueInProgress = false;
                ZaladujListeFaktur();
            }

            // The summary popup is shown only when asked for and when at least one invoice was
            // accepted. Failures produce no message here.
            if (showNotification && accepted > 0)
                PokazInfoPopup(PopupType.Success, "Wysłano faktury offline",
                    $"KSeF przyjął automatycznie: {accepted}. Numery KSeF i UPO zapisano lokalnie.");
        }

        /// <summary>
        /// If the send button or the edit or delete button is not available yet, the handler
        /// returns without touching any other control.
        /// </summary>
        private void dgvFaktury_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var btn = FindName("btnWyslijZListy") as Button;
            if (btn == null || btnEdytujFakture == null || btnUsunFakture == null)
                return;
            bool hasSel = dgvFaktury.SelectedItem is FakturaListaItem;
            // selectedItem is null whenever hasSel is false, so each use below is guarded by
            // hasSel, or, inside the detail panel, by its own null check.
            var selectedItem = dgvFaktury.SelectedItem as FakturaListaItem;
            // Edit and delete use the same CanSendToKsef gate as sending, so invoices that can no
            // longer be sent cannot be changed or removed from the list. A read-only licence also
            // disables them.
            bool canSendSelected = hasSel && selectedItem.CanSendToKsef;
            btn.IsEnabled = canSendSelected;
            btnEdytujFakture.IsEnabled = canSendSelected && !_licenseReadOnly;
            btnUsunFakture.IsEnabled = canSendSelected && !_licenseReadOnly;
            btnWystawPodobna.IsEnabled = hasSel && !_licenseReadOnly;
            btnPdfZListy.IsEnabled = hasSel;
            btnPlatnosc.IsEnabled = hasSel && !_licenseReadOnly;
            btnWiecejFaktura.IsEnabled = hasSel && !_licenseReadOnly;
            btnEmailFaktura.IsEnabled = hasSel && !_licenseReadOnly;
            // The warehouse button switches between cancelling and creating the WZ document,
            // depending on whether the invoice already has a sale effect. With the warehouse off
            // or nothing selected, it stays disabled.
            if (_warehouseEnabled && hasSel)
            {
                var saleEffect = Warehouse.GetSaleEffect(selectedItem.Id);
                btnInvoiceWarehouseEffect.IsEnabled = !_licenseReadOnly;
                btnInvoiceWarehouseEffect.Content = saleEffect ? "Anuluj WZ" : "Utwórz WZ";
            }
            else
                btnInvoiceWarehouseEffect.IsEnabled = false;
            btnPaymentReminder.IsEnabled = hasSel && !_licenseReadOnly && selectedItem.PozostaloDoZaplaty > 0m;
            AktualizujPanelSzczegolow(selectedItem);
            AktualizujHistoriePowiazanSprzedazy(selectedItem);
        }


        /// <summary>
        /// A null item hides the panel and returns before any field is read. Otherwise every text
        /// is rebuilt from the list item, and the offline deadline and e-mail status come from the
        /// database.
        /// </summary>
        private void AktualizujPanelSzczegolow(FakturaListaItem? item)
        {
            pnlSzczegolyFaktury.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
            if (item == null)
                return;

            txtSzczegolyNabywca.Text = "Nabywca: " + item.NabywcaNazwa;
            txtSzczegolyPlatnosc.Text = $"Płatność: {item.StatusPlatnosci} • pozostało {item.PozostaloDoZaplaty:0.00}";
            // The KSeF line shows the KSeF number when there is one. Otherwise it shows the
            // status, with the invoice reference added only while a submission is pending and a
            // reference exists.
            txtSzczegolyKsef.Text = !string.IsNullOrWhiteSpace(item.NumerKSeF)
                ? "Numer KSeF: " + item.NumerKSeF
                : item.KsefSubmissionPending
                    ? "Status KSeF: " + item.Status + (string.IsNullOrWhiteSpace(item.KsefInvoiceReference) ? string.Empty : " • ref. " + item.KsefInvoiceReference)
                    : "Status KSeF: " + item.Status;
            var submission = db.GetKsefSubmission(item.Id);
            // The deadline is shown only for the exact offline-waiting status that
            // TryUseAutomaticOffline24 and the queue write.
            if (submission?.Status == "Offline – oczekuje na wysłanie" && submission.OfflineDeadline.HasValue)
            {
                txtSzczegolyKsef.Text += " • termin " + submission.OfflineDeadline.Value.ToString("dd.MM.yyyy HH:mm");
            }
            // The last error is shown only for rejected or failed submissions that have error
            // text, and it is shortened to 220 characters.
            bool showRejectedDetails = (item.KsefSubmissionStatus == "Odrzucona" || item.KsefSubmissionStatus == "Błąd") &&
                                       !string.IsNullOrWhiteSpace(item.KsefSubmissionError);
            txtSzczegolyKsefError.Visibility = showRejectedDetails ? Visibility.Visible : Visibility.Collapsed;
            txtSzczegolyKsefError.Text = showRejectedDetails
                ? "Ostatnia informacja: " + ShortenKsefMessage(item.KsefSubmissionError, 220)
                : string.Empty;
            txtSzczegolyAkceptacja.Text = string.IsNullOrWhiteSpace(item.DataAkceptacjiKSeF)
                ? "Data akceptacji: —"
                : "Data akceptacji: " + item.DataAkceptacjiKSeF;
            txtSzczegolyUpo.Text = string.IsNullOrWhiteSpace(item.UpoPath)
                ? "UPO: niedostępne"
                : "UPO: dostępne";
            txtSzczegolyHistoriaKsef.Text = BuildKsefTimeline(item);
            var emailHistory = db.GetLatestEmailHistory(item.Id);
            txtSzczegolyEmail.Text = emailHistory == null
                ? "E-mail: jeszcze nie wysłano"
                : emailHistory.Status == "Wysłano"
                    ? $"E-mail: wysłano {emailHistory.SentAt:dd.MM.yyyy HH:mm} do {emailHistory.Recipient}"
                    : $"E-mail: ostatnia próba nieudana ({emailHistory.SentAt:dd.MM.yyyy HH:mm})";
            btnKopiujNumerKsef.IsEnabled = !string.IsNullOrWhiteSpace(item.NumerKSeF);
            // The UPO button also checks that the file exists on disk, since a stored path alone
            // does not prove the file is still there.
            btnPokazUpo.IsEnabled = !string.IsNullOrWhiteSpace(item.UpoPath) && File.Exists(item.UpoPath);
            btnEmailHistory.IsEnabled = emailHistory != null;
            btnPaymentReminder.IsEnabled = item.PozostaloDoZaplaty > 0m;
            btnCheckKsefSubmission.IsEnabled = item.CanCheckKsefSubmission;
        }

        /// <summary>
        /// The timeline always starts with the creation line. Later steps are added only when their
        /// data is present, so an invoice never sent shows a single step.
        /// </summary>
        private static string BuildKsefTimeline(FakturaListaItem item)
        {
            var steps = new List<string>
            {
                $"✓ Utworzona: {item.DataWystawienia:dd.MM.yyyy}"
            };
            if (item.KsefSubmittedAt.HasValue)
                steps.Add($"✓ Wysłana do KSeF: {item.KsefSubmittedAt.Value:dd.MM.yyyy HH:mm}");
            if (!string.IsNullOrWhiteSpace(item.DataAkceptacjiKSeF))
                steps.Add("✓ Przyjęta przez KSeF: " + FormatTimelineDate(item.DataAkceptacjiKSeF));
            if (!string.IsNullOrWhiteSpace(item.UpoPath))
                steps.Add("✓ UPO pobrane");
            return "Historia\n" + string.Join("\n", steps);
        }

        private static string FormatTimelineDate(string value)
        {
            // The acceptance date is stored as text. Text that does not parse is shown unchanged
            // instead of being dropped.
            return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var parsed)
                ? parsed.ToString("dd.MM.yyyy HH:mm")
                : value;
        }

        /// <summary>
        /// Line breaks are removed and the trimmed lines are joined with single spaces. For
        /// example, "a\r\n b" becomes "a b". When cutting is needed, the result is maxLength
        /// characters plus the ellipsis.
        /// </summary>
        private static string ShortenKsefMessage(string? message, int maxLength)
        {
            var normalized = string.Join(" ", (message ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return normalized.Length <= maxLength ? normalized : normalized[..maxLength] + "…";
        }

        private void btnWiecejFaktura_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu is not null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void OpenEmailComposer_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę z listy sprzedaży.");
                return;
            }

            // The composer loads the full invoice from the database by id, instead of using the
            // list row.
            OpenEmailComposer(db.GetFakturaById(item.Id), "Faktura");
        }

        private void OpenPaymentReminder_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę z listy sprzedaży.");
                return;
            }

            if (item.PozostaloDoZaplaty <= 0m)
            {
                PokazInfoPopup(PopupType.Info, "Faktura opłacona", "Dla tej faktury nie pozostała żadna kwota do zapłaty.");
                return;
            }

            // The reminder passes the remaining amount, so templates and the header show what is
            // still owed instead of the invoice total.
            OpenEmailComposer(db.GetFakturaById(item.Id), "Przypomnienie", item.PozostaloDoZaplaty);
        }

        /// <summary>
        /// Mail settings are checked first, and any configuration error stops the composer from
        /// opening. The invoice, message type and attachment path are kept in fields while the
        /// overlay is open, and a failure resets them to their defaults.
        /// </summary>
        private void OpenEmailComposer(Faktura invoice, string messageType, decimal? amountOverride = null)
        {
            var settings = PrinoNex.Models.AppSettings.Load();
            var configErrors = PrinoNex.Services.EmailService.ValidateConfiguration(settings);
            if (configErrors.Count > 0)
            {
                PokazInfoPopup(PopupType.Warning, "Skonfiguruj pocztę",
                    "Przed wysyłką uzupełnij zakładkę E-mail w Ustawieniach i wykonaj test połączenia.\n\n" + string.Join(Environment.NewLine, configErrors.Select(x => "• " + x)));
                return;
            }

            try
            {
                _emailInvoice = invoice;
                _emailMessageType = messageType;
                // The attachment is produced before the overlay is shown, so a PDF error leads to
                // the catch block and the composer is never displayed.
                _emailAttachmentPath = GeneratePdfForEmail(_emailInvoice, settings);

                // NIPs are compared by digits only, so separators such as dashes or spaces do not
                // prevent a match. A buyer without NIP matches no contractor, and the address is
                // typed by hand.
                var normalizedBuyerNip = new string((_emailInvoice.Nabywca?.NIP ?? string.Empty).Where(char.IsDigit).ToArray());
                var contractor = normalizedBuyerNip.Length == 0 ? null : db.GetKontrahenci()
                    .FirstOrDefault(x => new string((x.NIP ?? string.Empty).Where(char.IsDigit).ToArray()) == normalizedBuyerNip);
                txtEmailRecipient.Text = contractor?.Email ?? string.Empty;

                // Any letter case of "Przypomnienie" selects the reminder templates and title.
                // Every other message type uses the standard invoice templates.
                bool reminder = string.Equals(messageType, "Przypomnienie", StringComparison.OrdinalIgnoreCase);
                var subjectTemplate = reminder ? settings.PaymentReminderSubjectTemplate : settings.EmailSubjectTemplate;
                var bodyTemplate = reminder ? settings.PaymentReminderBodyTemplate : settings.EmailBodyTemplate;

                txtEmailComposerTitle.Text = reminder ? "Przypomnienie o płatności" : "Wyślij fakturę e-mailem";
                // Only the subject gets the environment prefix. The body is rendered from its
                // template without it.
                txtEmailSubject.Text = AddEnvironmentPrefix(
                    PrinoNex.Services.EmailService.RenderTemplate(subjectTemplate, _emailInvoice, settings, amountOverride),
                    settings.KsefEnvironment);
                txtEmailBody.Text = PrinoNex.Services.EmailService.RenderTemplate(bodyTemplate, _emailInvoice, settings, amountOverride);

                // The header amount is the override when one is given, otherwise the invoice's
                // total to pay.
                var amount = amountOverride ?? _emailInvoice.RazemDoZaplaty;
                txtEmailComposerInvoice.Text = $"Faktura {_emailInvoice.Numer} • {_emailInvoice.Nabywca?.Nazwa} • {amount:0.00} zł";
                txtEmailAttachmentName.Text = Path.GetFileName(_emailAttachmentPath);
                txtEmailAttachmentPath.Text = _emailAttachmentPath;
                txtEmailSendStatus.Text = string.IsNullOrWhiteSpace(txtEmailRecipient.Text)
                    ? "Adresu nie znaleziono w kartotece kontrahenta — wpisz go ręcznie."
                    : string.Empty;
                txtEmailSendStatus.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));

                // Any environment name other than "Production", compared without regard to case,
                // shows the warning banner.
                bool nonProduction = !string.Equals(settings.KsefEnvironment, "Production", StringComparison.OrdinalIgnoreCase);
                EmailEnvironmentWarning.Visibility = nonProduction ? Visibility.Visible : Visibility.Collapsed;
                txtEmailEnvironmentWarning.Text = nonProduction
                    ? "Aktywne środowisko KSeF: " + GetEnvironmentDisplayName(settings.KsefEnvironment) + ". Temat otrzymał oznaczenie testowe, a wysyłka będzie wymagała dodatkowego potwierdzenia."
                    : string.Empty;

                pbEmailSending.Visibility = Visibility.Collapsed;
                btnEmailSend.IsEnabled = true;
                btnEmailCancel.IsEnabled = true;
                EmailComposerOverlay.Visibility = Visibility.Visible;
                txtEmailRecipient.Focus();
            }
            catch (Exception ex)
            {
                _emailInvoice = null;
                _emailAttachmentPath = string.Empty;
                _emailMessageType = "Faktura";
                PokazInfoPopup(PopupType.Error, "Nie udało się przygotować wiadomości", ex.Message);
            }
        }

        /// <summary>
        /// A stored PDF is reused only for an invoice with a KSeF number or offline mode, an
        /// existing XML file and a usable PDF. Otherwise the PDF is regenerated.
        /// </summary>
        private string GeneratePdfForEmail(Faktura invoice, PrinoNex.Models.AppSettings settings)
        {
            var xmlPath = PrinoNex.Services.DocumentStorageService.GetInvoiceXmlPath(settings, invoice);
            var submission = db.GetKsefSubmission(invoice.Id);
            // An offline-mode submission counts as accepted here, so offline24 invoices get a PDF
            // with KSeF codes, just as accepted online invoices do.
            bool accepted = !string.IsNullOrWhiteSpace(invoice.NumerKSeF) || submission?.OfflineMode == true;
            bool hasXml = File.Exists(xmlPath);
            var pdfPath = PrinoNex.Services.DocumentStorageService.GetInvoicePdfPath(settings, invoice);

            bool reusablePdf = accepted && hasXml && IsUsablePdfFile(pdfPath);
            if (reusablePdf)
                return pdfPath;

            // The hash is the Base64 SHA-256 of the XML file bytes. It is computed only when KSeF
            // codes will be printed; otherwise it is null.
            string? expectedInvoiceHash = accepted && hasXml
                ? Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(xmlPath)))
                : null;
            // The offline certificate QR link is used only while the invoice has no KSeF number.
            // Once a number exists, the PDF is generated without that link.
            string? offlineQrUrl = string.IsNullOrWhiteSpace(invoice.NumerKSeF)
                ? submission?.OfflineCertificateQrUrl
                : null;

            return new PdfGenerator().GenerujPdf(
                invoice,
                null,
                accepted && hasXml,
                expectedInvoiceHash,
                settings.KsefEnvironment,
                offlineQrUrl);
        }
    }
}
