/*
 * Drives several modal overlays of the main window: a yes/no confirmation that callers await, the
 * update check and download flow, license activation or read-only mode, and a JPK_V7M monthly VAT
 * preview. Each overlay is a panel shown and hidden through its Visibility, and button handlers
 * read state the opening code left behind: _confirmTcs for the confirmation, _dostepnaAktualizacja
 * for the update, and _licenseReadOnly for write access. Successful activation replays the startup
 * sequence in a fixed order. A helper also compares two invoices field by field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using QRCoder;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {

/// <summary>
/// Fills the confirmation overlay's texts, colours and icon, then returns a task that
/// btnConfirmYes_Click completes with true and btnConfirmNo_Click with false. successStyle picks a
/// green scheme with a check-mark path; otherwise it is amber with a warning triangle. The accent
/// colour is shared by the bar, the icon and the confirm button.
/// </summary>
private Task<bool> PokazConfirmPopupAsync(string naglowek, string tekst, string tekstPotwierdzenia = "Potwierdź", string tekstAnulowania = "Anuluj", bool successStyle = false, bool showCancelButton = true)
{
    ConfirmPopupHeader.Text = naglowek;
    ConfirmPopupText.Text = tekst;

    btnConfirmYes.Content = tekstPotwierdzenia;
    btnConfirmNo.Content = tekstAnulowania;
    btnConfirmNo.Visibility = showCancelButton ? Visibility.Visible : Visibility.Collapsed;
    // With the cancel button collapsed, the right margin is dropped so the lone confirm button is
    // not pushed off its alignment.
    btnConfirmYes.Margin = showCancelButton ? new Thickness(0, 0, 10, 0) : new Thickness(0);

    var accentColor = successStyle
        ? System.Windows.Media.Color.FromRgb(22, 163, 74)
        : System.Windows.Media.Color.FromRgb(214, 158, 46);

    ConfirmAccentBar.Background = new SolidColorBrush(accentColor);
    ConfirmIconBorder.Background = new SolidColorBrush(successStyle
        ? System.Windows.Media.Color.FromRgb(236, 253, 245)
        : System.Windows.Media.Color.FromRgb(255, 250, 240));
    ConfirmIconPath.Fill = new SolidColorBrush(accentColor);
    ConfirmIconPath.Data = Geometry.Parse(successStyle
        ? "M9,16.17 L4.83,12 L3.41,13.41 L9,19 L21,7 L19.59,5.59 Z"
        : "M24,3 L45,43 L3,43 Z M22,15 L26,15 L26,30 L22,30 Z M22,34 L26,34 L26,38 L22,38 Z");
    btnConfirmYes.Background = new SolidColorBrush(accentColor);

    // Only one confirmation can be pending, because a new call replaces _confirmTcs without
    // completing the previous task. The awaiting caller resumes only after the button handler
    // has cleared the field, so it may open the next confirmation at once.
    _confirmTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    ConfirmOverlay.Visibility = Visibility.Visible;
    btnConfirmYes.Focus();
    return _confirmTcs.Task;
}

private void btnConfirmYes_Click(object sender, RoutedEventArgs e)
{
    ConfirmOverlay.Visibility = Visibility.Collapsed;
    // The null-conditional covers a click when no confirmation is pending, and TrySetResult does
    // not throw if the task was already completed.
    _confirmTcs?.TrySetResult(true);
    _confirmTcs = null;
}

private void btnConfirmNo_Click(object sender, RoutedEventArgs e)
{
    ConfirmOverlay.Visibility = Visibility.Collapsed;
    _confirmTcs?.TrySetResult(false);
    _confirmTcs = null;
}
/// <summary>
/// Returns true only when every listed header, seller, buyer and packaging field matches and the
/// positions match pair by pair. Any other properties do not affect the result. A null on either
/// side gives false, even when both are null.
/// </summary>
private bool CzyFakturySaTakieSame(Faktura a, Faktura b)
{
    if (a == null || b == null) return false;

    if (a.Numer != b.Numer) return false;
    if (a.DataWystawienia != b.DataWystawienia) return false;
    if (a.DataSprzedazy != b.DataSprzedazy) return false;
    if (a.MiejsceWystawienia != b.MiejsceWystawienia) return false;
    if (a.TerminPlatnosci != b.TerminPlatnosci) return false;
    if (a.RodzajPlatnosci != b.RodzajPlatnosci) return false;

    // Null-conditional access makes two missing sellers count as equal. One missing seller against
    // a seller with a non-null name counts as different.
    if (a.Sprzedawca?.Nazwa != b.Sprzedawca?.Nazwa) return false;
    if (a.Sprzedawca?.NIP != b.Sprzedawca?.NIP) return false;
    if (a.Sprzedawca?.Adres != b.Sprzedawca?.Adres) return false;
    if (a.Sprzedawca?.Bank != b.Sprzedawca?.Bank) return false;
    if (a.Sprzedawca?.Konto != b.Sprzedawca?.Konto) return false;

    if (a.Nabywca?.Nazwa != b.Nabywca?.Nazwa) return false;
    if (a.Nabywca?.NIP != b.Nabywca?.NIP) return false;
    if (a.Nabywca?.Adres != b.Nabywca?.Adres) return false;

    if (a.WartoscOpakowanWydanych != b.WartoscOpakowanWydanych) return false;
    if (a.WartoscOpakowanZwroconych != b.WartoscOpakowanZwroconych) return false;

    // Two null position lists count as equal. A single null list gives false.
    if (a.Pozycje == null || b.Pozycje == null)
        return a.Pozycje == b.Pozycje;

    if (a.Pozycje.Count != b.Pozycje.Count) return false;

    // Positions are compared by index, so the same items in a different order make the invoices
    // differ. Only Lp, name, quantity, unit, net price and VAT rate are checked.
    for (int i = 0; i < a.Pozycje.Count; i++)
    {
        var pa = a.Pozycje[i];
        var pb = b.Pozycje[i];

        if (pa.Lp != pb.Lp) return false;
        if (pa.Nazwa != pb.Nazwa) return false;
        if (pa.Ilosc != pb.Ilosc) return false;
        if (pa.JednostkaMiary != pb.JednostkaMiary) return false;
        if (pa.CenaNetto != pb.CenaNetto) return false;
        if (pa.StawkaVat != pb.StawkaVat) return false;
    }

    return true;
}
/// <summary>
/// Asks UpdateService for the latest release and shows the update overlay only when a newer version
/// exists. A null result or an equal or older version returns silently. The catch swallows every
/// exception, so a failed check shows nothing to the user.
/// </summary>
private async Task SprawdzAktualizacjeAsync()
        {
            try
            {
                var updateService = new UpdateService();
                var update = await updateService.SprawdzAktualizacjeAsync();

                if (update == null)
                    return;

                if (!UpdateService.CzyNowszaWersja(update.Version))
                    return;

                // Stored before the change list is fetched, so btnUpdateNow_Click can read the
                // release once the overlay is visible.
                _dostepnaAktualizacja = update;
                string[] changes = await updateService.PobierzZmianyOdWersjiAsync(AktualnaWersja, update);
                // Two changes "A" and "B" produce a blank line, the heading and then the lines "•
                // A" and "• B". An empty array adds nothing to the popup text.
                string changesText = changes.Length == 0
                    ? string.Empty
                    : "\n\n" + "Co zmieniło się od Twojej wersji:" + "\n" + string.Join("\n", changes.Select(x => "• " + x));

                // The UI controls are only touched inside Dispatcher.Invoke, so they are updated
                // on the window's thread whatever thread the awaits resumed on.
                Dispatcher.Invoke(() =>
                {
                    UpdatePopupHeader.Text = "Dostępna aktualizacja";
                    UpdatePopupText.Text =
                        "Dostępna jest nowa wersja aplikacji.\n\n" +
                        $"Obecna wersja: {AktualnaWersja}\n" +
                        $"Nowa wersja: {update.Version}" +
                        changesText;

                    // Resets the buttons and hides the progress bar, because btnUpdateNow_Click
                    // may have left the overlay in its downloading or error layout.
                    btnUpdateNow.Content = "Aktualizuj";
                    btnUpdateNow.IsEnabled = true;
                    btnUpdateLater.IsEnabled = true;
                    UpdateButtonsPanel.Visibility = Visibility.Visible;
                    UpdateDownloadProgressPanel.Visibility = Visibility.Collapsed;
                    UpdateDownloadProgress.IsIndeterminate = false;
                    UpdateOverlay.Visibility = Visibility.Visible;
                    btnUpdateNow.Focus();
                });
            }
            catch
            {
            }
        }

        private void btnUpdateLater_Click(object sender, RoutedEventArgs e)
        {
            UpdateOverlay.Visibility = Visibility.Collapsed;
            // Clearing the release makes a later btnUpdateNow_Click return at once, until the next
            // check stores a new one.
            _dostepnaAktualizacja = null;
        }

        /// <summary>
        /// Downloads and starts the release chosen by SprawdzAktualizacjeAsync. Both buttons are
        /// disabled first, so the handler cannot run twice at once. On a false result or an
        /// exception, the buttons come back so the user can retry or postpone.
        /// </summary>
        private async void btnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            if (_dostepnaAktualizacja == null)
                return;

            try
            {
                btnUpdateNow.IsEnabled = false;
                btnUpdateLater.IsEnabled = false;
                UpdateButtonsPanel.Visibility = Visibility.Collapsed;
                UpdatePopupHeader.Text = "Łączenie z serwerem";
                UpdatePopupText.Text =
                    "Przygotowujemy pobieranie wersji " + _dostepnaAktualizacja.Version + ".\n\n" +
                    "Nawiązywanie bezpiecznego połączenia z serwerem aktualizacji.";

                UpdateDownloadProgressPanel.Visibility = Visibility.Visible;
                UpdateDownloadProgress.IsIndeterminate = true;
                UpdateDownloadProgress.Value = 0;
                UpdateDownloadProgressText.Text = "Łączenie...";

                var updateService = new UpdateService();
                // Progress<T> captures the synchronization context of the click handler, so each
                // report runs on the UI thread and may set controls directly.
                var progress = new Progress<UpdateService.UpdateProgress>(status =>
                {
                    if (status.Phase == UpdateService.UpdatePhase.Connecting)
                    {
                        UpdatePopupHeader.Text = "Łączenie z serwerem";
                        UpdateDownloadProgress.IsIndeterminate = true;
                        UpdateDownloadProgressText.Text = "Łączenie...";
                    }
                    else if (status.Phase == UpdateService.UpdatePhase.Downloading)
                    {
                        UpdatePopupHeader.Text = "Pobieranie aktualizacji";
                        UpdatePopupText.Text =
                            "Pobieranie wersji " + _dostepnaAktualizacja.Version + "...\n\n" +
                            "Możesz obserwować postęp poniżej.";
                        UpdateDownloadProgress.IsIndeterminate = false;
                        UpdateDownloadProgress.Value = status.Percentage;
                        UpdateDownloadProgressText.Text = $"Pobrano: {status.Percentage}%";
                    }
                    else if (status.Phase == UpdateService.UpdatePhase.Verifying)
                    {
                        UpdatePopupHeader.Text = "Weryfikowanie aktualizacji";
                        UpdatePopupText.Text = "Pobieranie zakończone. Sprawdzamy poprawność i bezpieczeństwo instalatora.";
                        UpdateDownloadProgress.IsIndeterminate = true;
                        UpdateDownloadProgressText.Text = "Weryfikowanie...";
                    }
                    else
                    {
                        UpdatePopupHeader.Text = "Instalowanie aktualizacji";
                        UpdatePopupText.Text =
                            "Aktualizacja jest gotowa. Aplikacja zamknie się za około 8 sekund.\n\n" +
                            "Następnie uruchomi się ponownie. Może to potrwać kilkanaście sekund — nie uruchamiaj jej w tym czasie ręcznie.";
                        UpdateDownloadProgress.IsIndeterminate = true;
                        UpdateDownloadProgressText.Text = "Instalowanie...";
                    }
                });

                // Passes the expected SHA-256 along with the URL. A true result means the
                // installer was started, and the application then shuts itself down.
                bool started = await updateService.PobierzIUruchomAktualizacjeAsync(_dostepnaAktualizacja.DownloadUrl, _dostepnaAktualizacja.Sha256, progress);

                if (started)
                {
                    // After a 750 ms pause, the whole application shuts down.
                    await Task.Delay(750);
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    UpdateDownloadProgressPanel.Visibility = Visibility.Collapsed;
                    UpdateDownloadProgress.IsIndeterminate = false;
                    UpdatePopupHeader.Text = "Błąd aktualizacji";
                    // The service's LastError is shown when it holds text. Otherwise a generic
                    // retry message is used, and the same text goes into the crash report.
                    var updateErrorDetails = string.IsNullOrWhiteSpace(updateService.LastError)
                        ? "Nie udało się dokończyć aktualizacji. Spróbuj ponownie później."
                        : updateService.LastError;
                    UpdatePopupText.Text = "Nie udało się dokończyć aktualizacji.\n\n" + updateErrorDetails;
                    btnUpdateNow.IsEnabled = true;
                    btnUpdateLater.IsEnabled = true;
                    UpdateButtonsPanel.Visibility = Visibility.Visible;

                    // The report is not awaited, so the error overlay stays responsive. It carries
                    // the release version and the expected hash.
                    _ = CrashReporterService.ReportErrorAsync(
                        "Błąd aktualizacji aplikacji (Auto-Update)",
                        updateErrorDetails,
                        "Wersja publikacji: " + _dostepnaAktualizacja.Version + " | Oczekiwany SHA-256: " + _dostepnaAktualizacja.Sha256);
                }
            }
            catch (Exception ex)
            {
                // Restores the same error layout as the false-result branch, but shows the
                // exception message and reports the exception itself.
                UpdateDownloadProgressPanel.Visibility = Visibility.Collapsed;
                UpdateDownloadProgress.IsIndeterminate = false;
                UpdatePopupHeader.Text = "Błąd aktualizacji";
                UpdatePopupText.Text = "Nie udało się zaktualizować aplikacji.\n\n" + ex.Message;
                btnUpdateNow.IsEnabled = true;
                btnUpdateLater.IsEnabled = true;
                UpdateButtonsPanel.Visibility = Visibility.Visible;

                _ = CrashReporterService.ReportExceptionAsync(ex, "Wyjątek podczas pobierania aktualizacji");
            }
        }

        /// <summary>
        /// Trims the key and rejects an empty one before any call. The key is activated against the
        /// company NIP from the saved settings. On success the read-only and rejected flags are
        /// cleared and the startup sequence runs in order. The awaited steps (draft restore, KSeF
        /// recovery, purchase sync, update check) run one after another. An exception from any of
        /// them is also caught below and shown with the activation-error prefix.
        /// </summary>
        private async void btnLicenseActivate_Click(object sender, RoutedEventArgs e)
        {
            var key = txtLicenseKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                LicenseErrorText.Foreground = Brushes.Red;
                LicenseErrorText.Text = "Wprowadź klucz licencyjny.";
                txtLicenseKey.Focus();
                return;
            }

            try
            {
                var licenseService = new LicenseService();
                var currentSettings = PrinoNex.Models.AppSettings.Load();
                var (success, message) = await licenseService.ActivateLicenseAsync(key, currentSettings.CompanyNip);

                if (success)
                {
                    _licenseReadOnly = false;
                    _licenseValidationRejected = false;
                    LicenseErrorText.Foreground = Brushes.Green;
                    LicenseErrorText.Text = message;

                    LicenseOverlay.Visibility = Visibility.Collapsed;
                    ConfigureOptionalModules();
                    ZaladujKartoteki();
                    if (_warehouseEnabled) RefreshWarehouse();
                    ApplyLicenseAccessMode();
                    RefreshProductionDashboard();
                    CheckForOverdueInvoicesOnStartup();
                    await TryRestoreDraftAsync();
                    await RecoverPendingKsefSubmissionsOnStartupAsync();
                    await SynchronizePurchaseInvoicesInBackgroundAsync();
                    ConfigureKsefPurchaseSyncTimer();
                    await SprawdzAktualizacjeAsync();
                }
                else
                {
                    LicenseErrorText.Foreground = Brushes.Red;
                    LicenseErrorText.Text = message;
                }
            }
            catch (Exception ex)
            {
                LicenseErrorText.Foreground = Brushes.Red;
                LicenseErrorText.Text = "Błąd aktywacji licencji:\n" + ex.Message;
            }
        }

        private void PokazEkranAktywacjiLicencji(string? message = null)
        {
            txtLicenseKey.Clear();
            LicenseErrorText.Foreground = Brushes.Red;
            LicenseErrorText.Text = message ?? "Aplikacja nie posiada aktywnej licencji. Wprowadź kod aktywacyjny dla aktywnego profilu firmy.";
            LicenseOverlay.Visibility = Visibility.Visible;
            // Focus is queued at Input priority, because the text box sits inside an overlay that
            // was collapsed until the line above and cannot take focus before that change is
            // processed.
            Dispatcher.BeginInvoke(new Action(() => txtLicenseKey.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void btnLicenseCancel_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        private void btnLicenseReadOnly_Click(object sender, RoutedEventArgs e)
        {
            // Read-only is entered without any license call. ApplyLicenseAccessMode then disables
            // writing controls, and the sales tab is selected as the landing view.
            _licenseReadOnly = true;
            LicenseOverlay.Visibility = Visibility.Collapsed;
            ApplyLicenseAccessMode();
            tabControlMain.SelectedItem = tabSales;
            PokazInfoPopup(PopupType.Info, "Tryb tylko do odczytu", "Możesz przeglądać dane, podglądać dokumenty, raporty i historię magazynu. Operacje zmieniające dane są zablokowane do czasu aktywacji licencji w Ustawieniach.");
        }

        /// <summary>
        /// Enables or disables writing controls from _licenseReadOnly. The first group is set
        /// directly. The selection-dependent buttons are ANDed with their current state, so this
        /// method can switch them off but never on; when writing is allowed they keep whatever
        /// state they already had.
        /// </summary>
        private void ApplyLicenseAccessMode()
        {
            bool canWrite = !_licenseReadOnly;

            tabNewInvoice.IsEnabled = canWrite;
            btnDashboardNewInvoice.IsEnabled = canWrite;
            btnPobierzKsefSprzedaz.IsEnabled = canWrite;
            btnPobierzKsefZakupy.IsEnabled = canWrite;
            btnSyncCostsKsef.IsEnabled = canWrite;
            btnAddManualCost.IsEnabled = canWrite;
            btnDownloadNewPurchases.IsEnabled = canWrite;
            btnRefreshAllVat.IsEnabled = canWrite;

            contractorEditPanel.IsEnabled = canWrite;
            catalogEditPanel.IsEnabled = canWrite;

            // Operacje na fakturach edytujących dane pozostają zablokowane do aktywacji licencji.
            btnEdytujFakture.IsEnabled = canWrite && btnEdytujFakture.IsEnabled;
            btnUsunFakture.IsEnabled = canWrite && btnUsunFakture.IsEnabled;
            btnWystawPodobna.IsEnabled = canWrite && btnWystawPodobna.IsEnabled;
            btnPlatnosc.IsEnabled = canWrite && btnPlatnosc.IsEnabled;
            btnWiecejFaktura.IsEnabled = canWrite && btnWiecejFaktura.IsEnabled;
            btnEmailFaktura.IsEnabled = canWrite && btnEmailFaktura.IsEnabled;
            btnPaymentReminder.IsEnabled = canWrite && btnPaymentReminder.IsEnabled;
            btnWyslijZListy.IsEnabled = canWrite && btnWyslijZListy.IsEnabled;
            btnClassifyCost.IsEnabled = canWrite && btnClassifyCost.IsEnabled;
            btnApproveCostSuggestion.IsEnabled = canWrite && btnApproveCostSuggestion.IsEnabled;
            btnDeleteManualCost.IsEnabled = canWrite && btnDeleteManualCost.IsEnabled;
            btnAddCostToWarehouse.IsEnabled = canWrite && btnAddCostToWarehouse.IsEnabled;

            // These two are recomputed from the current grid selection, so they do turn back on
            // when writing is allowed and an item of the matching type is selected.
            btnWarehouseMovement.IsEnabled = canWrite && dgvWarehouse.SelectedItem is WarehouseProductSummary;
            btnInvoiceWarehouseEffect.IsEnabled = canWrite && dgvFaktury.SelectedItem is FakturaListaItem;

            // Leaving read-only mode gives back the title with the company and KSeF environment.
            if (_licenseReadOnly)
                Title = "Dukaton — tylko do odczytu";
            else
                UpdateCompanyAndEnvironmentIndicator(AppSettings.Load());
        }

        private void ShowReadOnlyNotice()
        {
            PokazInfoPopup(PopupType.Warning, "Tryb tylko do odczytu", "Ta operacja wymaga aktywnej licencji. Kod możesz wpisać w Ustawienia → Informacje → Licencja.");
        }

        /// <summary>
        /// Controls are initialised while the overlay is still hidden, so the selections set there
        /// do not trigger JpkV7MPeriod_Changed. A single explicit refresh follows once the overlay
        /// is visible.
        /// </summary>
        private void btnJpkV7M_Click(object sender, RoutedEventArgs e)
        {
            InitJpkV7MControls();
            JpkV7MOverlay.Visibility = Visibility.Visible;
            RefreshJpkV7MPreview();
        }

        /// <summary>
        /// The ItemsSource checks fill the lists only on first opening, and the null-selection
        /// checks keep a period chosen earlier when the overlay is reopened.
        /// </summary>
        private void InitJpkV7MControls()
        {
            // Miesiące
            if (cmbJpkMonth.ItemsSource == null)
            {
                var months = new List<KeyValuePair<int, string>>
                {
                    new KeyValuePair<int, string>(1,  "01 - Styczeń"),
                    new KeyValuePair<int, string>(2,  "02 - Luty"),
                    new KeyValuePair<int, string>(3,  "03 - Marzec"),
                    new KeyValuePair<int, string>(4,  "04 - Kwiecień"),
                    new KeyValuePair<int, string>(5,  "05 - Maj"),
                    new KeyValuePair<int, string>(6,  "06 - Czerwiec"),
                    new KeyValuePair<int, string>(7,  "07 - Lipiec"),
                    new KeyValuePair<int, string>(8,  "08 - Sierpień"),
                    new KeyValuePair<int, string>(9,  "09 - Wrzesień"),
                    new KeyValuePair<int, string>(10, "10 - Październik"),
                    new KeyValuePair<int, string>(11, "11 - Listopad"),
                    new KeyValuePair<int, string>(12, "12 - Grudzień")
                };
                // With Key as the value path, SelectedValue is the month number as an int, which
                // RefreshJpkV7MPreview and TryGetVatReportData pattern-match on.
                cmbJpkMonth.SelectedValuePath = "Key";
                cmbJpkMonth.DisplayMemberPath  = "Value";
                cmbJpkMonth.ItemsSource = months;
            }

            // Lata
            if (cmbJpkYear.ItemsSource == null)
            {
                int currentYear = DateTime.Today.Year;
                // For current year Y, this gives Y+1, Y, Y-1 down to Y-4, newest first. The year
                // combo holds plain ints, so it is read through SelectedItem.
                var years = Enumerable.Range(currentYear - 4, 6).Reverse().ToList();
                cmbJpkYear.ItemsSource = years;
            }

            // Ustaw domyślny okres na bieżący miesiąc i rok
            if (cmbJpkMonth.SelectedValue == null)
                cmbJpkMonth.SelectedValue = DateTime.Today.Month;

            if (cmbJpkYear.SelectedItem == null)
                cmbJpkYear.SelectedItem = DateTime.Today.Year;
        }

        private void JpkV7MPeriod_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers selection events raised during window initialisation, before
            // the overlay field is assigned.
            if (JpkV7MOverlay != null && JpkV7MOverlay.Visibility == Visibility.Visible)
                RefreshJpkV7MPreview();
        }

        private void RefreshJpkV7MPreview()
        {
            // Returns without touching the display if either period is missing or not an int.
            if (!(cmbJpkMonth.SelectedValue is int month) || !(cmbJpkYear.SelectedItem is int year))
                return;

            var culture = new CultureInfo("pl-PL");

            // --- Sprzedaż (z rejestru sprzedaży) ---
            var salesService = new SalesRegisterReportService();
            var salesSummary = salesService.GenerateSummary(year, month, db);

            txtJpkSalesCount.Text  = salesSummary.TotalInvoiceCount.ToString();
            txtJpkSalesNetto.Text  = salesSummary.TotalNetto.ToString("N2", culture) + " zł";
            txtJpkSalesVat.Text    = salesSummary.TotalVat.ToString("N2", culture) + " zł";

            // --- Zakupy (z rejestru zakupów) ---
            var jpkService = new JpkV7MService();
            var period     = new DateTime(year, month, 1);
            // This is the last day of the chosen month; for month 4 the range runs from the 1st to
            // the 30th.
            var periodEnd  = period.AddMonths(1).AddDays(-1);
            // Whatever dates GetKoszty filters on, the list is narrowed to costs whose IssueDate
            // falls in the chosen month. Only approved costs in PLN are kept, so the counts and
            // totals below cover just those.
            var purchases  = db.GetKoszty(period, periodEnd)
                               .Where(k => k.IssueDate.Year == year && k.IssueDate.Month == month)
                               .Where(PurchaseRegisterSummary.IsApproved)
                               .Where(PurchaseRegisterSummary.IsPln)
                               .ToList();

            txtJpkPurchaseCount.Text  = purchases.Count.ToString();
            txtJpkPurchaseNetto.Text  = purchases.Sum(k => k.NetAmount).ToString("N2", culture) + " zł";
            txtJpkPurchaseVat.Text    = purchases.Sum(k => k.DeductibleVat).ToString("N2", culture) + " zł";

            // --- Ostrzeżenie o kosztach do weryfikacji ---
            int unreviewedCount = jpkService.GetUnreviewedCostsCount(db, year, month);
            if (unreviewedCount > 0)
            {
                pnlJpkUnreviewedWarning.Visibility = Visibility.Visible;
                // A count of 1 uses singular Polish wording; any other positive count uses the
                // plural forms.
                txtJpkUnreviewedWarning.Text = $"⚠️ {unreviewedCount} {(unreviewedCount == 1 ? "faktura zakupowa ma" : "faktur zakupowych ma")} status \"Do sprawdzenia\" i nie {(unreviewedCount == 1 ? "zostanie uwzględniona" : "zostaną uwzględnione")} w JPK.";
            }
            else
            {
                pnlJpkUnreviewedWarning.Visibility = Visibility.Collapsed;
            }

            // --- Szacunkowa deklaracja VAT ---
            decimal vatToPay = salesSummary.TotalVat - purchases.Sum(k => k.DeductibleVat);
            // Sales VAT minus deductible purchase VAT. For example, 1000 sales VAT and 1200
            // deductible gives -200, which is shown as a surplus of 200,00 zł.
            if (vatToPay > 0)
                txtJpkDeclarationResult.Text = "Szacunkowy VAT do zapłaty: " + vatToPay.ToString("N2", culture) + " zł";
            else if (vatToPay < 0)
                txtJpkDeclarationResult.Text = "Szacunkowa nadwyżka VAT naliczonego: " + Math.Abs(vatToPay).ToString("N2", culture) + " zł";
            else
                txtJpkDeclarationResult.Text = "Zerowy wynik — brak zobowiązania podatkowego.";
        }

        private void CloseJpkV7MOverlay_Click(object sender, RoutedEventArgs e)
        {
            JpkV7MOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Settings are loaded even when the method returns false. On false, sales and purchases
        /// are null and only the warning popup is shown, so callers must check the result. The
        /// purchase summary here comes from PurchaseRegisterReportService, not from the filtering
        /// done in the preview.
        /// </summary>
        private bool TryGetVatReportData(out SalesRegisterSummary sales, out PurchaseRegisterSummary purchases, out AppSettings settings)
        {
            sales = null!;
            purchases = null!;
            settings = AppSettings.Load();
            if (!(cmbJpkMonth.SelectedValue is int month) || !(cmbJpkYear.SelectedItem is int year))
            {
                PokazInfoPopup(PopupType.Warning, "Raport VAT", "Wybierz miesiąc i rok.");
                return false;
            }
            sales = new SalesRegisterReportService().GenerateSummary(year, month, db);
            purchases = new PurchaseRegisterReportService().GenerateSummary(year, month, db);
            return true;
        }
    }
}
