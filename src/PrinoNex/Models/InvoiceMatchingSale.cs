/*
 * Holds a sales invoice offered for matching, and a record linking a purchase invoice to a sale
 * with the allocated share of its amounts.
 */
using System;

namespace PrinoNex.Models;

public sealed class InvoiceMatchingSale
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public DateTime IssueDate { get; set; }
    public string Customer { get; set; } = string.Empty;
    public decimal Net { get; set; }
    public decimal Gross { get; set; }

    /// <summary>
    /// Joins the number, the issue date as day.month.year, the customer and the net amount with two
    /// decimals using middle dots; number grouping and the decimal sign follow the current culture.
    /// </summary>
    public string Display => $"{Number} · {IssueDate:dd.MM.yyyy} · {Customer} · netto {Net:N2} zł";
}

public sealed class InvoiceSalesMatch
{
    public int PurchaseInvoiceId { get; set; }
    public long SalesInvoiceId { get; set; }
    public string PurchaseNumber { get; set; } = string.Empty;
    public string SalesNumber { get; set; } = string.Empty;
    public DateTime SalesIssueDate { get; set; }
    public string Customer { get; set; } = string.Empty;
    public decimal SalesNet { get; set; }
    public decimal SalesGross { get; set; }
    public decimal AllocatedNet { get; set; }
    public decimal AllocatedGross { get; set; }
}
