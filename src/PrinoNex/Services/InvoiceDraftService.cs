/*
 * Keeps one in-progress invoice form as indented JSON in a file, by default invoice-draft.json in
 * the active environment folder. InvoiceDraft holds the header fields, the seller and buyer, the
 * item, deposit and settlement lists, and the raw text of partly typed entry rows. The service
 * loads, saves and deletes that file. It also builds a fingerprint string, so drafts can be
 * compared while ignoring the save time and leftover choices in empty entry rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

public sealed class InvoiceDraft
{
    public DateTime SavedAt { get; set; }
    public long? ExistingInvoiceId { get; set; }
    public bool EditMode { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? SaleDate { get; set; }
    public DateTime? PaymentDueDate { get; set; }
    public DateTime? ExchangeRateDate { get; set; }
    public bool CashAccountingMethod { get; set; }
    public bool SelfBilling { get; set; }
    public bool ReverseCharge { get; set; }
    public bool SplitPayment { get; set; }
    public bool TriangularSimplification { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public string IssuePlace { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    public string Currency { get; set; } = "PLN";
    public decimal ExchangeRate { get; set; } = 1m;
    public string ExchangeRateTable { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string VatExemptionBasis { get; set; } = string.Empty;
    public string MarginScheme { get; set; } = string.Empty;
    public string SellerName { get; set; } = string.Empty;
    public string SellerNip { get; set; } = string.Empty;
    public string SellerAddress { get; set; } = string.Empty;
    public string SellerBank { get; set; } = string.Empty;
    public string SellerAccount { get; set; } = string.Empty;
    public string BuyerName { get; set; } = string.Empty;
    public string BuyerNip { get; set; } = string.Empty;
    public string BuyerAddress { get; set; } = string.Empty;
    public List<PozycjaFaktury> Items { get; set; } = new();
    public List<PozycjaKaucji> Deposits { get; set; } = new();
    public List<PozycjaDodatkowegoRozliczenia> AdditionalSettlements { get; set; } = new();
    /// <summary>
    /// The Pending fields keep the entry boxes' text unparsed, so input that is not yet valid still
    /// survives a save and a later load.
    /// </summary>
    public string PriceMode { get; set; } = "Netto";
    public string PendingItemName { get; set; } = string.Empty;
    public string PendingItemUnit { get; set; } = string.Empty;
    public string PendingItemQuantity { get; set; } = string.Empty;
    public string PendingItemNetPrice { get; set; } = string.Empty;
    public string PendingItemVat { get; set; } = string.Empty;
    public string PendingDepositOperation { get; set; } = string.Empty;
    public string PendingDepositType { get; set; } = string.Empty;
    public string PendingDepositCapacity { get; set; } = string.Empty;
    public string PendingDepositQuantity { get; set; } = string.Empty;
    public string PendingDepositValue { get; set; } = string.Empty;
    public string PendingSettlementType { get; set; } = "Obciążenie";
    public string PendingSettlementReason { get; set; } = string.Empty;
    public string PendingSettlementAmount { get; set; } = string.Empty;
}

public sealed class InvoiceDraftService
{
    /// <summary>
    /// The same options are used for saving and fingerprinting, so both produce identical indented
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public InvoiceDraftService(string? path = null)
    {
        // The default path is resolved once, here. If the active environment changes later, this
        // instance keeps using the old folder.
        _path = path ?? Path.Combine(CompanyManager.ActiveEnvironmentFolder, "invoice-draft.json");
    }

    public InvoiceDraft? Load()
    {
        // A missing file and an unreadable file both give null, so callers cannot tell the two
        // cases apart.
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<InvoiceDraft>(File.ReadAllText(_path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public void Save(InvoiceDraft draft)
    {
        var directory = Path.GetDirectoryName(_path);
        // GetDirectoryName gives an empty string for a bare file name, and then no folder is
        // created.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // This changes the caller's object as well, stamping it with the local time.
        draft.SavedAt = DateTime.Now;
        var temporaryPath = _path + ".tmp";
        // The full JSON goes to a sibling .tmp file first. The existing draft is replaced only
        // once that write has finished.
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(draft, JsonOptions));
        File.Move(temporaryPath, _path, overwrite: true);
    }

    public static string GetContentFingerprint(InvoiceDraft draft)
    {
        var json = JsonSerializer.SerializeToNode(draft, JsonOptions) as JsonObject ?? new JsonObject();
        // SavedAt is dropped so that saving the same content again does not change the
        // fingerprint.
        json.Remove(nameof(InvoiceDraft.SavedAt));

        // If name, quantity and net price are all blank, unit and VAT are cleared. For example, an
        // empty row with unit "szt" gives the same fingerprint as one with no unit.
        if (IsBlank(draft.PendingItemName) && IsBlank(draft.PendingItemQuantity) && IsBlank(draft.PendingItemNetPrice))
        {
            json[nameof(InvoiceDraft.PendingItemUnit)] = string.Empty;
            json[nameof(InvoiceDraft.PendingItemVat)] = string.Empty;
        }

        // This applies the same rule to the deposit entry row: with capacity, quantity and value
        // blank, operation and type are ignored.
        if (IsBlank(draft.PendingDepositCapacity) && IsBlank(draft.PendingDepositQuantity) && IsBlank(draft.PendingDepositValue))
        {
            json[nameof(InvoiceDraft.PendingDepositOperation)] = string.Empty;
            json[nameof(InvoiceDraft.PendingDepositType)] = string.Empty;
        }

        return json.ToJsonString(JsonOptions);
    }

    private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Deleting a missing draft does nothing. A leftover .tmp file is left in place.
    /// </summary>
    public void Delete()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
