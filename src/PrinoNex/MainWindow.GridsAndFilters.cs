/*
 * Keeps the main window's invoice grids and their search filters in step. ZaladujListeFaktur loads
 * invoices from db into dgvFaktury, then reapplies the invoice filter and refreshes the production
 * dashboard. Each filter control's change handler and each clear button leads to
 * OdswiezFiltrFaktur or OdswiezFiltrKsef. Those install a predicate on the grid's default
 * collection view and refresh it. The predicate captures the control values read at that moment,
 * so it has to be rebuilt after every change. KonfigurujGrid and KonfigurujGridFaktur build the
 * columns in code for the invoice item grid and the saved invoice list.
 */
using Fakturki.Models;
using PrinoNex.Models;
using System.IO;
using System.Windows;

namespace PrinoNex;

public partial class MainWindow
{
    /// <summary>
    /// Replaces each character that Path.GetInvalidFileNameChars reports with '_', so "FV/12"
    /// becomes "FV_12". Null, empty or whitespace-only input gives "Faktura" instead.
    /// </summary>
    private static string BezpiecznaNazwaPliku(string nazwa)
    {
        if (string.IsNullOrWhiteSpace(nazwa))
            return "Faktura";

        foreach (char znak in Path.GetInvalidFileNameChars())
            nazwa = nazwa.Replace(znak, '_');

        return nazwa;
    }

    private void ZaladujListeFaktur()
    {
        // The grid is detached from its old list before the fresh list from db is bound.
        dgvFaktury.ItemsSource = null;
        dgvFaktury.ItemsSource = db.GetFaktury();
        // The new list gets a default view with no filter, so the current filter settings are
        // applied to it again here.
        OdswiezFiltrFaktur();
        RefreshProductionDashboard();
    }

    private void FiltrFaktury_Changed(object sender, RoutedEventArgs e)
    {
        OdswiezFiltrFaktur();
    }

    private void OdswiezFiltrFaktur()
    {
        // Change handlers can fire before the grid or text box exists or before any data is bound,
        // and this check lets those calls do nothing.
        if (dgvFaktury?.ItemsSource == null || txtFiltrFaktury == null)
            return;

        // The filter settings are read once here and captured by the predicate below. Later
        // control changes have no effect until this method runs again.
        var szukaj = txtFiltrFaktury.Text.Trim();
        DateTime? od = dtpFiltrFakturyOd?.SelectedDate?.Date;
        DateTime? doDnia = dtpFiltrFakturyDo?.SelectedDate?.Date;
        bool onlyOverdue = chkOnlyOverdue?.IsChecked == true;

        var widok = System.Windows.Data.CollectionViewSource.GetDefaultView(dgvFaktury.ItemsSource);
        widok.Filter = element =>
        {
            if (element is not FakturaListaItem faktura)
                return false;

            // A row counts as overdue only if more than 0.005 is left to pay and its due date is
            // strictly before today. For example, 0.004 left counts as paid, and a due date of
            // today is not yet overdue.
            if (onlyOverdue &&
                (faktura.PozostaloDoZaplaty <= 0.005m || faktura.TerminPlatnosci.Date >= DateTime.Today))
                return false;

            // Both bounds are inclusive and compare dates only, because the time part is dropped
            // on both sides.
            if (od.HasValue && faktura.DataWystawienia.Date < od.Value)
                return false;

            if (doDnia.HasValue && faktura.DataWystawienia.Date > doDnia.Value)
                return false;

            // With no search text, every row that passed the checks above is shown.
            if (string.IsNullOrWhiteSpace(szukaj))
                return true;

            // The fields are joined with spaces so one search string can match any of them, and
            // null fields join as empty text. The amount uses "N2" under the current culture, so
            // 1234.5 becomes "1,234.50" under en-US, and typing "1234.50" does not match there.
            var scalonyTekst = string.Join(" ", new[]
            {
                faktura.Numer,
                faktura.NabywcaNazwa,
                faktura.NumerKSeF,
                faktura.UpoPath,
                faktura.DataAkceptacjiKSeF,
                faktura.TypDokumentu,
                faktura.Status,
                faktura.RazemDoZaplaty.ToString("N2")
            });

            return scalonyTekst.Contains(szukaj, StringComparison.CurrentCultureIgnoreCase);
        };

        // Refresh runs the new predicate over the view so the grid updates at once.
        widok.Refresh();
    }

