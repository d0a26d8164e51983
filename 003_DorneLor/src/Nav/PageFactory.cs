/*
 * Turns a navigation slug into a new instance of the page that shows it. Several slugs share one
 * page class and differ only in the constructor argument. For example, a flag picks supplier over
 * customer in PartyPage, payable over receivable in DuePage, or a return over a purchase in
 * PurchaseGrnPage. A mode string picks the variant for SalesListPage, AccountPage, NamedLookupPage
 * and ReportPage.
 */
using DorneLor.Pages;
using DorneLor.Pages.Admin;
using DorneLor.Pages.Inventory;
using DorneLor.Pages.Master;
using DorneLor.Pages.Purchase;
using DorneLor.Pages.Reports;
using DorneLor.Pages.Sale;
using DorneLor.Pages.Tailor;

namespace DorneLor.Nav;

/// <summary>Maps a menu slug to its content page.</summary>
public static class PageFactory
{
    /// <summary>
    /// Only slug chooses the page; module is read only by the fallback arm. Any slug not listed
    /// here gets a PlaceholderPage built from both values. Matching is exact and case-sensitive, so
    /// "Sale" falls to the placeholder while "sale" opens SalePosPage. A new page object is built
    /// on every call, so no page state carries over from one navigation to the next. Adding a page
    /// means adding an arm above the discard, since the first matching arm wins.
    /// </summary>
    public static System.Windows.Controls.UserControl Create(string module, string slug) => slug switch
    {
        "dashboard"     => new DashboardPage(),
        "sale"          => new SalePosPage(),
        "sales-history" => new SalesListPage("history"),
        "sales-return"  => new SalesListPage("return"),
        "held-sales"    => new SalesListPage("held"),

        "purchase"          => new PurchaseGrnPage(),
        "vendor-return"     => new PurchaseGrnPage(true),
        "purchase-history"  => new PurchaseHistoryPage(),

        "stock"            => new StockPage(false),
        "stock-adjustment" => new StockAdjustPage(),
        "stock-ledger"     => new StockLedgerPage(),
        "rack"             => new RackBinPage(false),
        "bin"              => new RackBinPage(true),

        "item"          => new ItemPage(),
        "customer"      => new PartyPage(false),
        "supplier"      => new PartyPage(true),

        "tailor-dashboard" => new TailorDashboardPage(),
        "tailor-categories" => new TailorCategoryPage(),
        "tailor-setup"     => new TailorSetupPage(),
        "tailor-order"     => new TailorOrderPage(),
        "tailor-delivery"  => new TailorDeliveryPage(),
        "tailor-payments"  => new TailorPaymentsPage(),

        "users"         => new UsersPage(),
        "shop-setup"    => new ShopSetupPage(),
        "active-licence" => new LicensePage(),
        "backup"        => new BackupPage(),
        "cloud-sync"    => new CloudSyncPage(),
        "printer"       => new PrinterPage(),
        "support"       => new SupportPage(),
        "configuration" => new ConfigurationPage(),
        "e-invoice"     => new EInvoicePage(),
        "e-invoice-report" => new EInvoicePage(true),
        "audit"         => new AuditPage(),
        "counters"      => new CountersPage(),
        "collection"    => new AccountPage("collection"),
        "payment"       => new AccountPage("payment"),
        "expense"       => new AccountPage("expense"),
        "cash-in-out"   => new CashInOutPage(),
        "receivable"    => new DuePage(false),
        "payable"       => new DuePage(true),

        "category"      => new NamedLookupPage("category"),
        "brand"         => new NamedLookupPage("brand"),
        "unit"          => new NamedLookupPage("unit"),
        "promotion"     => new PromotionPage(),
        "loyalty-setup" => new LoyaltySetupPage(),
        "loyalty-points"=> new LoyaltyPointsReportPage(),

        "generic"       => new NamedLookupPage("generic"),
        "manufacturer"  => new NamedLookupPage("manufacturer"),

        "daily-sales"    => new ReportPage("daily-sales"),
        "monthly-sales"  => new MonthlySalesReportPage(),
        "monthly-expense" => new MonthlyExpenseReportPage(),
        "report-stock"   => new StockReportPage(false),
        "low-stock"      => new StockReportPage(true),
        "profit-loss"    => new ReportPage("profit-loss"),
        "item-profit"    => new ReportPage("item-profit"),
        "expiry"         => new ReportPage("expiry"),

        "batch"          => new ReportPage("batch"),

        _ => new PlaceholderPage(module, slug),
    };
}
