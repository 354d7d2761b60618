/*
 * Builds VAT settlement PDFs and JPK_V7M XML files from the main window. The preview and save
 * handlers both start from TryGetVatReportData and pass the same summary, purchase summary and
 * settings to VatSettlementReportService.GeneratePdf. Preview writes to a throwaway temp file
 * shown in a modal window, while save writes to a path the user picks inside the year's reports
 * folder. JPK generation loads settings, checks the period and company data in order, builds
 * JpkV7MParams with the manual P_ amounts read through ParseDecimalSafe, generates XML from db,
 * and saves it only once a path is confirmed. Failures are shown as popups, and JPK failures also
 * go to the crash reporter.
 */
using Microsoft.Win32;
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Ellipse = System.Windows.Shapes.Ellipse;
using Border = System.Windows.Controls.Border;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using File = System.IO.File;
using Path = System.IO.Path;
using Fakturki.Data;
using PrinoNex.Models;
using PrinoNex.Services;
using DrawingPoint = System.Windows.Point;
using DrawingBrushes = System.Windows.Media.Brushes;
using DrawingColor = System.Windows.Media.Color;
using DrawingPen = System.Windows.Media.Pen;
namespace PrinoNex
{
    public partial class MainWindow
    {
        /// <summary>
        /// The preview PDF exists only while the modal preview window is open and is removed
        /// afterwards.
        /// </summary>
        private void PreviewVatReportPdf_Click(object sender, RoutedEventArgs e)
        {
            // When the report data cannot be gathered the handler stops before any file is
            // created.
            if (!TryGetVatReportData(out var summary, out var purchaseSummary, out var settings))
                return;

            // The GUID suffix gives every preview its own file, so repeated previews of one month
            // never clash with an earlier file that may still be open. Month 3 is padded to "03"
            // by D2.
            string tempPath = Path.Combine(
                Path.GetTempPath(),
                $"Fakturki_Raport_VAT_{summary.Year}_{summary.Month:D2}_{Guid.NewGuid():N}.pdf");

            try
            {
                var service = new VatSettlementReportService();
                service.GeneratePdf(summary, purchaseSummary, settings, tempPath);

                var preview = new PdfPreviewWindow(tempPath, "Raport VAT — " + summary.MonthName)
                {
                    Owner = this
                };
                // ShowDialog blocks until the preview closes, so the deletion in finally runs only
                // after the window is done with the file.
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Raport VAT", "Nie udało się przygotować podglądu PDF.\n\n" + ex.Message);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the real error or break the
                // handler. If deletion fails, the file stays in the temp folder.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        private void SaveVatReportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetVatReportData(out var summary, out var purchaseSummary, out var settings))
                return;

            string folder;
            // The folder is created first so the dialog can open in it even for a year with no
            // reports yet. An unavailable storage path is reported like a failed save.
            try
            {
                folder = DocumentStorageService.GetReportsFolder(settings, summary.Year);
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Raport VAT", "Nie udało się zapisać PDF.\n\n" + ex.Message);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Plik PDF (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                FileName = $"Raport_VAT_{summary.Year}_{summary.Month:D2}.pdf",
                InitialDirectory = folder,
                Title = "Zapisz raport VAT"
            };

            // Cancelling the dialog ends the handler with nothing written.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var service = new VatSettlementReportService();
                // The PDF is written straight to the chosen path. SaveFileDialog asks before
                // overwriting by default.
                service.GeneratePdf(summary, purchaseSummary, settings, dialog.FileName);
                PokazInfoPopup(PopupType.Success, "Raport VAT zapisany", "Raport PDF zapisano tutaj:\n\n" + dialog.FileName);
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Raport VAT", "Nie udało się zapisać PDF.\n\n" + ex.Message);
            }
        }

