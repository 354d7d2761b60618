/*
 * Drives the invoice form, the sales list, the warehouse effect of sales, the costs list with its
 * KSeF purchase downloads and the VAT register period choice, all as event handlers sharing the
 * main window's fields. Form edits go into the pozycje, pozycjeKaucji and dodatkoweRozliczenia
 * collections, and each change to them ends in PrzeliczSumy. Saving runs in a fixed order: checks,
 * shortage confirmation, number uniqueness, database write, warehouse WZ, then the PDF and XML
 * files. Purchase downloads, by button or by the 15-minute timer, share
 * _ksefPurchaseSyncInProgress so only one runs at a time, and each ends by reloading the costs
 * grid. Every write action first stops on _licenseReadOnly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fakturki.Models;
using Fakturki.Services;
using Microsoft.Win32;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Totals and warehouse quantities on screen use Polish formatting whatever the machine's
        /// culture: a comma for decimals and a space-like group separator.
        /// </summary>
        private static readonly CultureInfo DisplayCulture = CultureInfo.GetCultureInfo("pl-PL");

        #region Invoice form

        /// <summary>
        /// An unticked or indeterminate checkbox both mean net, because only IsChecked == true
        /// selects gross.
        /// </summary>
        private string AktualnyTrybCeny =>
            chkCenaBrutto.IsChecked == true ? PozycjaFaktury.TrybBrutto : PozycjaFaktury.TrybNetto;

        /// <summary>
        /// Sets the toggle without treating it as a user change; the price header follows the mode.
        /// Prices already typed are kept as they are.
        /// </summary>
        private void UstawTrybCeny(bool brutto)
        {
            // Setting IsChecked raises TrybCeny_Changed synchronously, and the flag makes that
            // handler return at once. The finally clears the flag even if a handler throws, so
            // later user toggles are not ignored.
            _ustawianieTrybuCeny = true;
            try
            {
                chkCenaBrutto.IsChecked = brutto;
            }
            finally
            {
                _ustawianieTrybuCeny = false;
            }
            // Runs after the flag is cleared, so the grid's price column follows the mode on both
            // the user path and the programmatic path.
            KonfigurujGrid();
        }

        private void TrybCeny_Changed(object sender, RoutedEventArgs e)
        {
            // The !IsInitialized check skips the events raised while the window is still setting
            // the checkbox's initial state.
            if (_ustawianieTrybuCeny || !IsInitialized)
                return;
            // Lines keep the mode they were entered in and the form takes its mode from the first
            // line, so the mode changes only while the list is empty.
            if (pozycje.Count > 0)
            {
                // The user's click has already flipped the box, so the opposite of the current
                // value is the old mode. For example, ticking gross with one line present calls
                // UstawTrybCeny(false), and the form stays net.
                UstawTrybCeny(chkCenaBrutto.IsChecked != true);
                PokazInfoPopup(PopupType.Warning, "Tryb ceny", "Tryb ceny netto/brutto można zmienić tylko przed dodaniem pierwszej pozycji.");
                return;
            }
            KonfigurujGrid();
            // Only a real mode change marks the form as modified; the reverted attempt above does
            // not.
            OznaczFormularzJakoZmieniony();
        }

        /// <summary>
        /// Recomputes every total from the three collections rather than adjusting by the changed
        /// line, so adds and removes in any order give the same figures. For example, 1234.5 shows
        /// as 1 234,50.
        /// </summary>
        private void PrzeliczSumy()
        {
            var sumy = InvoiceFormTotals.Compute(pozycje, pozycjeKaucji, dodatkoweRozliczenia);
            txtSumaNetto.Text = sumy.Netto.ToString("N2", DisplayCulture);
            txtSumaVat.Text = sumy.Vat.ToString("N2", DisplayCulture);
            txtSumaBrutto.Text = sumy.Brutto.ToString("N2", DisplayCulture);
            txtOpakowaniaWydane.Text = sumy.OpakowaniaWydane.ToString("N2", DisplayCulture);
            txtOpakowaniaZwrocone.Text = sumy.OpakowaniaZwrocone.ToString("N2", DisplayCulture);
            txtRazemDoZaplaty.Text = sumy.RazemDoZaplaty.ToString("N2", DisplayCulture);
        }

        /// <summary>
        /// Resets the line-entry fields to a blank line: the unit goes back to szt, the first VAT
        /// rate is selected, and the chosen warehouse product is forgotten so the next line is not
        /// tied to it.
        /// </summary>
        private void WyczyscPolaPozycji()
        {
            txtPozycjaNazwa.Text = string.Empty;
            txtPozycjaJednostka.Text = "szt";
            txtPozycjaIlosc.Clear();
            txtPozycjaCenaNetto.Clear();
            cmbPozycjaVat.SelectedIndex = 0;
            _selectedInvoiceWarehouseProductId = null;
            txtSelectedWarehouseStock.Text = string.Empty;
        }

        /// <summary>
        /// A saved invoice keeps its deposit lines only as the OpisOpakowan JSON.
        /// </summary>
        private void ZaladujPozycjeKaucji(Faktura faktura)
        {
            // Clears first, so loading another invoice replaces the previous deposit lines instead
            // of adding to them.
            pozycjeKaucji.Clear();
            foreach (var pozycja in PackagingNoteBuilder.ParseDepositLines(faktura.OpisOpakowan))
                pozycjeKaucji.Add(pozycja);
        }

        private void ZaladujDodatkoweRozliczenia(Faktura faktura)
        {
            // Cleared first for the same reason, so only the loaded invoice's settlements remain.
            dodatkoweRozliczenia.Clear();
            foreach (var rozliczenie in faktura.DodatkoweRozliczenia)
                dodatkoweRozliczenia.Add(rozliczenie);
        }

        private void btnDodajOpakowanie_Click(object sender, RoutedEventArgs e)
        {
            // decimal.TryParse uses the current culture. The quantity must be above zero, but a
            // deposit of zero is accepted: quantity 5 with deposit 0 passes, while quantity 0 does
            // not.
            if (string.IsNullOrWhiteSpace(cmbOpakowanieRodzaj.Text) ||
                !decimal.TryParse(txtOpakowanieIlosc.Text, out decimal ilosc) || ilosc <= 0 ||
                !decimal.TryParse(txtOpakowanieKaucja.Text, out decimal kaucja) || kaucja < 0)
            {
                PokazInfoPopup(PopupType.Error, "Błąd danych", "Podaj rodzaj opakowania oraz ilość i kaucję za sztukę jako liczby.");
                return;
            }

            // The operation kind is taken as the combo shows it, without checking; the type and
            // capacity are trimmed.
            pozycjeKaucji.Add(new PozycjaKaucji
            {
                RodzajOperacji = cmbOpakowanieOperacja.Text,
                RodzajOpakowania = cmbOpakowanieRodzaj.Text.Trim(),
                Pojemnosc = txtOpakowaniePojemnosc.Text.Trim(),
                Ilosc = ilosc,
                KaucjaJednostkowa = kaucja
            });
            PrzeliczSumy();
            // The inputs are cleared only after a successful add; on a validation error they stay
            // so the user can correct them.
            cmbOpakowanieRodzaj.Text = string.Empty;
            txtOpakowaniePojemnosc.Clear();
            txtOpakowanieIlosc.Clear();
            txtOpakowanieKaucja.Clear();
        }

        private void btnUsunOpakowanie_Click(object sender, RoutedEventArgs e)
        {
            if (dgvOpakowania.SelectedItem is not PozycjaKaucji pozycja)
            {
                PokazInfoPopup(PopupType.Warning, "Brak zaznaczenia", "Zaznacz opakowanie, które chcesz usunąć.");
                return;
            }
            pozycjeKaucji.Remove(pozycja);
            PrzeliczSumy();
        }

        private void btnDodajRozliczenie_Click(object sender, RoutedEventArgs e)
        {
            // The amount is always positive; its sign comes from the kind.
            if (string.IsNullOrWhiteSpace(txtDodatkoweRozliczeniePowod.Text) ||
                !decimal.TryParse(txtDodatkoweRozliczenieKwota.Text, out decimal kwota) || kwota <= 0)
            {
                PokazInfoPopup(PopupType.Error, "Błąd danych", "Podaj powód i dodatnią kwotę rozliczenia.");
                return;
            }

            dodatkoweRozliczenia.Add(new PozycjaDodatkowegoRozliczenia
            {
                Rodzaj = cmbDodatkoweRozliczenieRodzaj.Text,
                Powod = txtDodatkoweRozliczeniePowod.Text.Trim(),
                Kwota = Math.Round(kwota, 2, MidpointRounding.AwayFromZero)
            });
            PrzeliczSumy();
            txtDodatkoweRozliczeniePowod.Clear();
            txtDodatkoweRozliczenieKwota.Clear();
        }

        private void btnUsunRozliczenie_Click(object sender, RoutedEventArgs e)
        {
            if (dgvDodatkoweRozliczenia.SelectedItem is not PozycjaDodatkowegoRozliczenia rozliczenie)
            {
                PokazInfoPopup(PopupType.Warning, "Brak zaznaczenia", "Zaznacz rozliczenie, które chcesz usunąć.");
                return;
            }
            dodatkoweRozliczenia.Remove(rozliczenie);
            PrzeliczSumy();
        }

        /// <summary>
        /// Changes only the border; the field's value and focus are left alone.
        /// </summary>
        private void PodswietlBlad(Control pole)
        {
            pole.BorderBrush = Brushes.Red;
            pole.BorderThickness = new Thickness(2);
        }

        /// <summary>
        /// Sets all four attached Grid properties at once, so an element moved to another cell does
        /// not keep an old span.
        /// </summary>
        private static void PlaceInGrid(UIElement element, int row, int column, int rowSpan, int columnSpan)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetRowSpan(element, rowSpan);
            Grid.SetColumnSpan(element, columnSpan);
        }

        /// <summary>
        /// Starts from the child's parent, so the child itself never matches. Returns null when no
        /// ancestor of type T exists up to the root.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        /// <summary>
        /// Saves the form as btnKseF_Click does up to the send: the same checks, the database, the
        /// warehouse effect, then the PDF where the user chooses and the FA(3) XML. Nothing goes
        /// to KSeF.
        /// </summary>
        private async void btnGeneruj_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            // The invoice is built from the form before any check. Its number is the one that the
            // identity, uniqueness and file-name steps all use.
            var faktura = TworzObiektFakturyZFormularza();
            // A false result ends the save with nothing written.
            if (!PrzygotujTozsamoscFormularzaPrzedKsef(faktura.Numer ?? string.Empty))
                return;

            // All validation messages are shown at once as a bulleted list; two errors give two
            // lines, each starting with •.
            var bledy = WalidujFakturePrzedKsef(faktura);
            if (bledy.Any())
            {
                PokazInfoPopup(PopupType.Warning, "Błędy danych faktury",
                    string.Join(Environment.NewLine, bledy.Select(x => "• " + x)));
                return;
            }

            // The shortage question comes before the number check and the file dialog, so
            // cancelling here leaves nothing written.
            if (!await ConfirmWarehouseShortageAsync(faktura))
                return;

            var numer = faktura.Numer ?? string.Empty;
            // When editing, the invoice's own row is excluded, so resaving under its unchanged
            // number is allowed. A new invoice must not match any stored number.
            if (AktualnaFakturaId.HasValue
                    ? db.InvoiceNumberExistsForOtherInvoice(numer, AktualnaFakturaId.Value)
                    : db.InvoiceNumberExists(numer))
            {
                PokazInfoPopup(PopupType.Warning, "Numer faktury już istnieje",
                    $"Faktura o numerze „{numer}” jest już w lokalnej bazie.");
                txtNumerFaktury.Focus();
                return;
            }

            var settings = AppSettings.Load();
            var domyslnyPdf = DocumentStorageService.GetInvoicePdfPath(settings, faktura);
            // The dialog opens in the folder and under the name that DocumentStorageService
            // proposes. Cancelling it stops before the database is touched.
            var dialog = new SaveFileDialog
            {
                Filter = "Dokument PDF (*.pdf)|*.pdf",
                InitialDirectory = Path.GetDirectoryName(domyslnyPdf),
                FileName = Path.GetFileName(domyslnyPdf)
            };
            if (dialog.ShowDialog() != true)
                return;

            string pdfPath;
            string xmlPath;
            try
            {
                // An existing id means an update. Otherwise the id found on faktura after
                // SaveInvoice is kept in AktualnaFakturaId, so a resave after a later failure
                // updates instead of inserting again.
                if (AktualnaFakturaId.HasValue)
                {
                    faktura.Id = AktualnaFakturaId.Value;
                    db.UpdateInvoice(faktura);
                }
                else
                {
                    db.SaveInvoice(faktura, null);
                    AktualnaFakturaId = faktura.Id;
                }
                // The form now shows the saved invoice, so the next save updates it.
                _trybEdycjiFaktury = true;

                // Runs after the database write because it needs faktura.Id. It catches its own
                // errors, so a warehouse failure never reaches the catch below and the files are
                // still written.
                ApplyWarehouseSaleEffect(faktura);

                // The PDF goes where the user chose, while the XML always goes to the path
                // DocumentStorageService derives from the settings.
                pdfPath = new PdfGenerator().GenerujPdf(faktura, dialog.FileName);
                xmlPath = DocumentStorageService.GetInvoiceXmlPath(settings, faktura);
                new KsefXmlGenerator().ZapiszXmlDoPliku(faktura, xmlPath);
            }
            catch (Exception ex)
            {
                // The list is reloaded even on failure, because the invoice may already be stored
                // when the PDF or XML step throws.
                ZaladujListeFaktur();
                PokazInfoPopup(PopupType.Error, "Błąd zapisu faktury", ex.Message);
                return;
            }

            ZaladujListeFaktur();
            // Only after full success is the draft deleted and the clean state captured; on
            // failure the unsaved-draft state stays.
            _invoiceDraftService.Delete();
            CaptureCleanDraftState();
            PokazInfoPopup(PopupType.Success, "Faktura zapisana lokalnie",
                $"Faktura {numer} została zapisana w lokalnej bazie.\n\nPDF: {pdfPath}\nXML: {xmlPath}\n\nDokument nie został wysłany do KSeF.");
        }

        #endregion

        #region Sales list

        private async void btnUsunFakture_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }
            if (dgvFaktury.SelectedItem is not FakturaListaItem item)
                return;

            if (!await PokazConfirmPopupAsync("Usuwanie faktury",
                    $"Usunąć fakturę {item.Numer}? Tej operacji nie można cofnąć.", "Usuń", "Anuluj", false, true))
                return;

            try
            {
                // The database delete runs first; if it refuses, the warehouse and the form are
                // left untouched.
                db.DeleteInvoice(item.Id);
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Nie można usunąć faktury", ex.Message);
                return;
            }

            // The invoice's WZ goes back to stock once the invoice itself is gone.
            if (Warehouse.GetSaleEffect(item.Id))
            {
                Warehouse.RemoveSale(item.Id);
                Warehouse.SetSaleEffect(item.Id, false);
                RefreshWarehouse();
            }
            // Clears the form only when it shows the deleted invoice, so the form is not left
            // holding a removed id.
            WyczyscFormularzJesliPokazujeFakture(item.Id);
            ZaladujListeFaktur();
        }

        private void SavePayment_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }
            // Nothing is saved when no invoice is held for payment.
            if (_paymentInvoice == null)
                return;
            // The box holds the total paid so far, in either decimal separator.
            if (!TryParsePercent(txtPaymentAmount.Text, out var kwota) || kwota < 0)
            {
                txtPaymentStatus.Text = "Podaj prawidłową kwotę zapłaconą.";
                return;
            }

            // Stored rounded to two decimals, half away from zero, so 99.995 becomes 100.00. Zero
            // is accepted and records that nothing has been paid.
            db.SetPayment(_paymentInvoice.Id, Math.Round(kwota, 2, MidpointRounding.AwayFromZero));
            // The overlay closes and the held invoice is released only on success. On a parse
            // error the message stays in txtPaymentStatus and the overlay remains open.
            PaymentOverlay.Visibility = Visibility.Collapsed;
            _paymentInvoice = null;
            ZaladujListeFaktur();
        }

        #endregion

        #region Warehouse effect of an invoice

        /// <summary>
        /// After a save: a correction gets its KOR (only when the corrected invoice has a WZ), any
        /// other invoice its WZ when "Wywołaj skutek magazynowy (WZ)" is ticked, or loses it when
        /// not. A failure leaves the saved invoice as it is.
        /// </summary>
        private void ApplyWarehouseSaleEffect(Faktura faktura)
        {
            // Id 0 means the invoice was never stored, so there is nothing to link a WZ to. With
            // the warehouse off, nothing happens at all.
            if (!_warehouseEnabled || faktura.Id == 0)
                return;
            try
            {
                // A correction takes this branch whatever the WZ checkbox says.
                if (faktura.CzyKorekta)
                {
                    Warehouse.SyncCorrection(faktura);
                }
                else if (chkWarehouseEffect.IsChecked == true)
                {
                    // A missing buyer name or NIP is passed as an empty string.
                    Warehouse.SyncSale(faktura.Id, faktura.Numer ?? string.Empty, faktura.DataSprzedazy, faktura.Pozycje,
                        faktura.Nabywca?.Nazwa ?? string.Empty, faktura.Nabywca?.NIP ?? string.Empty);
                    // The flag records that this invoice has a WZ; deleting the invoice reads it
                    // to decide whether stock must be returned.
                    Warehouse.SetSaleEffect(faktura.Id, true);
                }
                else
                {
                    // Unticking the box on an edited invoice removes a WZ made by an earlier save.
                    Warehouse.RemoveSale(faktura.Id);
                    Warehouse.SetSaleEffect(faktura.Id, false);
                }
                RefreshWarehouse();
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Magazyn",
                    "Faktura została zapisana, ale nie udało się zaktualizować magazynu:\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// True when nothing would go below zero, or when the user confirms anyway. An invoice from
        /// the form being edited counts its own WZ back.
        /// </summary>
        private async Task<bool> ConfirmWarehouseShortageAsync(Faktura faktura)
        {
            // No WZ would be made here (the warehouse is off, or a plain invoice has the box
            // unticked), so there is nothing to check.
            if (!_warehouseEnabled || (!faktura.CzyKorekta && chkWarehouseEffect.IsChecked != true))
                return true;

            var id = faktura.Id;
            List<WarehouseStockShortage> braki;
            try
            {
                // An unsaved-looking object from the form being edited borrows the stored id, so
                // GetShortages can count that invoice's existing WZ back. For example, 6 on stock
                // after a WZ of 4 lets the same 4 pass. Corrections keep their own id.
                if (id == 0 && !faktura.CzyKorekta && AktualnaFakturaId.HasValue)
                    faktura.Id = AktualnaFakturaId.Value;
                braki = Warehouse.GetShortages(faktura);
            }
            finally
            {
                // The original id is restored even if GetShortages throws, so the object leaves
                // this method as it came in.
                faktura.Id = id;
            }
            if (braki.Count == 0)
                return true;

            // Quantities show up to four decimals in Polish form, so 2.5 shows as 2,5 and 3 shows
            // as 3.
            var lista = string.Join("\n", braki.Select(x =>
                $"• {x.ProductName}: potrzeba {x.Required.ToString("0.####", DisplayCulture)} {x.Unit}, na stanie {x.Available.ToString("0.####", DisplayCulture)} {x.Unit}"));
            // Returns the user's choice; confirming lets the save continue with negative stock.
            return await PokazConfirmPopupAsync("Brak towaru w magazynie",
                "Na stanie brakuje towaru:\n\n" + lista + "\n\nZapisać fakturę mimo to? Stan tych produktów będzie ujemny.",
                "Zapisz mimo to", "Anuluj", false, true);
        }

        #endregion

        #region Costs

        private void LoadCosts()
        {
            // Returns when the grid has not been created yet, instead of failing.
            if (dgvCosts == null)
                return;
            // Unset date pickers pass null bounds to GetKoszty.
            dgvCosts.ItemsSource = db.GetKoszty(dtpCostsFrom.SelectedDate, dtpCostsTo.SelectedDate);
        }

        private void CostsPeriod_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The constructor sets the default period before the window has loaded; it loads the
            // list itself.
            if (IsLoaded)
                LoadCosts();
        }

        private void dgvCosts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cost = dgvCosts.SelectedItem as KosztListaItem;
            // canWrite is false whenever cost is null, so the cost! uses after && are evaluated
            // only with a real item.
            bool canWrite = !_licenseReadOnly && cost != null;
            btnClassifyCost.IsEnabled = canWrite;
            btnApproveCostSuggestion.IsEnabled = canWrite && IsCostPendingClassification(cost!);
            btnDeleteManualCost.IsEnabled = canWrite && cost!.IsManualPurchase;
            btnAddCostToWarehouse.IsEnabled = canWrite && _warehouseEnabled && !cost!.IsManualPurchase;
            // Also runs on an empty selection, passing null.
            AktualizujHistoriePowiazanKosztu(cost);
        }

        private async void dgvCosts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgvCosts.SelectedItem is KosztListaItem cost)
                await ShowCostEditorAsync(cost);
        }

        private async void btnClassifyCost_Click(object sender, RoutedEventArgs e)
        {
            if (dgvCosts.SelectedItem is KosztListaItem cost)
                await ShowCostEditorAsync(cost);
        }

        /// <summary>
        /// Accepts the category and percentages the list shows and marks the cost approved.
        /// </summary>
        private void btnApproveCostSuggestion_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }
            if (dgvCosts.SelectedItem is not KosztListaItem cost || !IsCostPendingClassification(cost))
                return;
            // The status text must be exactly what PurchaseRegisterSummary.IsApproved looks for,
            // or the cost stays out of the register totals.
            cost.Status = "Zatwierdzony";
            db.UpdateKoszt(cost);
            // Reloading rebuilds the list, so the approved cost no longer counts as pending.
            LoadCosts();
            PokazInfoPopup(PopupType.Success, "Koszt zatwierdzony",
                $"Faktura {cost.InvoiceNumber}: {cost.Category}, koszt {cost.CostPercent:0.##}%, VAT {cost.VatDeductionPercent:0.##}%. Do KSeF nie wysłano żadnych danych.");
        }

        private async void btnDeleteManualCost_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }
            if (dgvCosts.SelectedItem is not KosztListaItem { IsManualPurchase: true } cost)
                return;
            // A manual cost with a live PZ registered under its KsefNumber cannot be deleted until
            // that PZ is cancelled.
            if (Warehouse.HasActiveReceipt(cost.KsefNumber))
            {
                PokazInfoPopup(PopupType.Warning, "Nie można usunąć faktury",
                    "Ta faktura ma aktywny dokument PZ. Najpierw anuluj PZ w Magazyn → Dokumenty PZ/WZ, podając powód, a następnie usuń wpis kosztowy.");
                return;
            }
            if (!await PokazConfirmPopupAsync("Usuwanie faktury kosztowej",
                    $"Usunąć fakturę {cost.InvoiceNumber} od {cost.SellerName} z kosztów?", "Usuń", "Anuluj", false, true))
                return;
            try
            {
                // Deletion goes by FakturaKsefId, while the PZ check above used KsefNumber.
                db.DeleteManualPurchaseCost(cost.FakturaKsefId);
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Nie można usunąć faktury", ex.Message);
                return;
            }
            LoadCosts();
        }

        /// <summary>
        /// A PZ from a KSeF purchase: the lines of its XML still to be received go to the receipt
        /// window, which saves the PZ under the invoice's KSeF number.
        /// </summary>
        private async void btnAddCostToWarehouse_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }
            if (!_warehouseEnabled || dgvCosts.SelectedItem is not KosztListaItem { IsManualPurchase: false } cost)
                return;
            try
            {
                // The stored XML is used when present. Otherwise it is downloaded once and cached,
                // written without formatting.
                var xml = db.GetKsefInvoiceXml(cost.KsefNumber);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    xml = (await new KsefApiService(null).PobierzXmlFakturyAsync(cost.KsefNumber)).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                    db.SaveKsefInvoiceXml(cost.KsefNumber, xml);
                }
                var faktura = new KsefXmlParser().Parse(System.Xml.Linq.XDocument.Parse(xml));
                // Build receives the quantities already received under this KSeF number; an empty
                // result means nothing is left to receive.
                var (source, lines) = WarehouseReceiptFromCost.Build(cost, faktura, Warehouse.GetImportedQuantities(cost.KsefNumber));
                if (lines.Count == 0)
                {
                    PokazInfoPopup(PopupType.Info, "Dodaj do magazynu", "Wszystkie pozycje tej faktury zostały już przyjęte do magazynu.");
                    return;
                }
                var window = new WarehouseImportWindow(Warehouse) { Owner = this };
                window.LoadSource(source, lines);
                // Cancelling the window returns without refreshing. Only the success path
                // refreshes stock and the product cards.
                if (window.ShowDialog() != true)
                    return;
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Dodaj do magazynu", "Nie udało się przygotować przyjęcia do magazynu:\n\n" + ex.Message);
                return;
            }
            RefreshWarehouse();
            ZaladujKartoteki();
            PokazInfoPopup(PopupType.Success, "Zakup przyjęty", $"Utworzono dokument PZ z faktury {cost.InvoiceNumber}.");
        }

        private async void btnSyncCostsKsef_Click(object sender, RoutedEventArgs e)
        {
            // Unset pickers fall back to the last 30 days up to today.
            await PobierzZakupyDoKosztowAsync(dtpCostsFrom.SelectedDate ?? DateTime.Today.AddDays(-30), dtpCostsTo.SelectedDate ?? DateTime.Today);
        }

        private async void btnDownloadNewPurchases_Click(object sender, RoutedEventArgs e)
        {
            await PobierzZakupyDoKosztowAsync(DateTime.Today.AddDays(-30), DateTime.Today);
        }

        /// <summary>
        /// The purchase download on demand, with the KSeF popup; the background sync does the same
        /// silently.
        /// </summary>
        private async Task PobierzZakupyDoKosztowAsync(DateTime from, DateTime to)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }
            // Shared with the background sync; a call while either one runs returns silently.
            if (_ksefPurchaseSyncInProgress)
                return;
            _ksefPurchaseSyncInProgress = true;
            try
            {
                // Kept in a field so the download can be cancelled from elsewhere while it runs;
                // it is disposed and cleared in finally.
                _ksefCancellation = new CancellationTokenSource();
                var ksef = new KsefApiService(null);
                // Status updates go through Dispatcher.Invoke, so the popup is updated on the UI
                // thread whichever thread raises them.
                ksef.StatusChanged = status => Dispatcher.Invoke(() => PokazKsefPopup(status, false));
                var faktury = await ksef.PobierzFakturyZakupAsync(from, to, _ksefCancellation.Token);
                // The invoices are saved and the grid is reloaded before the count is reported, so
                // the list already shows them.
                db.SaveKsefPurchaseInvoices(faktury);
                LoadCosts();
                PokazKsefPopup(faktury.Count == 0
                    ? "W wybranym zakresie nie znaleziono faktur zakupowych w KSeF."
                    : $"Pobrano faktury zakupowe z KSeF: {faktury.Count}. Nowe dokumenty mają w Kosztach oznaczenie „Nowa”.", true);
            }
            catch (Exception ex)
            {
                PokazKsefPopup("❌ Nie udało się pobrać faktur zakupowych z KSeF:\n\n" + ex.Message, true);
            }
            finally
            {
                _ksefCancellation?.Dispose();
                _ksefCancellation = null;
                // Cleared last, so no new download starts before the old token is gone.
                _ksefPurchaseSyncInProgress = false;
            }
        }

        /// <summary>
        /// Brings the last 30 days of purchases from KSeF into Costs. Silent: a failure waits for
        /// the next tick.
        /// </summary>
        private async Task SynchronizePurchaseInvoicesInBackgroundAsync()
        {
            // Skips quietly when a download is running, the app is read-only, or KSeF sign-in is
            // not set up.
            if (_ksefPurchaseSyncInProgress || _licenseReadOnly || !AppSettings.Load().HasConfiguredKsefAuthentication())
                return;
            _ksefPurchaseSyncInProgress = true;
            try
            {
                // Uses no cancellation token, so this run cannot be stopped through
                // _ksefCancellation.
                var faktury = await new KsefApiService(null).PobierzFakturyZakupAsync(DateTime.Today.AddDays(-30), DateTime.Today, CancellationToken.None);
                db.SaveKsefPurchaseInvoices(faktury);
                LoadCosts();
            }
            catch
            {
            }
            finally
            {
                // Cleared on success and on failure alike, so the next tick can try again.
                _ksefPurchaseSyncInProgress = false;
            }
        }

        /// <summary>
        /// Runs the background purchase sync every 15 minutes while KSeF sign-in is configured.
        /// </summary>
        private void ConfigureKsefPurchaseSyncTimer()
        {
            // Stopped first, so a call after sign-in is removed or the app turns read-only leaves
            // the timer off.
            _ksefPurchaseSyncTimer.Stop();
            if (_licenseReadOnly || !AppSettings.Load().HasConfiguredKsefAuthentication())
                return;
            _ksefPurchaseSyncTimer.Interval = TimeSpan.FromMinutes(15);
            _ksefPurchaseSyncTimer.Start();
        }

        /// <summary>
        /// The official visualization's KOD I: the invoice verification link with the hash KSeF
        /// gave when the invoice was downloaded.
        /// </summary>
        private KsefOfficialPdfData CreateOfficialKsefPdfData(KosztListaItem cost, Faktura faktura)
        {
            // Without stored metadata the hash is empty, and the link is built with it.
            var hash = db.GetKsefInvoiceMetadata(cost.KsefNumber)?.InvoiceHash ?? string.Empty;
            return new KsefOfficialPdfData(cost.KsefNumber,
                PdfGenerator.ZbudujLinkWeryfikacyjnyKsef(faktura, hash, AppSettings.Load().KsefEnvironment));
        }

        #endregion

        #region VAT registers

        private void SalesRegisterYear_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once; the filled ItemsSource makes every later call
            // return.
            if (cmbSalesRegisterYear.ItemsSource != null)
                return;
            cmbSalesRegisterMonth.ItemsSource = Enumerable.Range(1, 12).ToList();
            cmbSalesRegisterYear.ItemsSource = VatRegisterChoice.Years(DateTime.Today);
            // The month is set before the year, so a load triggered by the month alone finds no
            // year and returns. The load for the current period happens once the year is selected.
            cmbSalesRegisterMonth.SelectedItem = DateTime.Today.Month;
            cmbSalesRegisterYear.SelectedItem = DateTime.Today.Year;
        }

        private void SalesRegisterPeriod_Changed(object sender, SelectionChangedEventArgs e) => LoadSalesRegister();

        /// <summary>
        /// Loads the register for the chosen period; the exports call it too, so documents saved
        /// since the period was chosen are in them.
        /// </summary>
        private void LoadSalesRegister()
        {
            // The null-conditional checks cover selection events raised before all combos exist;
            // an empty selection also returns.
            if (cmbSalesRegisterYear?.SelectedItem is not int year ||
                cmbSalesRegisterMonth?.SelectedItem is not int month || cmbRegisterKind == null)
                return;
            // Index 1 of the register kind combo means the purchase register. The mode and both
            // summaries are kept in fields for the exports.
            var choice = VatRegisterChoice.Load(cmbRegisterKind.SelectedIndex == 1, year, month, db);
            _purchaseRegisterMode = choice.PurchaseMode;
            _currentSalesRegisterSummary = choice.Sales;
            _currentPurchaseRegisterSummary = choice.Purchases;
        }

        #endregion
    }
}
