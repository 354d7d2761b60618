/*
 * Provides a WPF dialog that prepares a correction of an invoice and returns it as a new Faktura
 * in Correction. The constructors load the baseline's buyer, annotation, packaging and line values
 * into paired before and after controls, and the edit constructor then overlays the values of a
 * stored correction. The user picks one of three correction types (line values, buyer data or
 * formal annotations), and the type combo switches the visible panels and the summary text.
 * Save_Click commits grid edits, validates per type, requires an actual change, builds Correction
 * and sets DialogResult. A failed check shows an overlay message and later refocuses the control
 * to fix.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Fakturki.Models;

namespace PrinoNex;

public partial class CorrectionWindow : Window
{
    /// <summary>
    /// Reason text suggested for the annotation type; it is cleared on leaving that type only while
    /// the box still holds exactly this text.
    /// </summary>
    private const string CashMethodCorrectionReason = "Uzupełnienie adnotacji KSeF";

    /// <summary>
    /// Rows bound to the grid; the before values stay as loaded, and only the after values, VAT
    /// rate and name are edited.
    /// </summary>
    private readonly ObservableCollection<CorrectionLine> _lines = new();
    /// <summary>
    /// Source of every before value and of the header fields copied into the correction, such as
    /// dates, currency, seller and payment data.
    /// </summary>
    private readonly Faktura _baseline;
    /// <summary>
    /// Invoice the correction points to by id, number, issue date and KSeF number; the two-argument
    /// constructor makes it the same object as the baseline.
    /// </summary>
    private readonly Faktura _correctedDocument;
    /// <summary>
    /// Null for a new correction; set only by the edit constructor and written to Correction.Id,
    /// with 0 otherwise.
    /// </summary>
    private long? _editingCorrectionId;
    /// <summary>
    /// Control that gets focus when the validation overlay is closed; it is cleared after use.
    /// </summary>
    private Control? _validationFocusControl;
    /// <summary>
    /// True only while txtReason holds text this window inserted, so text typed by the user is
    /// never cleared.
    /// </summary>
    private bool _cashMethodReasonWasSuggested;

    /// <summary>
    /// Set only by a successful Save_Click, just before DialogResult becomes true; a cancelled
    /// dialog leaves it unset.
    /// </summary>
    public Faktura Correction { get; private set; }

    /// <summary>
    /// Corrects an invoice directly, so the before values and the referenced document are both the
    /// original.
    /// </summary>
    public CorrectionWindow(Faktura original, string suggestedNumber)
        : this(original, original, suggestedNumber)
    {
    }

    /// <summary>
    /// Fills each before control and its after control with the same baseline value, so untouched
    /// fields compare as unchanged at save.
    /// </summary>
    public CorrectionWindow(Faktura baseline, Faktura correctedDocument, string suggestedNumber)
    {
        InitializeComponent();
        _baseline = baseline;
        _correctedDocument = correctedDocument;
        // The number shown comes from the corrected document, while every before value below comes
        // from the baseline.
        txtOriginalInvoice.Text = correctedDocument.Numer ?? "";
        txtCorrectionNumber.Text = suggestedNumber;
        dpIssueDate.SelectedDate = DateTime.Today;
        txtBuyerNameBefore.Text = baseline.Nabywca?.Nazwa ?? "";
        txtBuyerNipBefore.Text = baseline.Nabywca?.NIP ?? "";
        txtBuyerAddressBefore.Text = baseline.Nabywca?.Adres ?? "";
        txtBuyerNameAfter.Text = baseline.Nabywca?.Nazwa ?? "";
        txtBuyerNipAfter.Text = baseline.Nabywca?.NIP ?? "";
        txtBuyerAddressAfter.Text = baseline.Nabywca?.Adres ?? "";
        // Packaging values are shown with two decimals in the current culture, and the after box
        // starts as a copy of the before text.
        txtPackagesIssuedBefore.Text = baseline.WartoscOpakowanWydanych.ToString("0.00", CultureInfo.CurrentCulture);
        txtPackagesIssuedAfter.Text = txtPackagesIssuedBefore.Text;
        txtPackagesReturnedBefore.Text = baseline.WartoscOpakowanZwroconych.ToString("0.00", CultureInfo.CurrentCulture);
        txtPackagesReturnedAfter.Text = txtPackagesReturnedBefore.Text;
        chkCorrectionMetodaKasowa.IsChecked = baseline.MetodaKasowa;
        SetAnnotationControls(baseline);
        UpdateCashMethodBeforeText();
        // Each baseline position becomes a row whose after quantity and price equal its before
        // values; the price is the position's source price in its own mode, and a missing unit
        // becomes "szt".
        foreach (var position in baseline.Pozycje)
        {
            _lines.Add(new CorrectionLine
            {
                Name = position.Nazwa ?? "",
                QuantityBefore = position.Ilosc,
                PriceBefore = position.CenaZrodlowa,
                QuantityAfter = position.Ilosc,
                PriceAfter = position.CenaZrodlowa,
                PriceMode = position.TrybCeny,
                VatRate = position.StawkaVat,
                VatCode = position.EfektywnyKodStawkiVat,
                VatCodeBefore = position.EfektywnyKodStawkiVat,
                Unit = position.JednostkaMiary ?? "szt",
                WarehouseProductId = position.WarehouseProductId
            });
        }
        // The price column headers follow the first position's gross flag; an invoice without
        // positions gets the net headers.
        bool gross = baseline.Pozycje.FirstOrDefault()?.CzyCenaBrutto == true;
        gridLines.Columns[2].Header = gross ? "Cena brutto przed" : "Cena netto przed";
        gridLines.Columns[4].Header = gross ? "Cena brutto po" : "Cena netto po";
        gridLines.ItemsSource = _lines;
        RefreshSummary();
    }

    /// <summary>
    /// Reopens a stored correction: the chained constructor loads the original, then the stored
    /// values replace the after fields and rows.
    /// </summary>
    public CorrectionWindow(Faktura correction, Faktura original)
        : this(original, correction.Numer ?? string.Empty)
    {
        _editingCorrectionId = correction.Id;
        Title = "Edycja korekty faktury";
        txtCorrectionNumber.Text = correction.Numer ?? string.Empty;
        // The reason is set before the type index on purpose: CorrectionType_SelectionChanged only
        // suggests its default reason into an empty box, so a stored reason is kept.
        txtReason.Text = correction.PowodKorekty ?? string.Empty;
        dpIssueDate.SelectedDate = correction.DataWystawienia;
        // The type is derived from stored fields. An annotation correction is not a buyer
        // correction, differs from the original in at least one annotation field and has every row
        // with equal before and after quantity, net and gross price.
        bool annotation = !correction.CzyKorektaDanychNabywcy
            && AnnotationChanged(correction, original)
            && correction.Pozycje.All(position => position.IloscPrzedKorekta == position.IloscPoKorekcie && position.CenaNettoPrzedKorekta == position.CenaNettoPoKorekcie && position.CenaBruttoPrzedKorekta == position.CenaBruttoPoKorekcie);
        // Index 0 is a line correction, 1 a buyer data correction and 2 an annotation correction,
        // as in Save_Click and RefreshSummary.
        cmbCorrectionType.SelectedIndex = correction.CzyKorektaDanychNabywcy ? 1 : annotation ? 2 : 0;
        chkCorrectionMetodaKasowa.IsChecked = correction.MetodaKasowa;
        // Replaces the annotation controls loaded from the original with the values stored on the
        // correction.
        SetAnnotationControls(correction);
        txtBuyerNameAfter.Text = correction.Nabywca?.Nazwa ?? string.Empty;
        txtBuyerNipAfter.Text = correction.Nabywca?.NIP ?? string.Empty;
        txtBuyerAddressAfter.Text = correction.Nabywca?.Adres ?? string.Empty;
        txtPackagesIssuedAfter.Text = correction.WartoscOpakowanWydanych.ToString("0.00", CultureInfo.CurrentCulture);
        txtPackagesReturnedAfter.Text = correction.WartoscOpakowanZwroconych.ToString("0.00", CultureInfo.CurrentCulture);
        // Rows built from the original are dropped; the stored rows carry their own before and
        // after values, taking the gross or net price pair according to CzyCenaBrutto.
        _lines.Clear();
        foreach (var position in correction.Pozycje)
            _lines.Add(new CorrectionLine
            {
                Name = position.Nazwa ?? string.Empty,
                QuantityBefore = position.IloscPrzedKorekta,
                PriceBefore = position.CzyCenaBrutto ? position.CenaBruttoPrzedKorekta : position.CenaNettoPrzedKorekta,
                QuantityAfter = position.IloscPoKorekcie,
                PriceAfter = position.CzyCenaBrutto ? position.CenaBruttoPoKorekcie : position.CenaNettoPoKorekcie,
                PriceMode = position.TrybCeny,
                VatRate = position.StawkaVat,
                VatCode = position.KodVatKorekty(false),
                VatCodeBefore = position.KodVatKorekty(true),
                Unit = position.JednostkaMiary ?? "szt",
                WarehouseProductId = position.WarehouseProductId
            });
        RefreshSummary();
    }

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        // A new row has zero quantity and price before, so RemoveLine_Click deletes it outright
        // instead of zeroing it.
        _lines.Add(new CorrectionLine { Name = "Nowa pozycja", VatRate = 23, VatCode = "23", VatCodeBefore = "23" });
        gridLines.SelectedItem = _lines.Last();
    }

    /// <summary>
    /// The margin combo is matched by an ordinal comparison of each item's Tag text; when no Tag
    /// matches, the current selection stays.
    /// </summary>
    private void SetAnnotationControls(Faktura invoice)
    {
        chkCorrectionMetodaKasowa.IsChecked = invoice.MetodaKasowa;
        chkCorrectionSelfBilling.IsChecked = invoice.Samofakturowanie;
        chkCorrectionReverseCharge.IsChecked = invoice.OdwrotneObciazenie;
        chkCorrectionSplitPayment.IsChecked = invoice.MechanizmPodzielonejPlatnosci;
        chkCorrectionTriangular.IsChecked = invoice.ProceduraTrojstronnaUproszczona;
        txtCorrectionExemptionBasis.Text = invoice.PodstawaZwolnieniaVat;
        foreach (ComboBoxItem item in cmbCorrectionMargin.Items)
        {
            if (string.Equals(item.Tag?.ToString(), invoice.ProceduraMarzy, StringComparison.Ordinal))
            {
                cmbCorrectionMargin.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Switches the visible panels for the chosen type, manages the suggested reason and refreshes
    /// the summary.
    /// </summary>
    private void CorrectionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before these named elements
        // are assigned, so the handler exits until all of them exist.
        if (gridLines is null || BuyerDataPanel is null || CashMethodPanel is null || ItemsHeaderPanel is null || PackagesPanel is null) return;
        bool buyer = cmbCorrectionType.SelectedIndex == 1;
        bool cashMethod = cmbCorrectionType.SelectedIndex == 2;
        // Leaving the annotation type removes the suggested reason only if it is unedited; an
        // edited reason stays and the flag is reset either way.
        if (!cashMethod && _cashMethodReasonWasSuggested)
        {
            if (string.Equals(txtReason.Text.Trim(), CashMethodCorrectionReason, StringComparison.Ordinal))
                txtReason.Clear();
            _cashMethodReasonWasSuggested = false;
        }
        // Rows are hidden for buyer and annotation corrections, and the packaging panel is
        // collapsed for every type.
        gridLines.Visibility = buyer || cashMethod ? Visibility.Collapsed : Visibility.Visible;
        ItemsHeaderPanel.Visibility = buyer || cashMethod ? Visibility.Collapsed : Visibility.Visible;
        BuyerDataPanel.Visibility = buyer ? Visibility.Visible : Visibility.Collapsed;
        CashMethodPanel.Visibility = cashMethod ? Visibility.Visible : Visibility.Collapsed;
        PackagesPanel.Visibility = Visibility.Collapsed;
        // The default reason is suggested only into an empty or blank box, so an existing reason
        // is never overwritten.
        if (cashMethod && string.IsNullOrWhiteSpace(txtReason.Text))
        {
            txtReason.Text = CashMethodCorrectionReason;
            _cashMethodReasonWasSuggested = true;
        }
        RefreshSummary();
    }

    /// <summary>
    /// Only the annotation summary shows the checkbox value, so a toggle just re-renders the
    /// summary.
    /// </summary>
    private void CorrectionCashMethod_Changed(object sender, RoutedEventArgs e) => RefreshSummary();

    /// <summary>
    /// Shows the baseline's P_16 as 1 (yes) or 2 (no); the after value is the checkbox itself.
    /// </summary>
    private void UpdateCashMethodBeforeText()
    {
        if (txtCashMethodBefore is not null)
            txtCashMethodBefore.Text = "Przed korektą: P_16 = " + (_baseline.MetodaKasowa ? "1 (tak)" : "2 (nie)");
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        // A row that had a quantity or price before is kept with quantity after 0 and price after
        // restored to the old price; a row that had neither is deleted.
        if (gridLines.SelectedItem is CorrectionLine line)
        {
            // The formal correction must repeat all rows from the corrected invoice.
            if (line.QuantityBefore != 0 || line.PriceBefore != 0)
            {
                line.QuantityAfter = 0;
                line.PriceAfter = line.PriceBefore;
                // Refreshes the grid so it shows the values set in code.
                gridLines.Items.Refresh();
            }
            else
                _lines.Remove(line);
        }
        // Runs even when no row is selected, which leaves the rows unchanged.
        RefreshSummary();
    }

    private void GridLines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row.Item is not CorrectionLine line || e.EditingElement is not TextBox textBox) return;
        // The edited field is found from the column binding's path; columns without a Binding give
        // null and nothing is assigned here.
        string? property = (e.Column as DataGridBoundColumn)?.Binding is Binding b ? b.Path?.Path : null;
        // Unparseable text leaves the row's value as it was; only the three numeric columns below
        // are written here.
        if (TryParseDecimal(textBox.Text, out decimal value))
            switch (property)
            {
                case nameof(CorrectionLine.QuantityAfter): line.QuantityAfter = value; break;
                case nameof(CorrectionLine.PriceAfter): line.PriceAfter = value; break;
                case nameof(CorrectionLine.VatRate): line.VatRate = value; break;
            }
        // The summary is queued at Background priority so that it runs after the edit has been
        // committed.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, RefreshSummary);
    }

    /// <summary>
    /// Accepts either comma or dot as the decimal separator, and spaces or non-breaking spaces as
    /// grouping, then parses invariantly.
    /// </summary>
    private static bool TryParseDecimal(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string normalized = text.Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty);
        // When both separators are present, the last one is
        // the decimal point; the other is a thousand separator.
        int lastComma = normalized.LastIndexOf(',');
        // Example: "1.234,56" has its last comma after its last dot, so dots are dropped and the
        // comma becomes a dot, giving 1234.56; "1,234" has one separator kind and parses as 1.234.
        int lastDot = normalized.LastIndexOf('.');
        if (lastComma >= 0 && lastDot >= 0)
        {
            char decimalSeparator = lastComma > lastDot ? ',' : '.';
            char groupSeparator = decimalSeparator == ',' ? '.' : ',';
            normalized = normalized.Replace(groupSeparator.ToString(), string.Empty).Replace(decimalSeparator, '.');
        }
        else
            normalized = normalized.Replace(',', '.');

        // Only a decimal point and a leading sign are allowed, so text such as "1.234.567", which
        // keeps two dots, fails to parse.
        return decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
    }

    private static bool IsValidNip(string value)
    {
        // Hyphens, spaces and non-breaking spaces are removed first, so "123-456-78-90" passes
        // with ten digits.
        string digits = (value ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Replace("\u00A0", string.Empty);
        return digits.Length == 10 && digits.All(char.IsDigit);
    }

    /// <summary>
    /// Shows the message in the overlay and remembers which control gets focus when the overlay is
    /// closed.
    /// </summary>
    private void ShowValidationOverlay(string message, Control? focusControl = null)
    {
        txtValidationMessage.Text = message;
        _validationFocusControl = focusControl;
        ValidationOverlay.Visibility = Visibility.Visible;
    }

    private void ValidationOverlayClose_Click(object sender, RoutedEventArgs e)
    {
        ValidationOverlay.Visibility = Visibility.Collapsed;
        _validationFocusControl?.Focus();
        _validationFocusControl = null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The cell and then the row are committed so a pending grid edit reaches the lines before
        // they are validated.
        gridLines.CommitEdit(DataGridEditingUnit.Cell, true);
        gridLines.CommitEdit(DataGridEditingUnit.Row, true);
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(txtCorrectionNumber.Text)) missing.Add("numer korekty");
        if (string.IsNullOrWhiteSpace(txtReason.Text)) missing.Add("powód korekty");
        // When both fields are empty the message joins them with "oraz" and focus goes to the
        // number box; otherwise it goes to the empty one.
        if (missing.Count > 0) { ShowValidationOverlay("Uzupełnij: " + string.Join(" oraz ", missing) + ".", !string.IsNullOrWhiteSpace(txtCorrectionNumber.Text) ? txtReason : txtCorrectionNumber); return; }
        DateTime issueDate = dpIssueDate.SelectedDate ?? DateTime.Today;
        // A missing date means today; the date must not be earlier than the corrected document's
        // issue date, with times ignored.
        if (issueDate.Date < _correctedDocument.DataWystawienia.Date) { ShowValidationOverlay("Data wystawienia korekty nie może być wcześniejsza od daty faktury korygowanej.", dpIssueDate); return; }
        bool buyerCorrection = cmbCorrectionType.SelectedIndex == 1;
        bool annotationCorrection = cmbCorrectionType.SelectedIndex == 2;
        // A line correction needs at least one row with a non-blank name; the other types don't
        // use the rows.
        if (!buyerCorrection && !annotationCorrection && !_lines.Any(x => !string.IsNullOrWhiteSpace(x.Name))) { ShowValidationOverlay("Korekta musi zawierać co najmniej jedną pozycję z nazwą.", gridLines); return; }
        // For an annotation correction the edited exemption basis counts; for other types the
        // baseline's basis is used.
        string effectiveExemptionBasis = annotationCorrection ? txtCorrectionExemptionBasis.Text : (_baseline.PodstawaZwolnieniaVat ?? string.Empty);
        if (_lines.Any(x => x.VatCode == "zw") && string.IsNullOrWhiteSpace(effectiveExemptionBasis))
        { ShowValidationOverlay("Dla stawki „zw” podaj podstawę prawną zwolnienia z VAT.", txtCorrectionExemptionBasis); return; }
        // Only name and address are compared, since a change of NIP is rejected below.
        bool buyerChanged = string.Equals(txtBuyerNameBefore.Text.Trim(), txtBuyerNameAfter.Text.Trim(), StringComparison.Ordinal)
            ? !string.Equals(txtBuyerAddressBefore.Text.Trim(), txtBuyerAddressAfter.Text.Trim(), StringComparison.Ordinal) : true;
        // A buyer correction needs name, NIP and address filled in after the correction.
        if (buyerCorrection)
            if (string.IsNullOrWhiteSpace(txtBuyerNameAfter.Text)
                || string.IsNullOrWhiteSpace(txtBuyerNipAfter.Text)
                || string.IsNullOrWhiteSpace(txtBuyerAddressAfter.Text))
            {
                ShowValidationOverlay("Podaj pełne dane nabywcy po korekcie.", txtBuyerNameAfter);
                return;
            }
        if (buyerCorrection && !IsValidNip(txtBuyerNipAfter.Text))
        { ShowValidationOverlay("NIP nabywcy po korekcie musi zawierać dokładnie 10 cyfr. Możesz użyć spacji lub myślników.", txtBuyerNipAfter); return; }
        // Both NIPs are reduced to digits, so a difference in formatting alone is not treated as a
        // change.
        if (buyerCorrection && !string.Equals(NormalizeNip(txtBuyerNipBefore.Text), NormalizeNip(txtBuyerNipAfter.Text), StringComparison.Ordinal))
        { ShowValidationOverlay("Nie można zmienić NIP nabywcy fakturą korygującą. Wyzeruj błędną fakturę i wystaw nową z prawidłowym NIP.", txtBuyerNipAfter); return; }
        // A line counts as changed when its quantity, price or VAT code differs from the value
        // before. The VAT rate column edits that code (CorrectionLine), so a rate change counts.
        bool lineChanged = _lines.Any(x => x.QuantityBefore != x.QuantityAfter || x.PriceBefore != x.PriceAfter || x.VatCodeBefore != x.VatCode);
        // A temporary Faktura carries only the annotation fields from the controls so that
        // AnnotationChanged can compare them with the baseline.
        bool annotationChanged = AnnotationChanged(_baseline, new Faktura
        {
            MetodaKasowa = chkCorrectionMetodaKasowa.IsChecked == true,
            Samofakturowanie = chkCorrectionSelfBilling.IsChecked == true,
            OdwrotneObciazenie = chkCorrectionReverseCharge.IsChecked == true,
            MechanizmPodzielonejPlatnosci = chkCorrectionSplitPayment.IsChecked == true,
            ProceduraTrojstronnaUproszczona = chkCorrectionTriangular.IsChecked == true,
            PodstawaZwolnieniaVat = txtCorrectionExemptionBasis.Text.Trim(),
            ProceduraMarzy = (cmbCorrectionMargin.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty
        });
        // Each type needs its own kind of change: differing rows, a differing buyer name or
        // address, or a differing annotation field; focus goes to that type's controls.
        if ((!buyerCorrection && !annotationCorrection && !lineChanged) || (buyerCorrection && !buyerChanged) || (annotationCorrection && !annotationChanged))
        { ShowValidationOverlay("Nie wykryto żadnej zmiany. Korekta musi wskazywać konkretną wartość przed i po korekcie.", buyerCorrection ? txtBuyerNameAfter : annotationCorrection ? chkCorrectionMetodaKasowa : gridLines); return; }
        // Header fields come from the baseline, and the references to the corrected invoice come
        // from _correctedDocument. Buyer and annotation values come from the controls only for
        // their own type. Packaging before and after both equal the baseline values. Each
        // settlement list is built from new item objects. Rows are numbered from 1, and each price
        // goes into the net or gross field named by PriceMode with 0 in the other; a mode other
        // than "Netto" or "Brutto" leaves both at 0.
        Correction = new Faktura
        {
            Id = _editingCorrectionId ?? 0,
            Numer = txtCorrectionNumber.Text.Trim(),
            DataWystawienia = issueDate,
            MiejsceWystawienia = _baseline.MiejsceWystawienia,
            DataSprzedazy = _baseline.DataSprzedazy,
            TerminPlatnosci = _baseline.TerminPlatnosci,
            RodzajPlatnosci = _baseline.RodzajPlatnosci,
            Waluta = _baseline.Waluta,
            KursWaluty = _baseline.KursWaluty,
            DataKursuWaluty = _baseline.DataKursuWaluty,
            NumerTabeliKursowej = _baseline.NumerTabeliKursowej,
            Sprzedawca = _baseline.Sprzedawca,
            Nabywca = buyerCorrection ? new Kontrahent
            {
                Nazwa = txtBuyerNameAfter.Text.Trim(),
                NIP = txtBuyerNipAfter.Text.Trim(),
                Adres = txtBuyerAddressAfter.Text.Trim()
            } : _baseline.Nabywca,
            CzyKorekta = true,
            FakturaKorygowanaId = _correctedDocument.Id,
            NumerFakturyKorygowanej = _correctedDocument.Numer,
            DataWystawieniaFakturyKorygowanej = _correctedDocument.DataWystawienia,
            NumerKsefFakturyKorygowanej = _correctedDocument.NumerKSeF,
            PowodKorekty = txtReason.Text.Trim(),
            Uwagi = _correctedDocument.Uwagi ?? _baseline.Uwagi,
            MetodaKasowa = annotationCorrection ? chkCorrectionMetodaKasowa.IsChecked == true : _baseline.MetodaKasowa,
            Samofakturowanie = annotationCorrection ? chkCorrectionSelfBilling.IsChecked == true : _baseline.Samofakturowanie,
            OdwrotneObciazenie = annotationCorrection ? chkCorrectionReverseCharge.IsChecked == true : _baseline.OdwrotneObciazenie,
            MechanizmPodzielonejPlatnosci = annotationCorrection ? chkCorrectionSplitPayment.IsChecked == true : _baseline.MechanizmPodzielonejPlatnosci,
            ProceduraTrojstronnaUproszczona = annotationCorrection ? chkCorrectionTriangular.IsChecked == true : _baseline.ProceduraTrojstronnaUproszczona,
            PodstawaZwolnieniaVat = annotationCorrection ? txtCorrectionExemptionBasis.Text.Trim() : _baseline.PodstawaZwolnieniaVat,
            ProceduraMarzy = annotationCorrection ? (cmbCorrectionMargin.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty : _baseline.ProceduraMarzy,
            CzyKorektaDanychNabywcy = buyerCorrection,
            NabywcaNazwaPrzedKorekta = buyerCorrection ? txtBuyerNameBefore.Text : null,
            NabywcaNipPrzedKorekta = buyerCorrection ? txtBuyerNipBefore.Text : null,
            NabywcaAdresPrzedKorekta = buyerCorrection ? txtBuyerAddressBefore.Text : null,
            WartoscOpakowanWydanychPrzedKorekta = _baseline.WartoscOpakowanWydanych,
            WartoscOpakowanZwroconychPrzedKorekta = _baseline.WartoscOpakowanZwroconych,
            WartoscOpakowanWydanych = _baseline.WartoscOpakowanWydanych,
            WartoscOpakowanZwroconych = _baseline.WartoscOpakowanZwroconych,
            DodatkoweRozliczeniaPrzedKorekta = (_baseline.DodatkoweRozliczenia ?? new List<PozycjaDodatkowegoRozliczenia>()).Select(x => new PozycjaDodatkowegoRozliczenia { Rodzaj = x.Rodzaj, Powod = x.Powod, Kwota = x.Kwota }).ToList(),
            DodatkoweRozliczenia = (_baseline.DodatkoweRozliczenia ?? new List<PozycjaDodatkowegoRozliczenia>()).Select(x => new PozycjaDodatkowegoRozliczenia { Rodzaj = x.Rodzaj, Powod = x.Powod, Kwota = x.Kwota }).ToList(),
            Pozycje = _lines.Select((line, index) => new PozycjaFaktury
            {
                Lp = index + 1,
                Nazwa = line.Name.Trim(),
                Ilosc = line.QuantityAfter,
                TrybCeny = line.PriceMode,
                CenaNetto = line.PriceMode == "Netto" ? line.PriceAfter : 0,
                CenaBrutto = line.PriceMode == "Brutto" ? line.PriceAfter : 0,
                StawkaVat = CorrectionLine.NumericVat(line.VatCode),
                KodStawkiVat = line.VatCode,
                KodStawkiVatPrzedKorekta = line.VatCodeBefore,
                KodStawkiVatPoKorekcie = line.VatCode,
                JednostkaMiary = line.Unit,
                WarehouseProductId = line.WarehouseProductId,
                IloscPrzedKorekta = line.QuantityBefore,
                CenaNettoPrzedKorekta = line.PriceMode == "Netto" ? line.PriceBefore : 0,
                CenaBruttoPrzedKorekta = line.PriceMode == "Brutto" ? line.PriceBefore : 0,
                IloscPoKorekcie = line.QuantityAfter,
                CenaNettoPoKorekcie = line.PriceMode == "Netto" ? line.PriceAfter : 0,
                CenaBruttoPoKorekcie = line.PriceMode == "Brutto" ? line.PriceAfter : 0
            }).ToList()
        };
        // Only annotation corrections get a description of formal changes, built from the baseline
        // and the finished correction.
        if (annotationCorrection)
            Correction.OpisZmianFormalnych = FormalCorrectionFormatter.Build(_baseline, Correction);
        // Setting DialogResult to true closes the dialog, and the caller then reads Correction.
        DialogResult = true;
    }

    /// <summary>
    /// Keeps only digit characters, so "123 456 78 90" and "1234567890" compare equal.
    /// </summary>
    private static string NormalizeNip(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Flags, exemption basis and margin procedure are compared; null and empty strings are equal,
    /// and the exemption basis is also trimmed.
    /// </summary>
    private static bool AnnotationChanged(Faktura left, Faktura right) => left.MetodaKasowa != right.MetodaKasowa
        || left.Samofakturowanie != right.Samofakturowanie
        || left.OdwrotneObciazenie != right.OdwrotneObciazenie
        || left.MechanizmPodzielonejPlatnosci != right.MechanizmPodzielonejPlatnosci
        || left.ProceduraTrojstronnaUproszczona != right.ProceduraTrojstronnaUproszczona
        || !string.Equals(left.PodstawaZwolnieniaVat?.Trim() ?? string.Empty, right.PodstawaZwolnieniaVat?.Trim() ?? string.Empty, StringComparison.Ordinal)
        || !string.Equals(left.ProceduraMarzy ?? string.Empty, right.ProceduraMarzy ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Buyer and annotation types show fixed texts; a line correction shows the net difference
    /// between the after and before totals.
    /// </summary>
    private void RefreshSummary()
    {
        if (cmbCorrectionType?.SelectedIndex == 1) { txtSummary.Text = "Korekta danych nabywcy - bez zmiany wartości faktury"; return; }
        if (cmbCorrectionType?.SelectedIndex == 2) { bool cashMethod = chkCorrectionMetodaKasowa?.IsChecked == true; txtSummary.Text = "Korekta formalna adnotacji KSeF — P_16 = " + (cashMethod ? "1" : "2") + ", bez zmiany kwot"; return; }
        // Example: rows totalling 100.00 net before and 80.00 after show a difference of -20.00,
        // formatted with N2 in the current culture.
        decimal oldNet = _lines.Sum(x => Amount(x, true));
        decimal newNet = _lines.Sum(x => Amount(x, false));
        txtSummary.Text = $"Różnica netto: {newNet - oldNet:N2} PLN";
    }

    /// <summary>
    /// Returns the net amount of a row, before or after, rounded to two decimals with midpoints
    /// away from zero.
    /// </summary>
    private static decimal Amount(CorrectionLine x, bool before)
    {
        decimal quantity = before ? x.QuantityBefore : x.QuantityAfter;
        decimal price = before ? x.PriceBefore : x.PriceAfter;
        // Net mode example: 3 × 10.335 = 31.005, which rounds to 31.01.
        if (x.PriceMode != "Brutto") return Math.Round(quantity * price, 2, MidpointRounding.AwayFromZero);

        // Brutto price mode must reverse VAT: net = gross - gross * vat / (100 + vat),
        // not gross / (1 + vat).
        decimal gross = Math.Round(quantity * price, 2, MidpointRounding.AwayFromZero);
        // Example: 2 × 61.50 gross at 23% gives 123.00 gross and VAT 123.00 × 23 / 123 = 23.00, so
        // the net amount is 100.00; a 0% rate skips the division.
        decimal vat = x.VatRate == 0 ? 0 : Math.Round(gross * x.VatRate / (100 + x.VatRate), 2, MidpointRounding.AwayFromZero);
        return gross - vat;
    }
}
