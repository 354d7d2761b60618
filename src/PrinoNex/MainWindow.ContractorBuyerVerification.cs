/*
 * Handles the outcome of the settings and company-selection dialogs, refreshes the header badge
 * for the active company and KSeF environment, and checks buyer and contractor NIPs against the
 * WhiteListService lookup. A NIP is reduced to digits, tested by ShouldAutoLookupMf on focus loss,
 * then passed to LookupCompanyFromMfAsync, which runs one lookup at a time behind an overlay. The
 * caller's callback copies the returned data into the form and caches status in the _buyer* or
 * _contractor* fields. It then saves the result through db.UpdateKontrahentVerification and
 * repaints the VAT and KRS badges. The *RiskNip and *LookupNip fields tie cached results to the
 * NIP they came from, so a changed NIP clears the badges and a repeated NIP is not looked up
 * again.
 */
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;


namespace PrinoNex
{
    public partial class MainWindow
    {
        /// <summary>
        /// The license flags are checked before the dialog result, so they take effect even when
        /// the dialog was cancelled. Deactivation wins over an activation request. After a
        /// confirmed dialog, an environment change rebuilds the whole window; any other change only
        /// reloads settings into the existing window.
        /// </summary>
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow { Owner = this };
            var result = settingsWindow.ShowDialog();

            if (settingsWindow.LicenseDeactivated)
            {
                ConfigureOptionalModules();
                PokazEkranAktywacjiLicencji("Licencja została usunięta z tego komputera. Wprowadź nowy kod aktywacyjny dla aktywnej firmy.");
                return;
            }

            if (settingsWindow.LicenseActivationRequested)
            {
                PokazEkranAktywacjiLicencji("Wprowadź kod aktywacyjny dla aktywnego profilu firmy.");
                return;
            }

            if (result == true)
            {
                if (settingsWindow.EnvironmentChanged)
                {
                    // The draft is saved first because this window and its form state are
                    // discarded. The new window is assigned to Application.Current.MainWindow
                    // before Close(), so the application's main-window reference already points at
                    // the replacement.
                    SaveInvoiceDraftNow();
                    _zamykaniePotwierdzone = true;
                    var restartedWindow = new MainWindow();
                    Application.Current.MainWindow = restartedWindow;
                    restartedWindow.Show();
                    Close();
                    return;
                }

                // The settings are loaded again so every view below is refreshed from the values
                // the dialog left behind.
                var settings = AppSettings.Load();
                txtMiejsceWystawienia.Text = settings.EffectiveIssuePlace;
                // While an existing invoice is being edited, its number is kept; a new number is
                // generated only for a new invoice.
                if (!_trybEdycjiFaktury)
                    UstawNastepnyNumerFaktury();
                UstawDomyslneDaneSprzedawcy();
                ZaladujRodzajeOpakowan(settings);
                UpdateCompanyAndEnvironmentIndicator(settings);
                ZaladujListeFaktur();
                ZaladujKartoteki();
                RefreshProductionDashboard();
                ConfigureOptionalModules();
                ModernUiThemeService.RefreshAllOpenWindows();
                ConfigureKsefPurchaseSyncTimer();
            }
        }

