/*
 * Links purchase records to sale records by storing net and gross amounts allocated between a
 * pair, and keeps each side's total allocation within its own value. Purchases, sales and existing
 * links are read once from the Database into three lists. After each save or delete only the link
 * list is reloaded. Selecting a row in either grid runs UpdateDetails, which fills the history
 * grid and the document cards and proposes an allocation; UpdateAllocationPreview then validates
 * the typed amounts and enables the save button. A report overlay totals a date range from the
 * in-memory lists, and deletion goes through a confirmation overlay that holds the pending link.
 */
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrinoNex
{
    public partial class InvoiceMatchingWindow : Window
    {
        private readonly Database _db;
        /// <summary>
        /// Full purchase and sale lists as loaded; the grids may show filtered subsets of them, but
        /// limits, counts and the report always read these lists.
        /// </summary>
        private List<KosztListaItem> _purchases = new();
        private List<InvoiceMatchingSale> _sales = new();
        /// <summary>
        /// Saved links, reloaded from the database after every add and delete so that the remaining
        /// amounts and history reflect the write.
        /// </summary>
        private List<InvoiceSalesMatch> _matches = new();
        /// <summary>
        /// Set by Delete_Click, read by ConfirmDelete_Click and cleared by HideDeleteConfirmation,
        /// so a confirmation acts only on the link whose button opened it.
        /// </summary>
        private InvoiceSalesMatch? _pendingDeleteMatch;
        /// <summary>
        /// True means the cards, the preview and the proposed balance use net amounts; gross
        /// otherwise.
        /// </summary>
        private bool _balanceByNet = true;
        /// <summary>
        /// Records which grid changed selection last; UpdateDetails uses it to decide whose links
        /// the history grid shows.
        /// </summary>
        private bool _historyByPurchase = true;

        public InvoiceMatchingWindow(Database db, int? selectedPurchaseId = null, long? selectedSaleId = null)
        {
            InitializeComponent();
            _db = db;
            // Data must be loaded before the requested rows are looked up; an id that is not in
            // the lists yields null and leaves that grid without a selection.
            LoadData();
            if (selectedPurchaseId.HasValue) dgvPurchases.SelectedItem = _purchases.FirstOrDefault(x => x.FakturaKsefId == selectedPurchaseId.Value);
            if (selectedSaleId.HasValue) dgvSales.SelectedItem = _sales.FirstOrDefault(x => x.Id == selectedSaleId.Value);
        }

        private void LoadData()
        {
            // Only rows for which PurchaseRegisterSummary.IsPln returns true take part in matching
            // and in the report.
            _purchases = _db.GetKoszty().Where(PurchaseRegisterSummary.IsPln).ToList();
            _sales = _db.GetInvoiceMatchingSales();
            _matches = _db.GetInvoiceSalesMatches();
            dgvPurchases.ItemsSource = _purchases;
            dgvSales.ItemsSource = _sales;
            // Both counts are the full list sizes here, so each label reads like "40 z 40".
            UpdateListCounts(_purchases.Count, _sales.Count);
            // With no row selected this shows the prompt and disables the save button.
            UpdateDetails();
        }

        private void PurchaseFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The handler can run while the XAML is still loading, before the grid and label
            // fields are assigned.
            if (dgvPurchases == null || txtPurchaseListCount == null) return;
            // Replacing ItemsSource drops the selection, so its id is kept and restored below if
            // the row survives the filter.
            var selectedId = (dgvPurchases.SelectedItem as KosztListaItem)?.FakturaKsefId;
            var query = txtPurchaseFilter.Text.Trim();
            // A blank query shows the whole list; otherwise a row stays when its number or seller
            // contains the query, ignoring case, e.g. "abc" keeps "FV/ABC/1".
            var rows = string.IsNullOrWhiteSpace(query)
                ? _purchases
                : _purchases.Where(x => x.InvoiceNumber.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                                     || x.SellerName.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                            .ToList();

            dgvPurchases.ItemsSource = rows;
            // Shows shown-of-total, e.g. "3 z 40" when three of forty purchases match.
            txtPurchaseListCount.Text = $"{rows.Count} z {_purchases.Count}";
            if (selectedId.HasValue) dgvPurchases.SelectedItem = rows.FirstOrDefault(x => x.FakturaKsefId == selectedId.Value);
        }

        private void SaleFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (dgvSales == null || txtSaleListCount == null) return;
            var selectedId = (dgvSales.SelectedItem as InvoiceMatchingSale)?.Id;
            var query = txtSaleFilter.Text.Trim();
            var rows = string.IsNullOrWhiteSpace(query)
                ? _sales
                : _sales.Where(x => x.Number.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                                 || x.Customer.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                        .ToList();

            dgvSales.ItemsSource = rows;
            txtSaleListCount.Text = $"{rows.Count} z {_sales.Count}";
            if (selectedId.HasValue) dgvSales.SelectedItem = rows.FirstOrDefault(x => x.Id == selectedId.Value);
        }

        private void UpdateListCounts(int purchaseCount, int saleCount)
        {
            txtPurchaseListCount.Text = $"{purchaseCount} z {_purchases.Count}";
            txtSaleListCount.Text = $"{saleCount} z {_sales.Count}";
        }

        private void PurchaseSelected(object sender, SelectionChangedEventArgs e)
        {
            _historyByPurchase = true;
            UpdateDetails();
        }
        private void SaleSelected(object sender, SelectionChangedEventArgs e)
        {
            _historyByPurchase = false;
            UpdateDetails();
        }

        private void BalanceToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Anything other than a checked toggle, including an unset value, selects net mode.
            _balanceByNet = tglBalanceGross?.IsChecked != true;
            // During loading the toggle can fire before these text blocks exist.
            if (txtBalanceModeNet != null)
            {
                txtBalanceModeNet.FontWeight = _balanceByNet ? FontWeights.Bold : FontWeights.SemiBold;
                txtBalanceModeNet.Foreground = _balanceByNet ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.SlateGray;
                txtBalanceModeGross.FontWeight = _balanceByNet ? FontWeights.SemiBold : FontWeights.Bold;
                txtBalanceModeGross.Foreground = _balanceByNet ? System.Windows.Media.Brushes.SlateGray : System.Windows.Media.Brushes.ForestGreen;
            }
            UpdateDetails();
        }

        private void UpdateDetails()
        {
            // Same loading guard as the other handlers; txtBalance is used as the sign that the
            // controls are ready.
            if (txtBalance == null) return;
            var purchase = dgvPurchases?.SelectedItem as KosztListaItem;
            var sale = dgvSales?.SelectedItem as InvoiceMatchingSale;
            // History follows the purchase when the purchase grid was used last and has a
            // selection; otherwise it follows the selected sale; with neither, every link is
            // shown. Example: picking a sale while a purchase is still selected switches the
            // history to that sale's links.
            var history = _historyByPurchase && purchase != null ? _matches.Where(x => x.PurchaseInvoiceId == purchase.FakturaKsefId).ToList() : sale != null ? _matches.Where(x => x.SalesInvoiceId == sale.Id).ToList() : _matches;
            dgvHistory.ItemsSource = history;
            txtHistoryHint.Text = history.Count == 0 ? "Brak zapisanych powiązań dla bieżącego wyboru" : $"Liczba powiązań: {history.Count}";

            UpdateDocumentCards(purchase, sale);

            // Proposals and saving need both sides, so with either missing the fields are cleared
            // and the button disabled.
            if (purchase == null || sale == null)
            {
                txtAllocationNet.Text = string.Empty;
                txtAllocationGross.Text = string.Empty;
                btnLink.IsEnabled = false;
                btnLink.Content = "Zapisz powiązanie";
                txtBalance.Text = "Wybierz fakturę zakupu i fakturę sprzedażową.";
                txtBalance.Foreground = System.Windows.Media.Brushes.SlateGray;
                return;
            }

            // The pair's own link is excluded from the remaining amounts, so editing it is limited
            // by the other links only.
            var existing = FindMatch(purchase, sale);
            var purchaseRemainingNet = RemainingForPurchase(purchase, existing, true);
            var purchaseRemainingGross = RemainingForPurchase(purchase, existing, false);
            var saleRemainingNet = RemainingForSale(sale, existing, true);
            var saleRemainingGross = RemainingForSale(sale, existing, false);
            // Proposes the existing allocation, or else the smaller of the two remainders floored
            // at zero. Example: purchase net 1000 with 300 linked elsewhere leaves 700, sale net
            // 500 leaves 500, so 500.00 is proposed; a negative remainder proposes 0.00.
            txtAllocationNet.Text = (existing?.AllocatedNet ?? Math.Max(0m, Math.Min(purchaseRemainingNet, saleRemainingNet))).ToString("N2");
            txtAllocationGross.Text = (existing?.AllocatedGross ?? Math.Max(0m, Math.Min(purchaseRemainingGross, saleRemainingGross))).ToString("N2");
            btnLink.Content = existing == null ? "Zapisz powiązanie" : "Zapisz zmiany";
            // Called explicitly because TextChanged does not fire when the new text equals the old
            // one.
            UpdateAllocationPreview();
        }

        private void Allocation_TextChanged(object sender, TextChangedEventArgs e) => UpdateAllocationPreview();

        private void UpdateDocumentCards(KosztListaItem? purchase, InvoiceMatchingSale? sale)
        {
            // The cards show net or gross values according to the toggle, whatever the names of
            // the text blocks they fill.
            var net = _balanceByNet;
            txtPurchaseTitle.Text = purchase == null ? "Wybierz fakturę zakupu" : purchase.InvoiceNumber + " · " + purchase.SellerName;
            txtSaleTitle.Text = sale == null ? "Wybierz fakturę sprzedażową" : sale.Number + " · " + sale.Customer;
            var purchaseLinks = purchase == null ? new List<InvoiceSalesMatch>() : _matches.Where(x => x.PurchaseInvoiceId == purchase.FakturaKsefId).ToList();
            var saleLinks = sale == null ? new List<InvoiceSalesMatch>() : _matches.Where(x => x.SalesInvoiceId == sale.Id).ToList();
            txtPurchaseLinks.Text = purchase == null ? "Powiązania: —" : purchaseLinks.Count == 0 ? "Niepowiązana z żadną fakturą sprzedażową" : "Powiązana ze sprzedażą: " + string.Join(", ", purchaseLinks.Select(x => x.SalesNumber));
            txtSaleLinks.Text = sale == null ? "Powiązania: —" : saleLinks.Count == 0 ? "Niepowiązana z żadną fakturą zakupową" : "Powiązana z zakupem: " + string.Join(", ", saleLinks.Select(x => x.PurchaseNumber));
            // Tooltips repeat the text so a long list of linked numbers can still be read when
            // clipped.
            txtPurchaseLinks.ToolTip = txtPurchaseLinks.Text;
            txtSaleLinks.ToolTip = txtSaleLinks.Text;
            // Value, sum of all links including the currently selected pair, and their difference
            // go into the three purchase text blocks.
            SetCardValues(txtPurchaseNet, txtPurchaseGross, txtPurchaseRemaining, purchase == null ? (decimal?)null : net ? purchase.NetAmount : purchase.GrossAmount, purchase == null ? (decimal?)null : _matches.Where(x => x.PurchaseInvoiceId == purchase.FakturaKsefId).Sum(x => net ? x.AllocatedNet : x.AllocatedGross));
            SetCardValues(txtSaleNet, txtSaleGross, txtSaleRemaining, sale == null ? (decimal?)null : net ? sale.Net : sale.Gross, sale == null ? (decimal?)null : _matches.Where(x => x.SalesInvoiceId == sale.Id).Sum(x => net ? x.AllocatedNet : x.AllocatedGross));
        }

        /// <summary>
        /// Fills value, assigned and remaining; with either amount missing all three show a dash. A
        /// remainder below zero is red, e.g. 1000 − 1200 = −200.00 zł.
        /// </summary>
        private void SetCardValues(TextBlock value, TextBlock allocated, TextBlock remaining, decimal? source, decimal? assigned)
        {
            if (!source.HasValue || !assigned.HasValue)
            {
                value.Text = allocated.Text = remaining.Text = "—";
                return;
            }
            value.Text = source.Value.ToString("N2") + " zł";
            allocated.Text = assigned.Value.ToString("N2") + " zł";
            remaining.Text = (source.Value - assigned.Value).ToString("N2") + " zł";
            remaining.Foreground = source.Value - assigned.Value < 0 ? System.Windows.Media.Brushes.Crimson : System.Windows.Media.Brushes.ForestGreen;
        }

        /// <summary>
        /// SingleOrDefault throws when more than one link exists for the same pair, so at most one
        /// stored link per purchase and sale is assumed.
        /// </summary>
        private InvoiceSalesMatch? FindMatch(KosztListaItem purchase, InvoiceMatchingSale sale)
            => _matches.SingleOrDefault(x => x.PurchaseInvoiceId == purchase.FakturaKsefId && x.SalesInvoiceId == sale.Id);

        /// <summary>
        /// Invoice value minus every link of that purchase except the excluded one. Example: net
        /// 1000, links of 300 and 200, excluding the 200 one, gives 700.
        /// </summary>
        private decimal RemainingForPurchase(KosztListaItem purchase, InvoiceSalesMatch? excluded, bool net)
            => (net ? purchase.NetAmount : purchase.GrossAmount) - _matches
                .Where(x => x.PurchaseInvoiceId == purchase.FakturaKsefId && x != excluded)
                .Sum(x => net ? x.AllocatedNet : x.AllocatedGross);

        private decimal RemainingForSale(InvoiceMatchingSale sale, InvoiceSalesMatch? excluded, bool net)
            => (net ? sale.Net : sale.Gross) - _matches
                .Where(x => x.SalesInvoiceId == sale.Id && x != excluded)
                .Sum(x => net ? x.AllocatedNet : x.AllocatedGross);

        /// <summary>
        /// Both boxes must parse in the current culture, neither may be negative, and at least one
        /// must be positive; "0" net with "123,00" gross passes, an empty box fails.
        /// </summary>
        private bool TryGetAllocation(out decimal net, out decimal gross)
        {
            var netParsed = decimal.TryParse(txtAllocationNet.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out net);
            var grossParsed = decimal.TryParse(txtAllocationGross.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out gross);
            return netParsed && grossParsed && net >= 0 && gross >= 0 && (net > 0 || gross > 0);
        }

        /// <summary>
        /// All four remainders must cover the entered amounts, each computed without the pair's
        /// existing link, so a link can be raised up to its old amount plus what is still free.
        /// </summary>
        private bool IsWithinLimits(KosztListaItem purchase, InvoiceMatchingSale sale, decimal net, decimal gross)
            => net <= RemainingForPurchase(purchase, FindMatch(purchase, sale), true)
            && net <= RemainingForSale(sale, FindMatch(purchase, sale), true)
            && gross <= RemainingForPurchase(purchase, FindMatch(purchase, sale), false)
            && gross <= RemainingForSale(sale, FindMatch(purchase, sale), false);

        private void UpdateAllocationPreview()
        {
            if (txtBalance == null) return;
            // Without both selections the balance text is left as UpdateDetails set it.
            if (dgvPurchases?.SelectedItem is not KosztListaItem purchase
                || dgvSales?.SelectedItem is not InvoiceMatchingSale sale) return;
            if (!TryGetAllocation(out var net, out var gross))
            {
                btnLink.IsEnabled = false;
                txtBalance.Text = "Wpisz dodatnią kwotę netto lub brutto.";
                txtBalance.Foreground = System.Windows.Media.Brushes.Crimson;
                return;
            }
            if (!IsWithinLimits(purchase, sale, net, gross))
            {
                btnLink.IsEnabled = false;
                txtBalance.Text = "Kwota przekracza nieprzypisaną wartość zakupu lub sprzedaży.";
                txtBalance.Foreground = System.Windows.Media.Brushes.Crimson;
                return;
            }
            var existing = FindMatch(purchase, sale);
            // Other links of the purchase only; adding the entered amount models replacing the
            // pair's link. Example: total 1000, others 300, entered 500 gives "przypisano 800" and
            // "pozostało 200".
            var currentAssigned = _matches.Where(x => x.PurchaseInvoiceId == purchase.FakturaKsefId && x != existing).Sum(x => _balanceByNet ? x.AllocatedNet : x.AllocatedGross);
            // Both amounts are validated above, but only the one for the current mode is
            // summarised.
            var selectedAmount = _balanceByNet ? net : gross;
            var purchaseTotal = _balanceByNet ? purchase.NetAmount : purchase.GrossAmount;
            var remainingAfterSave = purchaseTotal - currentAssigned - selectedAmount;
            txtBalance.Text = $"Po zapisie ({(_balanceByNet ? "netto" : "brutto")}): zakup {purchaseTotal:N2} zł · przypisano {currentAssigned + selectedAmount:N2} zł · pozostało {remainingAfterSave:N2} zł";
            txtBalance.Foreground = System.Windows.Media.Brushes.Black;
            btnLink.IsEnabled = true;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Checks are repeated here because the button state may be stale after the text
            // changes or a warning is shown.
            if (dgvPurchases.SelectedItem is not KosztListaItem purchase || dgvSales.SelectedItem is not InvoiceMatchingSale sale) return;
            if (!TryGetAllocation(out var net, out var gross))
            {
                ShowInlineWarning("Podaj dodatnią kwotę netto lub brutto.");
                return;
            }
            if (!IsWithinLimits(purchase, sale, net, gross))
            {
                ShowInlineWarning("Kwota przekracza wartość, która nie została jeszcze przypisana do wybranego zakupu lub sprzedaży.");
                return;
            }

            try
            {
                // The same call is made whether or not a link for this pair exists; the purchase
                // and sale lists keep their loaded values.
                _db.AddInvoiceSalesMatch(purchase.FakturaKsefId, sale.Id, net, gross);
                _matches = _db.GetInvoiceSalesMatches();
                UpdateDetails();
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is reported inline; any other exception leaves
                // this handler.
                ShowInlineWarning(ex.Message);
            }
        }

        private void ShowInlineWarning(string message)
        {
            // The button stays disabled until the next preview recomputes the state.
            btnLink.IsEnabled = false;
            txtBalance.Text = message;
            txtBalance.Foreground = System.Windows.Media.Brushes.Crimson;
        }

        private void OpenReport_Click(object sender, RoutedEventArgs e)
        {
            var today = DateTime.Today;
            // The report opens on the current month up to today, in net mode.
            dpReportFrom.SelectedDate = new DateTime(today.Year, today.Month, 1);
            dpReportTo.SelectedDate = today;
            tglReportGross.IsChecked = false;
            ReportOverlay.Visibility = Visibility.Visible;
            // Called directly so the report is filled even when setting the defaults raises no
            // change event.
            RefreshReport();
        }

        private void CloseReport_Click(object sender, RoutedEventArgs e) => ReportOverlay.Visibility = Visibility.Collapsed;

        private void ReportFilter_Changed(object sender, RoutedEventArgs e) => RefreshReport();

        private void RefreshReport()
        {
            // Skips the run during loading or while either date is cleared.
            if (txtReportPurchases == null || dpReportFrom?.SelectedDate is not DateTime from || dpReportTo?.SelectedDate is not DateTime to) return;
            // Comparing dates only, so the same day in both pickers is a valid one-day range.
            if (from.Date > to.Date)
            {
                txtReportStats.Text = "Data „Od” nie może być późniejsza niż data „Do”.";
                txtReportStats.Foreground = System.Windows.Media.Brushes.Crimson;
                dgvReportDocuments.ItemsSource = null;
                return;
            }

            var gross = tglReportGross.IsChecked == true;
            txtReportModeNet.FontWeight = gross ? FontWeights.Normal : FontWeights.Bold;
            txtReportModeGross.FontWeight = gross ? FontWeights.Bold : FontWeights.Normal;
            txtReportModeNet.Foreground = gross ? System.Windows.Media.Brushes.SlateGray : System.Windows.Media.Brushes.ForestGreen;
            txtReportModeGross.Foreground = gross ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.SlateGray;
            // An exclusive upper bound keeps invoices issued at any time on the "to" day, e.g.
            // 31st 15:00 is before the 1st of the next month.
            var endExclusive = to.Date.AddDays(1);
            var purchases = _purchases.Where(x => x.IssueDate >= from.Date && x.IssueDate < endExclusive).ToList();
            var sales = _sales.Where(x => x.IssueDate >= from.Date && x.IssueDate < endExclusive).ToList();
            var purchaseIds = purchases.Select(x => x.FakturaKsefId).ToHashSet();
            var saleIds = sales.Select(x => x.Id).ToHashSet();
            // A link counts toward the assigned total only when both its purchase and its sale
            // fall in the range.
            var matches = _matches.Where(x => purchaseIds.Contains(x.PurchaseInvoiceId) && saleIds.Contains(x.SalesInvoiceId)).ToList();

            var purchaseTotal = purchases.Sum(x => gross ? x.GrossAmount : x.NetAmount);
            var salesTotal = sales.Sum(x => gross ? x.Gross : x.Net);
            var assigned = matches.Sum(x => gross ? x.AllocatedGross : x.AllocatedNet);
            // Sales minus purchases. Example: sales 800, purchases 1000 gives −200, shown as
            // "DEFICYT" with 200,00 zł in red.
            var result = salesTotal - purchaseTotal;
            txtReportPurchases.Text = $"{purchaseTotal:N2} zł";
            txtReportSales.Text = $"{salesTotal:N2} zł";
            txtReportAssigned.Text = $"{assigned:N2} zł";
            if (result < 0)
            {
                txtReportBalanceLabel.Text = "DEFICYT";
                txtReportBalance.Text = $"{Math.Abs(result):N2} zł";
                txtReportBalance.Foreground = System.Windows.Media.Brushes.Crimson;
            }
            else if (result > 0)
            {
                txtReportBalanceLabel.Text = "NADWYŻKA";
                txtReportBalance.Text = $"{result:N2} zł";
                txtReportBalance.Foreground = System.Windows.Media.Brushes.ForestGreen;
            }
            else
            {
                txtReportBalanceLabel.Text = "BILANS";
                // Written as a fixed string rather than formatted, so its decimal separator does
                // not follow the culture.
                txtReportBalance.Text = "0,00 zł";
                txtReportBalance.Foreground = System.Windows.Media.Brushes.SlateGray;
            }

            // Linked counts use all links, so a purchase counts as linked even when its sale lies
            // outside the range.
            var linkedPurchaseCount = purchases.Count(x => _matches.Any(m => m.PurchaseInvoiceId == x.FakturaKsefId));
            var linkedSaleCount = sales.Count(x => _matches.Any(m => m.SalesInvoiceId == x.Id));
            txtReportStats.Text = $"Okres {from:dd.MM.yyyy}–{to:dd.MM.yyyy} · zakupy: {purchases.Count} ({linkedPurchaseCount} powiązanych) · sprzedaż: {sales.Count} ({linkedSaleCount} powiązanych) · wynik = sprzedaż − zakupy.";
            txtReportStats.Foreground = System.Windows.Media.Brushes.DarkSlateGray;

            var rows = new List<MatchingReportDocumentRow>();
            rows.AddRange(purchases.Select(purchase =>
            {
                // Per-row assigned sums also use every link of the document, unlike the
                // range-limited total above.
                var links = _matches.Where(x => x.PurchaseInvoiceId == purchase.FakturaKsefId).ToList();
                return new MatchingReportDocumentRow
                {
                    Type = "Zakup",
                    Date = purchase.IssueDate,
                    Number = purchase.InvoiceNumber,
                    Contractor = purchase.SellerName,
                    Value = gross ? purchase.GrossAmount : purchase.NetAmount,
                    Assigned = links.Sum(x => gross ? x.AllocatedGross : x.AllocatedNet),
                    Links = links.Count == 0 ? "Brak" : string.Join(", ", links.Select(x => x.SalesNumber))
                };
            }));
            rows.AddRange(sales.Select(sale =>
            {
                var links = _matches.Where(x => x.SalesInvoiceId == sale.Id).ToList();
                return new MatchingReportDocumentRow
                {
                    Type = "Sprzedaż",
                    Date = sale.IssueDate,
                    Number = sale.Number,
                    Contractor = sale.Customer,
                    Value = gross ? sale.Gross : sale.Net,
                    Assigned = links.Sum(x => gross ? x.AllocatedGross : x.AllocatedNet),
                    Links = links.Count == 0 ? "Brak" : string.Join(", ", links.Select(x => x.PurchaseNumber))
                };
            }));
            // Newest first; on the same date sales sort before purchases because "Sprzedaż"
            // precedes "Zakup".
            dgvReportDocuments.ItemsSource = rows.OrderByDescending(x => x.Date).ThenBy(x => x.Type).ToList();
        }

        /// <summary>
        /// Read-only row shape bound by the report grid; it merges purchases and sales into one
        /// list.
        /// </summary>
        private sealed class MatchingReportDocumentRow
        {
            public string Type { get; init; } = string.Empty;
            public DateTime Date { get; init; }
            public string Number { get; init; } = string.Empty;
            public string Contractor { get; init; } = string.Empty;
            public decimal Value { get; init; }
            public decimal Assigned { get; init; }
            public string Links { get; init; } = string.Empty;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries the link; any other sender or tag is ignored.
            if ((sender as Button)?.Tag is not InvoiceSalesMatch match) return;
            _pendingDeleteMatch = match;
            txtDeleteConfirmation.Text = $"Czy na pewno usunąć powiązanie zakupu „{match.PurchaseNumber}” ze sprzedażą „{match.SalesNumber}”?\n\nDokumenty pozostaną bez zmian — usunięte zostanie tylko ich powiązanie.";
            DeleteConfirmationOverlay.Visibility = Visibility.Visible;
            // Focus moves to the confirm button, but the window's key handler still turns Enter
            // into a cancel.
            btnConfirmDelete.Focus();
        }

        private void ConfirmDelete_Click(object sender, RoutedEventArgs e)
        {
            var match = _pendingDeleteMatch;
            // With no pending link the overlay is just closed.
            if (match == null) { HideDeleteConfirmation(); return; }
            // Removes the link by its purchase and sale ids, then reloads links so cards, limits
            // and history are recomputed.
            _db.DeleteInvoiceSalesMatch(match.PurchaseInvoiceId, match.SalesInvoiceId);
            _matches = _db.GetInvoiceSalesMatches();
            HideDeleteConfirmation();
            UpdateDetails();
        }

        private void CancelDelete_Click(object sender, RoutedEventArgs e) => HideDeleteConfirmation();

        private void HideDeleteConfirmation()
        {
            DeleteConfirmationOverlay.Visibility = Visibility.Collapsed;
            _pendingDeleteMatch = null;
        }

        /// <summary>
        /// PreviewKeyDown tunnels to the window before the focused control sees the key, and
        /// marking it handled stops the focused button from acting on Enter.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DeleteConfirmationOverlay.Visibility == Visibility.Visible)
            {
                // Enter zamyka wyświetlony komunikat i nie uruchamia akcji potwierdzenia.
                HideDeleteConfirmation();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && ReportOverlay.Visibility == Visibility.Visible)
            {
                ReportOverlay.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
