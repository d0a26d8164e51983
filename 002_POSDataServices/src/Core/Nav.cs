namespace POS.Core.Nav;

public sealed class MenuCatalogOptions
{
    public bool Tailor { get; init; }
    public bool Stock { get; init; }
    public bool Medicine { get; init; }
    public bool EInvoice { get; init; }
    public bool OnlineSync { get; init; }
}

public sealed record MenuEntry(string ModuleKey, string Slug, string Title);

/// <summary>Every menu page, grouped by module in display order, kept to the pages the shop's switches allow.</summary>
public static class MenuCatalog
{
    private enum Need { None, Tailor, Stock, Medicine, EInvoice, OnlineSync }

    private static readonly (string Module, string Slug, string Title, Need Need)[] All =
    {
        ("SALE", "dashboard", "Dashboard", Need.None),
        ("SALE", "sale", "Sale (POS)", Need.None),
        ("SALE", "sales-history", "Sales history", Need.None),
        ("SALE", "sales-return", "Sales return", Need.None),
        ("SALE", "held-sales", "Held sales", Need.None),
        ("PURCHASE", "purchase", "Purchase (GRN)", Need.Stock),
        ("PURCHASE", "vendor-return", "Vendor return", Need.Stock),
        ("PURCHASE", "purchase-history", "Purchase history", Need.Stock),
        ("INVENTORY", "stock", "Stock", Need.Stock),
        ("INVENTORY", "stock-adjustment", "Stock adjustment", Need.Stock),
        ("INVENTORY", "stock-ledger", "Stock ledger", Need.Stock),
        ("INVENTORY", "rack", "Racks", Need.Stock),
        ("INVENTORY", "bin", "Bins", Need.Stock),
        ("MASTER", "item", "Items", Need.None),
        ("MASTER", "customer", "Customers", Need.None),
        ("MASTER", "supplier", "Suppliers", Need.None),
        ("MASTER", "category", "Categories", Need.None),
        ("MASTER", "brand", "Brands", Need.None),
        ("MASTER", "unit", "Units", Need.None),
        ("MASTER", "generic", "Generics", Need.Medicine),
        ("MASTER", "manufacturer", "Manufacturers", Need.Medicine),
        ("MASTER", "promotion", "Promotions", Need.None),
        ("MASTER", "loyalty-setup", "Loyalty setup", Need.None),
        ("TAILOR", "tailor-dashboard", "Tailor dashboard", Need.Tailor),
        ("TAILOR", "tailor-categories", "Categories", Need.Tailor),
        ("TAILOR", "tailor-setup", "Measurements setup", Need.Tailor),
        ("TAILOR", "tailor-order", "New order", Need.Tailor),
        ("TAILOR", "tailor-delivery", "Delivery", Need.Tailor),
        ("TAILOR", "tailor-payments", "Payments", Need.Tailor),
        ("ACCOUNTS", "collection", "Collection", Need.None),
        ("ACCOUNTS", "payment", "Supplier payment", Need.None),
        ("ACCOUNTS", "expense", "Expense", Need.None),
        ("ACCOUNTS", "cash-in-out", "Cash in / out", Need.None),
        ("ACCOUNTS", "receivable", "Receivable", Need.None),
        ("ACCOUNTS", "payable", "Payable", Need.None),
        ("REPORTS", "daily-sales", "Daily sales", Need.None),
        ("REPORTS", "monthly-sales", "Monthly sales", Need.None),
        ("REPORTS", "monthly-expense", "Monthly expense", Need.None),
        ("REPORTS", "profit-loss", "Profit & loss", Need.None),
        ("REPORTS", "item-profit", "Item-wise profit", Need.None),
        ("REPORTS", "report-stock", "Stock report", Need.Stock),
        ("REPORTS", "low-stock", "Low stock", Need.Stock),
        ("REPORTS", "expiry", "Expiry", Need.Medicine),
        ("REPORTS", "batch", "Batches", Need.Medicine),
        ("REPORTS", "loyalty-points", "Loyalty points", Need.None),
        ("REPORTS", "e-invoice-report", "E-invoice report", Need.EInvoice),
        ("ADMIN", "users", "Users", Need.None),
        ("ADMIN", "shop-setup", "Shop setup", Need.None),
        ("ADMIN", "configuration", "Configuration", Need.None),
        ("ADMIN", "printer", "Printer", Need.None),
        ("ADMIN", "counters", "Counters", Need.None),
        ("ADMIN", "backup", "Backup", Need.None),
        ("ADMIN", "cloud-sync", "Cloud sync", Need.OnlineSync),
        ("ADMIN", "e-invoice", "E-invoice", Need.EInvoice),
        ("ADMIN", "active-licence", "Active licence", Need.None),
        ("ADMIN", "audit", "Audit log", Need.None),
        ("ADMIN", "support", "Support", Need.None)
    };

    public static List<MenuEntry> Build(MenuCatalogOptions options)
        => All.Where(x => x.Need switch
            {
                Need.Tailor => options.Tailor,
                Need.Stock => options.Stock,
                Need.Medicine => options.Medicine,
                Need.EInvoice => options.EInvoice,
                Need.OnlineSync => options.OnlineSync,
                _ => true
            })
            .Select(x => new MenuEntry(x.Module, x.Slug, x.Title))
            .ToList();
}