        /// <summary>
        /// The three elements are part of the TabControl's control template, so they are found
        /// through Template.FindName. Before the template is applied the lookups return null.
        /// ApplyTemplate is then forced and the lookup retried once; if any element is still
        /// missing, the method quietly does nothing.
        /// </summary>
        private void UpdateCompanyAndEnvironmentIndicator(AppSettings settings)
        {
            var companyText = tabControlMain.Template.FindName("txtActiveCompany", tabControlMain) as TextBlock;
            var environmentText = tabControlMain.Template.FindName("txtKsefEnvironmentBadge", tabControlMain) as TextBlock;
            var environmentBadge = tabControlMain.Template.FindName("KsefEnvironmentBadge", tabControlMain) as Border;

            if (companyText is null || environmentText is null || environmentBadge is null)
            {
                tabControlMain.ApplyTemplate();
                companyText = tabControlMain.Template.FindName("txtActiveCompany", tabControlMain) as TextBlock;
                environmentText = tabControlMain.Template.FindName("txtKsefEnvironmentBadge", tabControlMain) as TextBlock;
                environmentBadge = tabControlMain.Template.FindName("KsefEnvironmentBadge", tabControlMain) as Border;
            }

            if (companyText is null || environmentText is null || environmentBadge is null)
                return;

            // With a test company identity, the header shows the real active company followed by
            // the effective name, so both are visible.
            companyText.Text = settings.UsesTestCompanyIdentity
                ? $"{CompanyManager.ActiveCompany.Name} → {settings.EffectiveCompanyName}"
                : CompanyManager.ActiveCompany.ToString();

            // Only "Production" and "Demo" get their own label and colours; any other value,
            // including null or an unknown string, falls through to the TEST styling.
            var (label, background, foreground) = settings.KsefEnvironment switch
            {
                "Production" => ("KSeF: PRODUKCJA", Color.FromRgb(220, 252, 231), Color.FromRgb(22, 101, 52)),
                "Demo" => ("KSeF: DEMO", Color.FromRgb(219, 234, 254), Color.FromRgb(30, 64, 175)),
                _ => ("KSeF: TEST", Color.FromRgb(254, 243, 199), Color.FromRgb(146, 64, 14))
            };
            environmentText.Text = label;
            environmentBadge.Background = new SolidColorBrush(background);
            environmentText.Foreground = new SolidColorBrush(foreground);
            // The window title reuses the same environment label, so the environment is visible
            // even when the tab header is hidden.
            Title = $"Dukaton — {CompanyManager.ActiveCompany.Name} — {label}";
        }

        /// <summary>
        /// When the NIP in the box differs from the one the cached risk belongs to, both badges are
        /// reset so stale results are not shown for a new NIP. An automatic lookup follows only if
        /// ShouldAutoLookupMf allows it. _lastBuyerLookupNip is set only when the lookup succeeds,
        /// so a failed lookup is retried on the next focus loss.
        /// </summary>
        private async void BuyerNip_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var nip = NormalizeNip(txtNabywcaNip.Text);
            if (nip != _buyerRiskNip)
            {
                SetBuyerVatStatus(string.Empty, null);
                // SetBuyerRisk records the current NIP in _buyerRiskNip, so the next focus loss
                // with the same NIP does not clear the badges again.
                SetBuyerRisk(string.Empty, "NotChecked", string.Empty, null);
            }

            if (!ShouldAutoLookupMf(nip, _lastBuyerLookupNip, txtNabywcaNazwa.Text, txtNabywcaAdres.Text))
                return;

