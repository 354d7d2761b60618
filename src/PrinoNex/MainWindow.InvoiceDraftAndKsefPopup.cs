/*
 * Manages the invoice form's autosaved draft, the KSeF progress overlay, seller defaults, item
 * entry, and a few dashboard and overdue-invoice actions. Draft tracking works by comparing a
 * content fingerprint of BuildInvoiceDraft with _cleanDraftFingerprint, and
 * _formularzZmodyfikowany gates whether that comparison runs at all. Edits restart
 * _draftSaveTimer. SaveInvoiceDraftNow either stores the draft or deletes it, and
 * TryRestoreDraftAsync fills the form back while the _restoringDraft and _pomijajSledzenieZmian
 * flags suppress change tracking. A KSeF send keeps its CancellationTokenSource in
 * _ksefSendCancellation so the overlay's cancel button can reach it, with _ksefCancellation as the
 * fallback for other operations. Closing the window stops both KSeF timers and asks for
 * confirmation only when the fingerprint shows real unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Win32;
using MimeKit;
using Fakturki.Data;
using Fakturki.Services;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        #region Pomocnicze metody i eventy

        /// <summary>
        /// Marking the tunnelling wheel event handled means the paired bubbling MouseWheel arrives
        /// already handled, so the wheel does not scroll this viewer or its children.
        /// </summary>
        private void InvoiceScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Runs a KSeF connection test and records the outcome in the _dashboardKsef* fields. Both
        /// test buttons, on the dashboard and on the app status view, are disabled for the duration
        /// so a second test cannot start while one is in flight.
        /// </summary>
        private async void TestDashboardKsef_Click(object sender, RoutedEventArgs e)
        {
            var settings = AppSettings.Load();
            try
            {
                btnDashboardTestKsef.IsEnabled = false;
                btnAppStatusTestKsef.IsEnabled = false;
                txtDashboardKsef.Text = "Sprawdzanie połączenia…";
                txtDashboardKsef.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
                var service = new KsefApiService(settings);
                // Any exception thrown by the test counts as a failed connection, and its message
                // is kept for display.
                await service.TestConnectionAsync();
                _dashboardKsefConnected = true;
                _dashboardKsefMessage = string.Empty;
            }
            catch (Exception ex)
            {
                _dashboardKsefConnected = false;
                _dashboardKsefMessage = ex.Message;
            }
            finally
            {
                // Done in finally so that success and failure both get a check time, re-enabled
                // buttons and a dashboard refresh.
                _dashboardKsefCheckedAt = DateTime.Now;
                btnDashboardTestKsef.IsEnabled = true;
                btnAppStatusTestKsef.IsEnabled = true;
                RefreshProductionDashboard();
            }
        }

        /// <summary>
        /// Creates a manual backup of the active company. On success the dashboard is refreshed
        /// before the success popup. Any exception skips the refresh and shows its message in an
        /// error popup.
        /// </summary>
        private void CreateDashboardBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new BackupService().CreateManualBackup();
                RefreshProductionDashboard();
                PokazInfoPopup(PopupType.Success, "Backup utworzony", "Utworzono nową kopię zapasową aktywnej firmy.");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Nie udało się utworzyć backupu", ex.Message);
            }
        }

        /// <summary>
        /// Called on form edits to flag the form as modified and to restart the draft save
        /// countdown.
        /// </summary>
        private void OznaczFormularzJakoZmieniony()
        {
            // Both flags are raised while a draft is being restored, so control assignments made
            // by code are not counted as user edits.
            if (_pomijajSledzenieZmian || _restoringDraft)
            {
                return;
            }

            _formularzZmodyfikowany = true;
            // Stopping before starting restarts the interval. A burst of edits therefore yields a
            // single tick, measured from the last edit.
            _draftSaveTimer.Stop();
            _draftSaveTimer.Start();
        }

        private InvoiceDraft BuildInvoiceDraft()
        {
            // Snapshots the whole form, including the half-typed item, deposit and settlement
            // entry fields that were never added to a list. The three lists are taken with ToList,
            // so later adds or removes in the form do not change the draft's lists. MarginScheme
            // becomes an empty string when no item or tag is selected. PendingItemVat falls back
            // to "23" in the same case.
            return new InvoiceDraft
            {
                ExistingInvoiceId = AktualnaFakturaId,
                EditMode = _trybEdycjiFaktury,
                InvoiceNumber = txtNumerFaktury.Text,
                IssuePlace = txtMiejsceWystawienia.Text,
                IssueDate = dtpDataWystawienia.SelectedDate,
                SaleDate = dtpDataWykonaniaUslugi.SelectedDate,
                PaymentDueDate = dtpTerminPlatnosci.SelectedDate,
                Notes = txtUwagi.Text,
                CashAccountingMethod = chkMetodaKasowa.IsChecked == true,
                SelfBilling = chkSamofakturowanie.IsChecked == true,
                ReverseCharge = chkOdwrotneObciazenie.IsChecked == true,
                SplitPayment = chkMechanizmPodzielonejPlatnosci.IsChecked == true,
                TriangularSimplification = chkProceduraTrojstronna.IsChecked == true,
                VatExemptionBasis = txtPodstawaZwolnieniaVat.Text,
                MarginScheme = (cmbProceduraMarzy.SelectedItem as ComboBoxItem)
                    ?.Tag?.ToString() ?? "",
                PaymentMethod = cmbRodzajPlatnosci.Text,
                Currency = GetSelectedInvoiceCurrency(),
                ExchangeRate = GetInvoiceExchangeRate(),
                ExchangeRateDate = _invoiceExchangeRateDate,
                ExchangeRateTable = _invoiceExchangeRateTable,
                SellerName = txtSprzedawcaNazwa.Text,
                SellerNip = txtSprzedawcaNip.Text,
                SellerAddress = txtSprzedawcaAdres.Text,
                SellerBank = txtBank.Text,
                SellerAccount = txtKonto.Text,
                BuyerName = txtNabywcaNazwa.Text,
                BuyerNip = txtNabywcaNip.Text,
                BuyerAddress = txtNabywcaAdres.Text,
                Items = pozycje.ToList(),
                Deposits = pozycjeKaucji.ToList(),
                AdditionalSettlements = dodatkoweRozliczenia.ToList(),
                PriceMode = AktualnyTrybCeny,
                PendingItemName = txtPozycjaNazwa.Text,
                PendingItemUnit = txtPozycjaJednostka.Text,
                PendingItemQuantity = txtPozycjaIlosc.Text,
                PendingItemNetPrice = txtPozycjaCenaNetto.Text,
                PendingItemVat = (cmbPozycjaVat.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "23",
                PendingDepositOperation = cmbOpakowanieOperacja.Text,
                PendingDepositType = cmbOpakowanieRodzaj.Text,
                PendingDepositCapacity = txtOpakowaniePojemnosc.Text,
                PendingDepositQuantity = txtOpakowanieIlosc.Text,
                PendingDepositValue = txtOpakowanieKaucja.Text,
                PendingSettlementType = cmbDodatkoweRozliczenieRodzaj.Text,
                PendingSettlementReason = txtDodatkoweRozliczeniePowod.Text,
                PendingSettlementAmount = txtDodatkoweRozliczenieKwota.Text
            };
        }

        /// <summary>
        /// Content fingerprint of the current form. Callers always compare it ordinally with
        /// _cleanDraftFingerprint or with a stored draft's fingerprint.
        /// </summary>
        private string CurrentDraftFingerprint()
        {
            return InvoiceDraftService.GetContentFingerprint(BuildInvoiceDraft());
        }

        /// <summary>
        /// Both conditions must hold. If edits bring the form back to exactly the baseline content,
        /// this returns false even though the flag is set. When the flag is false, the fingerprint
        /// is not computed at all.
        /// </summary>
        private bool HasUnsavedDraftChanges()
        {
            return _formularzZmodyfikowany
                && !string.Equals(
                    CurrentDraftFingerprint(),
                    _cleanDraftFingerprint,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Makes the current content the baseline that HasUnsavedDraftChanges and
        /// TryRestoreDraftAsync compare against. It also clears the modified flag and cancels any
        /// pending debounced save.
        /// </summary>
        private void CaptureCleanDraftState()
        {
            _cleanDraftFingerprint = CurrentDraftFingerprint();
            _formularzZmodyfikowany = false;
            _draftSaveTimer.Stop();
        }

        /// <summary>
        /// Persists the draft only when the form is flagged and no restore is under way. Failures
        /// are swallowed, so draft saving never interrupts the user.
        /// </summary>
        private void SaveInvoiceDraftNow()
        {
            if (!_formularzZmodyfikowany || _restoringDraft)
            {
                return;
            }

            try
            {
                // The edits were reverted to the baseline content. The stored draft is removed
                // instead of saved, and the flag is cleared, so later calls skip straight out.
                if (!HasUnsavedDraftChanges())
                {
                    _invoiceDraftService.Delete();
                    _formularzZmodyfikowany = false;
                    return;
                }

                _invoiceDraftService.Save(BuildInvoiceDraft());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Offers to restore a stored draft for the active company. A missing draft, or one equal
        /// to the clean baseline, produces no prompt. An identical draft is deleted silently.
        /// Declining the prompt also deletes the draft.
        /// </summary>
        private async Task TryRestoreDraftAsync()
        {
            InvoiceDraft? draft = _invoiceDraftService.Load();
            if (draft == null)
            {
                return;
            }

            if (string.Equals(
                    InvoiceDraftService.GetContentFingerprint(draft),
                    _cleanDraftFingerprint,
                    StringComparison.Ordinal))
            {
                _invoiceDraftService.Delete();
                return;
            }

            bool restore = await PokazConfirmPopupAsync(
                "Przywrócić szkic faktury?",
                $"Dla firmy {CompanyManager.ActiveCompany.Name} znaleziono szkic zapisany {draft.SavedAt:dd.MM.yyyy HH:mm}.\n\nPrzywrócić go do formularza?",
                "Przywróć",
                "Anuluj");
            if (!restore)
            {
                _invoiceDraftService.Delete();
                return;
            }

            // Szkic mógł zostać utworzony z faktury, która już przeszła przez KSeF.
            // W takim przypadku odłączamy go od tego dokumentu.
            bool detachedFromKsefDocument = false;
            // When the linked invoice already has a KSeF number, the draft loses its link and edit
            // mode. The warning further down depends on detachedFromKsefDocument.
            if (draft.ExistingInvoiceId.HasValue)
            {
                try
                {
                    Faktura previousInvoice = db.GetFakturaById(draft.ExistingInvoiceId.Value);
                    if (!string.IsNullOrWhiteSpace(previousInvoice.NumerKSeF))
                    {
                        draft.ExistingInvoiceId = null;
                        draft.EditMode = false;
                        detachedFromKsefDocument = true;
                    }
                }
                catch
                {
                    // Any failure to load the linked invoice also drops the link, but silently.
                    // detachedFromKsefDocument stays false here, so no warning popup and no
                    // immediate resave follow.
                    draft.ExistingInvoiceId = null;
                    draft.EditMode = false;
                }
            }

            // Raised before any control is assigned, so OznaczFormularzJakoZmieniony returns early
            // for every change made below. They are cleared in finally, so an exception part-way
            // through cannot leave tracking switched off.
            _restoringDraft = true;
            _pomijajSledzenieZmian = true;
            try
            {
                AktualnaFakturaId = draft.ExistingInvoiceId;
                // Edit mode survives only if the draft asked for it and an invoice id is still
                // linked. A detached draft always comes back as a new invoice.
                _trybEdycjiFaktury =
                    draft.EditMode && draft.ExistingInvoiceId.HasValue;

                txtNumerFaktury.Text = draft.InvoiceNumber;
                txtMiejsceWystawienia.Text = draft.IssuePlace;
                dtpDataWystawienia.SelectedDate = draft.IssueDate;
                dtpDataWykonaniaUslugi.SelectedDate = draft.SaleDate;
                dtpTerminPlatnosci.SelectedDate = draft.PaymentDueDate;
                txtUwagi.Text = draft.Notes;
                chkMetodaKasowa.IsChecked = draft.CashAccountingMethod;
                chkSamofakturowanie.IsChecked = draft.SelfBilling;
                chkOdwrotneObciazenie.IsChecked = draft.ReverseCharge;
                chkMechanizmPodzielonejPlatnosci.IsChecked = draft.SplitPayment;
                chkProceduraTrojstronna.IsChecked = draft.TriangularSimplification;
                txtPodstawaZwolnieniaVat.Text = draft.VatExemptionBasis;
                // The margin scheme item is matched by its Tag string. If no tag matches, the
                // previous selection is left unchanged.
                foreach (ComboBoxItem marginItem in cmbProceduraMarzy.Items)
                {
                    if (string.Equals(
                            marginItem.Tag?.ToString(),
                            draft.MarginScheme,
                            StringComparison.Ordinal))
                    {
                        cmbProceduraMarzy.SelectedItem = marginItem;
                        break;
                    }
                }
                cmbRodzajPlatnosci.Text = draft.PaymentMethod;
                // The stored rate, rate date and table are handed over together with the currency,
                // so the restored form keeps the exchange rate from when the draft was saved.
                SetInvoiceCurrency(draft.Currency, draft.ExchangeRate, draft.ExchangeRateDate, draft.ExchangeRateTable);

                txtSprzedawcaNazwa.Text = draft.SellerName;
                txtSprzedawcaNip.Text = draft.SellerNip;
                // Addresses are stored raw and passed through AddressFormatter.FormatForDisplay,
                // the same formatting UstawDomyslneDaneSprzedawcy applies.
                txtSprzedawcaAdres.Text = AddressFormatter.FormatForDisplay(draft.SellerAddress);
                txtBank.Text = draft.SellerBank;
                txtKonto.Text = draft.SellerAccount;
                txtNabywcaNazwa.Text = draft.BuyerName;
                txtNabywcaNip.Text = draft.BuyerNip;
                txtNabywcaAdres.Text = AddressFormatter.FormatForDisplay(draft.BuyerAddress);

                // The existing collections are cleared and refilled rather than replaced, so
                // anything holding these instances sees the restored rows. A null list in the
                // draft just leaves the collection empty.
                pozycje.Clear();
                foreach (var item in draft.Items ?? new List<PozycjaFaktury>())
                {
                    pozycje.Add(item);
                }
                // Item numbers are recalculated after loading instead of being trusted from the
                // draft.
                PonumerujPozycjeFaktury();

                pozycjeKaucji.Clear();
                foreach (var item in draft.Deposits ?? new List<PozycjaKaucji>())
                {
                    pozycjeKaucji.Add(item);
                }

                dodatkoweRozliczenia.Clear();
                foreach (var item in draft.AdditionalSettlements ?? new List<PozycjaDodatkowegoRozliczenia>())
                {
                    dodatkoweRozliczenia.Add(item);
                }

                txtPozycjaNazwa.Text = draft.PendingItemName;
                // UstawTrybCeny receives true only for the exact string "Brutto". Any other stored
                // value, including null, selects the other mode.
                UstawTrybCeny(draft.PriceMode == "Brutto");
                txtPozycjaJednostka.Text = draft.PendingItemUnit;
                txtPozycjaIlosc.Text = draft.PendingItemQuantity;
                txtPozycjaCenaNetto.Text = draft.PendingItemNetPrice;
                // The VAT rate item is matched by Tag as with the margin scheme. If nothing
                // matches, the current selection stays.
                foreach (ComboBoxItem item in cmbPozycjaVat.Items)
                {
                    if (string.Equals(item.Tag?.ToString(), draft.PendingItemVat, StringComparison.Ordinal))
                    {
                        cmbPozycjaVat.SelectedItem = item;
                        break;
                    }
                }

                cmbOpakowanieOperacja.Text = draft.PendingDepositOperation;
                cmbOpakowanieRodzaj.Text = draft.PendingDepositType;
                txtOpakowaniePojemnosc.Text = draft.PendingDepositCapacity;
                txtOpakowanieIlosc.Text = draft.PendingDepositQuantity;
                txtOpakowanieKaucja.Text = draft.PendingDepositValue;
                cmbDodatkoweRozliczenieRodzaj.Text = draft.PendingSettlementType;
                txtDodatkoweRozliczeniePowod.Text = draft.PendingSettlementReason;
                txtDodatkoweRozliczenieKwota.Text = draft.PendingSettlementAmount;

                // Runs after every field is filled, so module visibility and totals reflect the
                // restored content. Index 1 is the tab switched to for the invoice form.
                ConfigureOptionalModules();
                PrzeliczSumy();
                btnGeneruj.Content = "Zapisz lokalnie";
                tabControlMain.SelectedIndex = 1;
                // Recomputed instead of set to true. A restored draft that differs from the
                // baseline counts as unsaved, so closing will prompt and autosave keeps it.
                _formularzZmodyfikowany = !string.Equals(
                    CurrentDraftFingerprint(),
                    _cleanDraftFingerprint,
                    StringComparison.Ordinal);
                // The service's Save is called directly because SaveInvoiceDraftNow would return
                // early while _restoringDraft is still true.
                if (detachedFromKsefDocument)
                {
                    // Szkic nie powinien dalej pamiętać relacji do wysłanego
                    // dokumentu. Po przywróceniu zapisujemy go już bez tej relacji.
                    _invoiceDraftService.Save(BuildInvoiceDraft());
                }
            }
            finally
            {
                _pomijajSledzenieZmian = false;
                _restoringDraft = false;
            }

            // Shown only after the flags are cleared and the form is fully populated.
            if (detachedFromKsefDocument)
            {
                PokazInfoPopup(
                    PopupType.Warning,
                    "Szkic odłączony od wysłanej faktury",
                    "Ten szkic był powiązany z fakturą, która ma już numer KSeF. " +
                    "Został odłączony od starego dokumentu i jest teraz traktowany jako nowa faktura. " +
                    "Sprawdź jej numer przed zapisem lub wysłaniem.");
            }
        }

        /// <summary>
        /// Decides, before a KSeF send, whether the form may keep pointing at its stored invoice,
        /// and returns false when the send must stop. An unlinked form, or a linked invoice with no
        /// KSeF number, passes unchanged. If the invoice cannot be loaded, the link is dropped
        /// silently and the send continues.
        /// </summary>
        private bool PrzygotujTozsamoscFormularzaPrzedKsef(string invoiceNumber)
        {
            if (!AktualnaFakturaId.HasValue)
            {
                return true;
            }

            // The lookup failure is swallowed, which leaves previousInvoice null. The null branch
            // below then treats the invoice as gone.
            Faktura? previousInvoice = null;
            try
            {
                previousInvoice = db.GetFakturaById(AktualnaFakturaId.Value);
            }
            catch
            {
            }

            // Lokalna zmiana dotyczy tylko faktury, która faktycznie nie istnieje w KSeF.
            if (previousInvoice != null && string.IsNullOrWhiteSpace(previousInvoice.NumerKSeF))
            {
                return true;
            }

            if (previousInvoice == null)
            {
                AktualnaFakturaId = null;
                _trybEdycjiFaktury = false;
                btnGeneruj.Content = "Zapisz lokalnie";
                return true;
            }

            // Po KSeF formularz nie może ponownie aktualizować dokumentu, który wyszedł
            // z aplikacji.
            AktualnaFakturaId = null;
            _trybEdycjiFaktury = false;
            btnGeneruj.Content = "Zapisz lokalnie";
            try
            {
                _invoiceDraftService.Save(BuildInvoiceDraft());
            }
            catch
            {
            }

            // The comparison is trimmed and case-insensitive. For example, " fv/7 " against "FV/7"
            // counts as unchanged and blocks the send. Two null numbers also count as equal.
            bool numberUnchanged = string.Equals(
                invoiceNumber?.Trim(),
                previousInvoice.Numer?.Trim(),
                StringComparison.OrdinalIgnoreCase);
            // Once the user has typed a different number, the detached form can go on as a new
            // document.
            if (!numberUnchanged)
            {
                return true;
            }

            PokazInfoPopup(
                PopupType.Warning,
                "Faktura jest już w KSeF",
                "Otwarty szkic pochodził z faktury już przyjętej przez KSeF. " +
                "Został odłączony i może zostać zapisany jako nowy dokument, ale najpierw nadaj mu nowy numer.");
            // Focus moves to the number field so the user can enter the new number this popup asks
            // for.
            txtNumerFaktury.Focus();
            return false;
        }

        /// <summary>
        /// Both KSeF timers are stopped before any check, so none fires during the close prompt;
        /// both are started again if the user stays.
        /// </summary>
        private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            _ksefPurchaseSyncTimer.Stop();
            _ksefOfflineQueueTimer.Stop();

            // This is the second pass, triggered by Close() below after the user confirmed. The
            // event is left uncancelled, so the window closes.
            if (_zamykaniePotwierdzone)
            {
                return;
            }

            // No real unsaved content exists. The stored draft is deleted and the window closes
            // without a prompt.
            if (!HasUnsavedDraftChanges())
            {
                _draftSaveTimer.Stop();
                _invoiceDraftService.Delete();
                _formularzZmodyfikowany = false;
                return;
            }

            // Cancel must be set before the await, because the window reads the event's result
            // when the handler first yields. Closing is then repeated through Close() with
            // _zamykaniePotwierdzone set.
            e.Cancel = true;
            bool closeApp = await PokazConfirmPopupAsync(
                "Niezapisane zmiany",
                "Formularz faktury zawiera niezapisane zmiany. Szkic zostanie zachowany dla aktywnej firmy. Czy zamknąć aplikację?",
                "Zamknij",
                "Anuluj");
            if (closeApp)
            {
                // The modified flag is still true here, so this stores the draft that the prompt
                // promised to keep.
                SaveInvoiceDraftNow();
                _zamykaniePotwierdzone = true;
                Close();
            }
            else
            {
                // The purchase sync timer is restarted through ConfigureKsefPurchaseSyncTimer
                // rather than a plain Start, unlike the offline queue timer.
                ConfigureKsefPurchaseSyncTimer();
                _ksefOfflineQueueTimer.Start();
            }
        }

        #endregion

        #region KSeF popup

        /// <summary>
        /// Shows the KSeF overlay and picks the header from keywords in the status text. Success
        /// keywords are checked first, then error ones, both case-sensitively. A status containing
        /// both "XML" and "❌" therefore shows as success.
        /// </summary>
        private void PokazKsefPopup(string status, bool operationCompleted = false)
        {
            txtKsefPopupStatus.Text = status;
            txtKsefPopupNumer.Text = "";

            string statusText = status.ToLowerInvariant();
            if (status.Contains("zaakceptowana") || status.Contains("Numer KSeF")
                || status.Contains("Pobrano") || status.Contains("XML"))
            {
                txtKsefPopupHeader.Text = "✅ KSeF";
                txtKsefPopupHeader.Foreground = Brushes.Green;
            }
            else if (status.Contains("odrzucona") || status.Contains("Duplikat") || status.Contains("❌"))
            {
                txtKsefPopupHeader.Text = "❌ KSeF";
                txtKsefPopupHeader.Foreground = Brushes.Red;
            }
            else if (statusText.Contains("do sprawdzenia")
                || statusText.Contains("wysyłanie zostało przerwane")
                || statusText.Contains("przerwano oczekiwanie")
                || statusText.Contains("brak połączenia")
                || statusText.Contains("nie udało się połączyć")
                || statusText.Contains("połączenie z internetem"))
            {
                txtKsefPopupHeader.Text = "⚠ KSeF";
                txtKsefPopupHeader.Foreground = Brushes.DarkOrange;
            }
            else
            {
                // Any status without a known keyword is treated as still in progress.
                txtKsefPopupHeader.Text = "...KSeF";
                txtKsefPopupHeader.Foreground = Brushes.DarkOrange;
            }

            // A finished operation shows only the OK button. An ongoing one shows the
            // indeterminate bar, and a cancel button only when there is a token source to cancel.
            if (operationCompleted)
            {
                pbKsef.Visibility = Visibility.Collapsed;
                btnKsefOk.Visibility = Visibility.Visible;
                btnKsefCancel.Visibility = Visibility.Collapsed;
            }
            else
            {
                pbKsef.IsIndeterminate = true;
                pbKsef.Visibility = Visibility.Visible;
                btnKsefOk.Visibility = Visibility.Collapsed;
                btnKsefCancel.Visibility = GetActiveKsefCancellation() != null
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                btnKsefCancel.IsEnabled = true;
                // The label tells apart an interruptible wait on a send, tracked by
                // _ksefSendCancellation, from a general operation tracked by _ksefCancellation.
                btnKsefCancel.Content = _ksefSendCancellation != null
                    ? "Przerwij oczekiwanie"
                    : "Przerwij operację";
            }

            KsefOverlay.Visibility = Visibility.Visible;
            // A synchronous Invoke of an empty action at Render priority lets queued work at that
            // priority and above run first. The overlay is therefore laid out and drawn before the
            // caller continues.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        }

        private void UkryjKsefPopup()
        {
            KsefOverlay.Visibility = Visibility.Collapsed;
        }


        /// <summary>
        /// Sends the invoice with a cancellation source published in _ksefSendCancellation, so
        /// btnKsefCancel_Click and PokazKsefPopup can see it while the send is awaited.
        /// </summary>
        private async Task<string> WyslijDoKsefZAnulowaniemAsync(KsefApiService service, long invoiceId, string invoiceNumber, string xmlPath)
        {
            using var cancellation = new CancellationTokenSource();
            _ksefSendCancellation = cancellation;
            try
            {
                return await service.WyslijFaktureKompletnaAsync(
                    invoiceId,
                    invoiceNumber,
                    xmlPath,
                    cancellation.Token);
            }
            finally
            {
                // The field is cleared only if it still holds this source, in case a later call
                // has already replaced it. This finally runs before the using declaration disposes
                // the source, so the field never points at a disposed source.
                if (ReferenceEquals(_ksefSendCancellation, cancellation))
                {
                    _ksefSendCancellation = null;
                }
            }
        }

        /// <summary>
        /// Requests cancellation of the active KSeF operation. The type of operation is read before
        /// the lookup so the message matches it. Stopping still depends on the running operation
        /// observing the token.
        /// </summary>
        private void btnKsefCancel_Click(object sender, RoutedEventArgs e)
        {
            bool waitingForExistingOperation = _ksefSendCancellation != null;
            var cancellation = GetActiveKsefCancellation();
            // A missing source or an already cancelled one makes repeated clicks do nothing.
            if (cancellation is null || cancellation.IsCancellationRequested)
            {
                return;
            }

            btnKsefCancel.IsEnabled = false;
            btnKsefCancel.Content = "Przerywanie...";
            txtKsefPopupStatus.Text = waitingForExistingOperation
                ? "Przerywanie oczekiwania…\n\nJeżeli faktura mogła już dotrzeć do KSeF, oznaczymy ją jako „Do sprawdzenia”."
                : "Przerywanie operacji…";
            cancellation.Cancel();
        }

        /// <summary>
        /// A send in progress takes priority over the general KSeF operation when both sources
        /// exist.
        /// </summary>
        private CancellationTokenSource? GetActiveKsefCancellation()
        {
            return _ksefSendCancellation ?? _ksefCancellation;
        }

        #endregion

        #region Seller defaults

        /// <summary>
        /// Fills the seller fields from the settings' Effective* values. The address goes through
        /// FormatForDisplay.
        /// </summary>
        private void UstawDomyslneDaneSprzedawcy()
        {
            AppSettings s = AppSettings.Load();

            txtSprzedawcaNazwa.Text = s.EffectiveCompanyName;
            txtSprzedawcaNip.Text = s.EffectiveCompanyNip;
            txtSprzedawcaAdres.Text = AddressFormatter.FormatForDisplay(s.EffectiveCompanyAddress);
            txtBank.Text = s.EffectiveCompanyBankName;
            txtKonto.Text = s.EffectiveCompanyBankAccount;
        }

        /// <summary>
        /// Makes the same assignments as UstawDomyslneDaneSprzedawcy, with the settings loaded
        /// again at click time.
        /// </summary>
        private void btnResetSprzedawca_Click(object sender, RoutedEventArgs e)
        {
            AppSettings s = AppSettings.Load();

            txtSprzedawcaNazwa.Text = s.EffectiveCompanyName;
            txtSprzedawcaNip.Text = s.EffectiveCompanyNip;
            txtSprzedawcaAdres.Text = AddressFormatter.FormatForDisplay(s.EffectiveCompanyAddress);
            txtBank.Text = s.EffectiveCompanyBankName;
            txtKonto.Text = s.EffectiveCompanyBankAccount;
        }

        #endregion

        #region Item editing

        /// <summary>
        /// Adds the entry-row item to the invoice. The name must be non-blank, and the quantity and
        /// price must parse as decimals in the current culture.
        /// </summary>
        private void btnDodajPozycje_Click(object sender, RoutedEventArgs e)
        {
            string selectedVatCode = (cmbPozycjaVat.SelectedItem as ComboBoxItem)
                ?.Tag?.ToString() ?? "23";

            if (string.IsNullOrWhiteSpace(txtPozycjaNazwa.Text) ||
                !decimal.TryParse(txtPozycjaIlosc.Text, out decimal ilosc) ||
                !decimal.TryParse(txtPozycjaCenaNetto.Text, out decimal cenaNetto))
            {
                PokazInfoPopup(PopupType.Error, "Błąd danych", "Uzupełnij wszystkie pola i upewnij się, że ilość, cena i VAT są liczbami.");
                return;
            }

            // Only the codes "23", "8" and "5" produce a numeric rate. Every other code gives 0,
            // while the original code is still kept in KodStawkiVat.
            decimal vatRate = selectedVatCode is "23" or "8" or "5"
                ? decimal.Parse(selectedVatCode, CultureInfo.InvariantCulture)
                : 0m;
            long? warehouseId = ResolveInvoiceWarehouseProductId();
            // The single price field is read according to the price mode, and the other price is
            // set to 0. For example, in "Brutto" mode an input of 123 gives CenaBrutto 123 and
            // CenaNetto 0. The unit falls back to "szt" only when the text box reference is null.
            var newItem = new PozycjaFaktury
            {
                Nazwa = txtPozycjaNazwa.Text,
                Ilosc = ilosc,
                JednostkaMiary = txtPozycjaJednostka?.Text ?? "szt",
                TrybCeny = AktualnyTrybCeny,
                CenaNetto = AktualnyTrybCeny == "Netto" ? cenaNetto : 0m,
                CenaBrutto = AktualnyTrybCeny == "Brutto" ? cenaNetto : 0m,
                StawkaVat = vatRate,
                KodStawkiVat = selectedVatCode,
                WarehouseProductId = warehouseId
            };

            // Renumbering and totals follow every add, and the entry fields are cleared last.
            pozycje.Add(newItem);
            PonumerujPozycjeFaktury();
            PrzeliczSumy();
            WyczyscPolaPozycji();
        }

        /// <summary>
        /// Returns null whenever the warehouse module is off. Otherwise an explicitly chosen
        /// warehouse product wins over the catalogue item selected in the name box, and with
        /// neither present the result is null.
        /// </summary>
        private long? ResolveInvoiceWarehouseProductId()
        {
            if (!_warehouseEnabled)
            {
                return null;
            }

            if (_selectedInvoiceWarehouseProductId.HasValue)
            {
                return _selectedInvoiceWarehouseProductId;
            }

            if (txtPozycjaNazwa.SelectedItem is PozycjaKatalogowa catalogItem)
            {
                return catalogItem.WarehouseProductId;
            }

            return null;
        }

        /// <summary>
        /// Removes the selected grid row after confirmation, then renumbers and recomputes totals.
        /// With no selection, a warning is shown instead.
        /// </summary>
        private async void btnUsunPozycje_Click(object sender, RoutedEventArgs e)
        {
            if (dgvPozycje.SelectedItem is PozycjaFaktury selectedItem)
            {
                bool deleteItem = await PokazConfirmPopupAsync(
                    "Usuń pozycję",
                    $"Czy na pewno chcesz usunąć pozycję:\n\n{selectedItem.Nazwa}?",
                    "Usuń",
                    "Anuluj");
                if (deleteItem)
                {
                    pozycje.Remove(selectedItem);
                    PonumerujPozycjeFaktury();
                    PrzeliczSumy();
                }
            }
            else
            {
                PokazInfoPopup(PopupType.Warning, "Brak zaznaczenia", "Zaznacz pozycję, którą chcesz usunąć.");
            }
        }
        #endregion

        /// <summary>
        /// Builds a count label with Polish plural forms. Exactly 1 takes the singular. A last
        /// digit of 2 to 4 takes the "faktury" form, except when the last two digits are 12 to 14.
        /// For example, 22 gives "faktury", while 12, 21 and 0 give "faktur".
        /// </summary>
        private static string FormatOverdueInvoiceCount(int count)
        {
            int lastTwoDigits = count % 100;
            int lastDigit = count % 10;
            string label = count == 1
                ? "faktura po terminie"
                : lastDigit >= 2 && lastDigit <= 4 && (lastTwoDigits < 12 || lastTwoDigits > 14)
                    ? "faktury po terminie"
                    : "faktur po terminie";
            return $"{count} {label}";
        }

        /// <summary>
        /// Only hides the overdue toast and leaves the filters untouched.
        /// </summary>
        private void DismissOverdueInvoices_Click(object sender, RoutedEventArgs e)
        {
            OverdueInvoicesToast.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens tab index 2 showing only overdue invoices. The text and date filters are cleared
        /// and the overdue box is ticked before OdswiezFiltrFaktur runs, so the refresh uses only
        /// that filter.
        /// </summary>
        private void OpenOverdueInvoices_Click(object sender, RoutedEventArgs e)
        {
            OverdueInvoicesToast.Visibility = Visibility.Collapsed;
            tabControlMain.SelectedIndex = 2;
            txtFiltrFaktury.Clear();
            dtpFiltrFakturyOd.SelectedDate = null;
            dtpFiltrFakturyDo.SelectedDate = null;
            chkOnlyOverdue.IsChecked = true;
            OdswiezFiltrFaktur();
        }
    }
}
