/*
 * Holds the main window's per-instance state as fields: nullable ids and selections, boolean
 * flags, nullable timestamps, cancellation and completion sources, and a repository created
 * together with the window. Besides the field initializers, the only computed member is the
 * version property, which reads the running assembly's version.
 */
using PrinoNex.Services;
using Fakturki.Models;
using Fakturki.Services;
using Microsoft.Data.Sqlite;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Nullable rather than a sentinel number, so null stands for "no value", separate from any
        /// real id, including zero.
        /// </summary>
        private long? AktualnaFakturaId = null;
        private bool _trybEdycjiFaktury = false;
        private bool _formularzZmodyfikowany = false;
        private bool _pomijajSledzenieZmian = false;
        private bool _zamykaniePotwierdzone = false;
        private FakturaKsef? WybranaFakturaKsef = null;
        /// <summary>
        /// Two separate sources, each null until assigned, so the two operations can be cancelled
        /// independently of each other.
        /// </summary>
        private CancellationTokenSource? _ksefCancellation = null;
        private CancellationTokenSource? _ksefSendCancellation = null;
        private TaskCompletionSource<bool>? _confirmTcs = null;
        private UpdateService.UpdateInfo? _dostepnaAktualizacja;

        private static string AktualnaWersja =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        /// <summary>
        /// Starts at 0, unlike the nullable id below, which starts at null.
        /// </summary>
        private long _edytowanyKontrahentId = 0;
        private long _edytowanaPozycjaKatalogowaId = 0;
        private long? _selectedInvoiceWarehouseProductId = null;
        private bool _mfLookupInProgress = false;
        /// <summary>
        /// Each timestamp starts null, meaning no time has been recorded yet.
        /// </summary>
        private DateTime? _buyerVatStatusCheckedAt;
        private DateTime? _buyerKrsRiskCheckedAt;
        private DateTime? _contractorVatStatusCheckedAt;
        private DateTime? _contractorKrsRiskCheckedAt;
        /// <summary>
        /// A nullable bool has three states: null (not yet known), true and false.
        /// </summary>
        private bool? _dashboardKsefConnected;
        private DateTime? _dashboardKsefCheckedAt;
        private KosztListaItem? _selectedCost;
        private int _costDetailsRequestId;
        private bool _restoreCostPdfAfterInfoPopup;
        private bool _ksefPurchaseSyncInProgress;
        private bool _ksefOfflineQueueInProgress;
        private DateTime? _invoiceExchangeRateDate;
        private bool _updatingInvoiceCurrency;
        private bool _restoringDraft;
        private Faktura? _emailInvoice;
        private FakturaListaItem? _paymentInvoice;
        private bool _warehouseEnabled;
        private bool _invoiceMatchingEnabled;
        /// <summary>
        /// Created when the window is constructed, so the field is not null from the start.
        /// </summary>
        private WarehouseRepository _warehouseRepository = new();
        private bool _licenseReadOnly;
        private bool _licenseRefreshInProgress;
        private bool _licenseValidationRejected;
        private bool _selectingInvoiceCatalogItem;
        /// <summary>
        /// A compile-time constant, so any branch that tests it is fixed when the code is compiled.
        /// </summary>
        private const bool _marketingScreenshot = false;

        private SalesRegisterSummary? _currentSalesRegisterSummary;
        private PurchaseRegisterSummary? _currentPurchaseRegisterSummary;
        private bool _purchaseRegisterMode;

        // ---------- Flaga anty-rekurencja dla toggle logiki trybu ceny ----------
        private bool _ustawianieTrybuCeny = false;
    }
}