            if (await LookupCompanyFromMfAsync(nip, company =>
            {
                ApplyBuyerCompanyData(company);
                var checkedAt = DateTime.Now;
                SetBuyerVatStatus(company.VatStatus, checkedAt);
                SetBuyerRisk(company.Krs, company.KrsRiskLevel, company.KrsRiskDetails, company.KrsRiskCheckedAt);
                // The returned count is the number of saved contractor rows. The contractor lists
                // are reloaded only when an existing record was actually updated.
                if (SaveContractorVerification(company, checkedAt) > 0)
                    RefreshContractorSources();
            }))
                _lastBuyerLookupNip = nip;
        }

        /// <summary>
        /// Same flow as the buyer handler, applied to the contractor card fields. Here the save
        /// result is ignored and no lists are refreshed.
        /// </summary>
        private async void ContractorNip_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var nip = NormalizeNip(txtKartKontrahentNip.Text);
            if (nip != _contractorRiskNip)
            {
                SetContractorVatStatus(string.Empty, null);
                SetContractorRisk(string.Empty, "NotChecked", string.Empty, null);
            }

            if (!ShouldAutoLookupMf(nip, _lastContractorLookupNip, txtKartKontrahentNazwa.Text, txtKartKontrahentAdres.Text))
                return;

            if (await LookupCompanyFromMfAsync(nip, company =>
            {
                if (string.IsNullOrWhiteSpace(txtKartKontrahentNazwa.Text))
                    txtKartKontrahentNazwa.Text = company.Name;
                // The NIP field is always overwritten with the form returned by the lookup, while
                // a name the user already typed is kept.
                txtKartKontrahentNip.Text = company.Nip;
                if (string.IsNullOrWhiteSpace(txtKartKontrahentAdres.Text) ||
                    WhiteListService.IsIncompleteAddress(txtKartKontrahentAdres.Text))
                    txtKartKontrahentAdres.Text = company.Address;

                var checkedAt = DateTime.Now;
                SetContractorVatStatus(company.VatStatus, checkedAt);
                SetContractorRisk(company.Krs, company.KrsRiskLevel, company.KrsRiskDetails, company.KrsRiskCheckedAt);
                SaveContractorVerification(company, checkedAt);
            }))
                _lastContractorLookupNip = nip;
        }

        /// <summary>
        /// The manual refresh skips ShouldAutoLookupMf, so it also runs in the Test environment and
        /// for an unchanged or malformed NIP. Errors from the lookup end up in its warning popup.
        /// It does not update _lastBuyerLookupNip.
        /// </summary>
        private async void RefreshBuyerVat_Click(object sender, RoutedEventArgs e)
        {
            var nip = NormalizeNip(txtNabywcaNip.Text);
            await LookupCompanyFromMfAsync(nip, company =>
            {
                ApplyBuyerCompanyData(company);
                var checkedAt = DateTime.Now;
                SetBuyerVatStatus(company.VatStatus, checkedAt);
                SetBuyerRisk(company.Krs, company.KrsRiskLevel, company.KrsRiskDetails, company.KrsRiskCheckedAt);
                if (SaveContractorVerification(company, checkedAt) > 0)
                    RefreshContractorSources();
            });
        }

        /// <summary>
        /// A name the user typed is never replaced. An address is replaced when it is blank or when
        /// WhiteListService.IsIncompleteAddress judges it incomplete.
        /// </summary>
        private void ApplyBuyerCompanyData(WhiteListCompany company)
        {
            if (string.IsNullOrWhiteSpace(txtNabywcaNazwa.Text))
                txtNabywcaNazwa.Text = company.Name;
            txtNabywcaNip.Text = company.Nip;
            if (string.IsNullOrWhiteSpace(txtNabywcaAdres.Text) || WhiteListService.IsIncompleteAddress(txtNabywcaAdres.Text))
                txtNabywcaAdres.Text = company.Address;
        }

        /// <summary>
        /// The VAT check time is the local time taken by the caller, while the KRS check time comes
        /// from the lookup result. The return value is whatever the data layer reports for the
        /// update; callers treat a value above zero as a saved row.
        /// </summary>
        private int SaveContractorVerification(WhiteListCompany company, DateTime vatCheckedAt)
        {
            return db.UpdateKontrahentVerification(
                company.Nip,
                company.VatStatus,
                vatCheckedAt,
                company.Krs,
                company.KrsRiskLevel,
                company.KrsRiskDetails,
                company.KrsRiskCheckedAt);
        }

        /// <summary>
        /// A null status is stored as an empty string. GetVatLabel then maps it to "not checked",
        /// and the non-null value is safe for its Trim call.
        /// </summary>
        private void SetBuyerVatStatus(string status, DateTime? checkedAt)
        {
            _buyerVatStatus = status?.Trim() ?? string.Empty;
            _buyerVatStatusCheckedAt = checkedAt;
            SetVatBadge(btnBuyerVatStatus, _buyerVatStatus, checkedAt);
        }

        /// <summary>
        /// All contractors are read and compared by digits-only NIP, so "123-456-78-90" and
        /// "1234567890" match. The first match wins. With no match every argument is null, which
        /// resets both badges to the not-checked state.
        /// </summary>
        private void LoadBuyerVatStatusForNip(string nip)
        {
            var normalized = NormalizeNip(nip);
            var buyer = db.GetKontrahenci().FirstOrDefault(x => NormalizeNip(x.NIP) == normalized);
            SetBuyerVatStatus(buyer?.VatStatus, buyer?.VatStatusCheckedAt);
            SetBuyerRisk(buyer?.KrsNumber, buyer?.KrsRiskLevel, buyer?.KrsRiskDetails, buyer?.KrsRiskCheckedAt);
        }

        /// <summary>
        /// The contractor badge is a Border and a TextBlock rather than a button, so its tooltip
        /// has no click hint, unlike SetVatBadge.
        /// </summary>
        private void SetContractorVatStatus(string status, DateTime? checkedAt)
        {
            _contractorVatStatus = status?.Trim() ?? string.Empty;
            _contractorVatStatusCheckedAt = checkedAt;
            var label = GetVatLabel(_contractorVatStatus);

            txtContractorVatStatus.Text = label;

            var (background, foreground) = GetVatColors(_contractorVatStatus);

            ContractorVatBadge.Background = background;
            txtContractorVatStatus.Foreground = foreground;
            ContractorVatBadge.ToolTip =
                checkedAt.HasValue
                    ? $"Status sprawdzony: {checkedAt.Value:dd.MM.yyyy HH:mm}"
                    : "Status VAT nie został jeszcze sprawdzony.";
        }

        private static void SetVatBadge(Button badge, string status, DateTime? checkedAt)
        {
            badge.Content = GetVatLabel(status);
            var (background, foreground) = GetVatColors(status);
            badge.Background = background;
            badge.Foreground = foreground;
            badge.ToolTip = checkedAt.HasValue
                ? $"Status sprawdzony: {checkedAt.Value:dd.MM.yyyy HH:mm}. Kliknij, aby odświeżyć."
                : "Status VAT nie został jeszcze sprawdzony. Kliknij, aby sprawdzić.";
        }

        /// <summary>
        /// A blank level is stored as "NotChecked". _buyerRiskNip is taken from the text box at
        /// call time; this is the value the focus handler compares against. The badge is shown only
        /// when the box holds exactly ten digits, e.g. "123-456-32-18" gives "1234563218", which
        /// has length 10.
        /// </summary>
        private void SetBuyerRisk(string krs, string level, string details, DateTime? checkedAt)
        {
            _buyerKrsNumber = krs?.Trim() ?? string.Empty;
            _buyerKrsRiskLevel = string.IsNullOrWhiteSpace(level) ? "NotChecked" : level;
            _buyerKrsRiskDetails = details?.Trim() ?? string.Empty;
            _buyerKrsRiskCheckedAt = checkedAt;
            _buyerRiskNip = NormalizeNip(txtNabywcaNip.Text);
            SetRiskBadge(btnBuyerRisk, _buyerKrsRiskLevel, checkedAt, NormalizeNip(txtNabywcaNip.Text).Length == 10);
        }

        /// <summary>
        /// Contractor-card counterpart of SetBuyerRisk, with the same level defaulting, NIP
        /// recording and ten-digit visibility rule.
        /// </summary>
        private void SetContractorRisk(string krs, string level, string details, DateTime? checkedAt)
        {
            _contractorKrsNumber = krs?.Trim() ?? string.Empty;
            _contractorKrsRiskLevel = string.IsNullOrWhiteSpace(level) ? "NotChecked" : level;
            _contractorKrsRiskDetails = details?.Trim() ?? string.Empty;
            _contractorKrsRiskCheckedAt = checkedAt;
            _contractorRiskNip = NormalizeNip(txtKartKontrahentNip.Text);
            SetRiskBadge(btnContractorRisk, _contractorKrsRiskLevel, checkedAt, NormalizeNip(txtKartKontrahentNip.Text).Length == 10);
        }

        /// <summary>
        /// Levels without their own case, including "NotChecked", get the default label and the
        /// last colour pair. "OutsideKrs" has its own label but no colour case, so it also gets the
        /// default colours.
        /// </summary>
        private static void SetRiskBadge(Button badge, string level, DateTime? checkedAt, bool hasValidNip)
        {
            badge.Visibility = hasValidNip ? Visibility.Visible : Visibility.Collapsed;
            badge.Content = level switch
            {
                "Clear" => "Ocena: brak ostrzeżeń",
                "Attention" => "Ocena: wymaga uwagi",
                "High" => "Ocena: wysokie ryzyko",
                "OutsideKrs" => "Ocena: poza KRS",
                _ => "Ocena: nie sprawdzono"
            };

            var (background, foreground) = level switch
            {
                "Clear" => (new SolidColorBrush(Color.FromRgb(220, 252, 231)), new SolidColorBrush(Color.FromRgb(22, 101, 52))),
                "Attention" => (new SolidColorBrush(Color.FromRgb(254, 243, 199)), new SolidColorBrush(Color.FromRgb(146, 64, 14))),
                "High" => (new SolidColorBrush(Color.FromRgb(254, 226, 226)), new SolidColorBrush(Color.FromRgb(153, 27, 27))),
                _ => (new SolidColorBrush(Color.FromRgb(226, 232, 240)), new SolidColorBrush(Color.FromRgb(71, 85, 105)))
            };

            badge.Background = background;
            badge.Foreground = foreground;
            badge.ToolTip = checkedAt.HasValue
                ? $"Ocena KRS z {checkedAt.Value:dd.MM.yyyy HH:mm}. Kliknij, aby zobaczyć szczegóły."
                : "Kliknij, aby dowiedzieć się, co oznacza ta ocena.";
        }

        /// <summary>
        /// Uses the values cached by the last SetBuyerRisk call, not a new lookup.
        /// </summary>
        private void BuyerRiskBadge_Click(object sender, RoutedEventArgs e)
            => ShowRiskDetails(_buyerKrsNumber, _buyerKrsRiskLevel, _buyerKrsRiskDetails, _buyerKrsRiskCheckedAt);

        /// <summary>
        /// When the clicked element's DataContext is a KartotekaKontrahenta, that record's stored
        /// KRS data is shown. Otherwise the values cached for the contractor card are used.
        /// </summary>
        private void ContractorRiskBadge_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is KartotekaKontrahenta contractor)
                ShowRiskDetails(contractor.KrsNumber, contractor.KrsRiskLevel, contractor.KrsRiskDetails, contractor.KrsRiskCheckedAt);
            else
                ShowRiskDetails(_contractorKrsNumber, _contractorKrsRiskLevel, _contractorKrsRiskDetails, _contractorKrsRiskCheckedAt);
        }

        /// <summary>
        /// The popup text is built in a fixed order: level text, then an optional KRS line, then an
        /// optional check time, then the colour legend and a closing disclaimer.
        /// </summary>
        private void ShowRiskDetails(string krs, string level, string details, DateTime? checkedAt)
        {
            var normalizedLevel = string.IsNullOrWhiteSpace(level) ? "NotChecked" : level;
            var checkedText = checkedAt.HasValue ? $"\nSprawdzono: {checkedAt.Value:dd.MM.yyyy HH:mm}." : string.Empty;
            var krsText = string.IsNullOrWhiteSpace(krs) ? string.Empty : $"\nKRS: {krs}.";
            const string legend =
                "\n\nZielony — brak rozpoznanych wpisów ostrzegawczych." +
                "\nPomarańczowy — wpis wymaga uwagi." +
                "\nCzerwony — likwidacja, upadłość, restrukturyzacja lub podobny poważny wpis.";

            // Only "Attention" and "High" show the stored details, and only when they are
            // non-blank; every other level ignores the details.
            var (type, title, body) = normalizedLevel switch
            {
                "Clear" => (PopupType.Success, "Brak ostrzeżeń w KRS", "W aktualnym odpisie KRS nie znaleziono rozpoznanych wpisów ostrzegawczych."),
                "Attention" => (PopupType.Warning, "Kontrahent wymaga uwagi", string.IsNullOrWhiteSpace(details) ? "KRS zawiera wpis wymagający dodatkowego sprawdzenia." : details),
                "High" => (PopupType.Warning, "Wysokie ryzyko w KRS", string.IsNullOrWhiteSpace(details) ? "KRS zawiera poważny wpis dotyczący sytuacji podmiotu." : details),
                "OutsideKrs" => (PopupType.Info, "Podmiot poza KRS", "Biała Lista nie zwróciła numeru KRS. Tak bywa m.in. przy jednoosobowych działalnościach. Nie jest to ocena pozytywna ani negatywna."),
                _ => (PopupType.Info, "Ocena nie została wykonana", "Dane KRS nie zostały jeszcze sprawdzone. Kliknij chmurkę VAT albo użyj odświeżania w kartotece kontrahentów.")
            };

            PokazInfoPopup(type, title, body + krsText + checkedText + legend + "\n\nOcena jest wskazówką opartą na aktualnym KRS, a nie pełną historią zadłużenia ani gwarancją płatności.");
        }

        /// <summary>
        /// The status is trimmed and lowercased with invariant rules before matching, so "Czynny "
        /// selects the same label as "czynny". Anything unrecognised, including an empty string,
        /// reads as not checked. A null status would throw, so callers pass a non-null value.
        /// </summary>
        private static string GetVatLabel(string status)
            => status.Trim().ToLowerInvariant() switch
            {
                "czynny" => "VAT: czynny",
                "zwolniony" => "VAT: zwolniony",
                "niezarejestrowany" => "VAT: niezarejestrowany",
                "wykreślony" => "VAT: wykreślony",
                _ => "VAT: nie sprawdzono"
            };

        /// <summary>
        /// Uses the same keys as GetVatLabel. "niezarejestrowany" and "wykreślony" share one colour
        /// pair, and every unknown status gets the last pair.
        /// </summary>
        private static (Brush Background, Brush Foreground) GetVatColors(string status)
        {
            return status.Trim().ToLowerInvariant() switch
            {
                "czynny" => (new SolidColorBrush(Color.FromRgb(220, 252, 231)), new SolidColorBrush(Color.FromRgb(22, 101, 52))),
                "zwolniony" => (new SolidColorBrush(Color.FromRgb(254, 243, 199)), new SolidColorBrush(Color.FromRgb(146, 64, 14))),
                "niezarejestrowany" or "wykreślony" => (new SolidColorBrush(Color.FromRgb(254, 226, 226)), new SolidColorBrush(Color.FromRgb(153, 27, 27))),
                _ => (new SolidColorBrush(Color.FromRgb(226, 232, 240)), new SolidColorBrush(Color.FromRgb(71, 85, 105)))
            };
        }

        /// <summary>
        /// Keeps only characters for which char.IsDigit is true and turns null into an empty
        /// string. For example, "PL 123-456-78-90" becomes "1234567890".
        /// </summary>
        private static string NormalizeNip(string nip) => new((nip ?? string.Empty).Where(char.IsDigit).ToArray());
        /// <summary>
        /// All conditions must hold: exactly ten digits, a NIP different from the last successful
        /// lookup, an environment other than "Test", and a name or address that is blank or
        /// incomplete. A fully filled form is therefore never overwritten automatically. Settings
        /// are loaded on every call.
        /// </summary>
        private bool ShouldAutoLookupMf(string nip, string lastNip, string name, string address)
            => nip.Length == 10
               && nip != lastNip
               && AppSettings.Load().KsefEnvironment != "Test"
               && (string.IsNullOrWhiteSpace(name)
                   || string.IsNullOrWhiteSpace(address)
                   || WhiteListService.IsIncompleteAddress(address));

        /// <summary>
        /// Returns true only when the lookup, the apply callback and the popup all complete. The
        /// in-progress check comes before the try, so a rejected second call leaves the flag and
        /// overlay as they are and shows no message.
        /// </summary>
        private async Task<bool> LookupCompanyFromMfAsync(
            string nip,
            Action<WhiteListCompany> apply)
        {
            if (_mfLookupInProgress)
                return false;

            try
            {
                _mfLookupInProgress = true;
                Mouse.OverrideCursor = Cursors.Wait;
                MfLookupOverlay.Visibility = Visibility.Visible;
                // Yielding at Render priority lets the overlay and wait cursor be drawn before the
                // lookup starts.
                await Dispatcher.Yield(DispatcherPriority.Render);

                var settings = AppSettings.Load();
                var service = new WhiteListService();
                var company = await service.FindByNipAsync(nip, settings.KsefEnvironment, useCache: true);
                // apply runs on the UI thread after the await, before the summary popup. An
                // exception thrown by the callback is caught below just like a lookup failure.
                apply(company);
                var vat = string.IsNullOrWhiteSpace(company.VatStatus)
                    ? "brak informacji"
                    : company.VatStatus;
                // A GUS failure decides the title before KRS does. For example, a failed GUS
                // lookup with KRS data applied still gets the GUS title.
                var title = company.GusLookupFailed
                    ? "Sprawdzono VAT, ale GUS nie zwrócił danych"
                    : company.KrsDataApplied
                        ? "Sprawdzono dane firmy, VAT i KRS"
                        : "Sprawdzono dane firmy i VAT";
                // The first line depends on GUS: its data, a retry hint after a failure, or
                // nothing. The VAT line always follows, then one KRS line; an unrecognised or
                // missing risk level is reported as a failed check.
                var details =
                    (company.GusDataApplied
                        ? $"Nazwa, REGON {company.Regon} i adres pochodzą z GUS BIR.\n"
                        : company.GusLookupFailed
                            ? "GUS chwilowo nie zwrócił nazwy i adresu. Możesz spróbować ponownie, klikając status VAT.\n"
                            : string.Empty) +
                    $"Status VAT: {vat}." +
                    (company.KrsRiskLevel switch
                    {
                        "Clear" => "\nOcena KRS: brak rozpoznanych wpisów ostrzegawczych.",
                        "Attention" => "\nOcena KRS: wymaga uwagi — kliknij chmurkę Ocena, aby zobaczyć szczegóły.",
                        "High" => "\nOcena KRS: wysokie ryzyko — kliknij chmurkę Ocena, aby zobaczyć szczegóły.",
                        "OutsideKrs" => "\nOcena KRS: podmiot poza KRS.",
                        _ => "\nOcena KRS: nie udało się sprawdzić."
                    });
                // The popup is a warning only for a GUS failure or a KRS level of "Attention" or
                // "High". An unchecked KRS level still gives a success popup.
                var popupType = company.GusLookupFailed ||
                                company.KrsRiskLevel is "Attention" or "High"
                    ? PopupType.Warning
                    : PopupType.Success;

                PokazInfoPopup(popupType, title, details);
                return true;
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Nie udało się pobrać danych firmy", ex.Message);
                // Returning false makes the focus handlers leave their last-lookup NIP unchanged,
                // so the same NIP is tried again automatically.
                return false;
            }
            finally
            {
                // The finally block clears the overlay, cursor and flag on both success and
                // failure, so a later lookup is not blocked.
                MfLookupOverlay.Visibility = Visibility.Collapsed;
                Mouse.OverrideCursor = null;
                _mfLookupInProgress = false;
            }
        }
        /// <summary>
        /// Confirmation is asked only when the form has unsaved changes. After the company dialog
        /// is confirmed, the window is rebuilt the same way as after an environment change. No
        /// draft is saved here, because the user has already agreed to lose unsaved changes.
        /// </summary>
        private async void BtnChangeCompany_Click(object sender, RoutedEventArgs e)
        {
            if (_formularzZmodyfikowany && !await PokazConfirmPopupAsync(
                "Zmiana firmy",
                "Niezapisane zmiany formularza zostaną utracone. Zmienić firmę?",
                "Zmień",
                "Anuluj",
                false,
                true))
                return;

            var dialog = new CompanySelectionWindow { Owner = this };
            if (dialog.ShowDialog() != true) return;

            _zamykaniePotwierdzone = true;
            var restartedWindow = new MainWindow();
            Application.Current.MainWindow = restartedWindow;
            restartedWindow.Show();
            Close();
        }
    }
}
