/*
 * Runs several parts of the main window. It refreshes VAT and KRS data for all contractors in
 * batches through WhiteListService. It edits catalog items, optionally linking them to warehouse
 * products, and loads a saved invoice or correction into the editor or copies one as a new
 * invoice. It also fills the invoice annotation controls and drives the payment overlay. The
 * handlers share window state: _edytowanaPozycjaKatalogowaId is the catalog item being edited,
 * pozycje holds the invoice lines, _paymentInvoice is the invoice in the payment overlay, and
 * AktualnaFakturaId with _trybEdycjiFaktury marks whether the editor holds an existing invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Fakturki.Models;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sends every valid contractor NIP to the white-list service and stores the returned VAT
        /// status and KRS risk data, then shows one summary popup. The Test environment is refused
        /// before any database read or request.
        /// </summary>
        private async void RefreshAllContractorsVat_Click(object sender, RoutedEventArgs e)
        {
            PrinoNex.Models.AppSettings settings = PrinoNex.Models.AppSettings.Load();

            // The check is an exact, case-sensitive match on "Test"; any other value, Demo or
            // Production included, goes on to the lookup.
            if (settings.KsefEnvironment == "Test")
            {
                PokazInfoPopup(PopupType.Warning,
                    "Niedostępne w środowisku Test",
                    "Dane kontrahentów można odświeżać w środowisku Demo lub Produkcja.");
                return;
            }

            // Keeps only contractors whose normalized NIP has 10 characters, and one contractor
            // per normalized NIP: the first in the order GetKontrahenci returns. A NIP is
            // therefore queried and updated once even if several records carry it.
            List<KartotekaKontrahenta> contractors = db.GetKontrahenci()
                .Where(x => NormalizeNip(x.NIP).Length == 10)
                .GroupBy(x => NormalizeNip(x.NIP))
                .Select(x => x.First())
                .ToList();

            // This second pass over the list only feeds the final message. Skipped NIPs never turn
            // the popup into a warning.
            int invalidNips = db.GetKontrahenci().Count(x => NormalizeNip(x.NIP).Length != 10);

            if (contractors.Count == 0)
            {
                PokazInfoPopup(PopupType.Info,
                    "Brak NIP-ów do sprawdzenia",
                    "W kartotece nie ma kontrahentów z prawidłowym, dziesięciocyfrowym NIP-em.");
                return;
            }

            // The counters work as follows. updated counts contractors the service answered for
            // and the database changed. errors counts contractors with no answer, no affected row,
            // or a failed batch. krsErrors is a subset of updated.
            int updated = 0;
            int errors = 0;
            int krsErrors = 0;

            try
            {
                // Locks the button, sets the lookup flag and shows the wait overlay. The finally
                // block undoes all of this even if the loop throws.
                btnRefreshAllVat.IsEnabled = false;
                _mfLookupInProgress = true;
                Mouse.OverrideCursor = Cursors.Wait;
                txtMfLookupTitle.Text = "Odświeżanie danych kontrahentów";
                MfLookupOverlay.Visibility = Visibility.Visible;

                PrinoNex.Services.WhiteListService service = new PrinoNex.Services.WhiteListService();
                // Requests go out 30 NIPs at a time. For example, 65 contractors give batches of
                // 30, 30 and 5, and the last status reads "61–65 z 65" and "Partia 3 z 3".
                KartotekaKontrahenta[][] batches = contractors.Chunk(30).ToArray();
                int checkedCount = 0;

                for (int batchIndex = 0; batchIndex < batches.Length; batchIndex++)
                {
                    KartotekaKontrahenta[] batch = batches[batchIndex];
                    txtMfLookupStatus.Text = $"Sprawdzamy kontrahentów {checkedCount + 1}–{checkedCount + batch.Length} z {contractors.Count}\n" +
                        $"Partia {batchIndex + 1} z {batches.Length}";
                    // Yielding at background priority lets the new status text render before the
                    // await on the network call.
                    await Dispatcher.Yield(DispatcherPriority.Background);

                    int counted = 0;
                    try
                    {
                        // Raw NIP values are sent, while answers are looked up below by the
                        // normalized NIP. A contractor whose NIP is absent from the dictionary
                        // counts as an error.
                        IReadOnlyDictionary<string, PrinoNex.Services.WhiteListCompany> results =
                            await service.FindManyByNipsAsync(batch.Select(x => x.NIP), settings.KsefEnvironment);

                        foreach (KartotekaKontrahenta contractor in batch)
                        {
                            string nip = NormalizeNip(contractor.NIP);
                            // A contractor counts as updated only when the service returned an
                            // entry and UpdateKontrahentVerification reported at least one
                            // affected row. The verification time is the local DateTime.Now.
                            if (results.TryGetValue(nip, out PrinoNex.Services.WhiteListCompany? response) &&
                                db.UpdateKontrahentVerification(nip, response.VatStatus, DateTime.Now, response.Krs,
                                    response.KrsRiskLevel, response.KrsRiskDetails, response.KrsRiskCheckedAt) > 0)
                            {
                                updated++;
                                // A KRS number with no KrsRiskCheckedAt means the KRS risk check
                                // did not finish for that company. The summary then says the
                                // previous assessment was kept.
                                if (!string.IsNullOrWhiteSpace(response.Krs) && !response.KrsRiskCheckedAt.HasValue)
                                {
                                    krsErrors++;
                                }
                            }
                            else
                            {
                                errors++;
                            }
                            // counted lets the catch block charge only the contractors not yet
                            // handled in this batch.
                            counted++;
                        }
                    }
                    catch
                    {
                        // A failure of the batch request marks the whole batch as failed, and
                        // processing continues with the next batch. A failure part-way through the
                        // foreach also lands here; contractors already counted in that batch keep
                        // their count and only the rest are counted as errors.
                        errors += batch.Length - counted;
                    }

                    // Advances by the whole batch whatever the outcome, so the next status range
                    // follows on from this one.
                    checkedCount += batch.Length;
                    // Pauses 250 ms between batches but not after the last one.
                    if (batchIndex + 1 < batches.Length)
                    {
                        await Task.Delay(250);
                    }
                }
            }
            finally
            {
                // Puts back the overlay's default title and status text, which the single-company
                // lookup uses. ZaladujKartoteki then reloads the lists so the new statuses show.
                MfLookupOverlay.Visibility = Visibility.Collapsed;
                txtMfLookupTitle.Text = "Pobieranie danych firmy";
                txtMfLookupStatus.Text = "Biała Lista Ministerstwa Finansów\n" +
                                         "Jeśli firma ma numer KRS, sprawdzimy również KRS.";
                Mouse.OverrideCursor = null;
                _mfLookupInProgress = false;
                btnRefreshAllVat.IsEnabled = true;
                ZaladujKartoteki();
            }

            // The message always reports updates and appends only the non-zero problem counts. The
            // popup is Success only when both errors and krsErrors are zero.
            string resultMessage = $"Zaktualizowano: {updated}.";
            if (errors > 0)
            {
                resultMessage += $" Nie udało się sprawdzić: {errors}.";
            }

            if (krsErrors > 0)
            {
                resultMessage += $" KRS chwilowo niedostępny dla: {krsErrors} — poprzednia ocena została zachowana.";
            }

            if (invalidNips > 0)
            {
                resultMessage += $" Pominięto błędne lub puste NIP-y: {invalidNips}.";
            }

            PokazInfoPopup(errors == 0 && krsErrors == 0 ? PopupType.Success : PopupType.Warning,
                "Dane kontrahentów odświeżone", resultMessage);
        }

        /// <summary>
        /// Copies the selected catalog item into the edit fields and remembers its Id for save and
        /// delete. A cleared selection returns early and leaves the fields as they are.
        /// </summary>
        private void dgvKatalogPozycji_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgvKatalogPozycji.SelectedItem is not PozycjaKatalogowa p) return;
            _edytowanaPozycjaKatalogowaId = p.Id;
            txtKartPozycjaNazwa.Text = p.Nazwa;
            txtKartPozycjaJednostka.Text = p.JednostkaMiary;
            // A zero price shows as an empty box, which the save handler reads back as 0. The VAT
            // rate uses "0.##", so 23 shows as "23" and 8.5 as "8.5".
            txtKartPozycjaCena.Text = p.CenaNetto > 0 ? p.CenaNetto.ToString("0.00") : string.Empty;
            txtKartPozycjaVat.Text = p.StawkaVat.ToString("0.##");
            chkKartPozycjaMagazynowa.IsChecked = p.IsWarehouseItem;
            txtKartPozycjaSku.Text = p.Sku;
            // Looks up the linked warehouse product by Id in the combo's items. This yields null
            // when there is no link or no match. Setting SelectedItem raises
            // KartProduktMagazynowy_SelectionChanged, which overwrites the name, unit and SKU with
            // the product's values.
            cmbKartProduktMagazynowy.SelectedItem = (cmbKartProduktMagazynowy.ItemsSource as IEnumerable<WarehouseProductSummary>)
                ?.FirstOrDefault(x => x.Id == p.WarehouseProductId);
            txtKartStanMagazynowy.Text = p.IsWarehouseItem
                ? $"Aktualny stan: {p.WarehouseQuantity:0.####} {p.JednostkaMiary}"
                : string.Empty;
        }

        /// <summary>
        /// Clears the form for a new item. Id 0 marks that no existing item is being edited: the
        /// delete handler refuses it and save passes it on unchanged. Save and delete call this to
        /// reset the form.
        /// </summary>
        private void NowaPozycjaKatalogowa_Click(object sender, RoutedEventArgs e)
        {
            _edytowanaPozycjaKatalogowaId = 0;
            dgvKatalogPozycji.SelectedItem = null;
            txtKartPozycjaNazwa.Clear();
            txtKartPozycjaJednostka.Text = "szt";
            txtKartPozycjaCena.Clear();
            txtKartPozycjaVat.Text = "23";
            chkKartPozycjaMagazynowa.IsChecked = false;
            cmbKartProduktMagazynowy.SelectedItem = null;
            txtKartPozycjaSku.Clear();
            txtKartStanMagazynowy.Text = string.Empty;
            txtKartPozycjaNazwa.Focus();
        }

        /// <summary>
        /// Validation requires three things. The name must be non-blank. The price must be blank or
        /// a non-negative decimal, so "-5" is refused and a blank price saves as 0. The VAT text
        /// must parse as a decimal, with no range check. Parsing uses the current culture.
        /// </summary>
        private void ZapiszPozycjeKatalogowa_Click(object sender, RoutedEventArgs e)
        {
            string cenaText = txtKartPozycjaCena.Text.Trim();
            decimal cena = 0;
            if (string.IsNullOrWhiteSpace(txtKartPozycjaNazwa.Text) ||
                (!string.IsNullOrWhiteSpace(cenaText) &&
                 (!decimal.TryParse(cenaText, out cena) || cena < 0)) ||
                !decimal.TryParse(txtKartPozycjaVat.Text, out decimal stawkaVat))
            { PokazInfoPopup(PopupType.Warning, "Nieprawidłowe dane", "Wpisz nazwę i prawidłowy VAT. Domyślna cena sprzedaży jest opcjonalna, ale nie może być ujemna."); return; }
            long? warehouseId = null;
            string warehouseSku = string.Empty;
            // A warehouse link is made only when the warehouse feature is on and the checkbox is
            // ticked. The product Id comes from the combo, or else from the grid row's existing
            // link, and EnsureProduct supplies the Id and SKU actually stored. Otherwise the item
            // is saved unlinked with an empty SKU.
            if (_warehouseEnabled && chkKartPozycjaMagazynowa.IsChecked == true)
            {
                long? selectedWarehouseProductId = (cmbKartProduktMagazynowy.SelectedItem as WarehouseProductSummary)?.Id
                    ?? (dgvKatalogPozycji.SelectedItem as PozycjaKatalogowa)?.WarehouseProductId;
                var product = Warehouse.EnsureProduct(selectedWarehouseProductId,
                    txtKartPozycjaNazwa.Text, txtKartPozycjaSku.Text, txtKartPozycjaJednostka.Text);
                warehouseId = product.Id;
                warehouseSku = product.Sku;
            }
            var pozycja = new PozycjaKatalogowa
            {
                Id = _edytowanaPozycjaKatalogowaId,
                Nazwa = txtKartPozycjaNazwa.Text,
                JednostkaMiary = txtKartPozycjaJednostka.Text,
                CenaNetto = cena,
                StawkaVat = stawkaVat,
                IsWarehouseItem = warehouseId.HasValue,
                WarehouseProductId = warehouseId,
                Sku = warehouseSku
            };
            db.SavePozycjaKatalogowa(pozycja);
            // Resets the form after saving, so the next save creates a new item instead of
            // overwriting this one. Then the lists reload, and the warehouse view reloads too when
            // it is enabled.
            NowaPozycjaKatalogowa_Click(sender, e);
            ZaladujKartoteki();
            if (_warehouseEnabled)
            {
                RefreshWarehouse();
            }
        }

        private void KartPozycjaMagazynowa_Changed(object sender, RoutedEventArgs e)
        {
            // The handler can run before cmbKartProduktMagazynowy is assigned, so the null check
            // skips it then.
            if (cmbKartProduktMagazynowy == null)
            {
                return;
            }

            bool enabled = chkKartPozycjaMagazynowa.IsChecked == true;
            cmbKartProduktMagazynowy.IsEnabled = enabled;
            txtKartPozycjaSku.IsEnabled = enabled;
        }

        /// <summary>
        /// Picking a product ticks the warehouse checkbox and overwrites the name, unit and SKU
        /// with the product's values, showing its current quantity.
        /// </summary>
        private void KartProduktMagazynowy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbKartProduktMagazynowy.SelectedItem is not WarehouseProductSummary product)
            {
                return;
            }

            chkKartPozycjaMagazynowa.IsChecked = true;
            txtKartPozycjaNazwa.Text = product.Name;
            txtKartPozycjaJednostka.Text = product.Unit;
            txtKartPozycjaSku.Text = product.Sku;
            txtKartStanMagazynowy.Text = $"Aktualny stan: {product.Quantity:0.####} {product.Unit}";
        }

        /// <summary>
        /// Acts only on an existing item and only after confirmation. Unlike save, it does not
        /// refresh the warehouse view.
        /// </summary>
        private async void UsunPozycjeKatalogowa_Click(object sender, RoutedEventArgs e)
        {
            if (_edytowanaPozycjaKatalogowaId == 0) return;
            if (!await PokazConfirmPopupAsync("Usuwanie pozycji", "Usunąć pozycję z katalogu? Istniejące faktury pozostaną bez zmian.", "Usuń", "Anuluj", false, true)) return;
            db.DeletePozycjaKatalogowa(_edytowanaPozycjaKatalogowaId);
            NowaPozycjaKatalogowa_Click(sender, e);
            ZaladujKartoteki();
        }

        /// <summary>
        /// Invoices that already have a KSeF number are refused. Corrections open in
        /// CorrectionWindow next to their original invoice. Any other invoice is loaded into the
        /// main editor.
        /// </summary>
        private async void btnEdytujFakture_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item) return;
            if (!string.IsNullOrWhiteSpace(item.NumerKSeF))
            {
                PokazInfoPopup(PopupType.Warning, "Edycja zablokowana", "Nie można edytować dokumentu wysłanego do KSeF.");
                return;
            }
            var loadedInvoice = db.GetFakturaById(item.Id);
            if (loadedInvoice.CzyKorekta)
            {
                // A correction without FakturaKorygowanaId cannot be paired with its original, so
                // it is refused.
                if (!loadedInvoice.FakturaKorygowanaId.HasValue)
                {
                    PokazInfoPopup(PopupType.Warning, "Brak faktury pierwotnej",
                        "Korekta nie ma powiązania z fakturą pierwotną i nie może być bezpiecznie edytowana.");
                    return;
                }
                var pierwotna = db.GetFakturaById(loadedInvoice.FakturaKorygowanaId.Value);
                var dialog = new CorrectionWindow(loadedInvoice, pierwotna) { Owner = this };
                if (dialog.ShowDialog() == true && dialog.Correction != null)
                {
                    var updated = dialog.Correction;
                    // A null number is checked as an empty string. The correction's own Id is
                    // excluded, so keeping its current number passes.
                    if (db.InvoiceNumberExistsForOtherInvoice(updated.Numer ?? "", updated.Id))
                    {
                        PokazInfoPopup(PopupType.Warning, "Numer już istnieje", "Inna faktura ma już podany numer korekty.");
                        return;
                    }
                    // The invoice is saved only after any warehouse shortage is confirmed. Its
                    // warehouse effect is applied after it is written.
                    if (!await ConfirmWarehouseShortageAsync(updated)) return;
                    db.UpdateInvoice(updated);
                    ApplyWarehouseSaleEffect(updated);
                    ZaladujListeFaktur();
                    PokazInfoPopup(PopupType.Success, "Korekta zaktualizowana", "Zmiany w korekcie zostały zapisane.");
                }
                return;
            }
            // Setting AktualnaFakturaId and _trybEdycjiFaktury makes later saves treat the form as
            // this existing invoice.
            AktualnaFakturaId = loadedInvoice.Id;
            _trybEdycjiFaktury = true;
            txtNumerFaktury.Text = loadedInvoice.Numer ?? string.Empty;
            txtMiejsceWystawienia.Text = loadedInvoice.MiejsceWystawienia ?? string.Empty;
            dtpDataWystawienia.SelectedDate = loadedInvoice.DataWystawienia;
            dtpDataWykonaniaUslugi.SelectedDate = loadedInvoice.DataSprzedazy;
            dtpTerminPlatnosci.SelectedDate = loadedInvoice.TerminPlatnosci;
            txtUwagi.Text = loadedInvoice.Uwagi ?? string.Empty;
            chkMetodaKasowa.IsChecked = loadedInvoice.MetodaKasowa;
            UstawAdnotacjeNaFormularzu(loadedInvoice);
            cmbRodzajPlatnosci.Text = loadedInvoice.RodzajPlatnosci ?? string.Empty;
            txtSprzedawcaNazwa.Text = loadedInvoice.Sprzedawca?.Nazwa ?? string.Empty;
            txtSprzedawcaNip.Text = loadedInvoice.Sprzedawca?.NIP ?? string.Empty;
            // Party addresses go through AddressFormatter.FormatForDisplay before they are shown.
            txtSprzedawcaAdres.Text = PrinoNex.Services.AddressFormatter.FormatForDisplay(loadedInvoice.Sprzedawca?.Adres);
            txtBank.Text = loadedInvoice.Sprzedawca?.Bank ?? string.Empty;
            txtKonto.Text = loadedInvoice.Sprzedawca?.Konto ?? string.Empty;
            txtNabywcaNazwa.Text = loadedInvoice.Nabywca?.Nazwa ?? string.Empty;
            txtNabywcaNip.Text = loadedInvoice.Nabywca?.NIP ?? string.Empty;
            txtNabywcaAdres.Text = PrinoNex.Services.AddressFormatter.FormatForDisplay(loadedInvoice.Nabywca?.Adres);
            SetInvoiceCurrency(loadedInvoice.Waluta, loadedInvoice.KursWaluty, loadedInvoice.DataKursuWaluty, loadedInvoice.NumerTabeliKursowej);
            LoadBuyerVatStatusForNip(txtNabywcaNip.Text);
            ZaladujPozycjeKaucji(loadedInvoice);
            ZaladujDodatkoweRozliczenia(loadedInvoice);
            // The warehouse checkbox mirrors the stored sale effect only when the warehouse
            // feature is on.
            if (_warehouseEnabled) chkWarehouseEffect.IsChecked = Warehouse.GetSaleEffect(loadedInvoice.Id);
            // The editor receives the loaded line objects themselves, not copies.
            pozycje.Clear();
            foreach (var poz in loadedInvoice.Pozycje) pozycje.Add(poz);
            // The net or gross price mode is taken from the first line; an invoice with no lines
            // loads in net mode.
            UstawTrybCeny(pozycje.FirstOrDefault()?.CzyCenaBrutto == true);
            PonumerujPozycjeFaktury();
            PrzeliczSumy();
            btnGeneruj.Content = "Zapisz lokalnie";
            tabControlMain.SelectedIndex = 1;
            // The clean draft state is captured after every field and line is filled, so the
            // loaded values serve as the unmodified baseline.
            CaptureCleanDraftState();
            txtNumerFaktury.Focus();
        }

        /// <summary>
        /// Ticks the annotation checkboxes from the invoice and selects the margin-scheme item
        /// whose Tag matches exactly. If no Tag matches, the previous selection stays.
        /// </summary>
        private void UstawAdnotacjeNaFormularzu(Faktura faktura)
        {
            chkSamofakturowanie.IsChecked = faktura.Samofakturowanie;
            chkOdwrotneObciazenie.IsChecked = faktura.OdwrotneObciazenie;
            chkMechanizmPodzielonejPlatnosci.IsChecked = faktura.MechanizmPodzielonejPlatnosci;
            chkProceduraTrojstronna.IsChecked = faktura.ProceduraTrojstronnaUproszczona;
            txtPodstawaZwolnieniaVat.Text = faktura.PodstawaZwolnieniaVat;
            foreach (var item in cmbProceduraMarzy.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), faktura.ProceduraMarzy, StringComparison.Ordinal))
                {
                    cmbProceduraMarzy.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Same as UstawAdnotacjeNaFormularzu, but the values come from the default settings
        /// instead of an invoice.
        /// </summary>
        private void ZastosujDomyslneAdnotacje(PrinoNex.Models.AppSettings settings)
        {
            chkSamofakturowanie.IsChecked = settings.DefaultSelfBilling;
            chkOdwrotneObciazenie.IsChecked = settings.DefaultReverseCharge;
            chkMechanizmPodzielonejPlatnosci.IsChecked = settings.DefaultSplitPayment;
            chkProceduraTrojstronna.IsChecked = settings.DefaultTriangularSimplification;
            txtPodstawaZwolnieniaVat.Text = settings.DefaultVatExemptionBasis;
            foreach (var item in cmbProceduraMarzy.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), settings.DefaultMarginScheme, StringComparison.Ordinal))
                {
                    cmbProceduraMarzy.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Tags are compared ignoring case. An unknown code leaves the current VAT selection
        /// unchanged.
        /// </summary>
        private void WybierzStawkeVat(string kod)
        {
            foreach (var item in cmbPozycjaVat.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), kod, StringComparison.OrdinalIgnoreCase))
                {
                    cmbPozycjaVat.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Shows the exemption-basis field in three cases: the selected rate is "zw", any line's
        /// effective rate is "zw", or the field already has text. Text already entered is therefore
        /// never hidden.
        /// </summary>
        private void AktualizujPodpowiedziKsef()
        {
            if (txtPodstawaZwolnieniaVat == null)
            {
                return;
            }

            string kod = (cmbPozycjaVat?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
            bool wymagana = kod == "zw" || pozycje.Any(x => x.EfektywnyKodStawkiVat == "zw") || !string.IsNullOrWhiteSpace(txtPodstawaZwolnieniaVat.Text);
            Visibility visibility = wymagana ? Visibility.Visible : Visibility.Collapsed;
            lblPodstawaZwolnieniaVat.Visibility = visibility;
            txtPodstawaZwolnieniaVat.Visibility = visibility;
        }

        /// <summary>
        /// Copies the selected invoice into the editor as a new invoice: no Id and not in edit
        /// mode. Change tracking is suspended while the fields are filled, and the form is then
        /// marked modified.
        /// </summary>
        private void btnWystawPodobna_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item) return;
            var faktura = db.GetFakturaById(item.Id);
            AktualnaFakturaId = null;
            _trybEdycjiFaktury = false;
            _pomijajSledzenieZmian = true;
            txtMiejsceWystawienia.Text = faktura.MiejsceWystawienia;
            dtpDataWystawienia.SelectedDate = DateTime.Today;
            dtpDataWykonaniaUslugi.SelectedDate = DateTime.Today;
            UstawNastepnyNumerFaktury();
            // Keeps the original payment period in days, counted from today. For example, an
            // invoice issued on the 1st and due on the 15th gives today plus 14 days, and a
            // negative period is clamped to 0.
            dtpTerminPlatnosci.SelectedDate = DateTime.Today.AddDays(Math.Max(0, (faktura.TerminPlatnosci - faktura.DataWystawienia).Days));
            cmbRodzajPlatnosci.Text = faktura.RodzajPlatnosci;
            txtUwagi.Text = faktura.Uwagi ?? string.Empty;
            chkMetodaKasowa.IsChecked = faktura.MetodaKasowa;
            UstawAdnotacjeNaFormularzu(faktura);
            txtSprzedawcaNazwa.Text = faktura.Sprzedawca?.Nazwa ?? string.Empty;
            txtSprzedawcaNip.Text = faktura.Sprzedawca?.NIP ?? string.Empty;
            txtSprzedawcaAdres.Text = faktura.Sprzedawca?.Adres ?? string.Empty;
            txtBank.Text = faktura.Sprzedawca?.Bank ?? string.Empty;
            txtKonto.Text = faktura.Sprzedawca?.Konto ?? string.Empty;
            txtNabywcaNazwa.Text = faktura.Nabywca?.Nazwa ?? string.Empty;
            txtNabywcaNip.Text = faktura.Nabywca?.NIP ?? string.Empty;
            txtNabywcaAdres.Text = faktura.Nabywca?.Adres ?? string.Empty;
            SetInvoiceCurrency(faktura.Waluta, faktura.KursWaluty, faktura.DataKursuWaluty, faktura.NumerTabeliKursowej);
            LoadBuyerVatStatusForNip(txtNabywcaNip.Text);
            pozycje.Clear();
            // Lines are rebuilt as new objects with only the listed fields, so no line identity
            // carries over from the source invoice.
            foreach (var poz in faktura.Pozycje)
                pozycje.Add(new PozycjaFaktury { Nazwa = poz.Nazwa, JednostkaMiary = poz.JednostkaMiary, Ilosc = poz.Ilosc, CenaNetto = poz.CenaNetto, CenaBrutto = poz.CenaBrutto, TrybCeny = poz.TrybCeny, StawkaVat = poz.StawkaVat, KodStawkiVat = poz.KodStawkiVat, WarehouseProductId = poz.WarehouseProductId });
            // The warehouse effect is ticked for the copy whatever the source invoice had.
            chkWarehouseEffect.IsChecked = true;
            UstawTrybCeny(pozycje.FirstOrDefault()?.CzyCenaBrutto == true);
            PonumerujPozycjeFaktury();
            ZaladujPozycjeKaucji(faktura);
            ZaladujDodatkoweRozliczenia(faktura);
            PrzeliczSumy();
            btnGeneruj.Content = "Zapisz lokalnie";
            _pomijajSledzenieZmian = false;
            _formularzZmodyfikowany = true;
            tabControlMain.SelectedIndex = 1;
            txtNumerFaktury.Focus();
        }

        /// <summary>
        /// Opens the payment overlay for the selected list item, which is kept in _paymentInvoice.
        /// The amount box starts at the amount already paid, and the full-payment button sets it to
        /// the invoice total, so the box holds a total paid rather than an increment.
        /// </summary>
        private void btnPlatnosc_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item)
            {
                return;
            }

            _paymentInvoice = item;
            txtPaymentInvoice.Text = "Faktura " + item.Numer + " • " + item.NabywcaNazwa;
            txtPaymentTotal.Text = $"{item.RazemDoZaplaty:N2} {item.Waluta}";
            txtPaymentPaid.Text = $"{item.KwotaZaplacona:N2} {item.Waluta}";
            txtPaymentRemaining.Text = $"{item.PozostaloDoZaplaty:N2} {item.Waluta}";
            txtPaymentAmount.Text = item.KwotaZaplacona.ToString("0.00");
            txtPaymentStatus.Text = string.Empty;
            PaymentOverlay.Visibility = Visibility.Visible;
            txtPaymentAmount.Focus();
            txtPaymentAmount.SelectAll();
        }

        /// <summary>
        /// Clearing _paymentInvoice makes SetPaidInFull_Click do nothing until the overlay is
        /// opened again.
        /// </summary>
        private void ClosePaymentOverlay_Click(object sender, RoutedEventArgs e)
        {
            PaymentOverlay.Visibility = Visibility.Collapsed;
            _paymentInvoice = null;
        }

        private void SetNoPayment_Click(object sender, RoutedEventArgs e)
        {
            txtPaymentAmount.Text = "0.00";
            txtPaymentAmount.Focus();
            txtPaymentAmount.SelectAll();
        }

        /// <summary>
        /// Uses the invoice stored when the overlay opened, not the current grid selection.
        /// </summary>
        private void SetPaidInFull_Click(object sender, RoutedEventArgs e)
        {
            if (_paymentInvoice == null)
            {
                return;
            }

            txtPaymentAmount.Text = _paymentInvoice.RazemDoZaplaty.ToString("0.00");
        }
    }
}
