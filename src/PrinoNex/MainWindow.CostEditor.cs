/*
 * Drives the cost editor overlay and several invoice actions on the main window. Opening a cost
 * fills the form and then loads a preview asynchronously: either the manual purchase lines or a
 * PDF built from KSeF XML, which is cached in the database and as a hash-named file. The counter
 * `_costDetailsRequestId` is raised on every open and on every hide, and each await is followed by
 * a check, so a stale load drops its results. Saving validates the percentages, writes the cost
 * and optionally a rule keyed by NIP, then hides the editor and reloads the list. The KSeF
 * download handlers share `_ksefCancellation`, which is replaced on each call and disposed in
 * `finally`.
 */
using PrinoNex.Models;
using Fakturki.Models;
using System.Data;
using System.Linq;
using System.Windows.Media;
using Fakturki.Data;
using System.Windows;
using PrinoNex.Services;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Xml.Linq;
using System.Diagnostics;
using System.Threading;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        private async Task ShowCostEditorAsync(KosztListaItem cost)
        {
            // `SaveCost_Click` edits whatever this field holds, and `HideCostEditor` clears it.
            _selectedCost = cost;
            // The first time a new cost is opened it is marked as viewed in the database and in
            // memory. The grid is refreshed so its new-item marker disappears.
            if (cost.IsNew)
            {
                db.MarkKosztAsViewed(cost.FakturaKsefId);
                cost.IsNew = false;
                dgvCosts.Items.Refresh();
            }
            // The second line of the header shows either the manual-purchase label or the KSeF
            // number, depending on `IsManualPurchase`.
            txtCostEditorDocument.Text = $"{cost.InvoiceNumber} • {cost.SellerName}\n{cost.GrossAmount:N2} {cost.Currency} • {(cost.IsManualPurchase ? "zakup spoza KSeF" : "KSeF: " + cost.KsefNumber)}";
            txtCostEditorHistory.Text = cost.IsManualPurchase
                ? $"Historia: dodana ręcznie {cost.DownloadDate:dd.MM.yyyy HH:mm}"
                : $"Historia: wpłynęła do KSeF {cost.KsefReceivedDate:dd.MM.yyyy HH:mm} • pobrana {cost.DownloadDate:dd.MM.yyyy HH:mm}";

            // The category list is rebuilt from settings on every open, so edits to the configured
            // categories show up without a restart.
            cmbCostCategory.Items.Clear();
            foreach (var category in AppSettings.Load().CostCategories)
                cmbCostCategory.Items.Add(category);
            // A stored category that is missing from settings (compared case-insensitively) is
            // appended so it stays selectable. For example, settings [Biuro, Paliwo] and category
            // "Leasing" gives a third item. Blank values and the "Nieprzypisany" placeholder are
            // never appended.
            if (!string.IsNullOrWhiteSpace(cost.Category) &&
                !string.Equals(cost.Category, "Nieprzypisany", StringComparison.OrdinalIgnoreCase) &&
                !cmbCostCategory.Items.OfType<string>().Any(x => string.Equals(x, cost.Category, StringComparison.OrdinalIgnoreCase)))
                cmbCostCategory.Items.Add(cost.Category);
            // Text is set rather than SelectedItem, so a blank or placeholder category still
            // appears as typed text.
            cmbCostCategory.Text = cost.Category;
            // A pending status ("Do sprawdzenia" or "Do klasyfikacji") is preselected as
            // "Zatwierdzony", so saving without touching the status approves the cost. Any other
            // status is matched against item content case-insensitively.
            var editorStatus = IsCostPendingClassification(cost) ? "Zatwierdzony" : cost.Status;
            cmbCostStatus.SelectedItem = cmbCostStatus.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(x => string.Equals(x.Content?.ToString(), editorStatus, StringComparison.OrdinalIgnoreCase));
            // If no item matches, the first status item is selected.
            if (cmbCostStatus.SelectedItem == null)
                cmbCostStatus.SelectedIndex = 0;
            // The "0.##" format drops trailing zeros: 50 shows as "50" and 12.50 as "12.5", using
            // the current culture's separator. `TryParsePercent` accepts either a comma or a dot.
            txtCostPercent.Text = cost.CostPercent.ToString("0.##");
            txtCostVatPercent.Text = cost.VatDeductionPercent.ToString("0.##");
            chkCostPaid.IsChecked = cost.IsPaid;
            dtpCostPaymentDate.SelectedDate = cost.PaymentDate;
            txtCostNote.Text = cost.Note;
            // The saved rule is looked up by the raw NIP, but validity is judged on digits only.
            // For example, "PL 123-456-78-90" normalizes to "1234567890", which is 10 digits, so
            // the checkbox is enabled. The checkbox always starts unchecked, so saving a rule is
            // opt-in on every save.
            var savedRule = db.GetRegulaKosztu(cost.SellerNip);
            var normalizedCostNip = new string((cost.SellerNip ?? string.Empty).Where(char.IsDigit).ToArray());
            chkRememberCostRule.IsChecked = false;
            chkRememberCostRule.IsEnabled = normalizedCostNip.Length == 10;
            txtCostRuleHint.Text = normalizedCostNip.Length != 10
                ? "Brak prawidłowego NIP-u — reguły nie można zapisać."
                : savedRule == null
                    ? "Kolejne faktury od NIP " + normalizedCostNip + " otrzymają tę kategorię i procenty, ale pozostaną do sprawdzenia."
                    : "Reguła dla NIP " + normalizedCostNip + " już istnieje. Zaznacz opcję, aby ją zaktualizować.";

            // The preview area is reset to its loading state before the overlay is shown, so the
            // previous invoice's PDF or lines never flash up.
            costPdfViewer.Visibility = Visibility.Collapsed;
            ManualCostDetailsPanel.Visibility = Visibility.Collapsed;
            CostPdfLoadingPanel.Visibility = Visibility.Visible;
            pbCostPdf.Visibility = Visibility.Visible;
            txtCostPdfStatus.Text = "Przygotowywanie…";
            txtCostPdfStatus.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            txtCostPdfMessage.Text = "Pobieranie danych faktury i przygotowywanie podglądu PDF…";
            txtCostPdfMessage.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            CostEditorOverlay.Visibility = Visibility.Visible;
            // Focus is queued at Input priority so it runs after the overlay has become visible.
            // The Func<bool> wrapper matches the bool that Focus returns.
            Dispatcher.BeginInvoke(new Func<bool>(() => cmbCostCategory.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            // Each open gets a new id. The loader compares it with the field after every await,
            // and a later open or a hide makes it stale.
            var requestId = ++_costDetailsRequestId;
            await LoadCostInvoiceDetailsAsync(cost, requestId);
        }

        /// <summary>
        /// Fills the preview for one cost. Manual purchases show line items from the database. KSeF
        /// invoices go from XML (cached or downloaded) to a parsed invoice to a generated PDF file,
        /// which is shown in WebView2. Errors are shown in the loading panel unless the request is
        /// already stale.
        /// </summary>
        private async Task LoadCostInvoiceDetailsAsync(KosztListaItem cost, int requestId)
        {
            try
            {
                if (cost.IsManualPurchase)
                {
                    var manualUnits = db.GetManualPurchaseCostLines(cost.FakturaKsefId);
                    // This check returns when the editor was reopened for another cost or closed
                    // while the lines were being read.
                    if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible)
                        return;
                    dgvManualCostLines.ItemsSource = manualUnits;
                    txtManualCostDetailsTotal.Text = $"Netto: {cost.NetAmount:N2} zł   •   VAT: {cost.VatAmount:N2} zł   •   Brutto: {cost.GrossAmount:N2} zł";
                    txtCostPdfStatus.Text = FormatCostItemCount(manualUnits.Count) + " • spoza KSeF";
                    txtCostPdfStatus.Foreground = new SolidColorBrush(Color.FromRgb(109, 40, 217));
                    CostPdfLoadingPanel.Visibility = Visibility.Collapsed;
                    costPdfViewer.Visibility = Visibility.Collapsed;
                    ManualCostDetailsPanel.Visibility = Visibility.Visible;
                    return;
                }
                // A blank result means no local copy exists, and the full XML is then fetched from
                // KSeF.
                var xml = db.GetKsefInvoiceXml(cost.KsefNumber);
                // `downloaded` is true only when the XML was fetched in this call. It later
                // selects the "zapisano lokalnie" or "z lokalnej kopii" status suffix.
                var downloaded = string.IsNullOrWhiteSpace(xml);
                if (downloaded)
                {
                    txtCostPdfStatus.Text = "Pobieranie z KSeF…";
                    txtCostPdfMessage.Text = "Pobieranie pełnej faktury z KSeF…";
                    // The fetch uses the default token, so closing the editor does not stop it.
                    // The XML is stored unformatted before the staleness check, so it is cached
                    // even if the result is discarded.
                    xml = (await new Fakturki.Services.KsefApiService(null).PobierzXmlFakturyAsync(cost.KsefNumber, default)).ToString(SaveOptions.DisableFormatting);
                    db.SaveKsefInvoiceXml(cost.KsefNumber, xml);
                }
                if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible)
                    return;
                var parsedFaktura = new KsefXmlParser().Parse(XDocument.Parse(xml));
                // A null item list becomes empty, so the count below becomes "Brak pozycji"
                // instead of failing.
                var items = parsedFaktura.Pozycje ?? new List<PozycjaFaktury>();
                // Fields missing from the parsed XML are filled from the list item. The sale date
                // falls back to the issue date, which may itself have just come from the list
                // item.
                parsedFaktura.NumerKSeF = cost.KsefNumber;
                if (string.IsNullOrWhiteSpace(parsedFaktura.Numer)) parsedFaktura.Numer = cost.InvoiceNumber;
                if (parsedFaktura.DataWystawienia == default) parsedFaktura.DataWystawienia = cost.IssueDate;
                if (parsedFaktura.DataSprzedazy == default) parsedFaktura.DataSprzedazy = parsedFaktura.DataWystawienia;
                if (string.IsNullOrWhiteSpace(parsedFaktura.Sprzedawca.NIP)) parsedFaktura.Sprzedawca.NIP = cost.SellerNip;
                if (string.IsNullOrWhiteSpace(parsedFaktura.Sprzedawca.Nazwa)) parsedFaktura.Sprzedawca.Nazwa = cost.SellerName;

                txtCostPdfStatus.Text = "Tworzenie oficjalnej wizualizacji…";
                txtCostPdfMessage.Text = "Lokalny generator CIRF/MF tworzy PDF ze źródłowego XML KSeF…";
                var previewFolder = Path.Combine(CompanyManager.ActiveEnvironmentFolder, "Previews");
                Directory.CreateDirectory(previewFolder);
                // The hash is the first 12 hex characters of the SHA-256 of the UTF-8 XML.
                // Identical XML reuses the same file, and changed XML gets a new file name.
                var xmlHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(xml))).Substring(0, 12);
                var pdfPath = Path.Combine(previewFolder, BezpiecznaNazwaPliku(cost.InvoiceNumber) + "_" + xmlHash + "_CIRF1131.pdf");
                // The PDF is regenerated only when the file is absent or zero bytes long, so an
                // empty file left by an earlier attempt is rebuilt.
                if (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0)
                    await KsefOfficialPdfService.GenerateAsync(xml, CreateOfficialKsefPdfData(cost, parsedFaktura), pdfPath);
                if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible)
                    return;

                txtCostPdfStatus.Text = (items.Count == 0 ? "Brak pozycji" : FormatCostItemCount(items.Count)) + (downloaded ? " • zapisano lokalnie" : " • z lokalnej kopii");
                txtCostPdfStatus.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
                txtCostPdfMessage.Text = "Uruchamianie podglądu PDF…";
                // WebView2 initialization is awaited and followed by another staleness check,
                // because the user may close the editor meanwhile.
                await costPdfViewer.EnsureCoreWebView2Async();
                if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible)
                    return;
                costPdfViewer.CoreWebView2.Navigate(new Uri(pdfPath).AbsoluteUri);
                CostPdfLoadingPanel.Visibility = Visibility.Collapsed;
                costPdfViewer.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Errors from a stale request are ignored. Otherwise the loading panel stays
                // visible with its progress bar hidden and the message in red.
                if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible) return;
                costPdfViewer.Visibility = Visibility.Collapsed;
                CostPdfLoadingPanel.Visibility = Visibility.Visible;
                pbCostPdf.Visibility = Visibility.Collapsed;
                txtCostPdfStatus.Text = "Podgląd niedostępny";
                txtCostPdfStatus.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                txtCostPdfMessage.Text = "Nie udało się przygotować podglądu PDF.\n\n" + ex.Message;
                txtCostPdfMessage.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            }
        }

        /// <summary>
        /// Picks the Polish plural form. 1 gives "pozycja". Counts ending in 2–4, except those
        /// ending in 12–14, give "pozycje": 3 and 22 do, but 13 and 112 do not. All other counts
        /// give "pozycji", including 0, 5 and 21.
        /// </summary>
        private static string FormatCostItemCount(int count)
        {
            var remainder100 = count % 100;
            var remainder10 = count % 10;
            var word = count == 1
                ? "pozycja"
                : remainder10 is >= 2 and <= 4 && remainder100 is < 12 or > 14
                    ? "pozycje"
                    : "pozycji";
            return $"{count} {word}";
        }

        private void CloseCostEditor_Click(object sender, RoutedEventArgs e)
        {
            HideCostEditor();
        }

        private void HideCostEditor()
        {
            // Raising the id invalidates any load still in flight, so it cannot reopen the preview
            // after close.
            _costDetailsRequestId++;
            if (costPdfViewer.CoreWebView2 != null)
                costPdfViewer.CoreWebView2.Navigate("about:blank");
            CostEditorOverlay.Visibility = Visibility.Collapsed;
            costPdfViewer.Visibility = Visibility.Collapsed;
            ManualCostDetailsPanel.Visibility = Visibility.Collapsed;
            // Clearing the selection makes a later `SaveCost_Click` return without doing anything.
            _selectedCost = null;
        }

        /// <summary>
        /// Both status spellings count as pending and are compared case-insensitively.
        /// </summary>
        private static bool IsCostPendingClassification(KosztListaItem cost) =>
            string.Equals(cost.Status, "Do sprawdzenia", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(cost.Status, "Do klasyfikacji", StringComparison.OrdinalIgnoreCase);

        private static bool TryParsePercent(string text, out decimal value)
        {
            // Akceptujemy przecinek z polskiej klawiatury i kropkę z zagranicznej; znak jest tylko legalnym separatorem dziesiętnym.
            // Thousands separators are not allowed, so an English-style culture does not read
            // "1,5" as 15.
            if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
                return true;
            // This fallback turns commas into dots and parses invariantly. For example, under an
            // en-US culture "12,5" fails the first parse and becomes 12.5 here. Under pl-PL,
            // "12.5" also succeeds here.
            return decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private void SaveCost_Click(object sender, RoutedEventArgs e)
        {
            // A read-only license blocks saving before anything is validated.
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }
            if (_selectedCost == null) return;
            // Both values must parse and lie within 0–100 inclusive. Because of short-circuiting,
            // the VAT field is parsed only when the cost percent is valid.
            if (!TryParsePercent(txtCostPercent.Text, out var percent) || percent < 0 || percent > 100 ||
                !TryParsePercent(txtCostVatPercent.Text, out var vatDeduction) || vatDeduction < 0 || vatDeduction > 100)
            {
                PokazInfoPopup(PopupType.Warning, "Nieprawidłowy procent", "Procent kosztu i odliczenia VAT musi mieścić się od 0 do 100.");
                return;
            }

            // The category comes from the editable combo's text, so a newly typed category is
            // accepted as it is.
            var category = cmbCostCategory.Text.Trim();
            var status = cmbCostStatus.Text.Trim();
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(status))
            {
                PokazInfoPopup(PopupType.Warning, "Brak klasyfikacji", "Wybierz kategorię oraz status kosztu.");
                return;
            }

            // The list item itself is updated and then persisted with `UpdateKoszt`.
            _selectedCost.Category = category;
            _selectedCost.Status = status;
            _selectedCost.CostPercent = percent;
            _selectedCost.VatDeductionPercent = vatDeduction;
            _selectedCost.IsPaid = chkCostPaid.IsChecked == true;
            // An unpaid cost stores no payment date. A paid cost with no chosen date gets today's
            // date.
            _selectedCost.PaymentDate = _selectedCost.IsPaid ? (dtpCostPaymentDate.SelectedDate ?? DateTime.Today) : null;
            _selectedCost.Note = txtCostNote.Text.Trim();
            db.UpdateKoszt(_selectedCost);
            var rememberRule = chkRememberCostRule.IsChecked == true;
            // The rule takes the seller's NIP as stored on the cost. The checkbox can only be
            // ticked when that NIP has 10 digits.
            if (rememberRule)
            {
                db.SaveRegulaKosztu(new RegulaKosztu
                {
                    SprzedawcaNip = _selectedCost.SellerNip,
                    SprzedawcaNazwa = _selectedCost.SellerName,
                    Kategoria = category,
                    ProcentKosztu = percent,
                    ProcentOdliczeniaVat = vatDeduction
                });
            }
            // The editor is hidden before the list reloads. Hiding clears `_selectedCost`, so the
            // reloaded list holds fresh items.
            HideCostEditor();
            LoadCosts();
            PokazInfoPopup(PopupType.Success, "Koszt zapisany", rememberRule
                ? "Klasyfikacja i reguła dla sprzedawcy zostały zapisane lokalnie. Do KSeF nie wysłano żadnych danych."
                : "Klasyfikacja została zapisana lokalnie. Do KSeF nie wysłano żadnych danych.");
        }

        private void btnKsefOk_Click(object sender, RoutedEventArgs e)
        {
            pbKsef.Visibility = Visibility.Collapsed;
            UkryjKsefPopup();
        }

        /// <summary>
        /// Fetches the sales invoice list from KSeF.
        /// </summary>
        private async void btnPobierzKsefSprzedaz_Click(object sender, RoutedEventArgs e)
        {
            await PobierzFakturyKsefAsync(false);
        }

        /// <summary>
        /// Fetches the purchase invoice list from KSeF.
        /// </summary>
        private async void btnPobierzKsefZakupy_Click(object sender, RoutedEventArgs e)
        {
            await PobierzFakturyKsefAsync(true);
        }

        private async Task PobierzFakturyKsefAsync(bool czyZakupy)
        {
            try
            {
                // Each run gets its own token source, which is kept in the field for the duration
                // of the request.
                _ksefCancellation = new CancellationTokenSource();
                var ksefService = new Fakturki.Services.KsefApiService(null);
                // `Dispatcher.Invoke` lets the status callback update the popup from whichever
                // thread raises it. These popups are non-final (false).
                ksefService.StatusChanged = status =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        PokazKsefPopup(status, false);
                    });
                };
                // Without chosen dates, the range runs from 30 days ago to today.
                var dateFrom = dtpKsefOd.SelectedDate ?? DateTime.Today.AddDays(-30);
                var dateTo = dtpKsefDo.SelectedDate ?? DateTime.Today;

                var faktury = czyZakupy
                    ? await ksefService.PobierzFakturyZakupAsync(dateFrom, dateTo, _ksefCancellation.Token)
                    : await ksefService.PobierzFakturySprzedazAsync(dateFrom, dateTo, _ksefCancellation.Token);

                // The result is bound first, and then the current KSeF filter is reapplied to the
                // new list.
                dgvFakturyKsef.ItemsSource = faktury;
                OdswiezFiltrKsef();
                if (faktury.Count == 0)
                {
                    txtKsefSalesEmptyState.Text = $"W wybranym zakresie nie znaleziono faktur {(czyZakupy ? "zakupowych" : "sprzedażowych")} w KSeF. Możesz zmienić daty i sprawdzić ponownie.";
                    KsefSalesEmptyState.Visibility = Visibility.Visible;
                }
                // The final popup (true) reports how many invoices came back, worded for purchases
                // or for sales.
                PokazKsefPopup(
                    czyZakupy
                        ? $"✅ Pobrano faktury zakupowe z KSeF: {faktury.Count}"
                        : $"✅ Pobrano faktury sprzedaży z KSeF: {faktury.Count}",
                    true);
            }
            catch (OperationCanceledException)
            {
                PokazKsefPopup("⛔ Pobieranie anulowane", true);
            }
            catch (Exception ex)
            {
                PokazKsefPopup("❌ Nie udało się pobrać faktur z KSeF:\n\n" + ex.Message, true);
            }
            finally
            {
                // The token source is disposed and cleared on every outcome: success, cancellation
                // or error.
                _ksefCancellation?.Dispose();
                _ksefCancellation = null;
            }
        }

        private void dgvFaktury_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private async void dgvFakturyKsef_MouseDoubleClick(
            object sender,
            MouseButtonEventArgs e)
        {
            // The handler does nothing unless the selected row is a `FakturaKsef`.
            if (dgvFakturyKsef.SelectedItem is not FakturaKsef faktura)
                return;

            try
            {
                _ksefCancellation = new CancellationTokenSource();
                var ksefService = new Fakturki.Services.KsefApiService(null);
                ksefService.StatusChanged = status =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        PokazKsefPopup(status, false);
                    });
                };
                // Unlike the preview download, this fetch uses the cancellable token.
                var xml = await ksefService.PobierzXmlFakturyAsync(faktura.KsefNumber, _ksefCancellation.Token);

                // XML is stored in the folder of the invoice's own issue date.
                var path = DocumentStorageService.GetDownloadedXmlPath(AppSettings.Load(), faktura.IssueDate, faktura.InvoiceNumber, faktura.KsefNumber);
                // The XML document is written to the path chosen from settings and the invoice's
                // issue date.
                xml.Save(path);
                PokazKsefPopup(
                    $"✅ Pobrano XML faktury\n\n" +
                    $"Numer KSeF:\n{faktura.KsefNumber}\n\n" +
                    $"Zapisano:\n{path}",
                    true);
                // `XmlPath` is recorded only after the file was saved and the success popup shown.
                faktura.XmlPath = path;
            }
            catch (OperationCanceledException)
            {
                PokazKsefPopup(
                    "⛔ Pobieranie XML zostało przerwane.",
                    true);
            }
            catch (Exception ex)
            {
                PokazKsefPopup(
                    "❌ Nie udało się pobrać XML z KSeF.\n\n" +
                    ex.Message,
                    true);
            }
            finally
            {
                _ksefCancellation?.Dispose();
                _ksefCancellation = null;
            }
        }

        private void btnNotaOpakowaniowa_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem invoiceItem)
            {
                PokazInfoPopup(PopupType.Warning, "Brak wyboru", "Wybierz fakturę powiązaną z obrotem opakowań.");
                return;
            }

            var source = db.GetFakturaById(invoiceItem.Id);
            // The dialog receives the full source invoice and the next packaging note number for
            // today. It is owned by this window, so it stays on top.
            var window = new PackagingNoteWindow(source, db.GetNextPackagingNoteNumber(DateTime.Today)) { Owner = this };
            // Nothing is saved when the dialog is cancelled or returns no note.
            if (window.ShowDialog() != true || window.Note == null) return;

            try
            {
                // The note is saved to the database first, then its PDF is written. Any failure
                // from either step is shown as an error popup.
                db.SavePackagingNote(window.Note);
                var path = PackagingNotePdfWriter.Write(window.Note);
                RefreshPackagingNotes();
                PokazInfoPopup(PopupType.Success, "Rozliczenie gotowe",
                    $"Zapisano: {window.Note.TypDokumentu}\n{window.Note.Numer}\n\nPDF:\n{path}");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Nie udało się zapisać rozliczenia", ex.Message);
            }
        }

        private void RefreshPackagingNotes_Click(object sender, RoutedEventArgs e) => RefreshPackagingNotes();

        private void RefreshPackagingNotes()
        {
            if (dgvPackagingNotes == null) return;
            // Clearing ItemsSource first makes the grid drop its old binding before the fresh list
            // is assigned.
            dgvPackagingNotes.ItemsSource = null;
            dgvPackagingNotes.ItemsSource = db.GetPackagingNotes();
        }

        private void OpenPackagingNotePdf_Click(object sender, RoutedEventArgs e)
        {
            if (dgvPackagingNotes.SelectedItem is not NotaOpakowaniowaListaItem item)
            {
                PokazInfoPopup(PopupType.Warning, "Brak wyboru", "Wybierz rozliczenie opakowań z listy.");
                return;
            }

            // The PDF path is rebuilt from the note number and issue date, not read from the list
            // item.
            var path = PackagingNotePdfWriter.GetPath(item.Numer, item.DataWystawienia);
            if (!File.Exists(path))
            {
                PokazInfoPopup(PopupType.Warning, "Brak pliku PDF", "Nie znaleziono pliku:\n" + path);
                return;
            }

            // Shell execution opens the file with the system's default PDF application.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { PokazInfoPopup(PopupType.Error, "Nie udało się otworzyć PDF", ex.Message); }
        }

        private async void btnKorekta_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem == null)
            {
                PokazInfoPopup(PopupType.Warning, "Brak wyboru", "Wybierz fakturę, dla której chcesz zrobić korektę.");
                return;
            }

            // This catches a selection that is not null but is not a `FakturaListaItem`.
            if (dgvFaktury.SelectedItem is not FakturaListaItem item)
            {
                PokazInfoPopup(PopupType.Error, "Błąd faktury", "Nie udało się odczytać faktury.");
                return;
            }

            if (item.CzyKorekta)
            {
                PokazInfoPopup(PopupType.Warning, "Niedostępne", "Korektę twórz zawsze z faktury pierwotnej, nie z innej korekty.");
                return;
            }

            var oryginal = db.GetFakturaById(item.Id);
            // The latest existing correction of this original is found by issue date, then by Id
            // as a tie-break.
            var poprzednieKorekty = db.GetFaktury()
                .Where(x => x.CzyKorekta && x.FakturaKorygowanaId == oryginal.Id)
                .OrderByDescending(x => x.DataWystawienia)
                .ThenByDescending(x => x.Id)
                .FirstOrDefault();
            // A subsequent correction is made from the number/date of the latest correction.
            // Its signed lines still correct the ORIGINAL invoice (multi-correction rule).
            var bazaKorekty = poprzednieKorekty == null ? oryginal : db.GetFakturaById(poprzednieKorekty.Id);
            // The dialog gets the base document, the original invoice and the next correction
            // number for today.
            var window = new CorrectionWindow(bazaKorekty, oryginal, db.GetNextCorrectionNumber(DateTime.Today)) { Owner = this };
            if (window.ShowDialog() != true || window.Correction == null) return;
            var korekta = window.Correction;
            // A number that already exists stops the save before any warehouse check or write.
            if (db.InvoiceNumberExists(korekta.Numer ?? string.Empty))
            {
                PokazInfoPopup(PopupType.Warning, "Istniejący numer korekty",
                    "Podany numer jest już zapisany. Zmień numer korekty i spróbuj ponownie.");
                return;
            }
            // The user must confirm any warehouse shortage before the correction is saved.
            if (!await ConfirmWarehouseShortageAsync(korekta)) return;
            try
            {
                // Saving, applying the warehouse effect and generating the PDF share one try. On
                // failure the method returns before the list is reloaded.
                db.SaveInvoice(korekta, null);
                ApplyWarehouseSaleEffect(korekta);
                var pdf = new PdfGenerator();
                pdf.GenerujPdf(korekta, null, false);
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Błąd korekty", "Nie udało się zapisać korekty lub jej PDF:\n\n" + ex.Message);
                return;
            }
            // The list is reloaded and the new correction is reselected by its Id.
            ZaladujListeFaktur();
            dgvFaktury.SelectedItem = dgvFaktury.Items.Cast<FakturaListaItem>().FirstOrDefault(x => x.Id == korekta.Id);
            PokazInfoPopup(PopupType.Success, "Korekta gotowa", $"Utworzono korektę:\n\n{korekta.Numer}\n\n" + $"Korygowana faktura:\n{oryginal.Numer}");
        }

        private void WyczyscFormularzJesliPokazujeFakture(long invoiceId)
        {
            // The form is cleared only when it currently shows the given invoice.
            if (AktualnaFakturaId == invoiceId)
            {
                WyczyscFormularzPoWysylce();
            }
        }
    }
}