    private void WyczyscFiltrFaktury_Click(object sender, RoutedEventArgs e)
    {
        // Resetting the controls may itself raise the change handlers. The explicit call at the
        // end rebuilds the filter once all four values are cleared.
        txtFiltrFaktury.Clear();
        dtpFiltrFakturyOd.SelectedDate = null;
        dtpFiltrFakturyDo.SelectedDate = null;
        chkOnlyOverdue.IsChecked = false;
        OdswiezFiltrFaktur();
    }

    private void FiltrKsef_Changed(object sender, RoutedEventArgs e)
    {
        OdswiezFiltrKsef();
    }

    /// <summary>
    /// Follows the same scheme as the invoice filter, applied to KSeF documents. It uses an
    /// inclusive date range on IssueDate and a case-insensitive text search, with no overdue
    /// option.
    /// </summary>
    private void OdswiezFiltrKsef()
    {
        if (dgvFakturyKsef?.ItemsSource == null || txtFiltrKsef == null)
            return;

        var szukaj = txtFiltrKsef.Text.Trim();
        DateTime? od = dtpKsefOd?.SelectedDate?.Date;
        DateTime? doDnia = dtpKsefDo?.SelectedDate?.Date;

        var widok = System.Windows.Data.CollectionViewSource.GetDefaultView(dgvFakturyKsef.ItemsSource);
        widok.Filter = element =>
        {
            if (element is not FakturaKsef faktura)
                return false;

            if (od.HasValue && faktura.IssueDate.Date < od.Value)
                return false;

            if (doDnia.HasValue && faktura.IssueDate.Date > doDnia.Value)
                return false;

            if (string.IsNullOrWhiteSpace(szukaj))
                return true;

            var tekst = string.Join(" ", new[]
            {
                faktura.InvoiceNumber,
                faktura.KsefNumber,
                faktura.SellerNip,
                faktura.SellerName,
                faktura.BuyerNip,
                faktura.BuyerName,
                faktura.Currency,
                faktura.InvoiceType,
                faktura.GrossAmount.ToString("N2")
            });

            return tekst.Contains(szukaj, StringComparison.CurrentCultureIgnoreCase);
        };

        widok.Refresh();
        // The empty-state panel is shown when no row passes the filter, which includes an empty
        // source list.
        if (KsefSalesEmptyState is not null)
            KsefSalesEmptyState.Visibility = widok.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WyczyscFiltrKsef_Click(object sender, RoutedEventArgs e)
    {
        txtFiltrKsef.Clear();
        dtpKsefOd.SelectedDate = null;
        dtpKsefDo.SelectedDate = null;
        OdswiezFiltrKsef();
    }

    /// <summary>
    /// Clears and rebuilds the item columns on each call, so the price header always follows the
    /// current AktualnyTrybCeny.
    /// </summary>
    private void KonfigurujGrid()
    {
        dgvPozycje.AutoGenerateColumns = false;
        dgvPozycje.Columns.Clear();

        dgvPozycje.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Lp.",
            Binding = new System.Windows.Data.Binding("Lp"),
            Width = 42
        });

