using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Fakturki.Models;
using PrinoNex.Services;

namespace PrinoNex;

/// <summary>
/// A purchase invoice from outside KSeF. As a warehouse receipt every line goes into one PZ and
/// the purchase may also be added to the costs; in cost-only mode the invoice always goes to the
/// costs and only the lines marked "Do magazynu" make a PZ, when warehouse documents are allowed.
/// The repository saves both in one transaction; DialogResult is true once it has.
/// </summary>
public partial class WarehouseImportWindow : Window
{
    private readonly WarehouseRepository _repository;
    private readonly bool _costOnly;
    private readonly bool _createWarehouseDocuments;
    private readonly ObservableCollection<WarehouseImportLine> _lines = new();
    private readonly List<WarehouseProductSummary> _products;
    private string? _ksefSourceKey;

    public WarehouseImportWindow(WarehouseRepository repository, bool costOnly = false, bool createWarehouseDocuments = true)
    {
        InitializeComponent();
        _repository = repository;
        _costOnly = costOnly;
        _createWarehouseDocuments = createWarehouseDocuments;
        _products = createWarehouseDocuments ? repository.GetProducts() : new List<WarehouseProductSummary>();
        Title = costOnly ? "Faktura kosztowa spoza KSeF" : "Zakup spoza KSeF — przyjęcie PZ";
        dpDocumentDate.SelectedDate = DateTime.Today;
        // Products and SKUs matter only where a PZ can be made; "Do magazynu" only in cost-only
        // mode, where a PZ is optional per line. The costs option is fixed in cost-only mode.
        var warehouseColumns = createWarehouseDocuments ? Visibility.Visible : Visibility.Collapsed;
        colProduct.Visibility = warehouseColumns;
        colSku.Visibility = warehouseColumns;
        colAddToWarehouse.Visibility = costOnly && createWarehouseDocuments ? Visibility.Visible : Visibility.Collapsed;
        chkAddToCosts.Visibility = costOnly ? Visibility.Collapsed : Visibility.Visible;
        colProduct.ItemsSource = new[] { new KeyValuePair<long?, string>(null, "— nowy produkt —") }
            .Concat(_products.Select(p => new KeyValuePair<long?, string>(p.Id, p.DisplayLabel)))
            .ToList();
        gridLines.ItemsSource = _lines;
        AddLine_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// A PZ from a purchase downloaded from KSeF (MainWindow's "Dodaj do magazynu"): the purchase
    /// is in the costs already, and each line keeps its source line and its quantity on the
    /// invoice, so only what is left of it can be received.
    /// </summary>
    public void LoadSource(WarehouseReceiptSource source, IEnumerable<WarehouseImportLine> lines)
    {
        _ksefSourceKey = source.SourceKey;
        txtSupplierName.Text = source.SupplierName;
        txtSupplierNip.Text = source.SupplierNip;
        txtSupplierAddress.Text = source.SupplierAddress;
        txtDocumentNumber.Text = source.DocumentNumber;
        dpDocumentDate.SelectedDate = source.DocumentDate;
        chkAddToCosts.IsChecked = false;
        chkAddToCosts.Visibility = Visibility.Collapsed;
        _lines.Clear();
        foreach (var line in lines) _lines.Add(line);
        RefreshSummary();
    }

    private bool GrossPrices => rbGross?.IsChecked == true;

    private CultureInfo GridCulture => gridLines.Language.GetSpecificCulture();

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        _lines.Add(new WarehouseImportLine { Quantity = 1, VatRate = 23, AddToWarehouse = !_costOnly && _createWarehouseDocuments });
        gridLines.SelectedItem = _lines.Last();
        RefreshSummary();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (gridLines.SelectedItem is WarehouseImportLine line) _lines.Remove(line);
        RefreshSummary();
    }

