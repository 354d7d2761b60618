namespace Fakturki.Data;

/// <summary>The groups of data that Database.Clear can delete.</summary>
public enum DataScope
{
    Invoices,
    Contractors,
    Catalog
}
