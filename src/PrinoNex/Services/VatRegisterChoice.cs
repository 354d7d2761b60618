using System;
using System.Collections.Generic;
using System.Linq;
using Fakturki.Data;

namespace PrinoNex.Services;

/// <summary>
/// The register chosen on the reports tab: the sales register or, in purchase mode, the purchase
/// register of one month. Exactly one of the two summaries is set.
/// </summary>
public sealed record VatRegisterChoice(SalesRegisterSummary? Sales, PurchaseRegisterSummary? Purchases)
{
    public bool PurchaseMode => Purchases != null;

    public static VatRegisterChoice Load(bool purchaseMode, int year, int month, Database db) => purchaseMode
        ? new VatRegisterChoice(null, new PurchaseRegisterReportService().GenerateSummary(year, month, db))
        : new VatRegisterChoice(new SalesRegisterReportService().GenerateSummary(year, month, db), null);

    /// <summary>
    /// The years offered, as the JPK_V7M period offers them: four years back to one ahead, newest
    /// first.
    /// </summary>
    public static List<int> Years(DateTime today) => Enumerable.Range(today.Year - 4, 6).Reverse().ToList();
}