        dgvPozycje.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Nazwa towaru / usługi",
            Binding = new System.Windows.Data.Binding("Nazwa"),
            Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star),
            MinWidth = 180
        });

        // Shows up to four decimals without trailing zeros, using DisplayCulture separators. For
        // example, 2.5 shows as 2.5 and 1234 as 1,234 in a culture that uses a comma for grouping.
        dgvPozycje.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Ilość",
            Binding = new System.Windows.Data.Binding("Ilosc") { StringFormat = "#,##0.####", ConverterCulture = DisplayCulture },
            Width = 72,
            MinWidth = 60,
            MaxWidth = 75
        });

        dgvPozycje.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "J.m.",
            Binding = new System.Windows.Data.Binding("JednostkaMiary"),
            Width = 60,
            MinWidth = 55,
            MaxWidth = 62
        });

        // Only the exact value "Brutto" labels this column as gross, and any other mode labels it
        // net. The format keeps two to six decimals, so 12.3 shows as 12.30 and 12.3456 stays
        // 12.3456.
        dgvPozycje.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = AktualnyTrybCeny == "Brutto" ? "Cena brutto" : "Cena netto",
            Binding = new System.Windows.Data.Binding("CenaZrodlowa") { StringFormat = "#,##0.00####", ConverterCulture = DisplayCulture },
            Width = 92,
            MinWidth = 78,
            MaxWidth = 100
        });

        dgvPozycje.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "VAT",
            Binding = new System.Windows.Data.Binding("StawkaVatDisplay"),
            Width = 68,
            MinWidth = 55,
            MaxWidth = 72
        });

        dgvPozycje.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Brutto",
            Binding = new System.Windows.Data.Binding("WartoscBrutto") { StringFormat = "N2", ConverterCulture = DisplayCulture },
            Width = 105,
            MinWidth = 88,
            MaxWidth = 112
        });

        dgvPozycje.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Powiązanie",
            Binding = new System.Windows.Data.Binding("WarehouseLinkLabel"),
            Width = 112,
            MinWidth = 90,
            MaxWidth = 118
        });
    }

    /// <summary>
    /// Sets the saved invoice list to read-only. Star widths share the free space by ratio, so
    /// Nabywca at 1.8 gets 1.8 times the width of a 1-star column.
    /// </summary>
    private void KonfigurujGridFaktur()
    {
        dgvFaktury.IsReadOnly = true;
        dgvFaktury.CanUserAddRows = false;
        dgvFaktury.CanUserDeleteRows = false;
        dgvFaktury.AutoGenerateColumns = false;
        dgvFaktury.Columns.Clear();

        dgvFaktury.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Numer",
            Binding = new System.Windows.Data.Binding("Numer"),
            Width = new System.Windows.Controls.DataGridLength(1.2, System.Windows.Controls.DataGridLengthUnitType.Star)
        });

        // FindResource throws if the "InvoiceStatusText" style cannot be found, so this method
        // must run where that resource is reachable.
        dgvFaktury.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Status KSeF",
            Binding = new System.Windows.Data.Binding("Status"),
            ElementStyle = (Style)FindResource("InvoiceStatusText"),
            Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star)
        });

        dgvFaktury.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Data wystawienia",
            Binding = new System.Windows.Data.Binding("DataWystawienia") { StringFormat = "dd.MM.yyyy" },
            Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star)
        });

        dgvFaktury.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Nabywca",
            Binding = new System.Windows.Data.Binding("NabywcaNazwa"),
            Width = new System.Windows.Controls.DataGridLength(1.8, System.Windows.Controls.DataGridLengthUnitType.Star)
        });

        // No ConverterCulture is set here, unlike the item grid, so "0.00" formats with the
        // binding's default culture.
        dgvFaktury.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Razem do zapłaty",
            Binding = new System.Windows.Data.Binding("RazemDoZaplaty") { StringFormat = "0.00" },
            Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star)
        });

        dgvFaktury.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Waluta",
            Binding = new System.Windows.Data.Binding("Waluta"),
            Width = 65
        });

        dgvFaktury.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Termin",
            Binding = new System.Windows.Data.Binding("TerminPlatnosci") { StringFormat = "dd.MM.yyyy" },
            Width = new System.Windows.Controls.DataGridLength(0.9, System.Windows.Controls.DataGridLengthUnitType.Star)
        });

        dgvFaktury.Columns.Add(new System.Windows.Controls.DataGridTextColumn
        {
            Header = "Płatność",
            Binding = new System.Windows.Data.Binding("StatusPlatnosci"),
            Width = new System.Windows.Controls.DataGridLength(1.2, System.Windows.Controls.DataGridLengthUnitType.Star)
        });
    }
}
