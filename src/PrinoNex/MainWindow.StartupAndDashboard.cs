/*
 * Startup and dashboard part of the main window. The constructor sets the invoice form's defaults,
 * binds the item collections to their grids and loads the lists. It then attaches change tracking
 * and starts the draft, KSeF purchase-sync and offline-queue timers. The Loaded handler first
 * validates the licence online; it only loads data, restores a draft, drains the KSeF queue and
 * checks for updates when that check passes. RefreshProductionDashboard builds a summary from
 * settings and the database and writes it both to the dashboard tab and to the app-status overlay.
 * The cached KSeF connection result it shows is cleared whenever the configured environment
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using MailKit.Net.Smtp;
using MimeKit;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Invoice lines bound to dgvPozycje; adding, removing or replacing lines marks the form
        /// changed and recomputes the KSeF hints.
        /// </summary>
        private ObservableCollection<PozycjaFaktury> pozycje = new ObservableCollection<PozycjaFaktury>();
        /// <summary>
        /// Deposit (packaging) lines bound to dgvOpakowania; collection changes mark the form
        /// changed.
        /// </summary>
        private readonly ObservableCollection<PozycjaKaucji> pozycjeKaucji = new ObservableCollection<PozycjaKaucji>();
        /// <summary>
        /// Additional settlement lines bound to dgvDodatkoweRozliczenia; collection changes mark
        /// the form changed.
        /// </summary>
        private readonly ObservableCollection<PozycjaDodatkowegoRozliczenia> dodatkoweRozliczenia = new ObservableCollection<PozycjaDodatkowegoRozliczenia>();
        /// <summary>
        /// Database used here for the dashboard summary and the overdue-invoice check.
        /// </summary>
        private readonly Fakturki.Data.Database db = new Fakturki.Data.Database();
        private string _lastBuyerLookupNip = string.Empty;
        private string _lastContractorLookupNip = string.Empty;
        private string _buyerVatStatus = string.Empty;
        private string _buyerKrsNumber = string.Empty;
        private string _buyerKrsRiskLevel = "NotChecked";
        private string _buyerKrsRiskDetails = string.Empty;
        private string _buyerRiskNip = string.Empty;
        private string _contractorVatStatus = string.Empty;
        private string _contractorKrsNumber = string.Empty;
        private string _contractorKrsRiskLevel = "NotChecked";
        private string _contractorKrsRiskDetails = string.Empty;
        private string _contractorRiskNip = string.Empty;
        /// <summary>
        /// Text of the last failed KSeF connection test; appended to the dashboard status and
        /// inserted as the first warning.
        /// </summary>
        private string _dashboardKsefMessage = string.Empty;
        /// <summary>
        /// Environment the cached connection result belongs to; it starts empty, so the first
        /// refresh with any configured environment resets the cached result.
        /// </summary>
        private string _dashboardKsefEnvironment = string.Empty;

        /// <summary>
        /// No interval is set here; ConfigureKsefPurchaseSyncTimer runs only after a successful
        /// online licence check.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _ksefPurchaseSyncTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Retries the offline KSeF queue every two minutes; it is started in the constructor, so
        /// it runs whatever the licence check's outcome.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _ksefOfflineQueueTimer = new System.Windows.Threading.DispatcherTimer();
        private readonly InvoiceDraftService _invoiceDraftService = new InvoiceDraftService();
        private readonly NbpExchangeRateService _nbpExchangeRateService = new NbpExchangeRateService();
        private string _invoiceExchangeRateTable = string.Empty;
        /// <summary>
        /// One-shot save timer: its tick stops it before saving, so each start produces at most one
        /// save one second later.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _draftSaveTimer = new System.Windows.Threading.DispatcherTimer();
        private string _cleanDraftFingerprint = string.Empty;
        private string _emailAttachmentPath = string.Empty;
        private string _emailMessageType = "Faktura";
        private IReadOnlyList<HelpTopic> _helpTopics = Array.Empty<HelpTopic>();
        private DateTime _lastLicenseRefreshAt = DateTime.MinValue;
        private List<PozycjaKatalogowa> _invoiceCatalogItems = new List<PozycjaKatalogowa>();

        public MainWindow()
        {
            InitializeComponent();
            // Setting Language makes the grids' bindings format numbers and dates in the display
            // culture instead of WPF's default en-US.
            dgvOpakowania.Language = System.Windows.Markup.XmlLanguage.GetLanguage(DisplayCulture.IetfLanguageTag);
            dgvDodatkoweRozliczenia.Language = System.Windows.Markup.XmlLanguage.GetLanguage(DisplayCulture.IetfLanguageTag);
            DocumentStorageMigrationService.TryCleanupPendingFolder();

            // A failing automatic backup must not stop the window from opening, so every exception
            // is swallowed.
            try { new BackupService().CreateAutomaticBackup(); } catch { }

            var licenseService = new PrinoNex.Services.LicenseService();
            // The local activation check decides the overlay before the asynchronous online
            // validation in Loaded runs.
            LicenseOverlay.Visibility = licenseService.IsLicenseActivated() ? Visibility.Collapsed : Visibility.Visible;

            // Called here with the local state and again in Loaded once the online result sets
            // _licenseValidationRejected.
            ConfigureOptionalModules();
            PreviewKeyDown += MainWindow_KeyDown;
            Activated += MainWindow_Activated;
            // Startup work that needs the window shown or network access runs here in a fixed,
            // awaited order.
            Loaded += async (s, e) =>
            {
                UpdateService.PotwierdzPoprawnyStart();

                // A non-null value is the message from the last failed update; it is shown as an
                // error popup.
                string? bladAktualizacji = UpdateService.PobierzBladOstatniejAktualizacji();
                if (bladAktualizacji != null)
                {
                    PokazInfoPopup(
                        PopupType.Error,
                        "Aktualizacja nie powiodła się",
                        bladAktualizacji);
                }

                var licenseService = new PrinoNex.Services.LicenseService();
                var currentSettings = PrinoNex.Models.AppSettings.Load();
                // Online validation uses the company NIP from the stored settings.
                bool isValid = await licenseService.ValidateOnlineAsync(currentSettings.CompanyNip);

                if (!isValid)
                {
                    // On rejection the modules are reconfigured and the activation screen is
                    // shown, and the return skips all data loading and KSeF work below.
                    _licenseValidationRejected = true;
                    ConfigureOptionalModules();
                    PokazEkranAktywacjiLicencji(null);
                    return;
                }

                _licenseValidationRejected = false;
                ConfigureOptionalModules();

                // Reloads the directories after the modules have been reconfigured for the
                // validated licence.
                ZaladujKartoteki();
                if (_warehouseEnabled)
                {
                    RefreshWarehouse();
                }

                RefreshProductionDashboard();
                CheckForOverdueInvoicesOnStartup();
                // The draft is restored before any KSeF queue work or purchase sync, so the form
                // is ready while the slower network steps run.
                await TryRestoreDraftAsync();
                await ProcessOfflineKsefQueueAsync(true);
                await RecoverPendingKsefSubmissionsOnStartupAsync();
                // One sync runs right away; the timer only takes over from the following tick.
                await SynchronizePurchaseInvoicesInBackgroundAsync();
                ConfigureKsefPurchaseSyncTimer();
                // The update check runs last so it never delays the data the user needs first.
                await SprawdzAktualizacjeAsync();
            };

            dtpKsefOd.SelectedDate = DateTime.Today;
            dtpKsefDo.SelectedDate = DateTime.Today;
            // Costs filter starts at the first day of the current month; for example, on the 17th
            // the range covers the 1st through the 17th.
            dtpCostsFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtpCostsTo.SelectedDate = DateTime.Today;
            cmbRodzajPlatnosci.Items.Clear();
            cmbRodzajPlatnosci.Items.Add("Przelew");
            cmbRodzajPlatnosci.Items.Add("Gotówka");
            cmbRodzajPlatnosci.Items.Add("Karta");
            // Index 0 selects "Przelew" as the default payment method.
            cmbRodzajPlatnosci.SelectedIndex = 0;

            // Settings are loaded once and reused for every header default below.
            var settings = AppSettings.Load();
            UpdateCompanyAndEnvironmentIndicator(settings);
            ZaladujRodzajeOpakowan(settings);

            // Pre-populate invoice header from stored company settings
            txtMiejsceWystawienia.Text = settings.EffectiveIssuePlace;
            dtpDataWystawienia.SelectedDate = DateTime.Today;
            dtpDataWykonaniaUslugi.SelectedDate = DateTime.Today;
            // Default payment term is seven days after today.
            dtpTerminPlatnosci.SelectedDate = DateTime.Today.AddDays(7);
            txtUwagi.Text = settings.DefaultInvoiceNotes;
            chkMetodaKasowa.IsChecked = settings.DefaultCashAccountingMethod;
            ZastosujDomyslneAdnotacje(settings);
            UstawDomyslneDaneSprzedawcy();

            // Grid columns are configured before ItemsSource is assigned.
            KonfigurujGrid();
            KonfigurujGridFaktur();
            dgvPozycje.ItemsSource = pozycje;
            dgvOpakowania.ItemsSource = pozycjeKaucji;
            dgvDodatkoweRozliczenia.ItemsSource = dodatkoweRozliczenia;

            ZaladujListeFaktur();
            RefreshPackagingNotes();
            ZaladujKartoteki();
            LoadCosts();
            // Depends on _warehouseEnabled as set by the ConfigureOptionalModules call above.
            if (_warehouseEnabled)
            {
                RefreshWarehouse();
            }
            // The number and all defaults are set before the clean state is captured and before
            // change tracking is attached, so filling the form here does not count as an edit.
            UstawNastepnyNumerFaktury();
            CaptureCleanDraftState();
            PodlaczSledzenieZmianFormularza();
            _draftSaveTimer.Interval = TimeSpan.FromSeconds(1);
            _draftSaveTimer.Tick += (_, _) =>
            {
                // Stopping first keeps the tick from repeating while the save runs.
                _draftSaveTimer.Stop();
                SaveInvoiceDraftNow();
            };

            _ksefPurchaseSyncTimer.Tick += async (_, _) =>
            {
                await SynchronizePurchaseInvoicesInBackgroundAsync();
            };

            // Passes true, the same argument Loaded uses for its first pass over the queue.
            _ksefOfflineQueueTimer.Interval = TimeSpan.FromMinutes(2);
            _ksefOfflineQueueTimer.Tick += async (_, _) =>
            {
                await ProcessOfflineKsefQueueAsync(true);
            };
            _ksefOfflineQueueTimer.Start();

            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Attaches handlers so that any edit on the invoice form marks it changed; the VAT-related
        /// controls also refresh the KSeF hints. Calling it twice would attach every handler twice.
        /// </summary>
        private void PodlaczSledzenieZmianFormularza()
        {
            foreach (var textBox in new[]
            {
                txtNumerFaktury, txtMiejsceWystawienia, txtSprzedawcaNazwa, txtSprzedawcaNip,
                txtSprzedawcaAdres, txtBank, txtKonto, txtNabywcaNazwa, txtNabywcaNip,
                txtNabywcaAdres, txtPozycjaJednostka, txtPozycjaIlosc, txtPozycjaCenaNetto,
                txtOpakowaniePojemnosc, txtOpakowanieIlosc, txtOpakowanieKaucja,
                txtPodstawaZwolnieniaVat,
                txtDodatkoweRozliczeniePowod, txtDodatkoweRozliczenieKwota
            })
            {
                // Product name is not in this list; its box has its own handler below.
                textBox.TextChanged += (_, _) => OznaczFormularzJakoZmieniony();
            }

            txtInvoiceExchangeRate.TextChanged += (_, _) => OznaczFormularzJakoZmieniony();
            // This box is also in the list above, so an edit both marks the form changed and
            // refreshes the KSeF hints.
            txtPodstawaZwolnieniaVat.TextChanged += (_, _) => AktualizujPodpowiedziKsef();
            // Routed-event registration for the product-name box; it does not call
            // OznaczFormularzJakoZmieniony itself.
            txtPozycjaNazwa.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(InvoiceProductName_TextChanged));

            dtpDataWystawienia.SelectedDateChanged += (_, _) => OznaczFormularzJakoZmieniony();
            dtpDataWykonaniaUslugi.SelectedDateChanged += (_, _) => OznaczFormularzJakoZmieniony();
            dtpTerminPlatnosci.SelectedDateChanged += (_, _) => OznaczFormularzJakoZmieniony();
            txtUwagi.TextChanged += (_, _) => OznaczFormularzJakoZmieniony();
            cmbRodzajPlatnosci.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            cmbInvoiceCurrency.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            chkMetodaKasowa.Checked += (_, _) => OznaczFormularzJakoZmieniony();
            chkMetodaKasowa.Unchecked += (_, _) => OznaczFormularzJakoZmieniony();
            // Each of these four annotation boxes marks the form changed and refreshes the KSeF
            // hints on both check and uncheck.
            foreach (var checkBox in new[]
            {
                chkSamofakturowanie, chkOdwrotneObciazenie, chkMechanizmPodzielonejPlatnosci,
                chkProceduraTrojstronna
            })
            {
                checkBox.Checked += (_, _) => OznaczFormularzJakoZmieniony();
                checkBox.Unchecked += (_, _) => OznaczFormularzJakoZmieniony();
                checkBox.Checked += (_, _) => AktualizujPodpowiedziKsef();
                checkBox.Unchecked += (_, _) => AktualizujPodpowiedziKsef();
            }
            cmbProceduraMarzy.SelectionChanged += (_, _) =>
            {
                OznaczFormularzJakoZmieniony();
                AktualizujPodpowiedziKsef();
            };
            cmbPozycjaVat.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            cmbPozycjaVat.SelectionChanged += (_, _) => AktualizujPodpowiedziKsef();
            cmbOpakowanieOperacja.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            cmbOpakowanieRodzaj.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            cmbDodatkoweRozliczenieRodzaj.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            // CollectionChanged fires on add, remove, replace, move and reset only; editing a
            // property of an existing line does not raise it.
            pozycje.CollectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            pozycje.CollectionChanged += (_, _) => AktualizujPodpowiedziKsef();
            pozycjeKaucji.CollectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            dodatkoweRozliczenia.CollectionChanged += (_, _) => OznaczFormularzJakoZmieniony();

            // Computes the hints once for the defaults already in the form.
            AktualizujPodpowiedziKsef();
        }

        /// <summary>
        /// Fills the dashboard tab and the status overlay from a summary built by
        /// ProductionDashboardService, then chooses one of three overall states. Any exception puts
        /// both views into a read-error state instead of propagating.
        /// </summary>
        private void RefreshProductionDashboard()
        {
            try
            {
                var settings = AppSettings.Load();
                // A cached connection result from another environment would be misleading, so
                // switching environments clears the result, its time and its message.
                if (!string.Equals(_dashboardKsefEnvironment, settings.KsefEnvironment, StringComparison.Ordinal))
                {
                    _dashboardKsefEnvironment = settings.KsefEnvironment;
                    _dashboardKsefConnected = null;
                    _dashboardKsefCheckedAt = null;
                    _dashboardKsefMessage = string.Empty;
                }
                var lastBackup = new BackupService().GetLastBackupDate();
                // The save-folder flag is true only when a path is set and the folder exists.
                var summary = ProductionDashboardService.Build(
                    settings,
                    db.GetFaktury(),
                    db.GetKontrahenci(),
                    lastBackup,
                    !string.IsNullOrWhiteSpace(settings.SavePath) && Directory.Exists(settings.SavePath),
                    DateTime.Now);

                // An empty company name in settings falls back to the active company's name.
                txtDashboardCompany.Text = string.IsNullOrWhiteSpace(settings.EffectiveCompanyName)
                    ? CompanyManager.ActiveCompany.Name
                    : settings.EffectiveCompanyName;
                txtDashboardEnvironment.Text = "KSeF: " + GetEnvironmentDisplayName(settings.KsefEnvironment);
                txtDashUnsentCount.Text = summary.UnsentInvoiceCount.ToString();
                txtDashPendingUpoCount.Text = summary.PendingUpoCount.ToString();
                txtDashOverdueCount.Text = summary.OverdueInvoiceCount.ToString();
                txtDashOverdueAmount.Text = $"{summary.OverdueAmount:N2} zł pozostało";
                txtDashVatStaleCount.Text = summary.StaleVatContractorCount.ToString();
                txtDashboardConfiguration.Text = $"{summary.ConfigurationReadyCount} z {summary.ConfigurationTotalCount} elementów gotowych";
                txtDashboardBackup.Text = lastBackup.HasValue
                    ? $"Ostatnia kopia: {lastBackup.Value:dd.MM.yyyy HH:mm}"
                    : "Brak kopii zapasowej";

                // Copied to a list so a KSeF failure can be put in front without changing the
                // summary.
                var warnings = summary.Warnings.ToList();
                // Three states: true and false are session test results, while null means untested
                // and falls through to the configuration checks.
                if (_dashboardKsefConnected == true)
                {
                    txtDashboardKsef.Text = $"Połączenie działa — sprawdzono {_dashboardKsefCheckedAt:HH:mm}";
                    txtDashboardKsef.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));
                }
                else if (_dashboardKsefConnected == false)
                {
                    txtDashboardKsef.Text = "Test nieudany: " + _dashboardKsefMessage;
                    txtDashboardKsef.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                    warnings.Insert(0, "Połączenie KSeF nie działa: " + _dashboardKsefMessage);
                }
                else if (!settings.HasConfiguredKsefAuthentication())
                {
                    txtDashboardKsef.Text = "Brak wybranej metody logowania KSeF";
                    txtDashboardKsef.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                }
                else
                {
                    // Only "Certificate" shows as certificate; any other method value shows as
                    // token.
                    string method = settings.GetKsefAuthenticationMethod(settings.KsefEnvironment) == "Certificate"
                        ? "Certyfikat"
                        : "Token";
                    txtDashboardKsef.Text = method + " skonfigurowany — test niewykonany w tej sesji";
                    txtDashboardKsef.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                }

                // Each warning becomes one bulleted line; an empty list shows a single all-clear
                // message.
                txtDashboardWarnings.Text = warnings.Count == 0
                    ? "✓ Brak ostrzeżeń. Konfiguracja i bieżące dane wyglądają prawidłowo."
                    : string.Join(Environment.NewLine, warnings.Select(x => "• " + x));

                txtAppStatusCompany.Text = string.IsNullOrWhiteSpace(settings.EffectiveCompanyName)
                    ? CompanyManager.ActiveCompany.Name
                    : settings.EffectiveCompanyName;
                txtAppStatusEnvironment.Text = "KSeF: " + GetEnvironmentDisplayName(settings.KsefEnvironment);
                txtAppStatusMetrics.Text =
                    $"Niewysłane do KSeF: {summary.UnsentInvoiceCount}\n" +
                    $"Oczekujące na KSeF: {summary.PendingKsefSubmissionCount}\n" +
                    $"Bez lokalnego UPO: {summary.PendingUpoCount}\n" +
                    $"Po terminie płatności: {summary.OverdueInvoiceCount} ({summary.OverdueAmount:N2} zł)\n" +
                    $"Status VAT do odświeżenia: {summary.StaleVatContractorCount}";
                // The overlay copies the dashboard's KSeF text, brush, backup and warnings, so
                // these lines must run after those fields are set.
                txtAppStatusKsef.Text = txtDashboardKsef.Text;
                txtAppStatusKsef.Foreground = txtDashboardKsef.Foreground;
                txtAppStatusBackup.Text = txtDashboardBackup.Text;
                txtAppStatusWarnings.Text = txtDashboardWarnings.Text;

                // A failed connection test forces the red state even when the summary reports no
                // critical issues.
                bool hasKsefFailure = _dashboardKsefConnected == false;
                if (summary.HasCriticalIssues || hasKsefFailure)
                {
                    SetDashboardOverallState("WYMAGA DZIAŁANIA", "#FEE2E2", "#991B1B");
                    SetAppStatusState("Stan: wymaga uwagi", "WYMAGA DZIAŁANIA", "#FEE2E2", "#991B1B");
                    // The count includes an inserted KSeF warning; for example, two summary
                    // warnings plus a failed test show 3 here.
                    txtDashboardOverallDetail.Text = $"{warnings.Count} krytycznych lub ważnych elementów";
                }
                else if (warnings.Count > 0)
                {
                    SetDashboardOverallState("SPRAWDŹ OSTRZEŻENIA", "#FEF3C7", "#92400E");
                    SetAppStatusState("Stan: " + FormatWarningCount(warnings.Count), "SPRAWDŹ OSTRZEŻENIA", "#FEF3C7", "#92400E");
                    txtDashboardOverallDetail.Text = $"Elementy do sprawdzenia: {warnings.Count}";
                }
                else
                {
                    SetDashboardOverallState("GOTOWA DO PRACY", "#DCFCE7", "#166534");
                    SetAppStatusState("Stan: OK", "GOTOWA DO PRACY", "#DCFCE7", "#166534");
                    txtDashboardOverallDetail.Text = "Brak elementów wymagających uwagi";
                }
            }
            catch (Exception ex)
            {
                SetDashboardOverallState("BŁĄD ODCZYTU", "#FEE2E2", "#991B1B");
                txtDashboardOverallDetail.Text = "Nie udało się odświeżyć pulpitu";
                txtDashboardWarnings.Text = ex.Message;
                txtAppStatusWarnings.Text = ex.Message;
                SetAppStatusState("Stan: błąd", "BŁĄD ODCZYTU", "#FEE2E2", "#991B1B");
            }
        }

        /// <summary>
        /// Colours arrive as hex strings such as "#FEE2E2"; ColorConverter throws on a malformed
        /// string.
        /// </summary>
        private void SetAppStatusState(string buttonText, string overlayText,
            string background, string foreground)
        {
            var backgroundBrush =
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(background));
            var foregroundBrush =
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(foreground));

            txtAppStatusOverall.Text = overlayText;
            txtAppStatusOverall.Foreground = foregroundBrush;
            AppStatusOverallBadge.Background = backgroundBrush;

            // The indicator button lives inside the tab control's template; if the template has no
            // element of that name, only the overlay badge is updated.
            if (tabControlMain.Template.FindName("btnAppStatusIndicator", tabControlMain) is Button indicator)
            {
                indicator.Content = buttonText;
                indicator.Background = backgroundBrush;
                indicator.Foreground = foregroundBrush;
            }
        }

        /// <summary>
        /// Picks the Polish plural form: 1 gives "1 uwaga"; counts ending in 2–4 but not 12–14 give
        /// "uwagi" (3, 22); everything else gives "uwag" (5, 13, 112).
        /// </summary>
        private static string FormatWarningCount(int count)
        {
            int tensRemainder = count % 100;
            int onesRemainder = count % 10;
            string noun = count == 1
                ? "uwaga"
                : onesRemainder >= 2 && onesRemainder <= 4 &&
                  (tensRemainder < 12 || tensRemainder > 14)
                    ? "uwagi"
                    : "uwag";
            return $"{count} {noun}";
        }

        private void OpenAppStatus_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes first so the overlay never opens with stale figures.
            RefreshProductionDashboard();
            AppStatusOverlay.Visibility = Visibility.Visible;
        }

        private void CloseAppStatus_Click(object sender, RoutedEventArgs e)
        {
            AppStatusOverlay.Visibility = Visibility.Collapsed;
        }

        private void SetDashboardOverallState(string text, string background, string foreground)
        {
            txtDashboardOverall.Text = text;
            DashboardOverallBadge.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(background));
            txtDashboardOverall.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(foreground));
        }

        /// <summary>
        /// Any value other than "Production" or "Demo", including an empty one, is shown as TEST.
        /// </summary>
        private static string GetEnvironmentDisplayName(string environment)
        {
            return environment switch
            {
                "Production" => "PRODUKCJA",
                "Demo" => "DEMO",
                _ => "TEST",
            };
        }

        private void tabControlMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from combo boxes and grids inside the tabs; only
            // changes raised by the tab control itself are handled.
            if (!ReferenceEquals(e.Source, tabControlMain))
                return;

            // IsInitialized guards against selection changes raised while InitializeComponent is
            // still building the tabs.
            if (IsInitialized && tabDashboard != null &&
                ReferenceEquals(tabControlMain.SelectedItem, tabDashboard))
            {
                RefreshProductionDashboard();
            }

            if (IsInitialized && tabCosts != null &&
                ReferenceEquals(tabControlMain.SelectedItem, tabCosts))
            {
                LoadCosts();
            }

            if (IsInitialized && tabDirectories != null &&
                ReferenceEquals(tabControlMain.SelectedItem, tabDirectories))
            {
                RefreshContractorSources();
            }
        }

        private void RefreshDashboard_Click(object sender, RoutedEventArgs e)
        {
            RefreshProductionDashboard();
        }

        private void OpenNewInvoiceFromDashboard_Click(object sender, RoutedEventArgs e)
        {
            // Selects the tab by position, so reordering the tabs changes which one opens.
            tabControlMain.SelectedIndex = 1;
        }

        private void OpenInvoicesFromDashboard_Click(object sender, RoutedEventArgs e)
        {
            tabControlMain.SelectedIndex = 2;
        }

        private void OpenContractorsFromDashboard_Click(object sender, RoutedEventArgs e)
        {
            tabControlMain.SelectedIndex = 4;
        }

        /// <summary>
        /// Shows the overdue-invoices toast at most once per day for each KSeF environment.
        /// </summary>
        private void CheckForOverdueInvoicesOnStartup()
        {
            // Hidden first so each early return leaves the toast hidden.
            OverdueInvoicesToast.Visibility = Visibility.Collapsed;
            var settings = AppSettings.Load();
            if (settings.WasOverdueReminderShownOn(settings.KsefEnvironment, DateTime.Today))
                return;

            // The 0.005 threshold ignores rounding residue below half a grosz; comparing dates
            // means an invoice due today is not overdue, while one due yesterday with 10.00 left
            // is.
            var overdue = db.GetFaktury()
                .Where(x => x.PozostaloDoZaplaty > 0.005m && x.TerminPlatnosci.Date < DateTime.Today)
                .ToList();

            if (overdue.Count == 0)
                return;

            txtOverdueInvoicesTitle.Text = FormatOverdueInvoiceCount(overdue.Count);
            txtOverdueInvoicesDetail.Text =
                $"Łącznie pozostało do zapłaty {overdue.Sum(x => x.PozostaloDoZaplaty):N2} zł. " +
                "Możesz otworzyć listę i przygotować przypomnienie e-mail dla wybranej faktury.";

            OverdueInvoicesToast.Visibility = Visibility.Visible;
            try
            {
                // The day is recorded only after the toast is shown; if saving fails, the toast
                // may appear again on the next start that day.
                settings.MarkOverdueReminderShown(settings.KsefEnvironment, DateTime.Today);
                settings.Save();
            }
            catch
            {
                // Reminder availability is not business critical.
            }
        }
    }
}
