/*
 * Resets the invoice form after it has been sent, works with invoices listed from KSeF
 * (downloading their XML, previewing them as PDF, fetching UPO files and opening document
 * folders), and drives two overlays: a coloured message popup and a searchable help center. The
 * KSeF handlers all act on WybranaFakturaKsef, which the grid's selection handler keeps up to
 * date. Both UPO buttons go through PobierzLubZnajdzUpoXmlAsync, which looks for a stored UPO on
 * disk before it asks the KSeF API. Errors are reported through PokazInfoPopup, which can hide the
 * cost PDF viewer; HideInfoPopup shows it again using the shared _restoreCostPdfAfterInfoPopup
 * flag. The help center loads its topics lazily, filters them as the user types, and renders the
 * selected topic as a FlowDocument.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PdfSharpCore.Fonts;
using System.IO;
using System.Text;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex
{
    public partial class MainWindow
    {
        private void WyczyscFormularzPoWysylce()
        {
            // The draft timer is stopped before the stored draft is deleted, so a queued tick
            // cannot run while the form is being emptied.
            _draftSaveTimer.Stop();
            _invoiceDraftService.Delete();

            // This flag stays true through every field reset below and is cleared only just before
            // CaptureCleanDraftState, which then records the empty form as the clean baseline.
            _pomijajSledzenieZmian = true;

            // With no invoice id and edit mode off, the next save creates a new invoice, and the
            // button label goes back to the local-save text.
            AktualnaFakturaId = null;
            _trybEdycjiFaktury = false;
            btnGeneruj.Content = "Zapisz lokalnie";

            txtNabywcaNazwa.Clear();
            txtNabywcaNip.Clear();
            txtNabywcaAdres.Clear();
            SetBuyerVatStatus(string.Empty, null);
            SetBuyerRisk(string.Empty, "NotChecked", string.Empty, null);
            cmbKontrahentZKartoteki.SelectedIndex = -1;

            pozycje.Clear();
            pozycjeKaucji.Clear();
            dodatkoweRozliczenia.Clear();

            // Every amount field is reset to zero, formatted as N2 in DisplayCulture, so it
            // matches how the other totals are displayed.
            txtOpakowaniaWydane.Text = 0m.ToString("N2", DisplayCulture);
            txtOpakowaniaZwrocone.Text = 0m.ToString("N2", DisplayCulture);

            txtSumaNetto.Text = 0m.ToString("N2", DisplayCulture);
            txtSumaVat.Text = 0m.ToString("N2", DisplayCulture);
            txtSumaBrutto.Text = 0m.ToString("N2", DisplayCulture);
            txtRazemDoZaplaty.Text = 0m.ToString("N2", DisplayCulture);

            // The issue and service dates become today and the payment deadline a week later; for
            // example, an issue date of the 10th gives a deadline of the 17th.
            dtpDataWystawienia.SelectedDate = DateTime.Today;
            dtpDataWykonaniaUslugi.SelectedDate = DateTime.Today;
            dtpTerminPlatnosci.SelectedDate = DateTime.Today.AddDays(7);

            // This must run after the issue date is set, because UstawNastepnyNumerFaktury reads
            // dtpDataWystawienia when it builds the number.
            UstawNastepnyNumerFaktury();

            // Settings are loaded again at this point, so current defaults for notes, the cash
            // accounting method and annotations replace the values from the sent invoice.
            var settings = AppSettings.Load();

            txtUwagi.Text = settings.DefaultInvoiceNotes;
            chkMetodaKasowa.IsChecked = settings.DefaultCashAccountingMethod;
            ZastosujDomyslneAdnotacje(settings);
            chkWarehouseEffect.IsChecked = true;

            cmbRodzajPlatnosci.SelectedIndex = 0;

            // The currency goes back to PLN with a rate of 1 and no rate source data.
            SetInvoiceCurrency("PLN", 1m, null, string.Empty);

            txtPozycjaNazwa.Text = string.Empty;
            UstawTrybCeny(false);
            txtPozycjaJednostka.Text = "szt";
            txtPozycjaIlosc.Clear();
            txtPozycjaCenaNetto.Clear();
            cmbPozycjaVat.SelectedIndex = 0;

            cmbOpakowanieOperacja.SelectedIndex = 0;
            // Clearing the Text as well as the selection also removes any package type the user
            // typed by hand.
            cmbOpakowanieRodzaj.SelectedIndex = -1;
            cmbOpakowanieRodzaj.Text = string.Empty;
            txtOpakowaniePojemnosc.Clear();
            txtOpakowanieIlosc.Clear();
            txtOpakowanieKaucja.Clear();

            cmbDodatkoweRozliczenieRodzaj.SelectedIndex = 0;
            txtDodatkoweRozliczeniePowod.Clear();
            txtDodatkoweRozliczenieKwota.Clear();



            // Optional modules are configured only after the fields are reset, so they see the
            // empty form.
            ConfigureOptionalModules();

            // The invoice list is reloaded while change tracking is still suppressed.
            ZaladujListeFaktur();
            _pomijajSledzenieZmian = false;
            CaptureCleanDraftState();
        }

        /// <summary>
        /// Fills in the invoice number and, when it is blank, the place of issue. The number is
        /// requested from db using the pattern from settings and the selected issue date; if the
        /// picker is null or has no date, today's date is used. When automatic numbering is off,
        /// the number field is cleared so the user types one.
        /// </summary>
        private void UstawNastepnyNumerFaktury()
        {
            var settings = AppSettings.Load();
            var dataWystawienia = dtpDataWystawienia?.SelectedDate ?? DateTime.Today;

            if (settings.UseAutomaticInvoiceNumbering)
            {
                txtNumerFaktury.Text = db.GetNextInvoiceNumber(settings.InvoiceNumberPattern, dataWystawienia);
            }
            else
            {
                txtNumerFaktury.Clear();
            }

            // A place of issue that is already present is kept; only a blank field receives
            // EffectiveIssuePlace.
            if (string.IsNullOrWhiteSpace(txtMiejsceWystawienia.Text))
            {
                txtMiejsceWystawienia.Text = settings.EffectiveIssuePlace;
            }

        }

        /// <summary>
        /// Rebuilds the package-type choices from settings.DepositPackageTypes while keeping
        /// whatever text the combo box showed before.
        /// </summary>
        private void ZaladujRodzajeOpakowan(AppSettings settings)
        {
            var dotychczasowyTekst = cmbOpakowanieRodzaj.Text;

            // ItemsSource is detached first because WPF does not allow Items to be changed while
            // an ItemsSource is bound.
            cmbOpakowanieRodzaj.ItemsSource = null;
            cmbOpakowanieRodzaj.Items.Clear();

            foreach (var rodzaj in settings.DepositPackageTypes)
            {
                cmbOpakowanieRodzaj.Items.Add(rodzaj);
            }

            // Restoring the saved text keeps a hand-typed package type across the reload even when
            // it is not in the new list.
            cmbOpakowanieRodzaj.Text = dotychczasowyTekst;
        }
        /// <summary>
        /// Stores the selected grid row as WybranaFakturaKsef; both UPO buttons are enabled only
        /// when the row's Kierunek is not "Zakup", and both are disabled when nothing is selected.
        /// </summary>
        private void dgvFakturyKsef_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgvFakturyKsef.SelectedItem is FakturaKsef f)
            {
                WybranaFakturaKsef = f;
                var czyMoznaPobrac = f.Kierunek != "Zakup";
                btnPobierzUpo.IsEnabled = czyMoznaPobrac;
                btnPokazUpoPdfKsef.IsEnabled = czyMoznaPobrac;
            }
            else
            {
                WybranaFakturaKsef = null;
                btnPobierzUpo.IsEnabled = false;
                btnPokazUpoPdfKsef.IsEnabled = false;
            }
        }

        private void btnOtworzFolder_Click(object sender, RoutedEventArgs e)
        {
            OtworzFolderDokumentowKsef(DocumentKind.Xml);
        }
        private void btnOtworzFolderUPO_Click(object sender, RoutedEventArgs e)
        {
            OtworzFolderDokumentowKsef(DocumentKind.Upo);
        }
        /// <summary>
        /// Opens the storage folder for the given document kind in the system shell. The folder
        /// date comes from the selected invoice's issue date, then from the upper date filter, then
        /// from today.
        /// </summary>
        private void OtworzFolderDokumentowKsef(DocumentKind rodzajDokumentu)
        {
            try
            {
                var dataDokumentu = WybranaFakturaKsef?.IssueDate ?? dtpKsefDo.SelectedDate ?? DateTime.Today;
                var sciezka = DocumentStorageService.GetFolder(AppSettings.Load(), rodzajDokumentu, dataDokumentu);
                // UseShellExecute lets the shell open the folder path, because a folder cannot be
                // started directly as a process.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = sciezka,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // On failure the KSeF popup is hidden first, so the error popup is not shown
                // underneath it.
                UkryjKsefPopup();
                PokazInfoPopup(PopupType.Error, "Błąd otwierania folderu", ex.Message);
            }
        }

        /// <summary>
        /// The selection is copied to a local first, so the XML is saved under the invoice it was
        /// downloaded for even when the selection changes during the await.
        /// </summary>
        private async void btnPobierzXml_Click(object sender, RoutedEventArgs e)
        {
            var selectedInvoice = WybranaFakturaKsef;
            if (selectedInvoice == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę KSeF.");
                return;
            }

            try
            {
                // The XML is fetched by the row's KSeF number and saved under a path built from
                // the same row's issue date, invoice number and KSeF number.
                var service = new KsefApiService();
                var xml = await service.PobierzXmlFakturyAsync(selectedInvoice.KsefNumber);
                var sciezka = DocumentStorageService.GetDownloadedXmlPath(
                    AppSettings.Load(),
                    selectedInvoice.IssueDate,
                    selectedInvoice.InvoiceNumber,
                    selectedInvoice.KsefNumber);
                xml.Save(sciezka);
                PokazInfoPopup(PopupType.Success, "KSeF", $"XML zapisany:\n\n{sciezka}");
            }
            catch (Exception ex)
            {
                UkryjKsefPopup();
                PokazInfoPopup(PopupType.Error, "Błąd pobierania XML", ex.Message);
            }
        }

        private async void btnPodgladPdf_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a local before the await, as in the XML handler, so the
            // later fallbacks and file paths all use the same row.
            var selectedInvoice = WybranaFakturaKsef;
            if (selectedInvoice == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę KSeF.");
                return;
            }

            try
            {
                var service = new KsefApiService();
                var xml = await service.PobierzXmlFakturyAsync(selectedInvoice.KsefNumber);

                var parser = new KsefXmlParser();
                var f = parser.Parse(xml);

                // Parts the parser left null are replaced with empty objects, so the fallback
                // assignments below and the PDF generator do not fail on missing parts.
                f.Sprzedawca ??= new Kontrahent();
                f.Nabywca ??= new Kontrahent();
                f.Pozycje ??= new List<PozycjaFaktury>();
                f.PozycjeKaucji ??= new List<PozycjaKaucji>();

                // The KSeF number always comes from the grid row; the number, date and party
                // fields below take row values only when the XML left them blank or at their
                // default.
                f.NumerKSeF = selectedInvoice.KsefNumber;
                if (string.IsNullOrWhiteSpace(f.Numer)) f.Numer = selectedInvoice.InvoiceNumber;
                if (f.DataWystawienia == default) f.DataWystawienia = selectedInvoice.IssueDate;

                if (string.IsNullOrWhiteSpace(f.Sprzedawca.NIP)) f.Sprzedawca.NIP = selectedInvoice.SellerNip;
                if (string.IsNullOrWhiteSpace(f.Sprzedawca.Nazwa)) f.Sprzedawca.Nazwa = selectedInvoice.SellerName;

                if (string.IsNullOrWhiteSpace(f.Nabywca.NIP)) f.Nabywca.NIP = selectedInvoice.BuyerNip;
                if (string.IsNullOrWhiteSpace(f.Nabywca.Nazwa)) f.Nabywca.Nazwa = selectedInvoice.BuyerName;

                // This check runs after the fallback, so it fails only when both the XML and the
                // grid row have no invoice number.
                if (string.IsNullOrWhiteSpace(f.Numer))
                {
                    PokazInfoPopup(PopupType.Error, "Błąd faktury KSeF", "Nie udało się odczytać danych faktury z XML KSeF.");
                    return;
                }

                var settings = AppSettings.Load();
                var xmlPath = DocumentStorageService.GetDownloadedXmlPath(
                    settings,
                    selectedInvoice.IssueDate,
                    selectedInvoice.InvoiceNumber,
                    selectedInvoice.KsefNumber);

                var pdfPath = DocumentStorageService.GetDownloadedPdfPath(
                    settings,
                    selectedInvoice.IssueDate,
                    selectedInvoice.InvoiceNumber,
                    selectedInvoice.KsefNumber);
                // The downloaded XML is stored next to the PDF path before the PDF is generated,
                // so it is kept even if generation fails.
                xml.Save(xmlPath);
                var generator = new PdfGenerator();

                // GenerujPdf receives the target path, the row's invoice hash and the KSeF
                // environment from settings, and returns the PDF bytes that the modal preview
                // window displays.
                var pdfBytes = generator.GenerujPdf(f, pdfPath, true, selectedInvoice.InvoiceHash, settings.KsefEnvironment);

                var previewWindow = new PdfPreviewWindow(pdfBytes)
                {
                    Owner = this
                };
                previewWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                UkryjKsefPopup();
                PokazInfoPopup(PopupType.Error, "Błąd PDF KSeF", ex.Message);
            }
        }

        private async void btnPobierzUpo_Click(object sender, RoutedEventArgs e)
        {
            if (WybranaFakturaKsef == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę KSeF.");
                return;
            }

            try
            {
                var upoPath = await PobierzLubZnajdzUpoXmlAsync(WybranaFakturaKsef);
                // A null path means the helper has already shown a warning popup, so the handler
                // stops without a second message.
                if (upoPath == null)
                {
                    return;
                }

                PokazInfoPopup(PopupType.Success, "UPO XML gotowe", $"Oryginalne UPO zapisano tutaj:\n\n{upoPath}");
            }
            catch (Exception ex)
            {
                UkryjKsefPopup();
                PokazInfoPopup(PopupType.Error, "Błąd pobierania UPO", ex.Message);
            }
        }

        private async void btnPokazUpoPdfKsef_Click(object sender, RoutedEventArgs e)
        {
            if (WybranaFakturaKsef == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę KSeF.");
                return;
            }

            try
            {
                var upoPath = await PobierzLubZnajdzUpoXmlAsync(WybranaFakturaKsef);
                if (upoPath == null)
                {
                    return;
                }
                // The PDF is built from the stored UPO XML file, which is either found on disk or
                // written by the helper just before.
                var pdfBytes = new UpoPdfGenerator().Generate(upoPath);
                new PdfPreviewWindow(pdfBytes) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Błąd podglądu UPO", ex.Message);
            }
        }

        /// <summary>
        /// Returns the path of a UPO XML for the invoice, or null after showing a warning. It first
        /// scans every .xml file under the environment root, including subfolders, and returns the
        /// first file containing an element named NumerKSeFDokumentu whose trimmed value equals the
        /// KSeF number, ignoring case and namespace. Only when no file matches does it ask the API,
        /// using the KSeF number and InvoicingDate, and save the result.
        /// </summary>
        private async Task<string?> PobierzLubZnajdzUpoXmlAsync(FakturaKsef faktura)
        {
            var settings = AppSettings.Load();

            foreach (var sciezka in Directory.EnumerateFiles(DocumentStorageService.GetEnvironmentRoot(settings), "*.xml", SearchOption.AllDirectories))
            {
                try
                {
                    // Every scanned file is loaded in full, so the scan cost grows with the number
                    // of stored XML documents; a file that fails to load or parse is skipped by
                    // the catch below.
                    var xml = System.Xml.Linq.XDocument.Load(sciezka);
                    if (xml.Descendants().Any(x => x.Name.LocalName == "NumerKSeFDokumentu" &&
                        string.Equals(x.Value.Trim(), faktura.KsefNumber, StringComparison.OrdinalIgnoreCase)))
                    {
                        return sciezka;
                    }
                }
                catch
                {
                    // Ignorujemy XML-e, które nie są łatwo czytelne przez prosty skan numeru KSeF.
                }
            }

            var service = new KsefApiService();
            var upo = await service.PobierzUpoAsync(faktura.KsefNumber, faktura.InvoicingDate);
            // A null, empty or whitespace response is treated as no UPO found, and nothing is
            // written to disk.
            if (string.IsNullOrWhiteSpace(upo))
            {
                PokazInfoPopup(PopupType.Warning, "Nie znaleziono UPO", "Nie znaleziono lokalnego XML UPO ani sesji KSeF zawierającej tę fakturę.");
                return null;
            }

            var sciezkaUpo = DocumentStorageService.GetUpoPath(settings, faktura.IssueDate, faktura.InvoiceNumber, faktura.KsefNumber);
            // The UPO text is written as UTF-8 to the path for this invoice, and that same path is
            // returned to the caller.
            File.WriteAllText(sciezkaUpo, upo, Encoding.UTF8);
            return sciezkaUpo;
        }

        /// <summary>
        /// Shows the modal-style message overlay, coloured and given an icon according to the popup
        /// type. If the cost editor is open with its PDF viewer visible, the viewer is hidden and
        /// the flag is remembered, so HideInfoPopup can show it again.
        /// </summary>
        private void PokazInfoPopup(PopupType type, string header, string tekst)
        {
            _restoreCostPdfAfterInfoPopup = CostEditorOverlay.Visibility == Visibility.Visible &&
                                             costPdfViewer.Visibility == Visibility.Visible;
            if (_restoreCostPdfAfterInfoPopup)
            {
                costPdfViewer.Visibility = Visibility.Collapsed;
            }

            InfoPopupHeader.Text = header;
            InfoPopupText.Text = tekst;
            
            // These are the Info defaults; the switch replaces them only for Success, Warning and
            // Error, so any other value keeps the blue info look.
            string colorHex = "#3182CE";
            string colorBgHex = "#EBF8FF";
            string pathData = "M24,2 A22,22 0 1 0 24,46 A22,22 0 1 0 24,2 M22,10 L26,10 L26,28 L22,28 Z M22,32 L26,32 L26,36 L22,36 Z"; // Info icon
            
            switch (type)
            {
                case PopupType.Success:
                    colorHex = "#2F855A";
                    colorBgHex = "#F0FFF4";
                    pathData = "M24,2 A22,22 0 1 0 24,46 A22,22 0 1 0 24,2 M14,24 L21,31 L35,16 L38,19 L21,36 L11,27 Z"; // Checkmark
                    break;
                case PopupType.Warning:
                    colorHex = "#D69E2E";
                    colorBgHex = "#FFFAF0";
                    pathData = "M24,3 L45,43 L3,43 Z M22,15 L26,15 L26,30 L22,30 Z M22,34 L26,34 L26,38 L22,38 Z"; // Triangle
                    break;
                case PopupType.Error:
                    colorHex = "#C53030";
                    colorBgHex = "#FFF5F5";
                    pathData = "M24,2 A22,22 0 1 0 24,46 A22,22 0 1 0 24,2 M16,16 L32,32 M32,16 L16,32"; // X
                    break;
            }

            var brushIcon = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
            var brushBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorBgHex));

            InfoPopupAccent.Background = brushIcon;
            InfoPopupIcon.Fill = brushIcon;
            InfoPopupIcon.Data = Geometry.Parse(pathData);

            // The icon's nearest Border ancestor in the visual tree receives the light background;
            // if there is none, only the icon and accent are coloured.
            var iconContainer = FindVisualParent<Border>(InfoPopupIcon);
            if (iconContainer != null)
                iconContainer.Background = brushBg;
                
            // The OK button shares the accent colour, so it matches the popup type.
            btnInfoOk.Background = brushIcon;

            InfoOverlay.Visibility = Visibility.Visible;

            // Focus is queued at Input priority instead of being set at once, so it is applied
            // after the overlay has become visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnInfoOk.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void btnInfoOk_Click(object sender, RoutedEventArgs e)
        {
            HideInfoPopup();
        }

        /// <summary>
        /// Hides the message overlay and shows the cost PDF viewer again only if it was hidden by
        /// PokazInfoPopup and the cost editor is still open; the flag is always cleared afterwards.
        /// </summary>
        private void HideInfoPopup()
        {
            InfoOverlay.Visibility = Visibility.Collapsed;
            if (_restoreCostPdfAfterInfoPopup && CostEditorOverlay.Visibility == Visibility.Visible)
            {
                costPdfViewer.Visibility = Visibility.Visible;
            }

            _restoreCostPdfAfterInfoPopup = false;
        }

        /// <summary>
        /// Escape closes the help center before the message popup; because the first branch marks
        /// the key handled and returns, one press closes only one overlay.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && HelpCenterOverlay.Visibility == Visibility.Visible)
            {
                HideHelp();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && InfoOverlay.Visibility == Visibility.Visible)
            {
                HideInfoPopup();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Topics are loaded on the first open and then cached; if the service returns none,
        /// loading is tried again on the next open.
        /// </summary>
        private void OpenHelp_Click(object sender, RoutedEventArgs e)
        {
            if (_helpTopics.Count == 0)
            {
                _helpTopics = HelpContentService.GetTopics();
            }

            // Clearing the search text raises TextChanged when the text was not already empty,
            // which resets the empty-result label and the viewer visibility left over from an
            // earlier search.
            HelpSearchBox.Text = string.Empty;
            HelpTopicsList.ItemsSource = _helpTopics;
            HelpCenterOverlay.Visibility = Visibility.Visible;
            // Selecting the first topic raises HelpTopic_SelectionChanged, which renders that
            // topic.
            HelpTopicsList.SelectedIndex = 0;
            HelpSearchBox.Focus();
        }

        private void CloseHelp_Click(object sender, RoutedEventArgs e)
        {
            HideHelp();
        }

        private void HideHelp()
        {
            HelpCenterOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Filters the help topics by the trimmed query, for example "  faktura " becomes
        /// "faktura", and matches it as a substring of each topic's SearchText, ignoring case under
        /// the current culture. An empty query shows a copy of all topics. The method returns early
        /// when the list control is null or no topics are loaded.
        /// </summary>
        private void HelpSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (HelpTopicsList == null || _helpTopics.Count == 0)
            {
                return;
            }

            var query = HelpSearchBox.Text.Trim();
            var filteredTopics = string.IsNullOrWhiteSpace(query)
                ? _helpTopics.ToList()
                : _helpTopics
                    .Where(topic => topic.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                    .ToList();

            HelpTopicsList.ItemsSource = filteredTopics;
            // When nothing matches, the empty-result text replaces the document viewer; the viewer
            // keeps its previous document, which is only hidden.
            HelpEmptyText.Visibility = filteredTopics.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            HelpDocumentViewer.Visibility = filteredTopics.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Selecting the first match makes the viewer show a topic that is actually in the
            // filtered list.
            if (filteredTopics.Count > 0)
            {
                HelpTopicsList.SelectedIndex = 0;
            }
        }

        private void HelpTopic_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as after ItemsSource is replaced, leaves the current document
            // as it is.
            if (HelpTopicsList.SelectedItem is not HelpTopic topic)
            {
                return;
            }

            HelpDocumentViewer.Document = BuildHelpDocument(topic);
        }

        /// <summary>
        /// Builds a read-only FlowDocument: the title, then the summary, then one Section per topic
        /// section with its heading, paragraphs, an optional bullet list and an optional
        /// highlighted warning. Sections, Paragraphs and Bullets must not be null, because they are
        /// enumerated without a check. The method is static and reads nothing from the window.
        /// </summary>
        private static FlowDocument BuildHelpDocument(HelpTopic topic)
        {
            var document = new FlowDocument
            {
                PagePadding = new Thickness(2, 0, 18, 20),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                LineHeight = 21
            };

            document.Blocks.Add(new Paragraph(new Run(topic.Title))
            {
                FontSize = 26,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            document.Blocks.Add(new Paragraph(new Run(topic.Summary))
            {
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 0, 20)
            });

            foreach (var sectionModel in topic.Sections)
            {
                var section = new Section
                {
                    Margin = new Thickness(0, 0, 0, 16)
                };

                section.Blocks.Add(new Paragraph(new Run(sectionModel.Heading))
                {
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                    Margin = new Thickness(0, 0, 0, 7)
                });

                foreach (var paragraph in sectionModel.Paragraphs)
                {
                    section.Blocks.Add(new Paragraph(new Run(paragraph))
                    {
                        Margin = new Thickness(0, 0, 0, 8)
                    });
                }

                // An empty bullet collection adds no list at all, so no stray list margin appears.
                if (sectionModel.Bullets.Count > 0)
                {
                    var list = new List
                    {
                        MarkerStyle = TextMarkerStyle.Disc,
                        Margin = new Thickness(18, 2, 0, 8)
                    };

                    foreach (var bullet in sectionModel.Bullets)
                    {
                        list.ListItems.Add(new ListItem(new Paragraph(new Run(bullet))
                        {
                            Margin = new Thickness(0, 1, 0, 4)
                        }));
                    }

                    section.Blocks.Add(list);
                }

                // A warning that is blank or whitespace is left out; otherwise it is placed in its
                // own shaded Section inside the topic section.
                if (!string.IsNullOrWhiteSpace(sectionModel.Warning))
                {
                    var warning = new Section
                    {
                        Background = new SolidColorBrush(Color.FromRgb(254, 243, 199)),
                        Padding = new Thickness(13, 10, 13, 10),
                        Margin = new Thickness(0, 5, 0, 4)
                    };
                    warning.Blocks.Add(new Paragraph(new Run(sectionModel.Warning))
                    {
                        Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
                        Margin = new Thickness(0)
                    });
                    section.Blocks.Add(warning);
                }

                document.Blocks.Add(section);
            }

            return document;
        }
    }
}
