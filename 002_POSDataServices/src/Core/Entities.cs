/*
 * EF Core entity classes for the POS database, plus a few plain carrier classes for tailor order
 * screens. The classes hold only properties: rows refer to each other through Id properties, some
 * with navigation properties, and initializers give new objects their starting values. The
 * services in this document apply the rules on top, such as unique item codes and barcodes, one
 * active printer, owner protection for users and dues built from customer and supplier balances.
 * User.LoginPassword is the one property with logic, hashing what is assigned to it.
 */
using System.ComponentModel.DataAnnotations.Schema;
using POS.Core.Enums;

namespace POS.Core.Entities;

/// <summary>
/// Shop-level settings. Initializers such as currency BDT, two decimal places, invoice prefix IN
/// and next invoice number 1 apply to objects built in code; rows loaded from the database carry
/// their stored values.
/// </summary>
public class Company
{
    public int CompanyId { get; set; }
    public string ShopName { get; set; } = "";
    public string? Address { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public string Currency { get; set; } = "BDT";
    public int DecimalPlaces { get; set; } = 2;
    public string InvoicePrefix { get; set; } = "IN";
    public int NextInvoiceNo { get; set; } = 1;
    public bool VatEnabled { get; set; }
    public decimal VatPercent { get; set; }
    public bool DiscountEnabled { get; set; } = true;
    public string ThankYouMessage { get; set; } = "Thank you";
    public bool AllowAdjustRateOnInvoice { get; set; }
    public bool AddDescriptionOnInvoice { get; set; }
    public bool UpdateSalePriceOnInvoice { get; set; }
    public bool UpdateBuyPriceOnGrn { get; set; } = true;
    public InvoiceFormat InvoiceFormat { get; set; }
}

/// <summary>
/// SaveUser gives each new staff user the role whose RoleName is exactly Cashier.
/// </summary>
public class Role
{
    public int RoleId { get; set; }
    public string RoleName { get; set; } = "";
    public List<RolePermission> Permissions { get; set; } = new();
}

/// <summary>
/// Each permission row belongs to a role through RoleId and holds a single flag.
/// </summary>
public class RolePermission
{
    public int RolePermissionId { get; set; }
    public int RoleId { get; set; }
    public bool HideCostAndProfit { get; set; }
}

/// <summary>
/// UserName is stored trimmed and kept unique by SaveUser. Users with IsOwner set cannot be edited
/// there, and only they may wipe the local data.
/// </summary>
public class User
{
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? Mobile { get; set; }
    /// <summary>
    /// In the shown code this is written only with PasswordHasher.Hash output and checked with
    /// PasswordHasher.Verify.
    /// </summary>
    public string PasswordHash { get; set; } = "";
    public int RoleId { get; set; }
    public Role? Role { get; set; }
    public bool IsOwner { get; set; }
    public bool IsActive { get; set; } = true;
    public bool AllowMobileApp { get; set; }
    public byte[]? Photo { get; set; }
    public string? Theme { get; set; }
    /// <summary>
    /// SaveUser replaces this user's whole set of access rows on each save.
    /// </summary>
    public List<UserMenuAccess> MenuAccess { get; set; } = new();
    /// <summary>The login window's name for the stored password hash; a password set here is stored hashed.</summary>
    [NotMapped]
    public string? LoginPassword
    {
        get => PasswordHash;
        // Null or empty stores an empty hash rather than hashing an empty string.
        set => PasswordHash = string.IsNullOrEmpty(value) ? "" : POS.Core.Security.PasswordHasher.Hash(value);
    }
}

/// <summary>
/// MenuSlug is stored trimmed, at most once per user ignoring case, and read back into a
/// case-insensitive set.
/// </summary>
public class UserMenuAccess
{
    public int UserMenuAccessId { get; set; }
    public int UserId { get; set; }
    public string MenuSlug { get; set; } = "";
}

/// <summary>
/// SaveCounter keeps CounterName unique and changes only the name and active flag; InvoiceCode,
/// NextInvoiceNo and InvoiceYear keep their stored values there.
/// </summary>
public class Counter
{
    public int CounterId { get; set; }
    public string CounterName { get; set; } = "";
    public string InvoiceCode { get; set; } = "";
    public int NextInvoiceNo { get; set; } = 1;
    public int InvoiceYear { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// SavePrinter leaves at most one printer active: activating one clears the flag on all others. New
/// printers default to 80 mm paper.
/// </summary>
public class Printer
{
    public int PrinterId { get; set; }
    public string PrinterName { get; set; } = "";
    public PrinterConnectionType PrinterType { get; set; }
    public PaperSizeMm PaperSize { get; set; } = PaperSizeMm.Mm80;
    public bool AutoPrint { get; set; }
    public bool IsActive { get; set; } = true;
}

public class LanCounterDevice
{
    public int LanCounterDeviceId { get; set; }
    public string Mac { get; set; } = "";
}

/// <summary>
/// Category, Brand, Unit, Manufacturer and Rack names are kept unique ignoring case by SaveNamed;
/// rows made by the CSV import get only a Name, leaving Code empty.
/// </summary>
public class Category
{
    public int CategoryId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class Brand
{
    public int BrandId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class Unit
{
    public int UnitId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Unlike the other lookups the name lives in GenericName, which the service passes explicitly to
/// the uniqueness check.
/// </summary>
public class Generic
{
    public int GenericId { get; set; }
    public string GenericCode { get; set; } = "";
    public string GenericName { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class Manufacturer
{
    public int ManufacturerId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class Rack
{
    public int RackId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// A bin is saved only with a RackId above 0; its name is unique across all bins, not per rack.
/// </summary>
public class Bin
{
    public int BinId { get; set; }
    public int RackId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// ItemCode is required and unique; Barcode is unique when present and null when blank. Lookup by
/// barcode or code considers only active items.
/// </summary>
public class Item
{
    public int ItemId { get; set; }
    public string ItemCode { get; set; } = "";
    public string? Barcode { get; set; }
    /// <summary>
    /// Normal items draw numeric codes from 1001 upward; Weight items draw five-digit codes from
    /// 00001.
    /// </summary>
    public BarcodeType BarcodeType { get; set; }
    public string ItemName { get; set; } = "";
    public ItemType ItemType { get; set; }
    public int? CategoryId { get; set; }
    public int? BrandId { get; set; }
    public int? UnitId { get; set; }
    public int? GenericId { get; set; }
    public int? ManufacturerId { get; set; }
    /// <summary>
    /// When SearchLookup is given a supplier id, items with that default supplier are listed first.
    /// </summary>
    public int? DefaultSupplierId { get; set; }
    public int? RackId { get; set; }
    /// <summary>
    /// GetItem loads Rack and Bin together with the item.
    /// </summary>
    public Rack? Rack { get; set; }
    public int? BinId { get; set; }
    public Bin? Bin { get; set; }
    /// <summary>
    /// Negative prices are refused on save; the CSV import sets buy price, sale price and minimum
    /// stock from columns 6 to 8.
    /// </summary>
    public decimal BuyPrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal MinStock { get; set; }
    /// <summary>Sales and service tax percent (e-invoice).</summary>
    public decimal Sst { get; set; }
    /// <summary>E-invoice classification code.</summary>
    public string? Lhdn { get; set; }
    /// <summary>
    /// A save with a null image keeps the stored one, so SaveItem cannot clear it.
    /// </summary>
    public byte[]? Image { get; set; }
    public bool IsActive { get; set; } = true;
}

public class ItemBatch
{
    public int ItemBatchId { get; set; }
    public int ItemId { get; set; }
    /// <summary>
    /// null! only silences the nullable warning; a newly built batch has no Item until one is set
    /// or loaded.
    /// </summary>
    public Item Item { get; set; } = null!;
    public string BatchNo { get; set; } = "";
    public DateTime? ExpiryDate { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal Qty { get; set; }
}

/// <summary>
/// Keeps incoming and outgoing quantity in separate columns. WipeBusinessData removes these rows
/// before item batches and items.
/// </summary>
public class StockTransaction
{
    public int TransactionId { get; set; }
    public DateTime Date { get; set; }
    public int ItemId { get; set; }
    public int? ItemBatchId { get; set; }
    public TransactionType TransactionType { get; set; }
    public int? ReferenceId { get; set; }
    public decimal QtyIn { get; set; }
    public decimal QtyOut { get; set; }
    public decimal Rate { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// OpeningBalance starts the customer's due, to which unpaid completed sales add and collections
/// subtract. A blank CustomerCode is filled on save as C plus at least four digits.
/// </summary>
public class Customer
{
    public int CustomerId { get; set; }
    public string CustomerCode { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string? Mobile { get; set; }
    public string? Address { get; set; }
    public decimal OpeningBalance { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Supplier dues start from OpeningBalance, add purchases and subtract purchase returns and
/// payments; CreditLimit does not enter that sum.
/// </summary>
public class Supplier
{
    public int SupplierId { get; set; }
    public string SupplierCode { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public string? Mobile { get; set; }
    public string? Address { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal CreditLimit { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Only sales whose Status is Complete count toward dues, each adding GrandTotal minus Paid but
/// never less than zero.
/// </summary>
public class Sale
{
    public int SaleId { get; set; }
    public string InvoiceNo { get; set; } = "";
    public DateTime SaleDate { get; set; }
    /// <summary>
    /// A null CustomerId leaves the sale out of every customer's dues.
    /// </summary>
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? UserId { get; set; }
    public User? User { get; set; }
    public int? CounterId { get; set; }
    public Counter? Counter { get; set; }
    public decimal SubTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Vat { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal Paid { get; set; }
    public decimal ChangeAmount { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public SaleStatus Status { get; set; }
    public decimal LoyaltyPointsEarned { get; set; }
    public decimal LoyaltyPointsRedeemed { get; set; }
    public decimal LoyaltyRedeemAmount { get; set; }
    public List<SaleDetail> Details { get; set; } = new();
}

public class SaleDetail
{
    public int SaleDetailId { get; set; }
    public int SaleId { get; set; }
    public Sale? Sale { get; set; }
    public int ItemId { get; set; }
    public Item Item { get; set; } = null!;
    public int? ItemBatchId { get; set; }
    public decimal Qty { get; set; }
    public decimal SaleRate { get; set; }
    public decimal CostRate { get; set; }
    public decimal Discount { get; set; }
    public decimal Amount { get; set; }
    public decimal Profit { get; set; }
    public string? LineDescription { get; set; }
}

/// <summary>
/// CustomersWithDue does not read sale returns.
/// </summary>
public class SaleReturn
{
    public int SaleReturnId { get; set; }
    public string ReturnNo { get; set; } = "";
    public DateTime ReturnDate { get; set; }
    public int SaleId { get; set; }
    public Sale? Sale { get; set; }
    public int? UserId { get; set; }
    public decimal TotalAmount { get; set; }
    public List<SaleReturnDetail> Details { get; set; } = new();
}

public class SaleReturnDetail
{
    public int SaleReturnDetailId { get; set; }
    public int SaleReturnId { get; set; }
    public int ItemId { get; set; }
    public Item Item { get; set; } = null!;
    public int? ItemBatchId { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// A purchase adds its whole TotalAmount to the supplier's due; the purchase holds no paid amount
/// of its own.
/// </summary>
public class Purchase
{
    public int PurchaseId { get; set; }
    public string InvoiceNo { get; set; } = "";
    public DateTime PurchaseDate { get; set; }
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public int? UserId { get; set; }
    public decimal TotalAmount { get; set; }
    public string? Remarks { get; set; }
    public List<PurchaseDetail> Details { get; set; } = new();
}

public class PurchaseDetail
{
    public int PurchaseDetailId { get; set; }
    public int PurchaseId { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public int? ItemBatchId { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public decimal BuyPrice { get; set; }
    public decimal Amount { get; set; }
}

public class PurchaseReturn
{
    public int PurchaseReturnId { get; set; }
    public string ReturnNo { get; set; } = "";
    public DateTime ReturnDate { get; set; }
    /// <summary>
    /// PurchaseId may be null; dues use SupplierId directly, and a return without a supplier is
    /// left out of them.
    /// </summary>
    public int? PurchaseId { get; set; }
    public Purchase? Purchase { get; set; }
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public int? UserId { get; set; }
    public decimal TotalAmount { get; set; }
    public List<PurchaseReturnDetail> Details { get; set; } = new();
}

public class PurchaseReturnDetail
{
    public int PurchaseReturnDetailId { get; set; }
    public int PurchaseReturnId { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public int? ItemBatchId { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// SaveReceipt requires Amount above zero and a CustomerId; transaction cards show it as RC-
/// followed by ReceiptId.
/// </summary>
public class Receipt
{
    public int ReceiptId { get; set; }
    public DateTime Date { get; set; }
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
    public int? UserId { get; set; }
}

/// <summary>
/// SavePayment requires Amount above zero and a SupplierId; transaction cards show it as PY-
/// followed by PaymentId.
/// </summary>
public class Payment
{
    public int PaymentId { get; set; }
    public DateTime Date { get; set; }
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
    public int? UserId { get; set; }
}

/// <summary>
/// SaveExpense inserts when ExpenseId is 0 and overwrites every column of the stored row otherwise;
/// a Title and a positive Amount are required.
/// </summary>
public class Expense
{
    public int ExpenseId { get; set; }
    public DateTime Date { get; set; }
    public string Title { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
    public int? UserId { get; set; }
}

public class CashMovement
{
    public int CashMovementId { get; set; }
    /// <summary>
    /// Defaults to MAIN for objects built in code.
    /// </summary>
    public string BranchCode { get; set; } = "MAIN";
    public DateTime MovementDate { get; set; }
    public CashMovementKind Kind { get; set; }
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
    public int? UserId { get; set; }
    public bool IsSystem { get; set; }
}

public class CashDayBalance
{
    public int CashDayBalanceId { get; set; }
    public string BranchCode { get; set; } = "MAIN";
    public DateTime BusinessDate { get; set; }
    public decimal OpeningAmount { get; set; }
    public decimal ClosingAmount { get; set; }
}

/// <summary>
/// WipeBusinessData does not delete audit entries.
/// </summary>
public class AuditLog
{
    public int AuditLogId { get; set; }
    /// <summary>
    /// Taken from the local clock when the object is constructed, not when it is saved; the audit
    /// list sorts by AuditLogId instead.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public int? UserId { get; set; }
    public string Action { get; set; } = "";
    public string Module { get; set; } = "";
    public string? Details { get; set; }
}

public class LoyaltyProgram
{
    public int LoyaltyProgramId { get; set; }
    public string ProgramName { get; set; } = "";
    /// <summary>Amount spent for one point.</summary>
    public decimal PointPerAmount { get; set; }
    /// <summary>Money value of one point when redeemed.</summary>
    public decimal AmountPerPoint { get; set; }
    public decimal MinimumRedeemPoint { get; set; }
    /// <summary>Zero means no limit.</summary>
    public decimal MaximumRedeemPointPerInvoice { get; set; }
    public int PointExpiryDays { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>One earn (+) or redeem/reversal (−) of a customer's points.</summary>
public class LoyaltyLedger
{
    public int LoyaltyLedgerId { get; set; }
    public int CustomerId { get; set; }
    public int? SaleId { get; set; }
    public DateTime Date { get; set; }
    public decimal Points { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// Promotions, their slabs and their product rules are deleted by WipeBusinessData, products and
/// slabs before promotions.
/// </summary>
public class Promotion
{
    public int PromotionId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string SlabBasis { get; set; } = "AMOUNT";
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int Priority { get; set; }
    public string? Remarks { get; set; }
    public bool IsActive { get; set; }
    public List<PromotionSlab> Slabs { get; set; } = new();
    public List<PromotionProduct> Products { get; set; } = new();
}

public class PromotionSlab
{
    public int PromotionSlabId { get; set; }
    public int PromotionId { get; set; }
    public int SeqNo { get; set; }
    public decimal FromValue { get; set; }
    public decimal? ToValue { get; set; }
    public string BenefitType { get; set; } = "PERCENT";
    public decimal? DiscountPct { get; set; }
    public decimal? DiscountAmount { get; set; }
    public int? FreeItemId { get; set; }
    public decimal? FreeQty { get; set; }
}

public class PromotionProduct
{
    public int PromotionProductId { get; set; }
    public int PromotionId { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public string RuleType { get; set; } = "DISCOUNT_PCT";
    public decimal BuyQty { get; set; }
    public decimal GetQty { get; set; }
    public int? GetItemId { get; set; }
    public decimal? DiscountPct { get; set; }
    public decimal? DiscountAmount { get; set; }
    public decimal MinLineQty { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Queue rows point at a sale through SaleId and are deleted ahead of sales during a wipe.
/// </summary>
public class EInvoiceQueue
{
    public int EInvoiceQueueId { get; set; }
    public int SaleId { get; set; }
    public EInvoiceStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UploadedAt { get; set; }
    public string? Uuid { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Outbox rows are not in the wipe's delete list.
/// </summary>
public class SmsOutbox
{
    public int SmsOutboxId { get; set; }
    public string Mobile { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// The tailor tables are wiped from option flags and values, through orders, to options, fields and
/// finally categories.
/// </summary>
public class TailorCategory
{
    public int TailorCategoryId { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public class TailorField
{
    public int TailorFieldId { get; set; }
    public int TailorCategoryId { get; set; }
    public string Name { get; set; } = "";
    public TailorFieldType FieldType { get; set; }
    public bool IsRequired { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public class TailorOption
{
    public int TailorOptionId { get; set; }
    public int TailorCategoryId { get; set; }
    public string Name { get; set; } = "";
    public string? Note { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public class TailorOrder
{
    public int TailorOrderId { get; set; }
    public string OrderNo { get; set; } = "";
    public int? CustomerId { get; set; }
    public int TailorCategoryId { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public int Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Total { get; set; }
    public decimal Advance { get; set; }
    public TailorOrderStatus Status { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ReadyAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public int? CreatedBy { get; set; }
}

public class TailorOrderValue
{
    public int TailorOrderValueId { get; set; }
    public int TailorOrderId { get; set; }
    public int TailorFieldId { get; set; }
    /// <summary>
    /// The field's name is stored next to its id on each order value.
    /// </summary>
    public string FieldName { get; set; } = "";
    public string? Value { get; set; }
}

public class TailorOrderOptionFlag
{
    public int TailorOrderOptionFlagId { get; set; }
    public int TailorOrderId { get; set; }
    public int TailorOptionId { get; set; }
    public string OptionName { get; set; } = "";
    public bool Selected { get; set; }
}

/// <summary>The single settings row of this PC.</summary>
public class AppConfiguration
{
    public int AppConfigurationId { get; set; }
    public bool Initialized { get; set; }
    public bool ShopSetupDone { get; set; }
    public SystemMode SystemMode { get; set; }
    public StockMode StockMode { get; set; }
    public BusinessType BusinessType { get; set; }
    public string Country { get; set; } = "Bangladesh";
    public string? ServerIp { get; set; }
    public string? CounterName { get; set; }
    /// <summary>
    /// Initializers such as ApiPort 5050, CloudAutoUploadIntervalMinutes 15 and EinvoiceSandbox
    /// true apply to objects built in code.
    /// </summary>
    public int ApiPort { get; set; } = 5050;
    public string? LicenseLocationCode { get; set; }
    public string? LicenseLocationName { get; set; }
    public string? LicenseMobile { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseName { get; set; }
    public DateTime? LicenseValidUntil { get; set; }
    public int LicenseUsageDays { get; set; }
    public DateTime? LicenseTrustedDate { get; set; }
    public string? LicenseDeviceMac { get; set; }
    public bool LicenseOnlineSyncEnabled { get; set; }
    public DateTime? CloudLastUploadAt { get; set; }
    public string? CloudLastUploadFingerprint { get; set; }
    public DateTime? CloudLastRestoreAt { get; set; }
    public bool CloudAutoUploadEnabled { get; set; }
    public int CloudAutoUploadIntervalMinutes { get; set; } = 15;
    public string? CloudAutoUploadUserName { get; set; }
    public string? CloudAutoUploadPassword { get; set; }
    public bool EInvoiceEnabled { get; set; }
    public string? EinvoiceCompanyName { get; set; }
    public string? EinvoiceTin { get; set; }
    public string? EinvoiceBrn { get; set; }
    public string? EinvoiceMsic { get; set; }
    public string? EinvoiceAddress { get; set; }
    public string? EinvoiceCity { get; set; }
    public string? EinvoiceState { get; set; }
    public string? EinvoicePostcode { get; set; }
    public string? EinvoicePhone { get; set; }
    public string? EinvoiceSstNo { get; set; }
    public bool EinvoiceSstRegistered { get; set; }
    public decimal EinvoiceSstPercent { get; set; }
    public string? EinvoiceClientId { get; set; }
    public string? EinvoiceClientSecret { get; set; }
    public bool EinvoiceSandbox { get; set; } = true;
    public EInvoiceUploadFrequency EinvoiceUploadFrequency { get; set; } = EInvoiceUploadFrequency.EveryFourHours;
    public DateTime? EinvoiceLastRunAt { get; set; }
    public bool SmsEnabled { get; set; }
    public string? BackupPath { get; set; }
    public DateTime? LicenseActivatedOn { get; set; }
    public DateTime? LicenseLastUsageDate { get; set; }
    public DateTime? LicenseLastOnlineCheck { get; set; }
    public bool LicenseCloudBlocked { get; set; }
    public bool LicensePasswordResetPending { get; set; }
}

/// <summary>
/// One measurement field's definition together with the Value entered for it.
/// </summary>
public class TailorFieldRow
{
    public int TailorFieldId { get; set; }
    public string Name { get; set; } = "";
    public TailorFieldType FieldType { get; set; }
    public bool IsRequired { get; set; }
    public string? Value { get; set; }
}

/// <summary>
/// One extra option together with whether it is chosen.
/// </summary>
public class TailorOptionRow
{
    public int TailorOptionId { get; set; }
    public string Name { get; set; } = "";
    public string? Note { get; set; }
    public bool Selected { get; set; }
}

/// <summary>A tailor category with its measurement fields and extra options, for setup and order entry.</summary>
public class TailorCategoryDto
{
    public int TailorCategoryId { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public List<TailorFieldRow> Fields { get; set; } = new();
    public List<TailorOptionRow> Options { get; set; } = new();
}

/// <summary>One order in the tailor lists.</summary>
public class TailorOrderLine
{
    public int TailorOrderId { get; set; }
    public int CustomerId { get; set; }
    public string OrderNo { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string CategoryName { get; set; } = "";
    public int Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public TailorOrderStatus Status { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public string CustomerName { get; set; } = "";
    public string? Mobile { get; set; }
    public decimal Total { get; set; }
    public decimal Advance { get; set; }
    /// <summary>
    /// Computed on each read, not stored: Total 1200 with Advance 500 gives 700, and an advance
    /// above the total gives a negative value.
    /// </summary>
    public decimal Due => Total - Advance;
}

/// <summary>A tailor order with its customer, category, measurements and options, for slips.</summary>
public class TailorOrderDetail : TailorOrderLine
{
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public List<TailorFieldRow> Measurements { get; set; } = new();
    public List<TailorOptionRow> Options { get; set; } = new();
}

/// <summary>
/// Unlike TailorOrderLine, Due here is a settable value, so nothing in this class keeps it equal to
/// Total minus Advance.
/// </summary>
public class TailorPaymentSummary
{
    public int OrderCount { get; set; }
    public decimal Total { get; set; }
    public decimal Advance { get; set; }
    public decimal Due { get; set; }
    public List<TailorOrderLine> Rows { get; set; } = new();
}
