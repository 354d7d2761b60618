/*
 * Handles the invoice e-mail composer, each invoice's send history and UPO files, and the
 * contractor and catalog-item lists that feed the invoice form. Composer state lives in
 * _emailInvoice, _emailAttachmentPath and _emailMessageType. Sending and preview read these
 * fields, and closing or a successful send resets them to their defaults. A send is checked first,
 * then confirmed if the environment is not Production, then handed to EmailService, and each
 * attempt that reaches the service is written through db.AddEmailHistory. ZaladujKartoteki reloads
 * contractors and catalog items and merges warehouse stock into them. The invoice item-name box
 * tracks whether the current line is linked to a warehouse product through
 * _selectedInvoiceWarehouseProductId.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fakturki.Models;
using Fakturki.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QRCoder;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace PrinoNex {
    public partial class MainWindow : Window {
        /// <summary>
        /// Accepts a file only if it exists, is at least 64 bytes long, begins with "%PDF-" and has
        /// "%%EOF" somewhere in its last 2048 bytes. The file is opened with ReadWrite and Delete
        /// sharing so that a file still held open by another process can be checked. Any exception
        /// counts as not usable, so the method returns false and never throws.
        /// </summary>
        private static bool IsUsablePdfFile(string path) {
            try {
                if (!File.Exists(path)) return false;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length < 64) return false;
                var header = new byte[5];
                if (stream.Read(header, 0, header.Length) != header.Length) return false;
                if (System.Text.Encoding.ASCII.GetString(header) != "%PDF-") return false;
                // The tail is the smaller of 2048 and the file length. A 1000-byte file gives a
                // 1000-byte tail, and the seek then goes back to offset 0, so the whole file is
                // scanned.
                var tail = new byte[Math.Min(2048, stream.Length)];
                stream.Seek(-tail.Length, SeekOrigin.End);
                var read = stream.Read(tail, 0, tail.Length);
                // Read may return fewer bytes than asked, so only the bytes actually read are
                // decoded.
                return System.Text.Encoding.ASCII.GetString(tail, 0, read).Contains("%%EOF", StringComparison.Ordinal);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Trims and lower-cases the environment. "test" gives "[TEST] ", "demo" gives "[DEMO] ",
        /// and anything else, including null, gives no prefix. The prefix is not added twice: with
        /// environment "Test", a subject that already starts with "[test] " is returned unchanged
        /// because the check ignores case. The subject must be non-null whenever a prefix applies.
        /// </summary>
        private static string AddEnvironmentPrefix(string subject, string environment) {
            var prefix = environment?.Trim().ToLowerInvariant() switch {
                "test" => "[TEST] ",
                "demo" => "[DEMO] ",
                _ => string.Empty
            };
            return !string.IsNullOrEmpty(prefix) && !subject.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? prefix + subject
                : subject;
        }
        /// <summary>
        /// Closing is ignored while the progress bar is visible. That bar is shown only while
        /// SendInvoiceAsync is running, so the composer state cannot be cleared under a pending
        /// send.
        /// </summary>
        private void CloseEmailComposer_Click(object sender, RoutedEventArgs e) {
            if (pbEmailSending.Visibility == Visibility.Visible) return;
            EmailComposerOverlay.Visibility = Visibility.Collapsed;
            _emailInvoice = null;
            _emailAttachmentPath = string.Empty;
            _emailMessageType = "Faktura";
        }

        /// <summary>
        /// Opens the history of the selected invoice. If there are no entries, a popup is shown
        /// instead of an empty overlay. The first row is selected so that ResendInvoiceEmail_Click
        /// always has a message type to read.
        /// </summary>
        private void OpenEmailHistory_Click(object sender, RoutedEventArgs e) {
            if (dgvFaktury.SelectedItem is not FakturaListaItem selected) return;
            var history = db.GetEmailHistory(selected.Id);
            if (history.Count == 0) {
                PokazInfoPopup(PopupType.Info, "Brak historii", "Dla tej faktury nie zapisano jeszcze żadnej próby wysyłki.");
                return;
            }
            txtEmailHistoryInvoice.Text = "Faktura " + selected.Numer + " • " + selected.NabywcaNazwa;
            dgvEmailHistory.ItemsSource = history;
            dgvEmailHistory.SelectedIndex = 0;
            EmailHistoryOverlay.Visibility = Visibility.Visible;
        }

        private void CloseEmailHistory_Click(object sender, RoutedEventArgs e) => EmailHistoryOverlay.Visibility = Visibility.Collapsed;

        /// <summary>
        /// The message type comes from the selected history row and falls back to "Faktura". The
        /// invoice is loaded fresh from the database rather than taken from the list item.
        /// </summary>
        private void ResendInvoiceEmail_Click(object sender, RoutedEventArgs e) {
            if (dgvFaktury.SelectedItem is not FakturaListaItem listItem) return;
            var selectedHistoryType = dgvEmailHistory.SelectedItem is EmailSendHistory selectedHistory ? selectedHistory.MessageType : "Faktura";
            // A reminder is refused once nothing is left to pay (PozostaloDoZaplaty of zero or
            // less), so a paid invoice never gets a new reminder.
            if (string.Equals(selectedHistoryType, "Przypomnienie", StringComparison.OrdinalIgnoreCase) && listItem.PozostaloDoZaplaty <= 0) {
                EmailHistoryOverlay.Visibility = Visibility.Collapsed;
                PokazInfoPopup(PopupType.Info, "Faktura opłacona", "Nie przygotowano ponownego przypomnienia, ponieważ faktura jest już opłacona.");
                return;
            }
            EmailHistoryOverlay.Visibility = Visibility.Collapsed;
            var invoice = db.GetFakturaById(listItem.Id);
            // Only a reminder passes the outstanding amount; any other type passes null.
            OpenEmailComposer(invoice, selectedHistoryType, string.Equals(selectedHistoryType, "Przypomnienie", StringComparison.OrdinalIgnoreCase)
                ? listItem.PozostaloDoZaplaty
                : null);
        }

        /// <summary>
        /// An empty or stale attachment path fails File.Exists. The error is written to the
        /// composer's status line instead of a popup because the composer is still open.
        /// </summary>
        private void PreviewEmailAttachment_Click(object sender, RoutedEventArgs e) {
            if (!File.Exists(_emailAttachmentPath)) {
                txtEmailSendStatus.Foreground = new SolidColorBrush(WpfColor.FromRgb(185, 28, 28));
                txtEmailSendStatus.Text = "Plik PDF nie istnieje. Zamknij okno i przygotuj wiadomość ponownie.";
                return;
            }
            new PdfPreviewWindow(_emailAttachmentPath) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Checks run in this order: the recipient list, then a non-blank subject, then the
        /// environment confirmation. Each failed check puts its message in the status line and
        /// moves focus to the field at fault.
        /// </summary>
        private async void SendInvoiceEmail_Click(object sender, RoutedEventArgs e) {
            if (_emailInvoice == null) return;
            // The invoice is copied to a local so that both history records use the same object
            // across the awaits below.
            var invoiceToSend = _emailInvoice;
            if (!PrinoNex.Services.EmailService.TryValidateRecipients(txtEmailRecipient.Text, out var recipientError)) {
                txtEmailSendStatus.Foreground = new SolidColorBrush(WpfColor.FromRgb(185, 28, 28));
                txtEmailSendStatus.Text = recipientError;
                txtEmailRecipient.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(txtEmailSubject.Text)) {
                txtEmailSendStatus.Foreground = new SolidColorBrush(WpfColor.FromRgb(185, 28, 28));
                txtEmailSendStatus.Text = "Wpisz temat wiadomości.";
                txtEmailSubject.Focus();
                return;
            }

            var settings = PrinoNex.Models.AppSettings.Load();
            // Any KsefEnvironment other than "Production", in any letter case and including null,
            // asks for confirmation before anything is sent.
            if (!string.Equals(settings.KsefEnvironment, "Production", StringComparison.OrdinalIgnoreCase)) {
                var confirmed = await PokazConfirmPopupAsync(
                    "Wysyłka ze środowiska testowego",
                    $"Aktywne środowisko to {GetEnvironmentDisplayName(settings.KsefEnvironment)}.\n\nCzy na pewno wysłać tę wiadomość do: {txtEmailRecipient.Text.Trim()}?",
                    "Wyślij mimo to", "Anuluj", false, true);
                if (!confirmed) return;
            }

            // Disabling both buttons and showing the progress bar blocks a second send and,
            // through the check in CloseEmailComposer_Click, blocks closing. The finally block
            // always undoes this.
            btnEmailSend.IsEnabled = false;
            btnEmailCancel.IsEnabled = false;
            pbEmailSending.Visibility = Visibility.Visible;
            txtEmailSendStatus.Foreground = new SolidColorBrush(WpfColor.FromRgb(71, 85, 105));
            txtEmailSendStatus.Text = "Wysyłanie wiadomości…";

            // The time is taken before sending, so a success or a failure record carries the time
            // the attempt started.
            var attemptedAt = DateTime.Now;
            try {
                await new PrinoNex.Services.EmailService().SendInvoiceAsync(settings, txtEmailRecipient.Text, txtEmailSubject.Text, txtEmailBody.Text, _emailAttachmentPath);
                // The success record is written only after SendInvoiceAsync returns without
                // throwing.
                db.AddEmailHistory(new EmailSendHistory {
                    InvoiceId = invoiceToSend.Id,
                    InvoiceNumber = invoiceToSend.Numer ?? string.Empty,
                    Recipient = txtEmailRecipient.Text.Trim(),
                    Subject = txtEmailSubject.Text.Trim(),
                    AttachmentPath = _emailAttachmentPath,
                    MessageType = _emailMessageType,
                    Status = "Wysłano",
                    SentAt = attemptedAt
                });
                EmailComposerOverlay.Visibility = Visibility.Collapsed;
                // Refreshes the details panel so the selected invoice shows the new send.
                AktualizujPanelSzczegolow(dgvFaktury.SelectedItem as FakturaListaItem);
                // The recipient and the reminder flag are read before the composer fields are
                // reset on the next lines, because the success message depends on them.
                var recipient = txtEmailRecipient.Text.Trim();
                var wasReminder = string.Equals(_emailMessageType, "Przypomnienie", StringComparison.OrdinalIgnoreCase);
                _emailInvoice = null; _emailAttachmentPath = string.Empty; _emailMessageType = "Faktura";
                PokazInfoPopup(PopupType.Success, "Wiadomość wysłana",
                    wasReminder
                    ? "Przypomnienie zostało wysłane do: " + recipient + ". Informację zapisano w historii dokumentu."
                    : "Faktura została wysłana do: " + recipient + ". Informację zapisano w historii dokumentu.");
            }
            catch (Exception ex) {
                // A failure is also written to history, with the exception message. The composer
                // stays open with the error shown, so the user can correct the input and send
                // again.
                db.AddEmailHistory(new EmailSendHistory {
                    InvoiceId = invoiceToSend.Id,
                    InvoiceNumber = invoiceToSend.Numer ?? string.Empty,
                    Recipient = txtEmailRecipient.Text.Trim(),
                    Subject = txtEmailSubject.Text.Trim(),
                    AttachmentPath = _emailAttachmentPath,
                    MessageType = _emailMessageType,
                    Status = "Błąd",
                    ErrorMessage = ex.Message,
                    SentAt = attemptedAt
                });
                txtEmailSendStatus.Foreground = new SolidColorBrush(WpfColor.FromRgb(185, 28, 28));
                txtEmailSendStatus.Text = "Nie udało się wysłać: " + ex.Message;
            }
            finally {
                pbEmailSending.Visibility = Visibility.Collapsed;
                btnEmailSend.IsEnabled = true;
                btnEmailCancel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Copies only when an invoice is selected and it has a non-blank KSeF number; otherwise
        /// nothing happens.
        /// </summary>
        private void btnKopiujNumerKsef_Click(object sender, RoutedEventArgs e) {
            if (dgvFaktury.SelectedItem is FakturaListaItem f && !string.IsNullOrWhiteSpace(f.NumerKSeF)) {
                Clipboard.SetText(f.NumerKSeF);
                PokazInfoPopup(PopupType.Success, "Skopiowano", "Numer KSeF skopiowano do schowka.");
            }
        }

        /// <summary>
        /// An XML UPO is first turned into a file by UpoPdfGenerator.Generate, and the path it
        /// returns is opened. Any other extension is opened as stored, using the shell's file
        /// association. Errors from generation or from launching are shown in a popup.
        /// </summary>
        private void btnPokazUpo_Click(object sender, RoutedEventArgs e) {
            if (!(dgvFaktury.SelectedItem is FakturaListaItem item) || string.IsNullOrWhiteSpace(item.UpoPath)) return;
            if (!File.Exists(item.UpoPath)) {
                PokazInfoPopup(PopupType.Warning, "Brak pliku UPO", "Zapisany plik UPO nie istnieje już w podanej lokalizacji.");
                return;
            }
            try {
                var openPath = string.Equals(Path.GetExtension(item.UpoPath), ".xml", StringComparison.OrdinalIgnoreCase)
                    ? new UpoPdfGenerator().Generate(item.UpoPath)
                    : item.UpoPath;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(openPath) { UseShellExecute = true });
            } catch (Exception ex) { PokazInfoPopup(PopupType.Error, "Nie udało się wyświetlić UPO", ex.Message); }
        }

        /// <summary>
        /// Opens the stored UPO file as it is, with no conversion, through the shell's file
        /// association.
        /// </summary>
        private void btnOtworzXmlUpo_Click(object sender, RoutedEventArgs e) {
            if (!(dgvFaktury.SelectedItem is FakturaListaItem item) || string.IsNullOrWhiteSpace(item.UpoPath)) return;
            if (!File.Exists(item.UpoPath)) { PokazInfoPopup(PopupType.Warning, "Brak pliku UPO", "Nie znaleziono źródłowego XML UPO."); return; }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.UpoPath) { UseShellExecute = true });
        }

        /// <summary>
        /// Reloads contractors, then catalog items. When the warehouse is enabled, products are
        /// indexed by Id, and ToDictionary throws if two products share an Id. Each linked item
        /// whose product exists gets its SKU, quantity and display flags. A linked item whose
        /// product is gone is left as loaded. The same list becomes the catalog grid's source,
        /// _invoiceCatalogItems and the item-name box's source.
        /// </summary>
        private void ZaladujKartoteki(){RefreshContractorSources();var items=db.GetKatalogPozycji();if(_warehouseEnabled){var products=Warehouse.GetProducts();var stock=products.ToDictionary(x=>x.Id);foreach(var linked in items.Where(x=>x.WarehouseProductId.HasValue)){if(stock.TryGetValue(linked.WarehouseProductId!.Value,out var product)){linked.IsWarehouseItem=true;linked.Sku=product.Sku;linked.WarehouseQuantity=product.Quantity;linked.ShowWarehouseStock=true;}}cmbKartProduktMagazynowy.ItemsSource=products;}dgvKatalogPozycji.ItemsSource=items;_invoiceCatalogItems=items;txtPozycjaNazwa.ItemsSource=_invoiceCatalogItems;RefreshProductionDashboard();}
        /// <summary>
        /// Reloading produces new objects, so the grid and combo selections are restored by Id. An
        /// Id of 0 (nothing selected) restores nothing. An Id that is no longer in the list becomes
        /// null through FirstOrDefault, which clears the selection.
        /// </summary>
        private void RefreshContractorSources(){
            var selectedGridId=(dgvKontrahenci.SelectedItem as KartotekaKontrahenta)?.Id ?? 0;
            var selectedComboId=(cmbKontrahentZKartoteki.SelectedItem as KartotekaKontrahenta)?.Id ?? 0;
            var kontrahenci=db.GetKontrahenci();
            dgvKontrahenci.ItemsSource=kontrahenci;
            cmbKontrahentZKartoteki.ItemsSource=kontrahenci;
            if(selectedGridId>0)dgvKontrahenci.SelectedItem=kontrahenci.FirstOrDefault(x=>x.Id==selectedGridId);
            if(selectedComboId>0)cmbKontrahentZKartoteki.SelectedItem=kontrahenci.FirstOrDefault(x=>x.Id==selectedComboId);
        }

        /// <summary>
        /// Fills the buyer fields from the chosen contractor, including the saved VAT and KRS check
        /// results, so the buyer indicators show those earlier checks without running them again.
        /// </summary>
        private void KontrahentZKartoteki_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!(cmbKontrahentZKartoteki.SelectedItem is KartotekaKontrahenta k)) return;
            txtNabywcaNazwa.Text = k.Nazwa;
            txtNabywcaNip.Text = k.NIP;
            txtNabywcaAdres.Text = PrinoNex.Services.AddressFormatter.FormatForDisplay(k.Adres);
            SetBuyerVatStatus(k.VatStatus, k.VatStatusCheckedAt);
            SetBuyerRisk(k.KrsNumber, k.KrsRiskLevel, k.KrsRiskDetails, k.KrsRiskCheckedAt);
        }

        /// <summary>
        /// _selectingInvoiceCatalogItem is raised while the fields are filled in code. Without it,
        /// InvoiceProductName_TextChanged and the key handler would treat the change as typing and
        /// drop the warehouse link.
        /// </summary>
        private void PozycjaZKatalogu_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!(txtPozycjaNazwa.SelectedItem is PozycjaKatalogowa pozycja)) return;
            _selectingInvoiceCatalogItem = true;
            txtPozycjaNazwa.Text = pozycja.Nazwa; txtPozycjaJednostka.Text = pozycja.JednostkaMiary; _selectedInvoiceWarehouseProductId=pozycja.WarehouseProductId;
            txtSelectedWarehouseStock.Foreground=new SolidColorBrush(pozycja.IsWarehouseItem ? WpfColor.FromRgb(22,122,74) : WpfColor.FromRgb(100,116,139));
            txtSelectedWarehouseStock.Text=pozycja.IsWarehouseItem ? $"Magazyn: {pozycja.WarehouseQuantity:0.####} {pozycja.JednostkaMiary} · SKU {pozycja.Sku}" : "Pozycja z Kartoteki · bez magazynu";
            // In "Brutto" mode the price is net × (1 + rate/100), rounded to 2 places away from
            // zero. For example, net 0.50 at rate 5 gives 0.525, which becomes 0.53.
            var price=AktualnyTrybCeny=="Brutto"?Math.Round(pozycja.CenaNetto*(1m+(pozycja.StawkaVat/100m)),2,MidpointRounding.AwayFromZero):pozycja.CenaNetto;
            // A net price of zero or less leaves the price box empty instead of showing 0.00.
            txtPozycjaCenaNetto.Text = pozycja.CenaNetto > 0 ? price.ToString("0.00") : string.Empty;
            WybierzStawkeVat(pozycja.StawkaVat.ToString("0.##", CultureInfo.InvariantCulture));
            _selectingInvoiceCatalogItem=false;
        }

        /// <summary>
        /// Re-applies the filter for the current text each time the list opens.
        /// </summary>
        private void PozycjaZKatalogu_DropDownOpened(object sender, EventArgs e) => ApplyInvoiceCatalogFilter(txtPozycjaNazwa.Text);

        /// <summary>
        /// The form is always marked as changed, even during a selection made in code. The
        /// warehouse link is kept while the text still exactly matches the selected item's name.
        /// </summary>
        private void InvoiceProductName_TextChanged(object sender, TextChangedEventArgs e) {
            OznaczFormularzJakoZmieniony();
            if (_selectingInvoiceCatalogItem) return;
            if (txtPozycjaNazwa.SelectedItem is PozycjaKatalogowa selected && string.Equals(txtPozycjaNazwa.Text, selected.Nazwa, StringComparison.CurrentCulture)) return;
            _selectedInvoiceWarehouseProductId=null;
            txtSelectedWarehouseStock.Foreground=new SolidColorBrush(WpfColor.FromRgb(100,116,139));
            var typedName=txtPozycjaNazwa.Text.Trim();
            var typedUnit=txtPozycjaJednostka.Text.Trim();
            // Checks whether the typed name and unit (trimmed, case ignored) match a
            // warehouse-linked catalog item, so the hint can tell the user to pick it from the
            // list to restore the link.
            var matchesCatalog=_invoiceCatalogItems.Any(x=>x.WarehouseProductId.HasValue && string.Equals(x.Nazwa.Trim(),typedName,StringComparison.CurrentCultureIgnoreCase) && string.Equals(x.JednostkaMiary.Trim(),typedUnit,StringComparison.CurrentCultureIgnoreCase));
            txtSelectedWarehouseStock.Text=string.IsNullOrWhiteSpace(typedName)?"Wpisz nazwę ręcznie lub wybierz z Kartoteki":matchesCatalog?"Towar istnieje w Kartotece — wybierz go z listy, aby powiązać magazyn":"Wpis ręczny · bez powiązania z magazynem";
            txtSelectedWarehouseStock.Foreground=matchesCatalog?new SolidColorBrush(WpfColor.FromRgb(180,83,9)):new SolidColorBrush(WpfColor.FromRgb(100,116,139));
        }

        private void PozycjaZKatalogu_PreviewKeyUp(object sender, KeyEventArgs e) {
            // Navigation keys are ignored so that moving through or confirming the list does not
            // clear the link. Any other key clears the link and re-filters the list. The dropdown
            // opens whenever the catalog has any items, even if the filter hides all of them.
            if (_selectingInvoiceCatalogItem || e.Key is Key.Up or Key.Down or Key.Enter or Key.Tab or Key.Escape) return;
            _selectedInvoiceWarehouseProductId=null; txtSelectedWarehouseStock.Foreground=new SolidColorBrush(WpfColor.FromRgb(100,116,139));
            txtSelectedWarehouseStock.Text="Wpis ręczny · bez powiązania z magazynem";
            ApplyInvoiceCatalogFilter(txtPozycjaNazwa.Text);
            txtPozycjaNazwa.IsDropDownOpen = _invoiceCatalogItems.Count > 0;
        }

        /// <summary>
        /// Does nothing while the box has no source. An empty phrase shows every item; otherwise an
        /// item is kept when its name or SKU contains the phrase, ignoring case. The grid and the
        /// box are given the same list and so share its default view, which means this filter also
        /// applies to the catalog grid.
        /// </summary>
        private void ApplyInvoiceCatalogFilter(string query) {
            if (txtPozycjaNazwa.ItemsSource == null) return;
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(txtPozycjaNazwa.ItemsSource);
            var phrase = (query ?? string.Empty).Trim();
            view.Filter = item => item is PozycjaKatalogowa x
                && (string.IsNullOrEmpty(phrase)
                    || x.Nazwa.Contains(phrase, StringComparison.CurrentCultureIgnoreCase)
                    || x.Sku.Contains(phrase, StringComparison.CurrentCultureIgnoreCase));
            view.Refresh();
        }

        /// <summary>
        /// Builds a contractor from the buyer fields and the buyer's VAT and KRS check state. If
        /// db.FindDuplicateKontrahent finds a match, a warning names it (with its NIP, if it has
        /// one) and nothing is saved; otherwise the contractor is saved and the lists are reloaded.
        /// </summary>
        private void ZapiszNabywceWKartotece_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrWhiteSpace(txtNabywcaNazwa.Text)) { PokazInfoPopup(PopupType.Warning, "Brak nazwy", "Najpierw wpisz nazwę nabywcy."); return; }
            var candidate=new KartotekaKontrahenta{Nazwa=txtNabywcaNazwa.Text,NIP=txtNabywcaNip.Text,Adres=txtNabywcaAdres.Text,
                VatStatus=_buyerVatStatus,VatStatusCheckedAt=_buyerVatStatusCheckedAt,KrsNumber=_buyerKrsNumber,KrsRiskLevel=_buyerKrsRiskLevel,KrsRiskDetails=_buyerKrsRiskDetails,KrsRiskCheckedAt=_buyerKrsRiskCheckedAt};
            var duplicate=db.FindDuplicateKontrahent(candidate);
            if(duplicate!=null){PokazInfoPopup(PopupType.Warning,"Kontrahent już istnieje","Kontrahent „"+duplicate.Nazwa+"” jest już zapisany w kartotece"+(string.IsNullOrWhiteSpace(duplicate.NIP)?".":" (NIP: "+duplicate.NIP+").")+"\n\nWybierz go z listy zapisanych kontrahentów zamiast dodawać ponownie.");return;}
            db.SaveKontrahent(candidate); ZaladujKartoteki(); PokazInfoPopup(PopupType.Success, "Zapisano kontrahenta", "Nabywca jest dostępny w kartotece.");
        }

        /// <summary>
        /// Loads the chosen row into the edit form. It also sets _edytowanyKontrahentId, which
        /// ZapiszKontrahenta_Click uses as the saved Id and UsunKontrahenta_Click uses to delete.
        /// </summary>
        private void dgvKontrahenci_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!(dgvKontrahenci.SelectedItem is KartotekaKontrahenta k)) return;
            _edytowanyKontrahentId = k.Id;
            txtKartKontrahentNazwa.Text = k.Nazwa;
            txtKartKontrahentNip.Text = k.NIP;
            txtKartKontrahentAdres.Text = k.Adres;
            txtKartKontrahentTelefon.Text = k.Telefon;
            txtKartKontrahentEmail.Text = k.Email;
            txtKartKontrahentOsoba.Text = k.OsobaKontaktowa;
            txtKartKontrahentNotatka.Text = k.Notatka;
            SetContractorVatStatus(k.VatStatus, k.VatStatusCheckedAt);
            SetContractorRisk(k.KrsNumber, k.KrsRiskLevel, k.KrsRiskDetails, k.KrsRiskCheckedAt);
        }

        /// <summary>
        /// An Id of 0 marks a new contractor. Clearing the grid selection fires
        /// dgvKontrahenci_SelectionChanged, which returns early on null, so the form is not
        /// refilled. The KRS risk level goes back to "NotChecked".
        /// </summary>
        private void NowyKontrahent_Click(object sender, RoutedEventArgs e) {
            _edytowanyKontrahentId = 0;
            dgvKontrahenci.SelectedItem = null;
            txtKartKontrahentNazwa.Clear(); txtKartKontrahentNip.Clear(); txtKartKontrahentAdres.Clear();
            txtKartKontrahentTelefon.Clear(); txtKartKontrahentEmail.Clear(); txtKartKontrahentOsoba.Clear(); txtKartKontrahentNotatka.Clear();
            SetContractorVatStatus(string.Empty, null); SetContractorRisk(string.Empty, "NotChecked", string.Empty, null);
            txtKartKontrahentNazwa.Focus();
        }

        /// <summary>
        /// The candidate keeps the Id being edited, so 0 stands for a new entry. The duplicate
        /// check runs before every save, and a found match stops the save.
        /// </summary>
        private void ZapiszKontrahenta_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrWhiteSpace(txtKartKontrahentNazwa.Text)) { PokazInfoPopup(PopupType.Warning, "Brak nazwy", "Nazwa kontrahenta jest wymagana."); return; }
            var candidate=new KartotekaKontrahenta { Id=_edytowanyKontrahentId, Nazwa=txtKartKontrahentNazwa.Text, NIP=txtKartKontrahentNip.Text, Adres=txtKartKontrahentAdres.Text,
                Telefon=txtKartKontrahentTelefon.Text, Email=txtKartKontrahentEmail.Text, OsobaKontaktowa=txtKartKontrahentOsoba.Text, Notatka=txtKartKontrahentNotatka.Text,
                VatStatus=_contractorVatStatus,VatStatusCheckedAt=_contractorVatStatusCheckedAt,KrsNumber=_contractorKrsNumber,KrsRiskLevel=_contractorKrsRiskLevel,KrsRiskDetails=_contractorKrsRiskDetails,KrsRiskCheckedAt=_contractorKrsRiskCheckedAt };
            var duplicate=db.FindDuplicateKontrahent(candidate);
            if(duplicate!=null){PokazInfoPopup(PopupType.Warning,"Kontrahent już istnieje","W kartotece istnieje już kontrahent „"+duplicate.Nazwa+"”"+(string.IsNullOrWhiteSpace(duplicate.NIP)?".":" (NIP: "+duplicate.NIP+")."));return;}
            db.SaveKontrahent(candidate);
            // The form is reset before the reload, so RefreshContractorSources finds no grid
            // selection to restore.
            NowyKontrahent_Click(sender, e);
            ZaladujKartoteki();
        }

        /// <summary>
        /// Does nothing when no saved contractor is loaded (Id 0). After the user confirms, the
        /// contractor is deleted, the form is cleared and the lists are reloaded.
        /// </summary>
        private async void UsunKontrahenta_Click(object sender, RoutedEventArgs e) {
            if (_edytowanyKontrahentId == 0) return;
            var confirmed = await PokazConfirmPopupAsync("Usuwanie kontrahenta",
                "Usunąć kontrahenta z kartoteki? Istniejące faktury pozostaną bez zmian.",
                "Usuń", "Anuluj", false, true);
            if(!confirmed)return;
            db.DeleteKontrahent(_edytowanyKontrahentId);
            NowyKontrahent_Click(sender, e);
            ZaladujKartoteki();
        }
    }
}
