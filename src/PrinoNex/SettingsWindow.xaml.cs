/*
 * Reads the settings once into _settings, copies them into the tabs in LoadFields, and in
 * Save_Click copies the tabs back, checks them, moves the documents if their folder changed,
 * saves, and renames the active company. KSeF sign-in data is kept per environment: switching the
 * sign-in combo stores the fields of the environment shown and loads those of the next, so
 * Save_Click must store the one still shown. StoreEmailFields is shared by the e-mail test, the
 * Google sign-in and Save, so a bad port stops each of them. Clearing data, resetting the database
 * and the licence buttons act at once and then close the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fakturki.Data;
using Microsoft.Win32;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex;

/// <summary>
/// Edits the active company's settings. The settings are read once into a working copy that the
/// tabs fill and that is saved only with "Zapisz" (DialogResult true). The licence and the data
/// section act at once; what they did is told to the main window through the flags below.
/// </summary>
public partial class SettingsWindow : Window
{
    private static readonly string[] Environments = { "Test", "Demo", "Production" };

    /// <summary>
    /// The field initializer runs before the constructor body, so the constructor can already read
    /// KsefEnvironment from this copy; buttons such as Google sign-in also write into it before
    /// Save.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Kept in normalized form so Save_Click can compare it with the newly chosen environment and
    /// set EnvironmentChanged.
    /// </summary>
    private readonly string _originalEnvironment;
    /// <summary>
    /// The environment whose sign-in data the auth controls show now; it stays null until the
    /// constructor sets it, which the selection handler uses to ignore events raised during
    /// InitializeComponent.
    /// </summary>
    private string _authEnvironment;

    /// <summary>The licence was removed from this computer.</summary>
    public bool LicenseDeactivated { get; private set; }

    /// <summary>The user asked to enter an activation code.</summary>
    public bool LicenseActivationRequested { get; private set; }

    /// <summary>The main window must be rebuilt: another KSeF environment (another database) or a reset one.</summary>
    public bool EnvironmentChanged { get; private set; }

    public SettingsWindow()
    {
        InitializeComponent();
        _originalEnvironment = AppSettings.NormalizeEnvironment(_settings.KsefEnvironment);
        // The sign-in tab opens on the environment in use, not on the first item of its combo.
        _authEnvironment = _originalEnvironment;
        LoadFields();
    }

    private void LoadFields()
    {
        var s = _settings;
        txtCompanyName.Text = s.CompanyName;
        txtCompanyNip.Text = s.CompanyNip;
        txtCompanyAddress.Text = s.CompanyAddress;
        txtCompanyBankName.Text = s.CompanyBankName;
        txtCompanyBankAccount.Text = s.CompanyBankAccount;
        txtIssuePlace.Text = s.IssuePlace;
        txtTaxOfficeCode.Text = s.KodUrzeduSkarbowego;
        txtJpkEmail.Text = s.JpkEmail;
        chkIsOsobaFizyczna.IsChecked = s.IsOsobaFizyczna;
        txtOwnerFirstName.Text = s.OwnerFirstName;
        txtOwnerLastName.Text = s.OwnerLastName;
        // An unparseable stored date leaves the picker empty, and Save then writes an empty
        // string; a parsed one comes back in yyyy-MM-dd form.
        dpOwnerBirthDate.SelectedDate = DateTime.TryParse(s.OwnerBirthDate, out var birthDate) ? birthDate : null;
        txtSavePath.Text = s.SavePath;
        txtGusBirApiKey.Text = s.GusBirApiKey;

        // A stored environment that matches no item selects the first item, which Save would then
        // write back.
        SelectByTag(cmbKsefEnvironment, _originalEnvironment);
        txtTestCompanyName.Text = s.TestCompanyName;
        txtTestCompanyNip.Text = s.TestCompanyNip;
        chkAutoOffline24.IsChecked = s.AutomaticallyUseOffline24OnConnectionFailure;
        txtVisualizationGenerator.Text = s.KsefVisualizationGeneratorPath;
        // The environment shown is already _authEnvironment, so selecting it loads nothing itself.
        SelectByTag(cmbAuthEnvironment, _authEnvironment);
        LoadAuthFields(_authEnvironment);

        chkAutoNumbering.IsChecked = s.UseAutomaticInvoiceNumbering;
        txtNumberPattern.Text = s.InvoiceNumberPattern;
        txtDefaultNotes.Text = s.DefaultInvoiceNotes;
        chkDefaultCashAccounting.IsChecked = s.DefaultCashAccountingMethod;
        chkDefaultSelfBilling.IsChecked = s.DefaultSelfBilling;
        chkDefaultReverseCharge.IsChecked = s.DefaultReverseCharge;
        chkDefaultSplitPayment.IsChecked = s.DefaultSplitPayment;
        chkDefaultTriangular.IsChecked = s.DefaultTriangularSimplification;
        txtDefaultExemptionBasis.Text = s.DefaultVatExemptionBasis;
        SelectByTag(cmbDefaultMargin, s.DefaultMarginScheme);
        // Normalizing first lets a stored value in another form still find its item; one that
        // still matches nothing falls to the first item.
        SelectByTag(cmbPdfTemplate, AppSettings.NormalizeInvoicePdfTemplate(s.InvoicePdfTemplate));
        chkShowPaymentQr.IsChecked = s.ShowPaymentQrCode;
        SelectByTag(cmbFormLayout, AppSettings.NormalizeInvoiceFormLayout(s.InvoiceFormLayout));

        chkPackagingModule.IsChecked = s.EnableReturnablePackagingModule;
        chkAdditionalSettlements.IsChecked = s.EnableAdditionalInvoiceSettlements;
        chkForeignCurrency.IsChecked = s.EnableForeignCurrencyInvoices;
        // One entry per line; Save turns the text back into a list with Lines, dropping blank
        // lines and duplicates.
        txtDepositPackageTypes.Text = string.Join(Environment.NewLine, s.DepositPackageTypes);
        txtCostCategories.Text = string.Join(Environment.NewLine, s.CostCategories);

        var account = s.EmailAccount;
        // Any provider other than Google is shown as SMTP, and Save writes it back as "Smtp".
        SelectByTag(cmbEmailProvider, string.Equals(account.Provider, "Google", StringComparison.OrdinalIgnoreCase) ? "Google" : "Smtp");
        txtSenderName.Text = account.SenderName;
        txtFromAddress.Text = account.FromAddress;
        txtSmtpHost.Text = account.SmtpHost;
        // A port of zero or less shows an empty box, which StoreEmailFields turns back into 0.
        txtSmtpPort.Text = account.SmtpPort > 0 ? account.SmtpPort.ToString(CultureInfo.InvariantCulture) : string.Empty;
        SelectByTag(cmbSmtpSecurity, account.Security);
        txtSmtpLogin.Text = account.Login;
        // The password box is never filled; only whether a password is stored is shown, and an
        // empty box keeps it.
        txtPasswordState.Text = string.IsNullOrEmpty(account.EncryptedPassword) ? "brak hasła" : "hasło zapisane";
        txtGoogleClientId.Text = s.GoogleClientId;
        txtGoogleClientSecret.Text = s.GoogleClientSecret;
        txtEmailSubject.Text = s.EmailSubjectTemplate;
        txtEmailBody.Text = s.EmailBodyTemplate;
        txtReminderSubject.Text = s.PaymentReminderSubjectTemplate;
        txtReminderBody.Text = s.PaymentReminderBodyTemplate;
        UpdateGoogleAccount();

        chkCrashReporting.IsChecked = s.CrashReportingEnabled;
        // ToString(3) gives major.minor.build; "0.0.0" is shown when the assembly has no version.
        txtVersion.Text = "Wersja " + (typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
        UpdateLicenseInfo();
    }

    /// <summary>
    /// The comparison ignores case, and a null tag is matched as an empty string.
    /// </summary>
    private static void SelectByTag(ComboBox comboBox, string? tag)
    {
        // A value that matches no item selects the first one.
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), tag ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            ?? comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault();
    }

    /// <summary>
    /// Empty when nothing is selected or the item has no tag, so callers never get null.
    /// </summary>
    private static string SelectedTag(ComboBox comboBox) => (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;

    /// <summary>
    /// Splits on CR and LF, trims, drops empty lines and keeps the first spelling of
    /// case-insensitive duplicates: "a\r\n\r\n A \nb" gives ["a", "b"].
    /// </summary>
    private static List<string> Lines(string text) => text
        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    // ── KSeF sign-in per environment ───────────────────────────────────────

    private void AuthEnvironment_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Runs while the window is being built too, before _authEnvironment and the fields are set.
        if (_authEnvironment is null || rbAuthToken is null) return;
        // Normalized so it compares with _authEnvironment in the same form.
        string environment = AppSettings.NormalizeEnvironment(SelectedTag(cmbAuthEnvironment));
        // Reselecting the shown environment stores nothing and keeps the token typed so far.
        if (environment == _authEnvironment) return;
        // Must come before LoadAuthFields, which clears the token box and refills both certificate
        // combos; otherwise the typed values of the old environment would be lost.
        StoreAuthFields(_authEnvironment);
        _authEnvironment = environment;
        LoadAuthFields(environment);
    }

    private void LoadAuthFields(string environment)
    {
        // Any stored method other than "Certificate" shows the token option.
        bool certificate = _settings.GetKsefAuthenticationMethod(environment) == "Certificate";
        rbAuthCertificate.IsChecked = certificate;
        rbAuthToken.IsChecked = !certificate;
        // The stored token is never put back in the box; the state line below tells whether one
        // exists.
        pwdKsefToken.Clear();
        txtTokenState.Text = string.IsNullOrEmpty(_settings.GetKsefToken(environment)) ? "brak tokenu" : "token zapisany";
        // The signing and the offline certificate each keep their own thumbprint per environment.
        FillCertificates(cmbCertificate, _settings.GetKsefCertificateThumbprint(environment));
        FillCertificates(cmbOfflineCertificate, _settings.GetKsefOfflineCertificateThumbprint(environment));
    }

    /// <summary>A token typed here replaces the stored one; an empty field keeps it.</summary>
    private void StoreAuthFields(string environment)
    {
        _settings.SetKsefAuthenticationMethod(environment, rbAuthCertificate.IsChecked == true ? "Certificate" : "Token");
        if (pwdKsefToken.Password.Length > 0)
            _settings.SetKsefToken(environment, pwdKsefToken.Password.Trim());
        // The "(brak)" item has an empty key, so choosing it stores an empty thumbprint; no
        // selection does the same.
        _settings.KsefCertificateThumbprints[environment] = cmbCertificate.SelectedValue as string ?? string.Empty;
        _settings.KsefOfflineCertificateThumbprints[environment] = cmbOfflineCertificate.SelectedValue as string ?? string.Empty;
    }

    private static void FillCertificates(ComboBox comboBox, string selectedThumbprint)
    {
        // The empty-key item comes first, so an empty thumbprint always has an item to select.
        var items = new List<KeyValuePair<string, string>> { new(string.Empty, "(brak)") };
        try
        {
            items.AddRange(KsefCertificateService.ListWithPrivateKey());
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            // An unreadable store lists nothing; the stored thumbprint is still shown below.
        }

        // A stored thumbprint missing from the store gets its own item, so it stays selected and
        // Save writes it back instead of dropping it.
        if (selectedThumbprint.Length > 0 && items.All(x => !string.Equals(x.Key, selectedThumbprint, StringComparison.OrdinalIgnoreCase)))
            items.Add(new(selectedThumbprint, selectedThumbprint + " — nie ma go w magazynie certyfikatów"));
        comboBox.ItemsSource = items;
        // First always finds a match: the thumbprint is empty (the "(brak)" item), was listed by
        // the store, or was just added.
        comboBox.SelectedValue = items.First(x => string.Equals(x.Key, selectedThumbprint, StringComparison.OrdinalIgnoreCase)).Key;
    }

    private void ImportCertificate_Click(object sender, RoutedEventArgs e)
    {
        // PFX and P12 files carry the private key; the other formats need a second file for it.
        var dialog = new OpenFileDialog
        {
            Title = "Certyfikat KSeF",
            Filter = "Certyfikat z kluczem (*.pfx;*.p12)|*.pfx;*.p12|Certyfikat (*.crt;*.cer;*.pem)|*.crt;*.cer;*.pem"
        };
        if (dialog.ShowDialog(this) != true) return;
        string? keyPath = null;
        // For any file other than .pfx or .p12 a key file is asked for, and cancelling that dialog
        // cancels the import.
        if (!dialog.FileName.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) && !dialog.FileName.EndsWith(".p12", StringComparison.OrdinalIgnoreCase))
        {
            var keyDialog = new OpenFileDialog { Title = "Klucz prywatny certyfikatu", Filter = "Klucz prywatny (*.key;*.pem)|*.key;*.pem|Wszystkie pliki|*.*" };
            if (keyDialog.ShowDialog(this) != true) return;
            keyPath = keyDialog.FileName;
        }

        try
        {
            // The password box is cleared only after a successful import, so a failed try can be
            // repeated without retyping it.
            string thumbprint = KsefCertificateService.Import(dialog.FileName, keyPath, pwdCertificatePassword.Password);
            pwdCertificatePassword.Clear();
            // A button tagged "offline" imports into the offline combo; any other tag imports into
            // the signing combo.
            var target = (sender as Button)?.Tag as string == "offline" ? cmbOfflineCertificate : cmbCertificate;
            // Both combos are refilled because the store now holds one more certificate; the combo
            // not targeted keeps its current selection.
            FillCertificates(cmbCertificate, target == cmbCertificate ? thumbprint : cmbCertificate.SelectedValue as string ?? string.Empty);
            FillCertificates(cmbOfflineCertificate, target == cmbOfflineCertificate ? thumbprint : cmbOfflineCertificate.SelectedValue as string ?? string.Empty);
            // Importing a signing certificate also switches the sign-in method to Certificate.
            if (target == cmbCertificate) rbAuthCertificate.IsChecked = true;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or InvalidOperationException or IOException or ArgumentException)
        {
            MessageBox.Show(this, "Nie udało się zaimportować certyfikatu: " + ex.Message, "Certyfikat KSeF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ── E-mail ─────────────────────────────────────────────────────────────

    private void EmailProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Runs while the window is being built too, before the fields exist.
        if (txtSmtpHost is null || btnGoogleConnect is null) return;
        // With Google the SMTP server, login and from-address fields are disabled, and only then
        // are the Google buttons enabled.
        bool google = SelectedTag(cmbEmailProvider) == "Google";
        foreach (var control in new Control[] { txtFromAddress, txtSmtpHost, txtSmtpPort, cmbSmtpSecurity, txtSmtpLogin, pwdSmtpPassword })
            control.IsEnabled = !google;
        btnGoogleConnect.IsEnabled = google;
        btnGoogleDisconnect.IsEnabled = google;
    }

    private void UpdateGoogleAccount() =>
        txtGoogleAccount.Text = string.IsNullOrWhiteSpace(_settings.EmailAccount.GoogleAccountEmail)
            ? "nie połączono"
            : _settings.EmailAccount.GoogleAccountEmail;

    /// <summary>Puts the e-mail tab into the working copy; a typed password is kept plain until saved.</summary>
    private bool StoreEmailFields()
    {
        // This is the account object inside _settings, so the assignments below change the working
        // copy directly.
        var account = _settings.EmailAccount;
        int port = 0;
        // NumberStyles.None accepts digits only: "587" parses, while "+587" or "5 87" fail. An
        // empty box means port 0, and a failure returns before any field is written.
        if (txtSmtpPort.Text.Trim().Length > 0 && !int.TryParse(txtSmtpPort.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port))
        {
            MessageBox.Show(this, "Port SMTP musi być liczbą.", "E-mail", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        account.Provider = SelectedTag(cmbEmailProvider) == "Google" ? "Google" : "Smtp";
        account.SenderName = txtSenderName.Text.Trim();
        account.FromAddress = txtFromAddress.Text.Trim();
        account.SmtpHost = txtSmtpHost.Text.Trim();
        account.SmtpPort = port;
        account.Security = SelectedTag(cmbSmtpSecurity);
        account.Login = txtSmtpLogin.Text.Trim();
        // An empty box keeps the current password, which Save encrypts only when it is not empty.
        if (pwdSmtpPassword.Password.Length > 0)
            account.Password = pwdSmtpPassword.Password;
        // Stored here too because the Google sign-in reads the client id and secret from
        // _settings.
        _settings.GoogleClientId = txtGoogleClientId.Text.Trim();
        _settings.GoogleClientSecret = txtGoogleClientSecret.Text.Trim();
        return true;
    }

    private async void TestEmail_Click(object sender, RoutedEventArgs e)
    {
        if (!StoreEmailFields()) return;
        // The button stays disabled until the test ends, so tests cannot overlap.
        btnTestEmail.IsEnabled = false;
        txtEmailTestResult.Text = "Sprawdzanie połączenia…";
        try
        {
            // The test uses the working copy, so it checks the typed values before they are saved.
            await new EmailService().TestConnectionAsync(_settings);
            txtEmailTestResult.Text = "✔ Połączenie działa.";
        }
        catch (InvalidOperationException ex)
        {
            txtEmailTestResult.Text = "✖ " + ex.Message;
        }
        finally
        {
            btnTestEmail.IsEnabled = true;
        }
    }

    private async void GoogleConnect_Click(object sender, RoutedEventArgs e)
    {
        if (!StoreEmailFields()) return;
        btnGoogleConnect.IsEnabled = false;
        txtGoogleAccount.Text = "Zaloguj się w przeglądarce…";
        try
        {
            // The service hands over the sign-in URL, which is opened in the default browser; the
            // returned account and refresh token go only into the working copy until Save encrypts
            // the token.
            var (email, refreshToken) = await GoogleSignInService.ConnectAsync(_settings,
                url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
            _settings.EmailAccount.GoogleAccountEmail = email;
            _settings.EmailAccount.GoogleRefreshToken = refreshToken;
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, "Konto Google", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btnGoogleConnect.IsEnabled = true;
            // Runs on failure as well, replacing the "log in in the browser" text with the stored
            // account or "nie połączono".
            UpdateGoogleAccount();
        }
    }

    private void GoogleDisconnect_Click(object sender, RoutedEventArgs e)
    {
        var account = _settings.EmailAccount;
        account.GoogleAccountEmail = string.Empty;
        account.GoogleRefreshToken = string.Empty;
        // The encrypted token is cleared too, because Save rewrites it only when a plain token
        // exists; the disconnect is kept only when the settings are saved.
        account.EncryptedGoogleRefreshToken = string.Empty;
        UpdateGoogleAccount();
    }

    // ── Company folder ─────────────────────────────────────────────────────

    private void BrowseSavePath_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Folder dokumentów" };
        // The dialog starts in the current folder only when that folder exists.
        if (!string.IsNullOrWhiteSpace(txtSavePath.Text) && Directory.Exists(txtSavePath.Text))
            dialog.InitialDirectory = txtSavePath.Text;
        if (dialog.ShowDialog(this) == true)
            txtSavePath.Text = dialog.FolderName;
    }

    private void BrowseVisualizationGenerator_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Generator wizualizacji KSeF", Filter = "Program (*.exe)|*.exe|Wszystkie pliki|*.*" };
        if (dialog.ShowDialog(this) == true)
            txtVisualizationGenerator.Text = dialog.FileName;
    }

    // ── Data ───────────────────────────────────────────────────────────────

    private void ClearData_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must name a DataScope member, or Enum.Parse throws.
        var scope = Enum.Parse<DataScope>((string)((Button)sender).Tag);
        // Any scope other than invoices and contractors is described as the catalog.
        string what = scope switch
        {
            DataScope.Invoices => "wszystkie faktury wraz z historią wysyłek",
            DataScope.Contractors => "wszystkich kontrahentów",
            _ => "cały katalog towarów i usług"
        };
        if (MessageBox.Show(this, $"Usunąć {what}? Tej operacji nie można cofnąć.", "Usuwanie danych",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Runs at once, whether or not Save is ever pressed.
        new Database().Clear(scope);
        // The main window reloads its lists; settings typed in this window are not saved.
        MessageBox.Show(this, "Dane zostały usunięte.", "Usuwanie danych", MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult closes the window.
        DialogResult = true;
    }

    private void ResetDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Wyczyścić całą bazę danych tej firmy w bieżącym środowisku KSeF? Zostaną usunięte faktury, kontrahenci, katalog, koszty i magazyn. Tej operacji nie można cofnąć.",
                "Czyszczenie bazy danych", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Runs at once, without Save.
        new Database().Reset();
        // A new database file needs the same rebuild of the main window as a switch to another one.
        EnvironmentChanged = true;
        MessageBox.Show(this, "Baza danych została wyczyszczona.", "Czyszczenie bazy danych", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }

    // ── Licence ────────────────────────────────────────────────────────────

    private void UpdateLicenseInfo()
    {
        var license = new LicenseService().LoadLicense();
        btnDeactivateLicense.IsEnabled = license != null;
        // A lifetime licence or one without an expiry date is shown as unlimited; modules are
        // listed only when there are any.
        txtLicenseInfo.Text = license == null
            ? "Brak aktywnej licencji na tym komputerze."
            : $"Licencja {license.LicenseId} dla NIP {license.Nip}"
              + (string.IsNullOrWhiteSpace(license.ClientName) ? string.Empty : $" ({license.ClientName})")
              + (license.IsLifetime || license.ExpiresAt == null ? ", bezterminowa." : $", ważna do {license.ExpiresAt:dd.MM.yyyy}.")
              + (license.Features.Count > 0 ? "\nModuły: " + string.Join(", ", license.Features) : string.Empty);
    }

    private void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        // The main window shows its activation screen once this window is closed.
        LicenseActivationRequested = true;
        // Closing without DialogResult leaves the settings unsaved.
        Close();
    }

    private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Usunąć licencję z tego komputera? Do czasu ponownej aktywacji program będzie działał tylko do odczytu.",
                "Licencja", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The button is enabled again only through UpdateLicenseInfo, and only if a licence is
        // still present.
        btnDeactivateLicense.IsEnabled = false;
        var (success, message) = await new LicenseService().DeactivateLicenseAsync();
        MessageBox.Show(this, message, "Licencja", MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        // The licence file is removed even when the server was not told.
        LicenseDeactivated = !new LicenseService().IsLicenseActivated();
        // The window closes only when no licence is left; otherwise the info line is refreshed.
        if (LicenseDeactivated) Close();
        else UpdateLicenseInfo();
    }

    // ── Save ───────────────────────────────────────────────────────────────

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // An invalid SMTP port stops the save before anything else is written and keeps the window
        // open.
        if (!StoreEmailFields()) return;
        // Only the environment still shown needs storing; the others were stored when the user
        // switched away from them.
        StoreAuthFields(_authEnvironment);
        var s = _settings;

        string savePath = txtSavePath.Text.Trim();
        // Documents are moved only when the folder changed (ignoring case); an empty path is
        // accepted without a check.
        if (!string.Equals(savePath, s.SavePath ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            if (savePath.Length > 0 && !Directory.Exists(savePath))
            {
                MessageBox.Show(this, "Wybrany folder dokumentów nie istnieje.", "Ustawienia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The move comes before the settings are saved, so if it fails the save stops and
                // the old folder stays in the settings.
                DocumentStorageMigrationService.MoveDocuments(s.SavePath, savePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                MessageBox.Show(this, "Nie udało się przenieść dokumentów: " + ex.Message, "Ustawienia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        s.CompanyName = txtCompanyName.Text.Trim();
        s.CompanyNip = txtCompanyNip.Text.Trim();
        s.CompanyAddress = txtCompanyAddress.Text.Trim();
        s.CompanyBankName = txtCompanyBankName.Text.Trim();
        s.CompanyBankAccount = txtCompanyBankAccount.Text.Trim();
        s.IssuePlace = txtIssuePlace.Text.Trim();
        s.KodUrzeduSkarbowego = txtTaxOfficeCode.Text.Trim();
        s.JpkEmail = txtJpkEmail.Text.Trim();
        s.IsOsobaFizyczna = chkIsOsobaFizyczna.IsChecked == true;
        s.OwnerFirstName = txtOwnerFirstName.Text.Trim();
        s.OwnerLastName = txtOwnerLastName.Text.Trim();
        // Written in invariant yyyy-MM-dd form: 5 March 1980 becomes "1980-03-05".
        s.OwnerBirthDate = dpOwnerBirthDate.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
        s.SavePath = savePath;
        s.GusBirApiKey = txtGusBirApiKey.Text.Trim();

        // Normalized so that the comparison with _originalEnvironment below sees the same form.
        s.KsefEnvironment = AppSettings.NormalizeEnvironment(SelectedTag(cmbKsefEnvironment));
        s.TestCompanyName = txtTestCompanyName.Text.Trim();
        s.TestCompanyNip = txtTestCompanyNip.Text.Trim();
        s.AutomaticallyUseOffline24OnConnectionFailure = chkAutoOffline24.IsChecked == true;
        s.KsefVisualizationGeneratorPath = txtVisualizationGenerator.Text.Trim();

        s.UseAutomaticInvoiceNumbering = chkAutoNumbering.IsChecked == true;
        s.InvoiceNumberPattern = txtNumberPattern.Text.Trim();
        // Notes and templates are not trimmed, so their leading and trailing blank lines and
        // spaces are kept.
        s.DefaultInvoiceNotes = txtDefaultNotes.Text;
        s.DefaultCashAccountingMethod = chkDefaultCashAccounting.IsChecked == true;
        s.DefaultSelfBilling = chkDefaultSelfBilling.IsChecked == true;
        s.DefaultReverseCharge = chkDefaultReverseCharge.IsChecked == true;
        s.DefaultSplitPayment = chkDefaultSplitPayment.IsChecked == true;
        s.DefaultTriangularSimplification = chkDefaultTriangular.IsChecked == true;
        s.DefaultVatExemptionBasis = txtDefaultExemptionBasis.Text.Trim();
        s.DefaultMarginScheme = SelectedTag(cmbDefaultMargin);
        s.InvoicePdfTemplate = SelectedTag(cmbPdfTemplate);
        s.ShowPaymentQrCode = chkShowPaymentQr.IsChecked == true;
        s.InvoiceFormLayout = SelectedTag(cmbFormLayout);

        s.EnableReturnablePackagingModule = chkPackagingModule.IsChecked == true;
        s.EnableAdditionalInvoiceSettlements = chkAdditionalSettlements.IsChecked == true;
        s.EnableForeignCurrencyInvoices = chkForeignCurrency.IsChecked == true;
        s.DepositPackageTypes = Lines(txtDepositPackageTypes.Text);
        s.CostCategories = Lines(txtCostCategories.Text);

        s.EmailSubjectTemplate = txtEmailSubject.Text;
        s.EmailBodyTemplate = txtEmailBody.Text;
        s.PaymentReminderSubjectTemplate = txtReminderSubject.Text;
        s.PaymentReminderBodyTemplate = txtReminderBody.Text;
        // The secrets are written only encrypted (their plain fields are not serialized).
        if (s.EmailAccount.Password.Length > 0)
            s.EmailAccount.EncryptedPassword = SecretProtector.Protect(s.EmailAccount.Password);
        if (s.EmailAccount.GoogleRefreshToken.Length > 0)
            s.EmailAccount.EncryptedGoogleRefreshToken = SecretProtector.Protect(s.EmailAccount.GoogleRefreshToken);

        s.CrashReportingEnabled = chkCrashReporting.IsChecked == true;

        // The rename comes after the save and uses the name and NIP just written.
        s.Save();
        CompanyManager.RenameActiveCompany(s.CompanyName, s.CompanyNip);
        // Compares normalized values, so only a real switch to another environment makes the main
        // window rebuild.
        EnvironmentChanged = s.KsefEnvironment != _originalEnvironment;
        DialogResult = true;
    }
}