        // ═══════════════════════════════════════════════════════
        //  JPK_V7M Generation
        // ═══════════════════════════════════════════════════════
        private async void btnJpkV7MGenerate_Click(object sender, RoutedEventArgs e)
        {

            // Settings are read fresh on each click, so every check below sees the values stored
            // at that moment.
            var settings = AppSettings.Load();

            // Validate required fields
            if (cmbJpkMonth.SelectedValue is not int month || cmbJpkYear.SelectedItem is not int year)
            {
                PokazInfoPopup(PopupType.Warning, "JPK_V7M", "Wybierz miesiąc i rok.");
                return;
            }

            // Only the trimmed length is checked here, so " 1234 " passes and is stored trimmed in
            // the parameters.
            if (string.IsNullOrWhiteSpace(settings.KodUrzeduSkarbowego) || settings.KodUrzeduSkarbowego.Trim().Length != 4)
            {
                PokazInfoPopup(PopupType.Warning, "JPK_V7M", "Uzupełnij kod Urzędu Skarbowego (4 cyfry) w ustawieniach firmy.");
                return;
            }

            if (string.IsNullOrWhiteSpace(settings.CompanyNip))
            {
                PokazInfoPopup(PopupType.Warning, "JPK_V7M", "Uzupełnij NIP firmy w ustawieniach.");
                return;
            }

            // A NIP whose checksum fails stops generation before any database work.
            if (!JpkV7MService.IsNipChecksumValid(settings.CompanyNip))
            {
                PokazInfoPopup(PopupType.Warning, "JPK_V7M — błędny NIP",
                    "NIP firmy (" + settings.CompanyNip + ") ma nieprawidłową cyfrę kontrolną.\n\n" +
                    "Sprawdź NIP w ustawieniach firmy — błędny NIP spowoduje odrzucenie pliku przez bramkę Ministerstwa Finansów.");
                return;
            }

            // A blank JPK e-mail falls back to the general sender address. The warning appears
            // only when both are blank.
            string effectiveEmail = string.IsNullOrWhiteSpace(settings.JpkEmail)
                ? settings.EmailFromAddress : settings.JpkEmail;
            if (string.IsNullOrWhiteSpace(effectiveEmail))
            {
                PokazInfoPopup(PopupType.Warning, "JPK_V7M", "Uzupełnij e-mail kontaktowy JPK w ustawieniach firmy.");
                return;
            }

            // First name, last name and birth date are required only when the company is marked as
            // a natural person.
            if (settings.IsOsobaFizyczna && (
                string.IsNullOrWhiteSpace(settings.OwnerFirstName) ||
                string.IsNullOrWhiteSpace(settings.OwnerLastName) ||
                string.IsNullOrWhiteSpace(settings.OwnerBirthDate)))
            {
                PokazInfoPopup(PopupType.Warning, "JPK_V7M", "Dla osoby fizycznej uzupełnij imię, nazwisko i datę urodzenia w ustawieniach firmy.");
                return;
            }

            // The filing purpose defaults to 1 when no item is selected or the item's Tag is not a
            // string that parses as a byte. The value 2 is what turns on P_ORDZU below.
            byte celZlozenia = 1;
            if (cmbJpkCelZlozenia.SelectedItem is ComboBoxItem selectedCelItem &&
                selectedCelItem.Tag is string tagStr && byte.TryParse(tagStr, out var tagVal))
            {
                celZlozenia = tagVal;
            }

            // The birth date is parsed with the current culture. Text that passed the presence
            // check above but does not parse leaves the date null.
            DateTime? birthDate = null;
            if (!string.IsNullOrWhiteSpace(settings.OwnerBirthDate) &&
                DateTime.TryParse(settings.OwnerBirthDate, out var parsedDate))
                birthDate = parsedDate;

            // Blank or malformed manual P_ fields become 0 through ParseDecimalSafe instead of
            // stopping generation. The correction reason is sent only when the purpose is 2 and is
            // null otherwise.
            var jpkParams = new JpkV7MParams
            {
                Rok = year,
                Miesiac = month,
                KodUrzedu = settings.KodUrzeduSkarbowego.Trim(),
                CelZlozenia = celZlozenia,
                Nip = settings.CompanyNip,
                PelnaNazwa = settings.CompanyName,
                Email = effectiveEmail,
                IsOsobaFizyczna = settings.IsOsobaFizyczna,
                ImiePierwsze = settings.OwnerFirstName,
                Nazwisko = settings.OwnerLastName,
                DataUrodzenia = birthDate,

                // Manual P_ fields
                P_39  = ParseDecimalSafe(txtJpkP39.Text),
                P_44  = ParseDecimalSafe(txtJpkP44.Text),
                P_45  = ParseDecimalSafe(txtJpkP45.Text),
                P_46  = ParseDecimalSafe(txtJpkP46.Text),
                P_47  = ParseDecimalSafe(txtJpkP47.Text),
                P_49  = ParseDecimalSafe(txtJpkP49.Text),
                P_50  = ParseDecimalSafe(txtJpkP50.Text),
                P_52  = ParseDecimalSafe(txtJpkP52.Text),
                P_54  = ParseDecimalSafe(txtJpkP54.Text),

                // Zwroty VAT
                TerminZwrotu = cmbJpkRefundTerm.SelectedValue as string,

                // Korekta
                P_ORDZU = celZlozenia == 2 ? txtJpkCorrectionReason.Text.Trim() : null
            };

            try
            {
                var service = new JpkV7MService();
                // The XML is built before the save dialog opens, so generation errors surface
                // before the user picks a location.
                var xml = service.Generate(jpkParams, db);

                // The dialog starts in the same per-year reports folder that the VAT PDF uses.
                var folder = DocumentStorageService.GetReportsFolder(settings, year);

                var dialog = new SaveFileDialog
                {
                    FileName = $"JPK_V7M_{year}_{month:D2}.xml",
                    Filter = "Pliki XML|*.xml",
                    Title = "Zapisz plik JPK_V7M",
                    InitialDirectory = folder
                };

                // When the dialog is cancelled, the generated XML is discarded without a message.
                if (dialog.ShowDialog() == true)
                {
                    service.SaveToFile(xml, dialog.FileName);
                    PokazInfoPopup(PopupType.Success, "JPK_V7M zapisany",
                        "Plik JPK_V7M został zapisany:\n" + dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "JPK_V7M — błąd",
                    "Błąd podczas generowania JPK_V7M:\n\n" + ex.Message);
                // The report runs in the background and is not awaited. showUser is false because
                // the error popup has already been shown.
                _ = CrashReporterService.ReportExceptionAsync(ex, "Generowanie JPK_V7M", showUser: false);
            }
        }

        /// <summary>
        /// Blank or unparseable input becomes 0 rather than an error. A comma is turned into a dot
        /// and parsing is culture-invariant, so "12,50" gives 12.50. Spaces used as thousands
        /// separators are dropped, so "1 234,56" gives 1234.56. "1.234,56" becomes "1.234.56",
        /// fails to parse and yields 0.
        /// </summary>
        private static decimal ParseDecimalSafe(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0m;
            // char.IsWhiteSpace also matches the non-breaking space, so "1 234,56" typed with
            // U+00A0 still gives 1234.56.
            text = string.Concat(text.Where(c => !char.IsWhiteSpace(c))).Replace(",", ".");
            // NumberStyles.Any also accepts a sign, parentheses and exponents, so "(5)" and "-5"
            // both give -5 and "1e3" gives 1000.
            return decimal.TryParse(text, NumberStyles.Any,
                CultureInfo.InvariantCulture, out var result) ? result : 0m;
        }
    }
}
