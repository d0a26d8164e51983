using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;

namespace POS.Data;

public class PosDbContext : DbContext
{
    public PosDbContext(DbContextOptions<PosDbContext> options) : base(options) { }

    public DbSet<AppConfiguration> Configurations => Set<AppConfiguration>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<User> Users => Set<User>();
    public DbSet<UserMenuAccess> UserMenuAccess => Set<UserMenuAccess>();
    public DbSet<Counter> Counters => Set<Counter>();
    public DbSet<Printer> Printers => Set<Printer>();
    public DbSet<LanCounterDevice> LanCounterDevices => Set<LanCounterDevice>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<Generic> Generics => Set<Generic>();
    public DbSet<Manufacturer> Manufacturers => Set<Manufacturer>();
    public DbSet<Rack> Racks => Set<Rack>();
    public DbSet<Bin> Bins => Set<Bin>();
    public DbSet<Item> Items => Set<Item>();
    public DbSet<ItemBatch> ItemBatches => Set<ItemBatch>();
    public DbSet<StockTransaction> StockTransactions => Set<StockTransaction>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleDetail> SaleDetails => Set<SaleDetail>();
    public DbSet<SaleReturn> SaleReturns => Set<SaleReturn>();
    public DbSet<SaleReturnDetail> SaleReturnDetails => Set<SaleReturnDetail>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<PurchaseDetail> PurchaseDetails => Set<PurchaseDetail>();
    public DbSet<PurchaseReturn> PurchaseReturns => Set<PurchaseReturn>();
    public DbSet<PurchaseReturnDetail> PurchaseReturnDetails => Set<PurchaseReturnDetail>();
    public DbSet<Receipt> Receipts => Set<Receipt>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<CashDayBalance> CashDayBalances => Set<CashDayBalance>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<LoyaltyProgram> LoyaltyPrograms => Set<LoyaltyProgram>();
    public DbSet<LoyaltyLedger> LoyaltyLedgers => Set<LoyaltyLedger>();
    public DbSet<Promotion> Promotions => Set<Promotion>();
    public DbSet<PromotionSlab> PromotionSlabs => Set<PromotionSlab>();
    public DbSet<PromotionProduct> PromotionProducts => Set<PromotionProduct>();
    public DbSet<EInvoiceQueue> EInvoiceQueues => Set<EInvoiceQueue>();
    public DbSet<SmsOutbox> SmsOutbox => Set<SmsOutbox>();
    public DbSet<TailorCategory> TailorCategories => Set<TailorCategory>();
    public DbSet<TailorField> TailorFields => Set<TailorField>();
    public DbSet<TailorOption> TailorOptions => Set<TailorOption>();
    public DbSet<TailorOrder> TailorOrders => Set<TailorOrder>();
    public DbSet<TailorOrderValue> TailorOrderValues => Set<TailorOrderValue>();
    public DbSet<TailorOrderOptionFlag> TailorOrderOptionFlags => Set<TailorOrderOptionFlag>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<StockTransaction>().HasKey(x => x.TransactionId);
        b.Entity<Sale>().HasIndex(x => x.InvoiceNo);
    }
}
