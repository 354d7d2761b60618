using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Fakturki.Models;
using PrinoNex.Services;

namespace PrinoNex;

/// <summary>
/// A manual PW, RW or INW of one product. The repository checks the stock and the reason and
/// refuses with a readable message; DialogResult is true once the movement is saved.
/// </summary>
public partial class WarehouseMovementWindow : Window
{
    private readonly WarehouseRepository _repository;
    private readonly WarehouseProductSummary _product;

    public WarehouseMovementWindow(WarehouseRepository repository, WarehouseProductSummary product)
    {
        InitializeComponent();
        _repository = repository;
        _product = product;
        txtProduct.Text = product.DisplayLabel;
        dpDate.SelectedDate = DateTime.Today;
        UpdateTypeFields();
    }

    private string SelectedType => (cmbType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "PW";

    private void Type_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateTypeFields();

    /// <summary>This handler also runs while the window is being built, before the fields exist.</summary>
    private void UpdateTypeFields()
    {
        if (lblQuantity is null || txtUnitCost is null || lblUnitCost is null) return;
        // INW takes the counted quantity; only PW has a unit cost.
        lblQuantity.Text = SelectedType == "INW" ? "Policzona ilość:" : "Ilość:";
        var costVisibility = SelectedType == "PW" ? Visibility.Visible : Visibility.Collapsed;
        lblUnitCost.Visibility = costVisibility;
        txtUnitCost.Visibility = costVisibility;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!decimal.TryParse(txtQuantity.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal quantity))
        {
            MessageBox.Show(this, "Wpisz ilość jako liczbę.", "Ruch ręczny", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        decimal? unitCost = null;
        if (SelectedType == "PW" && !string.IsNullOrWhiteSpace(txtUnitCost.Text))
        {
            if (!decimal.TryParse(txtUnitCost.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal cost) || cost < 0)
            {
                MessageBox.Show(this, "Koszt jednostkowy musi być liczbą nieujemną.", "Ruch ręczny", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            unitCost = cost;
        }

        try
        {
            _repository.SaveMovement(_product.Id, SelectedType, dpDate.SelectedDate ?? DateTime.Today, quantity, unitCost, txtReason.Text);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, "Ruch ręczny", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
