/*
 * Checks an invoice before it is sent to KSeF, collects readable error messages and marks the
 * offending input controls. It also switches the optional modules on or off from the license
 * features and application settings, then rebuilds the invoice form grid in either the classic or
 * the modern layout. ConfigureOptionalModules sets the settlement cards' visibility before it
 * calls ApplyInvoiceFormLayout, which reads that visibility, so this order must be kept. The
 * window's Activated handler revalidates the license online at most once every 30 seconds and
 * re-runs the module setup with the new rejection flag. The currency helpers supply the rate used
 * by both the form and the validator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns every problem found, not just the first; an empty list means the invoice may be
        /// sent. It reads values from the Faktura object but highlights the matching form controls,
        /// and it can set OdwrotneObciazenie on the invoice as a side effect.
        /// </summary>
        private List<string> WalidujFakturePrzedKsef(Faktura faktura)
        {
            var bledy = new List<string>();
            // Resets the border of every control that can be highlighted, so marks from an earlier
            // run disappear once the field has been corrected.
            foreach (var pole in new Control[] {
                txtNumerFaktury, txtMiejsceWystawienia,
                txtSprzedawcaNip, txtSprzedawcaNazwa, txtSprzedawcaAdres, txtKonto,
                txtNabywcaNip, txtNabywcaNazwa, txtNabywcaAdres,
                dtpDataWystawienia, dtpDataWykonaniaUslugi, dtpTerminPlatnosci,
                txtPodstawaZwolnieniaVat, txtInvoiceExchangeRate
            })
            {
                // ClearValue drops the local value, so the style's border brush and thickness
                // apply again.
                pole.ClearValue(Control.BorderBrushProperty);
                pole.ClearValue(Control.BorderThicknessProperty);
            }

            if (string.IsNullOrWhiteSpace(faktura.Numer))
            {
                bledy.Add("Brak numeru faktury.");
                PodswietlBlad(txtNumerFaktury);
            }

            if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.NIP))
            {
                bledy.Add("Sprzedawca: brak NIP.");
                PodswietlBlad(txtSprzedawcaNip);
            }
            else
            {
                string nipSprzedawcy = faktura.Sprzedawca.NIP.Replace("-", "").Replace(" ", "");
                if (nipSprzedawcy.Length != 10)
                {
                    bledy.Add("Sprzedawca: NIP musi mieć dokładnie 10 cyfr.");
                    PodswietlBlad(txtSprzedawcaNip);
                }
                else if (!nipSprzedawcy.All(char.IsDigit))
                {
                    bledy.Add("Sprzedawca: NIP może zawierać tylko cyfry.");
                    PodswietlBlad(txtSprzedawcaNip);
                }
                else
                {
                    // Settings and the license are reloaded on every validation. They are
                    // consulted only after the seller NIP itself is well formed.
                    var ustawieniaFirmy = AppSettings.Load();
                    var licenseService = new LicenseService();
                    var licencja = licenseService.LoadLicense();
                    // The company NIP keeps digits only, so any separators in the saved settings
                    // do not affect the comparison with the licensed NIP.
                    string nipFirmy = new string(ustawieniaFirmy.CompanyNip.Where(char.IsDigit).ToArray());
                    // The license must exist, be activated and be issued for the company NIP from
                    // the settings, whatever the seller field contains.
                    if (licencja == null || !licenseService.IsLicenseActivated() || licencja.Nip != nipFirmy)
                    {
                        bledy.Add("Aktywny profil firmy nie ma ważnej licencji dla swojego NIP-u.");
                        PodswietlBlad(txtSprzedawcaNip);
                    }
                    else if (!string.Equals(ustawieniaFirmy.KsefEnvironment, "Test", StringComparison.OrdinalIgnoreCase)
                        && nipSprzedawcy != licencja.Nip)
                    {
                        bledy.Add($"NIP sprzedawcy {nipSprzedawcy} nie jest zgodny z licencją dla NIP {licencja.Nip}.");
                        PodswietlBlad(txtSprzedawcaNip);
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.Nazwa))
            {
                bledy.Add("Sprzedawca: brak nazwy.");
                PodswietlBlad(txtSprzedawcaNazwa);
            }

            if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.Adres))
            {
                bledy.Add("Sprzedawca: brak adresu.");
                PodswietlBlad(txtSprzedawcaAdres);
            }

            if (string.IsNullOrWhiteSpace(faktura.Nabywca.NIP))
            {
                bledy.Add("Nabywca: brak NIP.");
                PodswietlBlad(txtNabywcaNip);
            }
            else
            {
                // The buyer NIP gets the same format checks as the seller NIP, but no license
                // comparison.
                string nipNabywcy = faktura.Nabywca.NIP.Replace("-", "").Replace(" ", "");
                if (nipNabywcy.Length != 10)
                {
                    bledy.Add("Nabywca: NIP musi mieć dokładnie 10 cyfr.");
                    PodswietlBlad(txtNabywcaNip);
                }
                else if (!nipNabywcy.All(char.IsDigit))
                {
                    bledy.Add("Nabywca: NIP może zawierać tylko cyfry.");
                    PodswietlBlad(txtNabywcaNip);
                }
            }

            if (string.IsNullOrWhiteSpace(faktura.Nabywca.Nazwa))
            {
                bledy.Add("Nabywca: brak nazwy.");
                PodswietlBlad(txtNabywcaNazwa);
            }

            if (string.IsNullOrWhiteSpace(faktura.Nabywca.Adres))
            {
                bledy.Add("Nabywca: brak adresu.");
                PodswietlBlad(txtNabywcaAdres);
            }

            if (string.IsNullOrWhiteSpace(faktura.MiejsceWystawienia))
            {
                bledy.Add("Brak miejsca wystawienia faktury.");
                PodswietlBlad(txtMiejsceWystawienia);
            }

            // Only the date parts are compared, so a due date on the day of issue is allowed.
            if (faktura.TerminPlatnosci.Date < faktura.DataWystawienia.Date)
            {
                bledy.Add("Termin płatności nie może być wcześniejszy niż data wystawienia.");
                PodswietlBlad(dtpTerminPlatnosci);
            }

            // The bank account is required and checked only for transfer payments. Other payment
            // methods skip this check entirely.
            if (string.Equals(faktura.RodzajPlatnosci, "Przelew", StringComparison.OrdinalIgnoreCase))
            {
                var settings = AppSettings.Load();
                // In the Test environment the validator is told to accept a synthetic test account
                // number.
                var allowSyntheticKsefTestAccount = string.Equals(
                    settings.KsefEnvironment, "Test", StringComparison.Ordinal);
                // The normalized account is discarded; only the validator's message is used,
                // prefixed with the seller label.
                if (!BankAccountValidator.TryNormalize(
                    faktura.Sprzedawca.Konto,
                    out _,
                    out var accountMessage,
                    allowSyntheticKsefTestAccount))
                {
                    bledy.Add("Sprzedawca: " + accountMessage);
                    PodswietlBlad(txtKonto);
                }
            }

            // A null item list is treated the same as an empty one. Item errors carry no control
            // highlight, because they belong to grid rows rather than to single fields.
            if (faktura.Pozycje == null || faktura.Pozycje.Count == 0)
            {
                bledy.Add("Faktura musi mieć przynajmniej jedną pozycję.");
            }
            else
            {
                foreach (var pozycja in faktura.Pozycje)
                {
                    if (string.IsNullOrWhiteSpace(pozycja.Nazwa))
                    {
                        bledy.Add("Pozycja faktury: brak nazwy.");
                    }

                    if (pozycja.Ilosc <= 0)
                    {
                        // The item name is placed in the message, so an item with no name gives a
                        // message with an empty name and also triggers the missing-name error
                        // above.
                        bledy.Add($"Pozycja {pozycja.Nazwa}: ilość musi być większa od 0.");
                    }

                    if (pozycja.CenaNetto < 0)
                    {
                        bledy.Add($"Pozycja {pozycja.Nazwa}: cena netto nie może być ujemna.");
                    }
                }
            }

            // The "?. == true" pattern turns a null item list into false, so no exemption basis is
            // demanded when there are no items.
            if (faktura.Pozycje?.Any(p => p.EfektywnyKodStawkiVat == "zw") == true
                && string.IsNullOrWhiteSpace(faktura.PodstawaZwolnieniaVat))
            {
                bledy.Add("Dla stawki „zw” podaj podstawę prawną zwolnienia z VAT.");
                PodswietlBlad(txtPodstawaZwolnieniaVat);
            }

            // This does not report an error. It sets reverse charge on the invoice whenever any
            // item uses the "oo" rate code, and it never clears the flag.
            if (faktura.Pozycje?.Any(p => p.EfektywnyKodStawkiVat == "oo") == true)
            {
                faktura.OdwrotneObciazenie = true;
            }

            // The gross total is read as already computed on the invoice. Zero, as well as
            // negative values, is rejected.
            if (faktura.SumaBrutto <= 0)
            {
                bledy.Add("Suma brutto musi być większa od 0.");
            }
            // A foreign currency needs a positive rate; GetInvoiceExchangeRate returns 0 for
            // missing or bad input, and this check catches that.
            if (!string.Equals(faktura.Waluta, "PLN", StringComparison.OrdinalIgnoreCase)
                && faktura.KursWaluty <= 0m)
            {
                bledy.Add("Podaj prawidłowy kurs waluty albo pobierz go z NBP.");
                PodswietlBlad(txtInvoiceExchangeRate);
            }

            return bledy;
        }



        /// <summary>
        /// Derives the warehouse and invoice-matching flags from the license, and the packaging and
        /// settlement cards from the settings. It then shows or hides the matching controls and
        /// rebuilds the form layout. Null checks let it run even when some named elements are
        /// absent.
        /// </summary>
        private void ConfigureOptionalModules()
        {
            var license = new LicenseService();
            var licenseInfo = license.LoadLicense();
            // A rejection from the last online check overrides a locally activated license.
            bool licenseIsValid = !_licenseValidationRejected && license.IsLicenseActivated();
            // With no license loaded, the null-conditional call gives null, and "== true" turns
            // that into false.
            _warehouseEnabled = licenseIsValid && licenseInfo?.HasFeature("warehouse") == true;
            _invoiceMatchingEnabled = licenseIsValid && licenseInfo?.HasFeature("invoice-matching") == true;

            var settings = AppSettings.Load();
            bool packagingEnabled = settings.EnableReturnablePackagingModule;
            bool additionalSettlementsEnabled = settings.EnableAdditionalInvoiceSettlements;
            // A card stays visible while it still holds entries, even if its module has been
            // turned off in settings, so existing data is not hidden.
            bool showPackagingCard = packagingEnabled || pozycjeKaucji.Count > 0;
            bool showSettlementsCard = additionalSettlementsEnabled || dodatkoweRozliczenia.Count > 0;

            if (tabWarehouse != null)
                tabWarehouse.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (warehouseReportCard != null)
                warehouseReportCard.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (invoiceMatchingReportCard != null)
                invoiceMatchingReportCard.Visibility = _invoiceMatchingEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (btnOpenSaleMatching != null)
                btnOpenSaleMatching.Visibility = _invoiceMatchingEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (btnOpenCostMatching != null)
                btnOpenCostMatching.Visibility = _invoiceMatchingEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (btnAddCostToWarehouse != null)
                btnAddCostToWarehouse.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (warehouseCatalogFields != null)
                warehouseCatalogFields.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (pnlWarehouseEffect != null)
                pnlWarehouseEffect.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (btnInvoiceWarehouseEffect != null)
                btnInvoiceWarehouseEffect.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (txtSelectedWarehouseStock != null)
                txtSelectedWarehouseStock.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (pnlReturnablePackaging != null)
                pnlReturnablePackaging.Visibility = showPackagingCard ? Visibility.Visible : Visibility.Collapsed;
            if (pnlAdditionalInvoiceSettlements != null)
                pnlAdditionalInvoiceSettlements.Visibility = showSettlementsCard ? Visibility.Visible : Visibility.Collapsed;
            if (invoiceSettlementCards != null)
                invoiceSettlementCards.Visibility = (showPackagingCard || showSettlementsCard)
                    ? Visibility.Visible : Visibility.Collapsed;
            if (pnlReturnablePackaging != null)
            {
                // Any old height binding is removed first. When only the packaging card is shown,
                // its height is bound to the totals card's ActualHeight so the two line up.
                BindingOperations.ClearBinding(pnlReturnablePackaging, Border.HeightProperty);
                if (showPackagingCard && !showSettlementsCard && invoiceTotalsCard != null)
                    pnlReturnablePackaging.SetBinding(Border.HeightProperty,
                        new Binding(nameof(ActualHeight)) { Source = invoiceTotalsCard });
            }
            if (invoicePackagingCardRow != null && invoiceAdditionalSettlementsCardRow != null)
            {
                // Packaging alone fills its row as star. With both cards, packaging takes the star
                // row and settlements size to content in an Auto row below, separated by the
                // 12-unit top margin.
                invoicePackagingCardRow.Height = showPackagingCard
                    ? new GridLength(1, GridUnitType.Star)
                    : new GridLength(0);
                invoiceAdditionalSettlementsCardRow.Height = showSettlementsCard
                    ? (showPackagingCard
                        ? GridLength.Auto
                        : new GridLength(1, GridUnitType.Star))
                    : new GridLength(0);
                if (pnlAdditionalInvoiceSettlements != null)
                    pnlAdditionalInvoiceSettlements.Margin = showPackagingCard && showSettlementsCard
                        ? new Thickness(0, 12, 0, 0)
                        : new Thickness(0);
            }
            // This must follow the settlement card visibility set above, because the layout reads
            // invoiceSettlementCards.Visibility.
            ApplyInvoiceFormLayout(settings);
            // The notes tab and the settlement menu follow the setting alone and ignore any
            // existing entries.
            if (tabPackagingNotes != null)
                tabPackagingNotes.Visibility = packagingEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (menuPackagingSettlement != null)
                menuPackagingSettlement.Visibility = packagingEnabled ? Visibility.Visible : Visibility.Collapsed;
            ConfigureForeignCurrencyModule(settings);
            // The repository reference is dropped whenever the warehouse feature is off.
            if (!_warehouseEnabled)
                _warehouseRepository = null;
        }

        /// <summary>
        /// Rebuilds the invoice tab from the normalized layout setting. It restyles the tabs and
        /// cards, swaps implicit type styles, and recreates the row and column definitions before
        /// placing every card.
        /// </summary>
        private void ApplyInvoiceFormLayout(AppSettings settings)
        {
            if (invoiceFormSurface == null || invoiceMetaGrid == null)
                return;

            bool modern = AppSettings.NormalizeInvoiceFormLayout(settings.InvoiceFormLayout) == "Modern";
            // The wide modern arrangement is used only in the modern layout and only when the
            // settlement cards are not collapsed; the classic layout never uses it.
            bool additionalSettlementsVisible = modern
                && invoiceSettlementCards.Visibility != Visibility.Collapsed;
            Style mainTab = (Style)FindResource("MainNavigationTab");
            foreach (var tab in new[]
            {
                tabDashboard, tabNewInvoice, tabSales, tabCosts, tabWarehouse, tabReports, tabDirectories
            })
            {
                if (modern)
                    tab.Style = mainTab;
                else
                    tab.ClearValue(FrameworkElement.StyleProperty);
                // The same padding is set in both layouts, after the style change.
                tab.Padding = new Thickness(18, 9, 18, 9);
            }
            // The template is applied first so that FindName can locate the header element inside
            // it; the color is changed only if a Grid with that name exists.
            tabControlMain.ApplyTemplate();
            if (tabControlMain.Template.FindName("MainHeaderSurface", tabControlMain) is Grid headerSurface)
                headerSurface.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    modern ? "#102A43" : "#FFFFFF"));

            Style cardStyle = (Style)FindResource(modern ? "ModernInvoiceCard" : "InvoiceCard");
            foreach (var card in new[]
            {
                invoiceMetaCard, invoiceSellerCard, invoiceBuyerCard,
                invoiceItemsCard, invoiceSummaryCard
            })
                card.Style = cardStyle;
            // In the modern layout the summary card overrides the shared card style set in the
            // loop above.
            if (modern)
                invoiceSummaryCard.Style = (Style)FindResource("ModernSummaryCard");

            modernFormHero.Visibility = modern ? Visibility.Visible : Visibility.Collapsed;
            // Type-keyed entries in the surface's resources act as implicit styles for every
            // control of that type inside it. Removing them lets the inherited styles apply again.
            if (modern)
            {
                invoiceFormSurface.Resources[typeof(TextBox)] = FindResource("ModernField");
                invoiceFormSurface.Resources[typeof(Label)] = FindResource("ModernLabel");
                invoiceFormSurface.Resources[typeof(ComboBox)] = FindResource("ModernCombo");
                invoiceFormSurface.Resources[typeof(DatePicker)] = FindResource("ModernDate");
                invoiceFormSurface.Resources[typeof(DataGrid)] = FindResource("ModernGrid");
                invoiceFormSurface.Resources[typeof(DataGridColumnHeader)] = FindResource("ModernGridHeader");
            }
            else
            {
                invoiceFormSurface.Resources.Remove(typeof(TextBox));
                invoiceFormSurface.Resources.Remove(typeof(Label));
                invoiceFormSurface.Resources.Remove(typeof(ComboBox));
                invoiceFormSurface.Resources.Remove(typeof(DatePicker));
                invoiceFormSurface.Resources.Remove(typeof(DataGrid));
                invoiceFormSurface.Resources.Remove(typeof(DataGridColumnHeader));
            }
            if (modern)
                invoiceFormScrollViewer.Resources[typeof(ScrollBar)]
                    = FindResource("InvoiceModernScrollBar");
            else
                invoiceFormScrollViewer.Resources.Remove(typeof(ScrollBar));
            invoiceFormSurface.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                modern ? "#F2F6F7" : "#F6F7FB"));
            invoiceFormSurface.Padding = modern ? new Thickness(16) : new Thickness(10);
            invoiceFormContent.MaxWidth = modern ? 1720 : double.PositiveInfinity;
            invoiceFormContent.HorizontalAlignment = HorizontalAlignment.Stretch;
            tabNewInvoice.Header = modern ? "✦ Wystaw fakturę" : "＋ Nowa faktura";
            // NaN clears the fixed heights, so rows and headers size automatically in the classic
            // layout.
            dgvPozycje.RowHeight = modern ? 44 : double.NaN;
            dgvPozycje.ColumnHeaderHeight = modern ? 48 : double.NaN;

            invoiceFormContent.RowDefinitions.Clear();
            // Five rows are rebuilt each time. Modern with settlements: row 4 is star with a 185
            // minimum and the others are Auto. Modern without settlements: row 3 is star with a
            // 185 minimum. Classic: row 3 is 1* with a 185 minimum, row 4 is 3*, and the rest are
            // Auto.
            for (int i = 0; i < 5; i++)
                invoiceFormContent.RowDefinitions.Add(new RowDefinition
                {
                    Height = (additionalSettlementsVisible ? i == 4 : i == 3) ? new GridLength(1, GridUnitType.Star)
                        : (!modern && i == 4 ? new GridLength(3, GridUnitType.Star) : GridLength.Auto),
                    MinHeight = (additionalSettlementsVisible ? i == 4 : i == 3) ? 185 : 0
                });
            // Column 2 is set without a null check, so the content grid must already declare at
            // least three columns; classic sets columns 1 and 2 to zero width, which leaves a
            // single column.
            invoiceFormContent.ColumnDefinitions[0].Width =
                modern ? new GridLength(1.7, GridUnitType.Star)
                       : new GridLength(1, GridUnitType.Star);
            invoiceFormContent.ColumnDefinitions[1].Width =
                modern ? new GridLength(20) : new GridLength(0);
            invoiceFormContent.ColumnDefinitions[2].Width =
                modern ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            // Modern with settlements: the hero and meta cards span all three columns, the parties
            // grid follows full width, the items sit in column 0, and the summary fills column 2
            // across rows 3 and 4. Without settlements, the parties grid moves to column 2 beside
            // the items and the summary spans the bottom row.
            if (modern)
            {
                PlaceInGrid(modernFormHero, 0, 0, 1, 3);
                PlaceInGrid(invoiceMetaCard, 1, 0, 1, 3);
                if (additionalSettlementsVisible)
                {
                    PlaceInGrid(invoicePartiesGrid, 2, 0, 1, 3);
                    PlaceInGrid(invoiceItemsCard, 3, 0, 1, 1);
                    PlaceInGrid(invoiceItemsGridArea, 4, 0, 1, 1);
                    PlaceInGrid(invoiceSummaryCard, 3, 2, 2, 1);
                    invoicePartiesGrid.Margin = new Thickness(0, 0, 0, 10);
                }
                else
                {
                    PlaceInGrid(invoiceItemsCard, 2, 0, 1, 1);
                    PlaceInGrid(invoiceItemsGridArea, 3, 0, 1, 1);
                    PlaceInGrid(invoicePartiesGrid, 2, 2, 2, 1);
                    PlaceInGrid(invoiceSummaryCard, 4, 0, 1, 3);
                    invoicePartiesGrid.Margin = new Thickness(0, 0, 0, 7);
                }
            }
            else
            {
                // In the classic layout the hero is still placed but stays collapsed, and every
                // card stacks in the first column, one row each.
                PlaceInGrid(modernFormHero, 0, 0, 1, 3);
                PlaceInGrid(invoiceMetaCard, 0, 0, 1, 1);
                PlaceInGrid(invoicePartiesGrid, 1, 0, 1, 1);
                PlaceInGrid(invoiceItemsCard, 2, 0, 1, 1);
                PlaceInGrid(invoiceItemsGridArea, 3, 0, 1, 1);
                PlaceInGrid(invoiceSummaryCard, 4, 0, 1, 1);
                invoicePartiesGrid.Margin = new Thickness(0, 0, 0, 8);
            }

            // The modern layout without settlements stacks the buyer card under the seller card in
            // column 0 and shrinks columns 1 and 2 to zero. Otherwise the two cards sit side by
            // side with a 15-unit gap.
            invoicePartiesGrid.RowDefinitions.Clear();
            invoicePartiesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (modern && !additionalSettlementsVisible)
                invoicePartiesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            invoicePartiesGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            invoicePartiesGrid.ColumnDefinitions[1].Width =
                new GridLength(modern && !additionalSettlementsVisible ? 0 : 15);
            invoicePartiesGrid.ColumnDefinitions[2].Width =
                modern && !additionalSettlementsVisible ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            Grid.SetRow(invoiceSellerCard, 0);
            Grid.SetColumn(invoiceSellerCard, 0);
            Grid.SetRow(invoiceBuyerCard, modern && !additionalSettlementsVisible ? 1 : 0);
            Grid.SetColumn(invoiceBuyerCard, modern && !additionalSettlementsVisible ? 0 : 2);
            invoiceSellerCard.Margin = modern && !additionalSettlementsVisible
                ? new Thickness(0, 0, 0, 10) : new Thickness(0);
            invoiceBuyerCard.Margin = new Thickness(0);

            // With settlements visible, the totals card moves below the settlement cards in the
            // single column and loses its fixed width. Otherwise it sits in an Auto column to the
            // right, 440 wide, with a 24-unit gap.
            invoiceSummaryGrid.RowDefinitions.Clear();
            invoiceSummaryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            invoiceSummaryGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = additionalSettlementsVisible ? new GridLength(0) : new GridLength(1, GridUnitType.Star)
            });
            if (additionalSettlementsVisible)
                invoiceSummaryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            invoiceSummaryGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            invoiceSummaryGrid.ColumnDefinitions[1].Width =
                additionalSettlementsVisible ? new GridLength(0) : GridLength.Auto;
            Grid.SetRow(invoiceSettlementCards, 1);
            Grid.SetColumn(invoiceSettlementCards, 0);
            Grid.SetRow(invoiceTotalsCard, additionalSettlementsVisible ? 2 : 1);
            Grid.SetColumn(invoiceTotalsCard, additionalSettlementsVisible ? 0 : 1);
            invoiceSettlementCards.Margin = additionalSettlementsVisible
                ? new Thickness(0) : new Thickness(0, 0, 24, 0);
            invoiceTotalsCard.Width = additionalSettlementsVisible ? double.NaN : 440;

            // All meta columns are made equal star widths, and the six meta fields fill columns 0
            // to 5 of a single row. The grid therefore needs at least six column definitions.
            invoiceMetaGrid.RowDefinitions.Clear();
            invoiceMetaGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < invoiceMetaGrid.ColumnDefinitions.Count; i++)
                invoiceMetaGrid.ColumnDefinitions[i].Width = new GridLength(1, GridUnitType.Star);
            FrameworkElement[] metaElements =
            {
                invoiceMetaNumber, invoiceMetaPlace, invoiceMetaIssueDate,
                invoiceMetaSaleDate, invoiceMetaDueDate, invoiceMetaPayment
            };
            for (int i = 0; i < metaElements.Length; i++)
            {
                Grid.SetRow(metaElements[i], 0);
                Grid.SetColumn(metaElements[i], i);
                // Every field except the last gets a 10-unit right margin, so the row ends flush.
                metaElements[i].Margin = new Thickness(0, 0, i == metaElements.Length - 1 ? 0 : 10, 0);
            }
        }

        /// <summary>
        /// Runs on each activation but is throttled. It skips when the window is not loaded, when a
        /// refresh is already running, or when the last one began under 30 seconds ago. It also
        /// skips when no license is activated locally.
        /// </summary>
        private async void MainWindow_Activated(object sender, EventArgs e)
        {
            if (!IsLoaded || _licenseRefreshInProgress
                || DateTime.Now - _lastLicenseRefreshAt < TimeSpan.FromSeconds(30))
                return;
            var license = new LicenseService();
            if (!license.IsLicenseActivated()) return;

            // The flag and timestamp are set before the await, so activations during the network
            // call return early. The finally block clears the flag even if validation throws.
            _licenseRefreshInProgress = true;
            _lastLicenseRefreshAt = DateTime.Now;
            try
            {
                string nip = AppSettings.Load().CompanyNip;
                bool validated = await license.ValidateOnlineAsync(nip);
                if (validated)
                {
                    // The rejection flag is updated before ConfigureOptionalModules, because that
                    // method reads it to decide which modules to enable.
                    _licenseValidationRejected = false;
                    ConfigureOptionalModules();
                    _licenseReadOnly = false;
                    LicenseOverlay.Visibility = Visibility.Collapsed;
                    ApplyLicenseAccessMode();
                }
                else
                {
                    // A rejected license hides the licensed modules first, then shows the
                    // activation screen with the reason.
                    _licenseValidationRejected = true;
                    ConfigureOptionalModules();
                    PokazEkranAktywacjiLicencji(
                        "Licencja została wyłączona albo zmieniona. Sprawdź jej ustawienia w panelu zarządzania.");
                }
            }
            finally
            {
                _licenseRefreshInProgress = false;
            }
        }

        /// <summary>
        /// Shows or hides the currency panel from the setting. When the feature is off, the invoice
        /// goes back to PLN with a rate of 1, so no foreign currency stays selected.
        /// </summary>
        private void ConfigureForeignCurrencyModule(AppSettings settings)
        {
            if (ForeignCurrencyPanel == null)
            {
                return;
            }
            ForeignCurrencyPanel.Visibility = settings.EnableForeignCurrencyInvoices
                ? Visibility.Visible : Visibility.Collapsed;
            if (!settings.EnableForeignCurrencyInvoices)
                SetInvoiceCurrency("PLN", 1m, null, string.Empty);
        }

        /// <summary>
        /// Reads the text of the selected ComboBoxItem; with nothing selected, null is passed on
        /// for normalization.
        /// </summary>
        private string GetSelectedInvoiceCurrency()
            => NbpExchangeRateService.NormalizeCurrency(
                (cmbInvoiceCurrency?.SelectedItem as ComboBoxItem)?.Content?.ToString());

        /// <summary>
        /// PLN always has a rate of 1. For other currencies the text is parsed with DisplayCulture
        /// first and then with the invariant culture, so either decimal style is accepted. Text
        /// that is empty, unparseable, zero or negative under both gives 0, which the validator
        /// reports.
        /// </summary>
        private decimal GetInvoiceExchangeRate()
        {
            if (GetSelectedInvoiceCurrency() == "PLN") return 1m;
            if (decimal.TryParse(txtInvoiceExchangeRate?.Text, NumberStyles.Number, DisplayCulture, out var polish) && polish > 0)
                return polish;
            return decimal.TryParse(txtInvoiceExchangeRate?.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant)
                   && invariant > 0 ? invariant : 0m;
        }
    }
}