    /// <summary>This handler also runs while the window is being built, before the grid exists.</summary>
    private void PriceMode_Checked(object sender, RoutedEventArgs e)
    {
        if (colPrice is null) return;
        colPrice.Header = GrossPrices ? "Cena brutto" : "Cena netto";
        colPrice.Binding = new Binding(GrossPrices ? nameof(WarehouseImportLine.PurchasePriceGross) : nameof(WarehouseImportLine.PurchasePriceNet))
        {
            Mode = BindingMode.OneWay,
            StringFormat = "N2"
        };
    }

    private void GridLines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row.Item is not WarehouseImportLine line) return;
        if (e.Column == colProduct && e.EditingElement is ComboBox combo)
        {
            // A chosen product gives the line its name, SKU and unit.
            var product = _products.FirstOrDefault(p => p.Id == (combo.SelectedValue as long?));
            if (product != null)
            {
                line.ProductName = product.Name;
                line.Sku = product.Sku;
                line.Unit = product.Unit;
            }
        }
        else if (e.EditingElement is TextBox textBox && decimal.TryParse(textBox.Text, NumberStyles.Number, GridCulture, out decimal value))
        {
            // The price column is shown one way, so the typed price is set here; with gross
            // prices a changed VAT rate keeps the gross and recomputes the net.
            if (e.Column == colPrice)
                line.PurchasePriceNet = GrossPrices ? PurchasePrices.NetFromGross(value, line.VatRate) : value;
            else if ((e.Column as DataGridBoundColumn)?.Binding is Binding { Path.Path: nameof(WarehouseImportLine.VatRate) } && GrossPrices)
            {
                decimal gross = line.PurchasePriceGross;
                line.VatRate = value;
                line.PurchasePriceNet = PurchasePrices.NetFromGross(gross, value);
            }
        }

        // Queued so that it runs after the edit has been committed to the line.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, RefreshSummary);
    }

    /// <summary>The line's values are shown again once its row is committed; a row still being edited cannot be refreshed.</summary>
    private void GridLines_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e) =>
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            var view = (IEditableCollectionView)gridLines.Items;
            if (!view.IsEditingItem && !view.IsAddingNew) gridLines.Items.Refresh();
        });

    private void RefreshSummary()
    {
        decimal net = _lines.Sum(x => x.NetValue);
        decimal vat = _lines.Sum(x => x.VatValue);
        txtSummary.Text = $"Razem netto: {net:N2} zł · VAT: {vat:N2} zł · brutto: {net + vat:N2} zł";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        gridLines.CommitEdit(DataGridEditingUnit.Row, true);
        if (string.IsNullOrWhiteSpace(txtSupplierName.Text) || string.IsNullOrWhiteSpace(txtDocumentNumber.Text))
        {
            MessageBox.Show(this, "Podaj sprzedawcę i numer faktury.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_lines.Any(x => string.IsNullOrWhiteSpace(x.ProductName) && x.WarehouseProductId == null))
        {
            MessageBox.Show(this, "Każda pozycja musi mieć nazwę albo wybrany produkt.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        foreach (var line in _lines)
        {
            line.Include = true;
            if (line.SourceLineKey.Length == 0)
            {
                line.SourceName = line.ProductName;
                line.OriginalQuantity = line.Quantity;
            }
            if (!_createWarehouseDocuments) line.AddToWarehouse = false;
            else if (!_costOnly) line.AddToWarehouse = true;
        }

        var source = new WarehouseReceiptSource
        {
            SourceType = _ksefSourceKey == null ? "Ręczny" : "KSeF",
            SourceKey = _ksefSourceKey ?? string.Empty,
            DocumentNumber = txtDocumentNumber.Text.Trim(),
            DocumentDate = dpDocumentDate.SelectedDate ?? DateTime.Today,
            SupplierName = txtSupplierName.Text.Trim(),
            SupplierNip = new string(txtSupplierNip.Text.Where(char.IsDigit).ToArray()),
            SupplierAddress = txtSupplierAddress.Text.Trim()
        };

        try
        {
            _repository.SaveReceipt(source, _lines.ToList(), addToCosts: _costOnly || chkAddToCosts.IsChecked == true);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
