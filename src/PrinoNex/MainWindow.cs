/*
 * Manages the invoice currency and exchange rate in the main window, along with the warehouse,
 * warehouse report and invoice-matching screens. A currency change goes from the combo box through
 * InvoiceCurrency_SelectionChanged into RefreshNbpRateAsync, which fetches a rate and writes it
 * back through SetInvoiceCurrency. The _updatingInvoiceCurrency flag stops those programmatic
 * writes from re-triggering the selection and text handlers. _invoiceExchangeRateDate and
 * _invoiceExchangeRateTable record whether the rate came from a table or was typed by hand, and
 * UpdateNbpRateInfo reads them. Warehouse actions go through the lazily created Warehouse
 * repository, refuse data changes in read-only license mode, and reload the affected grids only
 * after a successful dialog or operation.
 */
using Fakturki.Data;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Applies a currency and rate to every invoice currency control at once: combo selection,
        /// rate text box, rate panel visibility, deposit labels and the rate info line. PLN always
        /// ends up with rate 1 and no table date or number. For any other currency, a rate of zero
        /// or below is shown as 1.
        /// </summary>
        private void SetInvoiceCurrency(
            string currency,
            decimal rate,
            DateTime? rateDate,
            string tableNumber)
        {
            // Returns when the combo has not been assigned yet, so a call made before the window
            // is built changes nothing.
            if (cmbInvoiceCurrency is null)
            {
                return;
            }

            // Setting SelectedItem and Text below raises SelectionChanged and TextChanged. With
            // the flag set, both handlers return at once. Without it, SelectionChanged would clear
            // the rate and start a new fetch, and TextChanged would wipe the date and table that
            // are set just below. The finally block clears the flag even if a step throws.
            _updatingInvoiceCurrency = true;

            try
            {
                var normalizedCurrency = NbpExchangeRateService.NormalizeCurrency(currency);

                var item = cmbInvoiceCurrency.Items
                    .OfType<ComboBoxItem>()
                    .FirstOrDefault(item =>
                        string.Equals(
                            item.Content?.ToString(),
                            normalizedCurrency,
                            StringComparison.OrdinalIgnoreCase));

                // When no item matches the normalized currency, the first ComboBoxItem is selected
                // instead. If the combo holds no ComboBoxItem at all, First throws.
                cmbInvoiceCurrency.SelectedItem = item ?? cmbInvoiceCurrency.Items
                    .OfType<ComboBoxItem>()
                    .First();

                // A table date is kept only for foreign currencies. UpdateNbpRateInfo uses its
                // presence to tell a fetched rate from a manual one.
                _invoiceExchangeRateDate = normalizedCurrency == "PLN"
                    ? null
                    : rateDate;

                _invoiceExchangeRateTable = normalizedCurrency == "PLN"
                    ? string.Empty
                    : tableNumber ?? string.Empty;

                // The rate is formatted with four decimals in DisplayCulture. For example, 4.32151
                // is shown as 4.3215, and a rate of 0 for a foreign currency is shown as 1.0000.
                txtInvoiceExchangeRate.Text = (
                    normalizedCurrency == "PLN"
                        ? 1m
                        : rate > 0m ? rate : 1m)
                    .ToString("0.0000", DisplayCulture);

                ForeignCurrencyRatePanel.Visibility =
                    normalizedCurrency == "PLN"
                        ? Visibility.Collapsed
                        : Visibility.Visible;

                // These two calls must come after the fields above are set, because
                // UpdateNbpRateInfo reads the date, the table and the rate just written.
                UpdateInvoiceCurrencyLabels(normalizedCurrency);
                UpdateNbpRateInfo();
            }
            finally
            {
                _updatingInvoiceCurrency = false;
            }
        }

        /// <summary>
        /// Shows which rate the invoice uses. With a table date it prints the rate per unit of the
        /// currency, the table number and the date. Without a date it prints a note saying the rate
        /// was entered by hand. For PLN the line is hidden.
        /// </summary>
        private void UpdateNbpRateInfo()
        {
            if (GetSelectedInvoiceCurrency() == "PLN")
            {
                txtNbpRateInfo.Visibility = Visibility.Collapsed;
                return;
            }

            txtNbpRateInfo.Visibility = Visibility.Visible;

            txtNbpRateInfo.Text =
                _invoiceExchangeRateDate.HasValue
                    ? $"1 {GetSelectedInvoiceCurrency()} = " +
                      $"{GetInvoiceExchangeRate():0.0000} PLN " +
                      $"· tabela {_invoiceExchangeRateTable} " +
                      $"z {_invoiceExchangeRateDate:dd.MM.yyyy}"
                    : "Kurs wpisany ręcznie. Dla typowej sprzedaży pobieramy " +
                      "kurs z ostatniego dnia roboczego przed datą sprzedaży lub wystawienia.";
        }

        /// <summary>
        /// Writes the currency code into the deposit section title and column headers. For EUR, for
        /// example, the amount column header reads "Kwota (EUR)". Each control is null-checked so
        /// the method also works when some elements are not assigned yet.
        /// </summary>
        private void UpdateInvoiceCurrencyLabels(string currency)
        {
            if (txtReturnablePackagingTitle is not null)
            {
                txtReturnablePackagingTitle.Text =
                    "Opakowania zwrotne – KAUCJA (" + currency + ")";
            }

            if (txtDepositUnitHeader is not null)
            {
                txtDepositUnitHeader.Text =
                    "Kaucja/szt. (" + currency + ")";
            }

            if (colDepositUnitValue is not null)
            {
                colDepositUnitValue.Header =
                    "Kaucja/szt. (" + currency + ")";
            }

            if (colDepositTotalValue is not null)
            {
                colDepositTotalValue.Header =
                    "Kwota (" + currency + ")";
            }
        }

        /// <summary>
        /// Fetches an NBP rate for the selected foreign currency and applies it. When showErrors is
        /// false, a failed fetch is ignored and the current rate text stays as it is. For PLN it
        /// returns before touching the refresh button.
        /// </summary>
        private async Task RefreshNbpRateAsync(bool showErrors)
        {
            var currency = GetSelectedInvoiceCurrency();

            if (currency == "PLN")
            {
                return;
            }

            var issueDate =
                dtpDataWystawienia.SelectedDate
                ?? DateTime.Today;

            var saleDate =
                dtpDataWykonaniaUslugi.SelectedDate
                ?? issueDate;

            // The reference date is the earlier of the issue date and the sale date. For example,
            // issue 10.03 and sale 05.03 give 05.03. A missing sale date falls back to the issue
            // date, and a missing issue date falls back to today.
            var referenceDate =
                issueDate.Date < saleDate.Date
                    ? issueDate.Date
                    : saleDate.Date;

            try
            {
                // The button stays disabled while the request is in progress and is re-enabled in
                // finally, on success, on error and on the early return below.
                btnRefreshNbpRate.IsEnabled = false;

                var rate =
                    await _nbpExchangeRateService.GetRateBeforeAsync(
                        currency,
                        referenceDate);

                // A rate that arrives after the user has picked another currency is dropped.
                if (GetSelectedInvoiceCurrency() != currency)
                    return;

                // SetInvoiceCurrency runs under the update flag, so writing the fetched rate into
                // the text box does not mark it as manual.
                SetInvoiceCurrency(
                    rate.Currency,
                    rate.Rate,
                    rate.EffectiveDate,
                    rate.TableNumber);
                // OznaczFormularzJakoZmieniony is called only after a rate has been applied. A
                // failed or discarded fetch does not call it.
                OznaczFormularzJakoZmieniony();
            }
            catch (Exception ex)
            {
                if (showErrors)
                {
                    PokazInfoPopup(
                        PopupType.Warning,
                        "Nie udało się pobrać kursu NBP",
                        ex.Message + "\n\nMożesz wpisać kurs ręcznie.");
                }
            }
            finally
            {
                btnRefreshNbpRate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reacts to a currency picked by the user. Selections made inside SetInvoiceCurrency are
        /// skipped through the flag. The panel null check skips events raised before that element
        /// is assigned.
        /// </summary>
        private async void InvoiceCurrency_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (_updatingInvoiceCurrency ||
                ForeignCurrencyRatePanel is null)
            {
                return;
            }

            var currency = GetSelectedInvoiceCurrency();

            ForeignCurrencyRatePanel.Visibility =
                currency == "PLN"
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            if (currency == "PLN")
            {
                // Switching to PLN goes through SetInvoiceCurrency, which resets the rate to 1 and
                // clears the table data.
                SetInvoiceCurrency("PLN", 1m, null, string.Empty);
                return;
            }

            // For a foreign currency, the old rate and its table data are cleared under the flag,
            // so TextChanged does not react to the Clear call. The info line then shows the
            // manual-rate note until the fetch below succeeds or fails.
            _updatingInvoiceCurrency = true;
            txtInvoiceExchangeRate.Clear();
            _invoiceExchangeRateDate = null;
            _invoiceExchangeRateTable = string.Empty;
            _updatingInvoiceCurrency = false;
            UpdateNbpRateInfo();

            await RefreshNbpRateAsync(showErrors: true);
        }

        /// <summary>
        /// Any edit to the rate text that did not come from SetInvoiceCurrency or the selection
        /// handler marks the rate as manual. It does this by dropping the table date and number.
        /// </summary>
        private void InvoiceExchangeRate_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (_updatingInvoiceCurrency ||
                txtNbpRateInfo is null)
            {
                return;
            }

            _invoiceExchangeRateDate = null;
            _invoiceExchangeRateTable = string.Empty;
            UpdateNbpRateInfo();
        }

        private async void RefreshNbpRate_Click(
            object sender,
            RoutedEventArgs e)
        {
            await RefreshNbpRateAsync(showErrors: true);
        }

        /// <summary>
        /// Creates the warehouse repository on first use and reuses that one instance for every
        /// warehouse operation in the window.
        /// </summary>
        private WarehouseRepository Warehouse =>
            _warehouseRepository ??= new WarehouseRepository();

        /// <summary>
        /// Reloads the product grid from the repository. It does nothing when the warehouse feature
        /// is off or the grid is not assigned.
        /// </summary>
        private void RefreshWarehouse()
        {
            if (!_warehouseEnabled || dgvWarehouse is null)
            {
                return;
            }

            dgvWarehouse.ItemsSource = Warehouse.GetProducts();
        }

        private void RefreshWarehouse_Click(
            object sender,
            RoutedEventArgs e)
        {
            RefreshWarehouse();
        }

        private void WarehouseSelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // The history button needs only a selected product. The movement button also requires
            // that the license is not read-only.
            var selected =
                dgvWarehouse.SelectedItem is WarehouseProductSummary;

            btnWarehouseHistory.IsEnabled = selected;
            btnWarehouseMovement.IsEnabled = selected && !_licenseReadOnly;
        }

        /// <summary>
        /// Opens the stock movement dialog for the selected product. The grids are reloaded only
        /// when the dialog returns true.
        /// </summary>
        private void OpenWarehouseMovement_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            if (dgvWarehouse.SelectedItem is not WarehouseProductSummary product)
            {
                return;
            }

            var window =
                new WarehouseMovementWindow(Warehouse, product)
                {
                    Owner = this
                };

            if (window.ShowDialog() == true)
            {
                RefreshWarehouse();
                // The stock grid and ZaladujKartoteki are both reloaded after a saved movement.
                ZaladujKartoteki();

                PokazInfoPopup(
                    PopupType.Success,
                    "Ruch zapisany",
                    "Stan magazynowy został zaktualizowany, a operacja jest widoczna w historii " +
                    "produktu.");
            }
        }

        /// <summary>
        /// Opens the purchase import dialog for a manual goods receipt. It is refused in read-only
        /// mode and when the warehouse is off. On success it also reloads costs, since the purchase
        /// can be recorded as a cost.
        /// </summary>
        private void OpenManualWarehousePurchase_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            if (!_warehouseEnabled)
            {
                return;
            }

            var window =
                new WarehouseImportWindow(Warehouse)
                {
                    Owner = this
                };

            if (window.ShowDialog() == true)
            {
                RefreshWarehouse();
                ZaladujKartoteki();
                LoadCosts();

                PokazInfoPopup(
                    PopupType.Success,
                    "Zakup przyjęty",
                    "Utworzono dokument PZ. Jeśli zaznaczono ujęcie w kosztach, faktura ma status " +
                    "„Do klasyfikacji”.");
            }
        }

        /// <summary>
        /// Adds a cost invoice from outside KSeF. Unlike the purchase import, it works without the
        /// warehouse. Warehouse documents are created only when the warehouse is on, and the
        /// warehouse views are then reloaded as well.
        /// </summary>
        private void AddManualCost_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            var window =
                new WarehouseImportWindow(
                    Warehouse,
                    costOnly: true,
                    createWarehouseDocuments: _warehouseEnabled)
                {
                    Owner = this
                };

            if (window.ShowDialog() == true)
            {
                LoadCosts();

                if (_warehouseEnabled)
                {
                    RefreshWarehouse();
                    ZaladujKartoteki();
                }

                PokazInfoPopup(
                    PopupType.Success,
                    "Faktura zapisana",
                    "Faktura spoza KSeF została dodana do Kosztów ze statusem " +
                    "„Do klasyfikacji”.");
            }
        }

        /// <summary>
        /// Loads the document list and resets the cancel controls to their no-selection state:
        /// empty reason, default caption, no tooltip and a disabled button. Only then is the
        /// overlay shown.
        /// </summary>
        private void OpenWarehouseDocuments_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (!_warehouseEnabled)
            {
                return;
            }

            dgvWarehouseDocuments.ItemsSource = Warehouse.GetDocuments();
            dgvWarehouseDocuments.SelectedItem = null;
            txtWarehouseCancelReason.Clear();
            txtWarehouseCancelReason.IsEnabled = true;
            btnCancelWarehouseDocument.Content = "Anuluj dokument";
            btnCancelWarehouseDocument.ToolTip = null;
            btnCancelWarehouseDocument.IsEnabled = false;
            WarehouseDocumentsOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the purchases matched to a sales invoice. It filters every match record by
        /// SalesInvoiceId and sums the allocated net and gross amounts. For example, net
        /// allocations of 100 and 50.5 are shown as 150.50 in the current culture's N2 format. The
        /// line is hidden when matching is off or no invoice is selected.
        /// </summary>
        private void AktualizujHistoriePowiazanSprzedazy(FakturaListaItem? invoice)
        {
            if (txtSzczegolyPowiazania is null)
            {
                return;
            }

            if (!_invoiceMatchingEnabled || invoice is null)
            {
                txtSzczegolyPowiazania.Visibility = Visibility.Collapsed;
                return;
            }

            var matches = db.GetInvoiceSalesMatches()
                .Where(x => x.SalesInvoiceId == invoice.Id)
                .ToList();

            txtSzczegolyPowiazania.Text = matches.Count == 0
                ? "Powiązania: brak"
                : $"Powiązane zakupy: {string.Join(", ", matches.Select(x => x.PurchaseNumber))} · netto " +
                  $"{matches.Sum(x => x.AllocatedNet):N2} zł · brutto {matches.Sum(x => x.AllocatedGross):N2} zł";

            // The tooltip repeats the full text, since a long list of purchase numbers may not fit
            // on the line.
            txtSzczegolyPowiazania.ToolTip = txtSzczegolyPowiazania.Text;
            txtSzczegolyPowiazania.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Cost-side counterpart of the sales summary. Match records are selected by
        /// PurchaseInvoiceId equal to the cost's FakturaKsefId, and the sales numbers are listed.
        /// </summary>
        private void AktualizujHistoriePowiazanKosztu(KosztListaItem? cost)
        {
            if (txtCostMatchingHistory is null)
            {
                return;
            }

            if (!_invoiceMatchingEnabled || cost is null)
            {
                txtCostMatchingHistory.Visibility = Visibility.Collapsed;
                return;
            }

            var matches = db.GetInvoiceSalesMatches()
                .Where(x => x.PurchaseInvoiceId == cost.FakturaKsefId)
                .ToList();

            txtCostMatchingHistory.Text = matches.Count == 0
                ? "Powiązania: brak"
                : $"Powiązana sprzedaż: {string.Join(", ", matches.Select(x => x.SalesNumber))} · netto " +
                  $"{matches.Sum(x => x.AllocatedNet):N2} zł · brutto {matches.Sum(x => x.AllocatedGross):N2} zł";

            txtCostMatchingHistory.ToolTip = txtCostMatchingHistory.Text;
            txtCostMatchingHistory.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the matching window with the selected sale preselected, or with a null id when
        /// nothing is selected. The summary is recalculated after the window closes, whatever the
        /// dialog result.
        /// </summary>
        private void OpenSaleMatching_Click(object sender, RoutedEventArgs e)
        {
            if (!_invoiceMatchingEnabled)
            {
                return;
            }

            var selected = dgvFaktury.SelectedItem as FakturaListaItem;
            var window = new InvoiceMatchingWindow(db, selectedSaleId: selected?.Id)
            {
                Owner = this
            };

            window.ShowDialog();
            AktualizujHistoriePowiazanSprzedazy(selected);
        }

        /// <summary>
        /// Same flow as the sale button, but it preselects the selected cost by its FakturaKsefId
        /// and refreshes the cost summary.
        /// </summary>
        private void OpenCostMatching_Click(object sender, RoutedEventArgs e)
        {
            if (!_invoiceMatchingEnabled)
            {
                return;
            }

            var selected = dgvCosts.SelectedItem as KosztListaItem;
            var window = new InvoiceMatchingWindow(db, selectedPurchaseId: selected?.FakturaKsefId)
            {
                Owner = this
            };

            window.ShowDialog();
            AktualizujHistoriePowiazanKosztu(selected);
        }

        /// <summary>
        /// Opens the matching window with nothing preselected. Since matches on either side may
        /// have changed, both summaries are refreshed from the current grid selections.
        /// </summary>
        private void OpenInvoiceMatching_Click(object sender, RoutedEventArgs e)
        {
            if (!_invoiceMatchingEnabled)
            {
                return;
            }

            var window = new InvoiceMatchingWindow(db)
            {
                Owner = this
            };

            window.ShowDialog();
            AktualizujHistoriePowiazanSprzedazy(dgvFaktury.SelectedItem as FakturaListaItem);
            AktualizujHistoriePowiazanKosztu(dgvCosts.SelectedItem as KosztListaItem);
        }

        /// <summary>
        /// Each time the overlay opens, the report period is reset to the first day of the current
        /// month through today, and the report is built before the overlay is shown.
        /// </summary>
        private void OpenWarehouseReport_Click(object sender, RoutedEventArgs e)
        {
            if (!_warehouseEnabled)
            {
                return;
            }

            var today = DateTime.Today;
            dpWarehouseReportFrom.SelectedDate = new DateTime(today.Year, today.Month, 1);
            dpWarehouseReportTo.SelectedDate = today;
            RefreshWarehouseReport();
            WarehouseReportOverlay.Visibility = Visibility.Visible;
        }

        private void RefreshWarehouseReport_Click(object sender, RoutedEventArgs e)
        {
            RefreshWarehouseReport();
        }

        /// <summary>
        /// Builds the profit and low-stock report. Cleared date pickers fall back to the same
        /// default month-to-date range.
        /// </summary>
        private void RefreshWarehouseReport()
        {
            if (!_warehouseEnabled)
            {
                return;
            }

            var from = dpWarehouseReportFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var to = dpWarehouseReportTo.SelectedDate ?? DateTime.Today;

            // The threshold is parsed in the current culture. Text that does not parse, or a
            // negative value, shows a warning and leaves the previously displayed report
            // unchanged.
            if (!decimal.TryParse(
                    txtWarehouseLowStockThreshold.Text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out var threshold) ||
                threshold < 0)
            {
                PokazInfoPopup(
                    PopupType.Warning,
                    "Nieprawidłowy próg",
                    "Wpisz nieujemny próg niskiego stanu, np. 5.");
                return;
            }

            try
            {
                var report = Warehouse.GetWarehouseReport(from, to, threshold);
                // Report amounts are always formatted in pl-PL with an "zł" suffix, whatever the
                // current culture used for the threshold.
                var culture = new CultureInfo("pl-PL");

                dgvWarehouseProfit.ItemsSource = report.ProfitRows;
                dgvWarehouseStockAlerts.ItemsSource = report.StockAlerts;

                txtWarehouseReportSales.Text = report.SalesNet.ToString("N2", culture) + " zł";
                txtWarehouseReportCost.Text = report.CostOfGoodsNet.ToString("N2", culture) + " zł";
                txtWarehouseReportMargin.Text = report.MarginNet.ToString("N2", culture) + " zł";
                txtWarehouseReportMarginPercent.Text = report.MarginPercent.ToString("N2", culture) + "%";
                // A negative net margin gets one brush and zero or positive gets the other. The
                // percent text reuses the same brush so both always match.
                txtWarehouseReportMargin.Foreground = new SolidColorBrush(
                    report.MarginNet < 0
                        ? Color.FromRgb(190, 24, 93)
                        : Color.FromRgb(22, 122, 74));
                txtWarehouseReportMarginPercent.Foreground = txtWarehouseReportMargin.Foreground;
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Raport magazynowy", ex.Message);
            }
        }

        private void CloseWarehouseReport_Click(object sender, RoutedEventArgs e)
        {
            WarehouseReportOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Sets up the cancel controls for the selected document. With no selection, the controls
        /// return to their defaults with the button disabled.
        /// </summary>
        private void WarehouseDocumentSelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (dgvWarehouseDocuments.SelectedItem
                    is not WarehouseDocumentSummary document)
            {
                txtWarehouseCancelReason.IsEnabled = true;
                btnCancelWarehouseDocument.Content = "Anuluj dokument";
                btnCancelWarehouseDocument.ToolTip = null;
                btnCancelWarehouseDocument.IsEnabled = false;
                return;
            }

            var initiatedByInvoice = document.IsInvoiceGenerated;

            // The reason box and the cancel button are enabled only when the document can be
            // cancelled, was not generated by an invoice, and the license is not read-only.
            txtWarehouseCancelReason.IsEnabled =
                !initiatedByInvoice &&
                document.CanCancel &&
                !_licenseReadOnly;

            // For an invoice-generated WZ, the caption and tooltip point the user to the Sales
            // list instead, where that effect is reversed.
            btnCancelWarehouseDocument.Content = initiatedByInvoice
                ? "Wycofaj przy fakturze"
                : "Anuluj dokument";

            btnCancelWarehouseDocument.ToolTip = initiatedByInvoice
                ? "Ten WZ pochodzi z faktury. Wycofaj jego skutek magazynowy " +
                  "na liście Sprzedaż."
                : null;

            btnCancelWarehouseDocument.IsEnabled =
                !_licenseReadOnly &&
                document.CanCancel &&
                !initiatedByInvoice;
        }

        /// <summary>
        /// Cancels a manual warehouse document after checking, in order, the license, the
        /// selection, the document origin, a reason and a confirmation. The checks are repeated
        /// here and do not rely only on the button state set at selection time.
        /// </summary>
        private async void CancelWarehouseDocument_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            if (dgvWarehouseDocuments.SelectedItem
                    is not WarehouseDocumentSummary document)
            {
                return;
            }

            if (document.IsInvoiceGenerated)
            {
                PokazInfoPopup(
                    PopupType.Warning,
                    "WZ powiązany z fakturą",
                    "Ten WZ został utworzony z faktury. Wycofaj skutek magazynowy " +
                    "na liście Sprzedaż, używając przycisku „Anuluj WZ”.");
                return;
            }

            // The reason is trimmed before use. An empty or whitespace-only reason is rejected,
            // and focus goes back to the box.
            var reason = txtWarehouseCancelReason.Text.Trim();

            if (string.IsNullOrWhiteSpace(reason))
            {
                PokazInfoPopup(
                    PopupType.Warning,
                    "Brak powodu",
                    "Wpisz powód anulowania dokumentu magazynowego.");
                txtWarehouseCancelReason.Focus();
                return;
            }

            var confirmed = await PokazConfirmPopupAsync(
                "Anulowanie dokumentu",
                "Anulować dokument " + document.Number + "?\n\n" +
                "Przestanie wpływać na stan i wycenę magazynu, ale pozostanie w historii.",
                "Anuluj dokument",
                "Anuluj",
                false,
                true);

            if (!confirmed)
            {
                return;
            }

            try
            {
                // After the cancellation, the document list, stock, ZaladujKartoteki and the
                // invoice list are all reloaded. If CancelDocument throws, none of them is
                // reloaded and only the error message is shown.
                Warehouse.CancelDocument(document.Id, reason);
                dgvWarehouseDocuments.ItemsSource = Warehouse.GetDocuments();
                txtWarehouseCancelReason.Clear();
                RefreshWarehouse();
                ZaladujKartoteki();
                ZaladujListeFaktur();

                PokazInfoPopup(
                    PopupType.Success,
                    "Dokument anulowany",
                    "Dokument pozostaje w ewidencji, ale nie wpływa już na stan magazynu.");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(
                    PopupType.Warning,
                    "Nie udało się anulować dokumentu",
                    ex.Message);
            }
        }

        private void CloseWarehouseDocuments_Click(
            object sender,
            RoutedEventArgs e)
        {
            WarehouseDocumentsOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Switches a sales invoice's warehouse effect on or off. The current flag from
        /// GetSaleEffect decides the direction, the dialog wording and the new button caption.
        /// </summary>
        private async void ToggleInvoiceWarehouseEffect_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            if (!_warehouseEnabled ||
                dgvFaktury.SelectedItem is not FakturaListaItem item)
            {
                return;
            }

            // When current is true, the invoice already has a WZ and the action removes it. When
            // false, a WZ is created from the invoice items.
            var current = Warehouse.GetSaleEffect(item.Id);
            var title = current ? "Anulowanie WZ" : "Utworzenie WZ";
            var question = current
                ? "Anulować skutek magazynowy tej faktury i przywrócić towar na stan?"
                : "Utworzyć WZ dla tej faktury i zmniejszyć stan powiązanych produktów?";
            var action = current ? "Anuluj WZ" : "Utwórz WZ";

            var confirmed = await PokazConfirmPopupAsync(
                title,
                question,
                action,
                "Anuluj",
                false,
                true);

            if (!confirmed)
            {
                return;
            }

            try
            {
                if (current)
                {
                    Warehouse.RemoveSale(item.Id);
                }
                else
                {
                    // The full invoice is loaded from db so that SyncSale gets the items, sale
                    // date and buyer. A missing number, buyer name or NIP is passed as an empty
                    // string.
                    var invoice = db.GetFakturaById(item.Id);

                    Warehouse.SyncSale(
                        invoice.Id,
                        invoice.Numer ?? string.Empty,
                        invoice.DataSprzedazy,
                        invoice.Pozycje,
                        invoice.Nabywca?.Nazwa ?? string.Empty,
                        invoice.Nabywca?.NIP ?? string.Empty);
                }

                // The flag is set only after the stock operation. If RemoveSale or SyncSale throws,
                // the flag stays unchanged and the warning below is shown.
                Warehouse.SetSaleEffect(item.Id, !current);
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Magazyn", "Nie udało się zmienić skutku magazynowego:\n\n" + ex.Message);
                return;
            }
            RefreshWarehouse();
            // The caption is based on the value from before the toggle. For example, if the effect
            // was off (current false), the button now reads "Anuluj WZ". An exception returns
            // earlier, so on failure the caption and stock grid stay as they were.
            btnInvoiceWarehouseEffect.Content = current ? "Utwórz WZ" : "Anuluj WZ";
            PokazInfoPopup(
                PopupType.Success,
                "Magazyn",
                current
                    ? "WZ anulowano, a stan został przywrócony."
                    : "Utworzono WZ i zaktualizowano stan magazynu.");
        }

        /// <summary>
        /// A left-button double-click opens the history only when a product row is selected. Other
        /// buttons and empty selections are ignored.
        /// </summary>
        private void WarehouseDoubleClick(
            object sender,
            MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left &&
                dgvWarehouse.SelectedItem is WarehouseProductSummary)
            {
                ShowWarehouseHistory();
            }
        }

        private void OpenWarehouseHistory_Click(
            object sender,
            RoutedEventArgs e)
        {
            ShowWarehouseHistory();
        }

        /// <summary>
        /// Fills and shows the history overlay for the selected product. The product quantity is
        /// shown with four decimals.
        /// </summary>
        private void ShowWarehouseHistory()
        {
            if (!_warehouseEnabled ||
                dgvWarehouse.SelectedItem is not WarehouseProductSummary product)
            {
                return;
            }

            var history = Warehouse.GetProductHistory(product.Id);

            txtWarehouseHistoryProduct.Text =
                $"{product.Name} · stan {product.Quantity:N4} {product.Unit}";

            dgvWarehouseHistory.ItemsSource = history;

            // The first row of the returned history is treated as the latest movement, and its
            // counterparty is shown. An empty history gives a note that there are no movements.
            var latest = history.FirstOrDefault();

            // The address is appended only when it is not blank, so no trailing separator appears
            // without it.
            txtWarehouseHistorySupplierAddress.Text =
                latest is null
                    ? "Brak ruchów dla tego produktu."
                    : string.IsNullOrWhiteSpace(latest.SupplierAddress)
                        ? $"Ostatni kontrahent: {latest.SupplierName} · NIP {latest.SupplierNip}"
                        : $"Ostatni kontrahent: {latest.SupplierName} · NIP {latest.SupplierNip} · " +
                          latest.SupplierAddress;

            WarehouseHistoryOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only hides the overlay. The history grid keeps its rows until the next
        /// ShowWarehouseHistory call replaces them.
        /// </summary>
        private void CloseWarehouseHistory_Click(
            object sender,
            RoutedEventArgs e)
        {
            WarehouseHistoryOverlay.Visibility = Visibility.Collapsed;
        }
    }
}
