/*
 * Builds a Faktura from the current state of the invoice form: text fields, date pickers, check
 * boxes, item rows, deposit rows and extra settlements. The PDF template and QR code flag come
 * from app settings. When an existing invoice is being edited, the values stored with it are used
 * instead.
 */
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex;

public partial class MainWindow
{
    /// <summary>
    /// Renumbers the rows first so the Lp values in the copied item list are current.
    /// </summary>
    private Faktura TworzObiektFakturyZFormularza()
    {
        PonumerujPozycjeFaktury();

        // Splits deposit rows by CzyZwrotKaucji. For example, issued rows of 30 and 20 plus a
        // returned row of 15 give 50 issued and 15 returned.
        decimal wartoscOpakowanWydanych = pozycjeKaucji
            .Where(p => !p.CzyZwrotKaucji)
            .Sum(p => p.Wartosc);

        decimal wartoscOpakowanZwroconych = pozycjeKaucji
            .Where(p => p.CzyZwrotKaucji)
            .Sum(p => p.Wartosc);

        var appSettings = AppSettings.Load();
        var selectedInvoiceTemplate = AppSettings.NormalizeInvoicePdfTemplate(appSettings.InvoicePdfTemplate);
        var selectedShowQrCode = appSettings.ShowPaymentQrCode;
        // Taking the template and QR flag from the stored invoice means that editing it keeps its
        // own layout even if the app settings have changed. If the stored invoice is not found,
        // the settings values are kept.
        if (_trybEdycjiFaktury && AktualnaFakturaId.HasValue)
        {
            var storedInvoice = db.GetFakturaById(AktualnaFakturaId.Value);
            if (storedInvoice != null)
            {
                selectedInvoiceTemplate = AppSettings.NormalizeInvoicePdfTemplate(storedInvoice.PdfTemplate);
                selectedShowQrCode = storedInvoice.ShowPaymentQrCode;
            }
        }

        // Empty issue and sale dates fall back to today, and an empty due date to today plus seven
        // days. The lists are new lists, so adding or removing form rows later does not change
        // this invoice's lists. The deposit rows are also stored as JSON in OpisOpakowan.
        return new Faktura
        {
            Numer = txtNumerFaktury.Text ?? string.Empty,
            DataWystawienia = dtpDataWystawienia.SelectedDate ?? DateTime.Today,
            DataSprzedazy = dtpDataWykonaniaUslugi.SelectedDate ?? DateTime.Today,
            MiejsceWystawienia = txtMiejsceWystawienia.Text ?? string.Empty,
            TerminPlatnosci = dtpTerminPlatnosci.SelectedDate ?? DateTime.Today.AddDays(7),
            Uwagi = txtUwagi.Text ?? string.Empty,
            MetodaKasowa = chkMetodaKasowa.IsChecked == true,
            Samofakturowanie = chkSamofakturowanie.IsChecked == true,
            OdwrotneObciazenie = chkOdwrotneObciazenie.IsChecked == true,
            MechanizmPodzielonejPlatnosci = chkMechanizmPodzielonejPlatnosci.IsChecked == true,
            ProceduraTrojstronnaUproszczona = chkProceduraTrojstronna.IsChecked == true,
            PodstawaZwolnieniaVat = txtPodstawaZwolnieniaVat.Text ?? string.Empty,
            ProceduraMarzy = (cmbProceduraMarzy.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? string.Empty,
            Waluta = GetSelectedInvoiceCurrency(),
            KursWaluty = GetInvoiceExchangeRate(),
            DataKursuWaluty = _invoiceExchangeRateDate,
            NumerTabeliKursowej = _invoiceExchangeRateTable,
            PdfTemplate = selectedInvoiceTemplate,
            ShowPaymentQrCode = selectedShowQrCode,
            RodzajPlatnosci = cmbRodzajPlatnosci.Text ?? string.Empty,
            Sprzedawca = new Kontrahent
            {
                Nazwa = txtSprzedawcaNazwa.Text ?? string.Empty,
                NIP = txtSprzedawcaNip.Text ?? string.Empty,
                Adres = txtSprzedawcaAdres.Text ?? string.Empty,
                Bank = txtBank.Text ?? string.Empty,
                Konto = txtKonto.Text ?? string.Empty
            },
            Nabywca = new Kontrahent
            {
                Nazwa = txtNabywcaNazwa.Text ?? string.Empty,
                NIP = txtNabywcaNip.Text ?? string.Empty,
                Adres = txtNabywcaAdres.Text ?? string.Empty
            },
            Pozycje = pozycje.ToList(),
            WartoscOpakowanWydanych = wartoscOpakowanWydanych,
            WartoscOpakowanZwroconych = wartoscOpakowanZwroconych,
            PozycjeKaucji = pozycjeKaucji.ToList(),
            OpisOpakowan = System.Text.Json.JsonSerializer.Serialize(pozycjeKaucji.ToList()),
            DodatkoweRozliczenia = dodatkoweRozliczenia.ToList()
        };
    }
}
