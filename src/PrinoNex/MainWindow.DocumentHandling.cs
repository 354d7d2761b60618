/*
 * Exports the sales or purchase VAT register to PDF or CSV, sends saved invoices to KSeF, rechecks
 * pending KSeF operations and previews invoice PDFs. The register handlers call LoadSalesRegister,
 * switch to the purchase variants when _purchaseRegisterMode is set, ask for a target file, hand
 * the cached summary to a report service and report the outcome in a popup. KSeF sending checks
 * the invoice, writes its XML, sends it and, once the response reads as accepted, rebuilds the PDF
 * with the XML hash, clears the form and offers an e-mail. The manual check and the startup
 * recovery rerun the status query for stored submissions and take the same post-acceptance steps.
 * The handlers share the db access object, the cached register summaries and the _ksefCancellation
 * source.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using QRCoder;
using Fakturki.Services;
using static QRCoder.QRCodeGenerator;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// LoadSalesRegister runs before the mode check, so the purchase branch also reads its
        /// summary after that call. A missing summary or a cancelled dialog returns with no popup.
        /// The suggested name pads the month to two digits, so month 3 becomes "_03.pdf".
        /// </summary>
        private void DownloadSalesRegisterPdf_Click(object sender, RoutedEventArgs e)
        {
           LoadSalesRegister();
           if (_purchaseRegisterMode) { DownloadPurchaseRegisterPdf(); return; }
            if (_currentSalesRegisterSummary == null)
            {
                return;
            }

            var summary = _currentSalesRegisterSummary;
            var settings = AppSettings.Load();
            // The starting folder comes from the summary's year, not from today's date, so an
            // earlier month's register opens in that year's reports folder.
            string initialDirectory = DocumentStorageService.GetReportsFolder(settings, summary.Year);

            var dialog = new SaveFileDialog
            {
                Filter = "Dokument PDF (*.pdf)|*.pdf",
                InitialDirectory = initialDirectory,
                FileName = $"Rejestr_Sprzedazy_VAT_{summary.Year}_{summary.Month:D2}.pdf"
            };

            // ShowDialog returns a nullable bool, and both false and null count as cancel here.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Any exception from the report service is caught and shown with its message, so a
            // failed write never leaves the click handler.
            try
            {
                var reportService = new SalesRegisterReportService();
                reportService.GeneratePdf(summary, settings, dialog.FileName);
                PokazInfoPopup(PopupType.Success, "Rejestr zapisany", $"Miesięczny rejestr sprzedaży VAT za {summary.MonthName} został pomyślnie zapisany w pliku PDF:\n\n{dialog.FileName}");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Błąd generowania PDF", $"Nie udało się wygenerować rejestru PDF:\n\n{ex.Message}");
            }
        }

        /// <summary>
        /// Works like the PDF handler, with the same load, mode switch and guard order, but calls
        /// ExportToCsv. ExportToCsv takes no settings, and the file name ends in .csv.
        /// </summary>
        private void DownloadSalesRegisterCsv_Click(object sender, RoutedEventArgs e)
        {
          LoadSalesRegister();
          if (_purchaseRegisterMode) { DownloadPurchaseRegisterCsv(); return; }
            if (_currentSalesRegisterSummary == null)
            {
                return;
            }

            var summary = _currentSalesRegisterSummary;
            var settings = AppSettings.Load();
            string initialDirectory = DocumentStorageService.GetReportsFolder(settings, summary.Year);

            var dialog = new SaveFileDialog
            {
                Filter = "Arkusz CSV dla Excel / Księgowości (*.csv)|*.csv",
                InitialDirectory = initialDirectory,
                FileName = $"Rejestr_Sprzedazy_VAT_{summary.Year}_{summary.Month:D2}.csv"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var reportService = new SalesRegisterReportService();
                reportService.ExportToCsv(summary, dialog.FileName);
                PokazInfoPopup(PopupType.Success, "Eksport zakończony", $"Miesięczny rejestr sprzedaży VAT za {summary.MonthName} został pomyślnie wyeksportowany do pliku CSV:\n\n{dialog.FileName}");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Błąd eksportu CSV", $"Nie udało się wyeksportować rejestru CSV:\n\n{ex.Message}");
            }
        }

        /// <summary>
        /// Sets the 1-based Lp of each row from its position in pozycje. After the second of three
        /// rows is removed, the remaining two get 1 and 2. Items.Refresh redraws the grid so the
        /// new numbers show.
        /// </summary>
        private void PonumerujPozycjeFaktury()
        {
            for (int i = 0; i < pozycje.Count; i++)
            {
                pozycje[i].Lp = i + 1;
            }

            dgvPozycje.Items.Refresh();
        }

        /// <summary>
        /// Reached only through the sales register handler in purchase mode, after
        /// LoadSalesRegister has run. Without a purchase summary it does nothing. The file name
        /// uses the Rejestr_Zakupow prefix with a two-digit month.
        /// </summary>
        private void DownloadPurchaseRegisterPdf()
    {
        if (_currentPurchaseRegisterSummary == null) return;
        var summary = _currentPurchaseRegisterSummary;
        var settings = AppSettings.Load();
        var dialog = new SaveFileDialog
        {
            Filter = "Dokument PDF (*.pdf)|*.pdf",
            InitialDirectory = DocumentStorageService.GetReportsFolder(settings, summary.Year),
            FileName = $"Rejestr_Zakupow_{summary.Year}_{summary.Month:D2}.pdf"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Errors from the purchase report service are shown in the same error popup that the
            // sales PDF export uses.
            new PurchaseRegisterReportService().GeneratePdf(summary, settings, dialog.FileName);
            PokazInfoPopup(PopupType.Success, "Rejestr zapisany",
                $"Miesięczny rejestr zakupów za {summary.MonthName} zapisano w pliku PDF:\n\n{dialog.FileName}");
        }
        catch (Exception ex)
        {
            PokazInfoPopup(PopupType.Error, "Błąd generowania PDF", $"Nie udało się wygenerować rejestru PDF:\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// The CSV counterpart of the purchase PDF export. It reads the same cached purchase summary
    /// and suggests the same year-based reports folder.
    /// </summary>
    private void DownloadPurchaseRegisterCsv()
    {
        if (_currentPurchaseRegisterSummary == null) return;
        var summary = _currentPurchaseRegisterSummary;
        var settings = AppSettings.Load();
        var dialog = new SaveFileDialog
        {
            Filter = "Arkusz CSV dla Excel / Księgowości (*.csv)|*.csv",
            InitialDirectory = DocumentStorageService.GetReportsFolder(settings, summary.Year),
            FileName = $"Rejestr_Zakupow_{summary.Year}_{summary.Month:D2}.csv"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            new PurchaseRegisterReportService().ExportToCsv(summary, dialog.FileName);
            PokazInfoPopup(PopupType.Success, "Eksport zakończony",
                $"Miesięczny rejestr zakupów za {summary.MonthName} wyeksportowano do CSV:\n\n{dialog.FileName}");
        }
        catch (Exception ex)
        {
            PokazInfoPopup(PopupType.Error, "Błąd eksportu CSV", $"Nie udało się wyeksportować rejestru CSV:\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// A year that is not an int, or no selection at all, falls back to the current calendar year.
    /// UseShellExecute must be true for a folder path to open in the shell, and any failure is
    /// shown as an error popup.
    /// </summary>
    private void OpenReportsFolder_Click(object sender, RoutedEventArgs e)
        {
            int selectedYear = cmbSalesRegisterYear.SelectedItem is int year ? year : DateTime.Today.Year;
            var settings = AppSettings.Load();
            string targetDir = DocumentStorageService.GetReportsFolder(settings, selectedYear);

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = targetDir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Błąd otwierania folderu", $"Nie udało się otworzyć folderu raportów:\n\n{ex.Message}");
            }
        }

        /// <summary>
        /// CanSendToKsef blocks two cases, and KsefSubmissionPending picks the message: a started
        /// operation that must be checked first, or an invoice that already has a KSeF number.
        /// After confirmation the full invoice is reloaded from the database by Id rather than
        /// built from the list row.
        /// </summary>
        private async void btnWyslijZListy_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem wybrana)
            {
                return;
            }

            if (!wybrana.CanSendToKsef)
            {
                PokazInfoPopup(PopupType.Warning, wybrana.KsefSubmissionPending ? "Wysyłka wymaga sprawdzenia" : "Faktura już wysłana", wybrana.KsefSubmissionPending ? "Ta faktura ma rozpoczętą operację w KSeF. Użyj przycisku „Sprawdź status w KSeF” — ponowna wysyłka jest zablokowana." : "Wybrana faktura ma już numer KSeF, więc nie można wysłać jej ponownie.");
                return;
            }

            bool confirmed = await PokazConfirmPopupAsync("Potwierdzenie wysyłki do KSeF", $"Czy na pewno chcesz wysłać fakturę do KSeF?\n\nNumer faktury: {wybrana.Numer}", "Wyślij", "Anuluj", false, true);
            if (!confirmed)
            {
                return;
            }

            Faktura faktura = db.GetFakturaById(wybrana.Id);
            await WyslijZapisanaFaktureDoKsefAsync(faktura);
        }

        /// <summary>
        /// Runs in order: correction data check, validation, a draft PDF, writing the XML, sending,
        /// a possible automatic offline signature, the result popup and a list reload. The XML must
        /// be written before sending because the send reads it from xmlPath. Any exception ends in
        /// a KSeF popup instead of leaving the async method.
        /// </summary>
        private async Task WyslijZapisanaFaktureDoKsefAsync(Faktura faktura)
        {
            try
            {
                var settings = AppSettings.Load();
                // A correction needs both the issue date and the number of the original invoice.
                // If either is missing, sending stops before general validation runs.
                if (faktura.CzyKorekta && (!faktura.DataWystawieniaFakturyKorygowanej.HasValue || string.IsNullOrWhiteSpace(faktura.NumerFakturyKorygowanej)))
                {
                    PokazInfoPopup(PopupType.Warning, "Brak danych faktury pierwotnej", "Ta korekta nie ma zapisanej daty lub numeru dokumentu pierwotnego. Utwórz ją ponownie z faktury pierwotnej.");
                    return;
                }

                // All validation messages are joined into one bulleted warning, and the invoice is
                // not sent while any remain.
                var errors = WalidujFakturePrzedKsef(faktura);
                if (errors.Any())
                {
                    PokazInfoPopup(PopupType.Warning, "Błędy danych faktury", string.Join(Environment.NewLine, errors.Select(x => "• " + x)));
                    return;
                }

                var rootPath = DocumentStorageService.GetEnvironmentRoot(settings);
                /* Generujemy PDF przed wysłaniem, żeby uzyskać plik roboczy faktury */
                try { new PdfGenerator().GenerujPdf(faktura, null); } catch { }

                // This path is written here, sent to KSeF and later hashed for the accepted PDF,
                // so all three steps use the same file.
                string xmlPath = DocumentStorageService.GetInvoiceXmlPath(settings, faktura);

                new KsefXmlGenerator().ZapiszXmlDoPliku(faktura, xmlPath);

                // Progress statuses are passed through Dispatcher.Invoke so the popup is updated
                // on the UI thread, whatever thread raises them.
                var api = new KsefApiService { StatusChanged = status => Dispatcher.Invoke(() => PokazKsefPopup(status, false)) };

                string resp = await WyslijDoKsefZAnulowaniemAsync(api, faktura.Id, faktura.Numer ?? string.Empty, xmlPath);
                // If the offline path produced a message, that message replaces the KSeF response
                // in the popup and in the acceptance text checks below.
                bool offlineSignatureCreated = TryUseAutomaticOffline24(faktura, xmlPath, settings, resp, out string signatureMessage);
                if (!string.IsNullOrWhiteSpace(signatureMessage))
                {
                    resp = signatureMessage;
                }

                PokazKsefPopup(resp, true);

                ZaladujListeFaktur();

                // An offline signature only clears the form. Acceptance is otherwise detected by a
                // case-insensitive match of "zaakceptowana" or "Numer KSeF" in the response, and
                // only then are the PDF refreshed, the list reloaded again and an e-mail offered.
                if (offlineSignatureCreated)
                {
                    WyczyscFormularzJesliPokazujeFakture(faktura.Id);
                }
                else if (resp.Contains("zaakceptowana", StringComparison.OrdinalIgnoreCase) || resp.Contains("Numer KSeF", StringComparison.OrdinalIgnoreCase))
                {
                    OdswiezPdfPoAkceptacjiKsef(faktura.Id, xmlPath, settings);
                    WyczyscFormularzJesliPokazujeFakture(faktura.Id);
                    ZaladujListeFaktur();
                    await OfferEmailAfterKsefAsync(faktura.Id);
                }
            }
            catch (Exception ex)
            {
                PokazKsefPopup("❌ Nieoczekiwany błąd:\n\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// Reloads the invoice and rebuilds its PDF only if it now has a KSeF number. The PDF gets
        /// the Base64 SHA-256 of the XML file bytes and the configured KSeF environment. Every
        /// exception is swallowed, so a PDF failure never turns an accepted submission into an
        /// error.
        /// </summary>
        private void OdswiezPdfPoAkceptacjiKsef(long fakturaId, string xmlPath, AppSettings settings)
        {
            try
            {
                var faktura = db.GetFakturaById(fakturaId);
                if (string.IsNullOrWhiteSpace(faktura.NumerKSeF))
                {
                    return;
                }

                byte[] xmlBytes = File.ReadAllBytes(xmlPath);
                // The hash covers the exact bytes on disk, so any rewrite of the XML after
                // acceptance would produce a different value in the PDF.
                string xmlHash = Convert.ToBase64String(SHA256.HashData(xmlBytes));
                new PdfGenerator().GenerujPdf(faktura, null, true, xmlHash, settings.KsefEnvironment);
            }
            catch
            {
                /* Wysyłka faktury pozostaje zakończona sukcesem, nawet jeśli biblioteka PDF jest chwilowo niedostępna. */
            }
        }

        /// <summary>
        /// If the invoice can't be reloaded, nothing is shown. The KSeF popup is hidden first so
        /// only one popup is visible. When ValidateConfiguration returns any problem, only the
        /// acceptance message is shown. Otherwise the user may open the e-mail composer for the
        /// invoice.
        /// </summary>
        private async Task OfferEmailAfterKsefAsync(long invoiceId)
        {
            AppSettings settings = AppSettings.Load();
            Faktura acceptedInvoice;

            try
            {
                acceptedInvoice = db.GetFakturaById(invoiceId);
            }
            catch
            {
                return;
            }

            UkryjKsefPopup();

            bool canSendEmail = EmailService.ValidateConfiguration(settings).Count == 0;
            string acceptedMessage =
                $"Faktura {acceptedInvoice.Numer} została poprawnie przyjęta.\n\n" +
                $"Numer KSeF: {acceptedInvoice.NumerKSeF}";

            if (!canSendEmail)
            {
                await PokazConfirmPopupAsync(
                    "Faktura przyjęta przez KSeF",
                    acceptedMessage,
                    "OK",
                    "Anuluj",
                    true,
                    false);
                return;
            }

            bool sendEmail = await PokazConfirmPopupAsync(
                "Faktura przyjęta przez KSeF",
                acceptedMessage + "\n\nCzy przygotować wiadomość e-mail do klienta?",
                "Przygotuj e-mail",
                "Anuluj",
                true,
                true);

            if (sendEmail)
            {
                OpenEmailComposer(acceptedInvoice, "Faktura");
            }
        }

        /// <summary>
        /// Only a submission whose status IsPending accepts is checked. The button stays disabled
        /// and a fresh cancellation source is kept in _ksefCancellation while the query runs.
        /// </summary>
        private async void CheckKsefSubmission_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item)
            {
                return;
            }

            KsefSubmission submission = db.GetKsefSubmission(item.Id);
            if (submission == null || !KsefSubmissionStates.IsPending(submission.Status))
            {
                PokazInfoPopup(PopupType.Info, "Brak oczekującej wysyłki", "Ta faktura nie ma niedokończonej operacji wymagającej sprawdzenia.");
                return;
            }

            btnCheckKsefSubmission.IsEnabled = false;
            _ksefCancellation = new CancellationTokenSource();
            PokazKsefPopup("🔎 Sprawdzanie zapisanego statusu faktury w KSeF...", false);

            try
            {
                var api = new KsefApiService { StatusChanged = status => Dispatcher.Invoke(() => PokazKsefPopup(status, false)) };
                KsefSubmissionCheckResult result = await api.SprawdzStatusWysylkiAsync(submission, item.Numer, _ksefCancellation.Token);
                // The statuses are compared as exact strings. The PDF is rebuilt only when the
                // stored XML file still exists, but the form is cleared on acceptance either way.
                if (result.Status == "Przyjęta" && File.Exists(submission.XmlPath))
                {
                    OdswiezPdfPoAkceptacjiKsef(item.Id, submission.XmlPath, AppSettings.Load());
                }
                if (result.Status == "Przyjęta")
                {
                    WyczyscFormularzJesliPokazujeFakture(item.Id);
                }
                ZaladujListeFaktur();
                // Reselects the same invoice by Id after the list reload so the user stays on it.
                SelectInvoiceById(item.Id);
                // Accepted gets ✅, rejected gets ❌ plus the LastError of the submission object
                // passed to the check, and any other status gets ⏳ as still pending.
                PokazKsefPopup(result.Status == "Przyjęta" ? "✅ " + result.Message : result.Status == "Odrzucona" ? "❌ " + result.Message + "\n\n" + submission.LastError : "⏳ " + result.Message, true);
                if (result.Status == "Przyjęta")
                {
                    await OfferEmailAfterKsefAsync(item.Id);
                }
            }
            catch (OperationCanceledException)
            {
                PokazKsefPopup("⛔ Sprawdzanie statusu zostało przerwane. Dane faktury nie zostały zmienione.", true);
            }
            catch (Exception ex)
            {
                PokazKsefPopup("❌ Nie udało się sprawdzić statusu KSeF.\n\n" + ex.Message, true);
            }
            finally
            {
                // Always runs, so the token source is disposed and cleared even after cancellation
                // or an error. The button state then follows whichever row is selected at that
                // moment.
                _ksefCancellation?.Dispose();
                _ksefCancellation = null;
                FakturaListaItem selected = dgvFaktury.SelectedItem as FakturaListaItem;
                btnCheckKsefSubmission.IsEnabled = selected?.CanCheckKsefSubmission == true;
            }
        }

        /// <summary>
        /// Returns early when nothing is pending; otherwise the list is reloaded after the loop
        /// even if no status changed. Each submission is checked on its own with no cancellation
        /// token, and a failure on one does not stop the others. Only one popup is shown, and
        /// acceptance wins: 2 accepted and 1 rejected show only the success popup.
        /// </summary>
        private async Task RecoverPendingKsefSubmissionsOnStartupAsync()
        {
            var pending = db.GetPendingKsefSubmissions();
            if (pending.Count == 0) return;

            int accepted = 0;
            int rejected = 0;
            foreach (var submission in pending)
            {
                // Submissions in this exact offline-waiting status, en dash included, are not
                // queried and count toward neither total.
                if (submission.Status == "Offline – oczekuje na wysłanie") continue;
                try
                {
                    Faktura faktura = db.GetFakturaById(submission.InvoiceId);
                    var api = new KsefApiService();
                    var result = await api.SprawdzStatusWysylkiAsync(submission, faktura.Numer ?? string.Empty, default);
                    if (result.Status == "Przyjęta")
                    {
                        accepted++;
                        /* Dodaje numer KSeF w XML do PDF po starcie programu. */
                        if (File.Exists(submission.XmlPath))
                        {
                            OdswiezPdfPoAkceptacjiKsef(submission.InvoiceId, submission.XmlPath, AppSettings.Load());
                        }
                        WyczyscFormularzJesliPokazujeFakture(submission.InvoiceId);
                    }
                    else if (result.Status == "Odrzucona") rejected++;
                }
                catch { /* Kolejne sprawdzenie nastąpi przy następnym uruchomieniu lub ręcznie. */ }
            }

            ZaladujListeFaktur();
            if (accepted > 0)
                PokazInfoPopup(PopupType.Success, "Odzyskano status KSeF", $"{accepted} oczekujących operacji zakończyło się przyjęciem faktury. Numery KSeF zapisano lokalnie.");
            else if (rejected > 0)
                PokazInfoPopup(PopupType.Warning, "KSeF odrzucił oczekującą fakturę", $"Liczba odrzuconych operacji: {rejected}. Otwórz Sprzedaż i wybierz fakturę, aby zobaczyć jej status.");
        }

        /// <summary>
        /// Expects every grid item to be a FakturaListaItem. An Id not in the grid leaves the
        /// selection unchanged.
        /// </summary>
        private void SelectInvoiceById(long invoiceId)
        {
            var item = dgvFaktury.Items.Cast<FakturaListaItem>()
                .FirstOrDefault(x => x.Id == invoiceId);
            if (item == null) return;

            dgvFaktury.SelectedItem = item;
            dgvFaktury.ScrollIntoView(item);
        }

        /// <summary>
        /// An invoice with a KSeF number and a usable stored PDF is previewed as is. Otherwise the
        /// PDF is rebuilt, with the XML hash only when acceptance is established and an offline QR
        /// only when there is no KSeF number.
        /// </summary>
        private void btnPdfZListy_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę z listy.");
                return;
            }

            var faktura = db.GetFakturaById(item.Id);
            var generator = new PdfGenerator();
            var settings = AppSettings.Load();

            /* PDF korzysta z XML dopiero po przyjęciu faktury przez KSeF. Plik roboczy dla
               oczekującego/odrzuconego statusu nie może zostać osadzony jako dowód wysyłki. */
            string xmlPath = DocumentStorageService.GetInvoiceXmlPath(settings, faktura);
            bool hasKsefNumber = !string.IsNullOrWhiteSpace(faktura.NumerKSeF);
            var submission = db.GetKsefSubmission(item.Id);
            // True for any submission in offline mode, whatever its status. Together with a KSeF
            // number, it still needs the XML file on disk to count as accepted.
            bool offlineAcceptedByKsef = submission?.OfflineMode == true;
            bool accepted = (hasKsefNumber || offlineAcceptedByKsef) && File.Exists(xmlPath);
            string pdfPath = DocumentStorageService.GetInvoicePdfPath(settings, faktura);
            if (hasKsefNumber && IsUsablePdfFile(pdfPath))
            {
                new PdfPreviewWindow(pdfPath, null)
                {
                    Owner = this
                }.ShowDialog();
                return;
            }

            string xmlHash;
            // The XML is read only when accepted is true, so a pending or rejected invoice gets a
            // null hash. A read or access error stops the preview with an error popup.
            try { xmlHash = accepted ? Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(xmlPath))) : null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                PokazInfoPopup(PopupType.Error, "Błąd odczytu XML", ex.Message);
                return;
            }
            string offlineQr = hasKsefNumber ? null : submission?.OfflineCertificateQrUrl;
            string outputPath;
            // Stays null unless the first PDF attempt is denied access or fails on I/O; only a
            // non-null path is deleted after the preview closes, so the regular document-folder
            // PDF is never removed here.
            string temporaryPreviewPath = null;

            try
            {
                outputPath = generator.GenerujPdf(faktura, null, accepted, xmlHash, settings.KsefEnvironment, offlineQr);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                /* Bez dostępu do folderu dokumentów albo gdy PDF jest otwarty w innym programie, podgląd powstaje w pliku tymczasowym. */
                string previewDirectory = Path.Combine(Path.GetTempPath(), "FakturkiPdfRecovery");
                Directory.CreateDirectory(previewDirectory);

                // The "N" format gives 32 hex digits without hyphens, so repeated previews never
                // share a file. A null invoice number falls back to "faktura" before the name is
                // sanitised.
                temporaryPreviewPath = Path.Combine(previewDirectory, $"{BezpiecznaNazwaPliku(faktura.Numer ?? "faktura")}_{Guid.NewGuid():N}.pdf");
                outputPath = generator.GenerujPdf(faktura, temporaryPreviewPath, accepted, xmlHash, settings.KsefEnvironment, offlineQr);
            }

            try
            {
                new PdfPreviewWindow(outputPath, null)
                {
                    Owner = this
                }.ShowDialog();
            }
            finally
            {
                // Deletion failures are ignored. The stored document-folder PDF is never touched
                // here because only the temporary path is checked.
                if (!string.IsNullOrWhiteSpace(temporaryPreviewPath) && File.Exists(temporaryPreviewPath))
                {
                    try
                    {
                        File.Delete(temporaryPreviewPath);
                    }
                    catch
                    {
                        /* Plik w folderze Temp jest poza bazą i nie wpływa na poprawność aplikacji. */
                    }
                }
            }
        }

    }
}
