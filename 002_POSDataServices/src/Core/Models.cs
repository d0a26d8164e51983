/*
 * Plain data carriers passed between services and screens: sale and purchase requests go in,
 * ServiceResult comes back, and report, page, receipt and e-invoice shapes go out. Nearly all
 * members are settable properties with no validation. Non-nullable strings and lists start as ""
 * or an empty list, so callers can add rows or join text without null checks. The few members with
 * logic read only their own object's properties: tender totals, receipt and ledger display text,
 * QR visibility and import summaries. No state is shared between instances.
 */
using POS.Core.Enums;

namespace POS.Core.Models;

public class ServiceResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public int Id { get; init; }
    /// <summary>The saved document's number.</summary>
    public string? Reference { get; init; }

    /// <summary>
    /// Ok defaults Message to "Saved." and Id to 0, so a bare call still sets Success to true. For
    /// example, Ok(id: 42) gives Id 42 with Reference left null.
    /// </summary>
    public static ServiceResult Ok(string message = "Saved.", int id = 0, string? reference = null)
        => new() { Success = true, Message = message, Id = id, Reference = reference };

    /// <summary>
    /// Fail leaves Id at 0 and Reference null, so only Message carries the reason.
    /// </summary>
    public static ServiceResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>
/// Amount is carried as given and is not worked out here from Qty, SaleRate and Discount, so
/// whoever builds the line must keep these values consistent.
/// </summary>
public class SaleLineRequest
{
    public int ItemId { get; set; }
    public int? ItemBatchId { get; set; }
    public decimal Qty { get; set; }
    public decimal SaleRate { get; set; }
    public decimal CostRate { get; set; }
    public decimal Discount { get; set; }
    public decimal Amount { get; set; }
    public string? LineDescription { get; set; }
}

public class SaleRequest
{
    /// <summary>
    /// The nullable ids here mean "none referenced" when null: HeldSaleId null means no held sale
    /// is resumed, and CustomerId null means no customer is attached.
    /// </summary>
    public int? HeldSaleId { get; set; }
    public int? CustomerId { get; set; }
    public int? UserId { get; set; }
    public int? CounterId { get; set; }
    public decimal Discount { get; set; }
    public decimal Vat { get; set; }
    public decimal Paid { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public SaleStatus Status { get; set; }
    public decimal LoyaltyPointsToRedeem { get; set; }
    public List<SaleLineRequest> Lines { get; set; } = new();
}

public class DashboardSnapshot
{
    public decimal TodaySales { get; set; }
    public int TodayInvoices { get; set; }
    public decimal MonthSales { get; set; }
    public decimal MonthProfit { get; set; }
    public decimal MonthProfitAfterExpense { get; set; }
    public int ActiveItems { get; set; }
    public int LowStockCount { get; set; }
    public int ExpiringCount { get; set; }
    public int LicenseDaysLeft { get; set; }
    public decimal Receivable { get; set; }
    public decimal Payable { get; set; }
    public decimal CashInHand { get; set; }
    public decimal CashOpening { get; set; }
    public decimal CashTodayNet { get; set; }
    public decimal TodayExpenses { get; set; }
}

public class DailyTenderTotals
{
    public decimal Cash { get; set; }
    public decimal Card { get; set; }
    public decimal Mobile { get; set; }
    public decimal Credit { get; set; }
    public decimal Other { get; set; }
    public int InvoiceCount { get; set; }
    /// <summary>
    /// Total is recomputed on every read from the five tender amounts and ignores InvoiceCount. For
    /// example, Cash 500 and Card 250 with the rest zero give 750.
    /// </summary>
    public decimal Total => Cash + Card + Mobile + Credit + Other;
}

public class DailyCashBookLine
{
    public string Section { get; set; } = "";
    public string Label { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>
    /// IsTotal marks a line as a total row. Its Amount is stored as set and is not summed from the
    /// other lines here.
    /// </summary>
    public bool IsTotal { get; set; }
}

public class DailyCashBookReport
{
    public DateTime BusinessDate { get; set; }
    public string BranchCode { get; set; } = "";
    public decimal Opening { get; set; }
    public decimal CashInHand { get; set; }
    public DailyTenderTotals SalesByTender { get; set; } = new();
    public List<DailyCashBookLine> Lines { get; set; } = new();
}

public class TodayExpenseRow
{
    public int ExpenseId { get; set; }
    public DateTime Date { get; set; }
    public string Title { get; set; } = "";
    public decimal Amount { get; set; }
    public string Remarks { get; set; } = "";
}

public class MonthlySalesRow
{
    public string InvoiceNo { get; set; } = "";
    public DateTime SaleDate { get; set; }
    public string CustomerName { get; set; } = "";
    public decimal GrandTotal { get; set; }
}

public class MonthlySalesPageResult
{
    /// <summary>
    /// Total is an int row count used for paging, while MonthTotal is a decimal money sum. Rows
    /// holds only the page described by Page and PageSize.
    /// </summary>
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public decimal MonthTotal { get; set; }
    public List<MonthlySalesRow> Rows { get; set; } = new();
}

public class MonthlyExpenseRow
{
    public string RefNo { get; set; } = "";
    public DateTime ExpenseDate { get; set; }
    public string Title { get; set; } = "";
    public string Remarks { get; set; } = "";
    public decimal Amount { get; set; }
}

public class MonthlyExpensePageResult
{
    /// <summary>
    /// This class has the same paging shape as MonthlySalesPageResult, with expense rows in place
    /// of sales.
    /// </summary>
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public decimal MonthTotal { get; set; }
    public List<MonthlyExpenseRow> Rows { get; set; } = new();
}

public class ProfitLossResult
{
    public string Period { get; set; } = "";
    public decimal TotalSales { get; set; }
    public decimal SalesReturn { get; set; }
    /// <summary>
    /// Every figure is stored as set. NetSales, GrossProfit and NetProfit are not derived from the
    /// other fields in this class.
    /// </summary>
    public decimal NetSales { get; set; }
    public decimal CostOfGoodsSold { get; set; }
    public decimal GrossProfit { get; set; }
    public decimal Expenses { get; set; }
    public decimal NetProfit { get; set; }
}

public class ExpiryRow
{
    public string ItemName { get; set; } = "";
    public string BatchNo { get; set; } = "";
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
}

public class DueParty
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Mobile { get; set; }
    public decimal Due { get; set; }

    /// <summary>
    /// Used wherever the party is shown as text. Due is formatted N2 in the current culture after
    /// the taka sign, so 1234.5 shows as 1,234.50 under an English culture. A null Mobile leaves
    /// only the spaces between the parts.
    /// </summary>
    public override string ToString() => $"{Name}  {Mobile}  ৳ {Due:N2}";
}

public class ReceiptPrintLine
{
    public string ItemName { get; set; } = "";
    public string? LineDescription { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }

    /// <summary>
    /// The description is added in brackets only when it has non-whitespace text. For example,
    /// "Shirt" with "Blue" gives "Shirt (Blue)", while a blank description gives just "Shirt".
    /// </summary>
    public string DisplayItemName() => string.IsNullOrWhiteSpace(LineDescription) ? ItemName : $"{ItemName} ({LineDescription})";
}

public class ReceiptPrintJob
{
    public string? PrinterName { get; set; }
    /// <summary>
    /// Defaults to 80, the same width as PaperSizeMm.Mm80.
    /// </summary>
    public int PaperMm { get; set; } = 80;
    public string ShopName { get; set; } = "";
    public string? Address { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public string ThankYou { get; set; } = "";
    public string DocTitle { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public DateTime SaleDate { get; set; }
    public string? CustomerName { get; set; }
    public string? PaymentMethod { get; set; }
    public string PartyLabel { get; set; } = "Customer";
    public DateTime? DeliveryDate { get; set; }
    public List<ReceiptPrintLine> Lines { get; set; } = new();
    /// <summary>
    /// ShowSaleTotals starts true, so the sale totals block is shown unless a caller turns it off.
    /// </summary>
    public bool ShowSaleTotals { get; set; } = true;
    public decimal SubTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Vat { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal Paid { get; set; }
    public decimal Due { get; set; }
    public decimal Change { get; set; }
}

/// <summary>One bill, receipt, purchase or payment in a party's due history.</summary>
public class DueTransactionCard
{
    public DateTime Date { get; set; }
    public string Kind { get; set; } = "";
    public string RefNo { get; set; } = "";
    public decimal Amount { get; set; }

    /// <summary>
    /// The dd-MM-yyyy pattern keeps a fixed day-month-year order with dashes. Amount uses N2 in the
    /// current culture, like DueParty.
    /// </summary>
    public override string ToString() => $"{Date:dd-MM-yyyy}  {Kind} {RefNo}  ৳ {Amount:N2}";
}

public class PageResult<T>
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<T> Rows { get; set; } = new();
}

public class StockRow
{
    public int ItemId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public decimal Opening { get; set; }
    public decimal QtyIn { get; set; }
    public decimal QtyOut { get; set; }
    /// <summary>
    /// Balance is stored as supplied and is not computed from Opening, QtyIn and QtyOut here.
    /// </summary>
    public decimal Balance { get; set; }
    public decimal MinStock { get; set; }
}

public class LedgerRow
{
    public DateTime Date { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string TransactionType { get; set; } = "";
    public decimal QtyIn { get; set; }
    public decimal QtyOut { get; set; }
    public string Remarks { get; set; } = "";
    /// <summary>
    /// Invariant culture with a 24-hour HH keeps the text the same on any PC locale, for example
    /// "05-03-2024 14:07".
    /// </summary>
    public string DateText => Date.ToString("dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A zero shows as blank, so each row displays only its in side or its out side. The "0.##"
    /// format trims trailing zeros and rounds past two decimals: 2.50 shows as 2.5, 3 as 3 and
    /// 1.256 as 1.26.
    /// </summary>
    public string QtyInText => QtyIn == 0 ? "" : QtyIn.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    public string QtyOutText => QtyOut == 0 ? "" : QtyOut.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}

public class LoyaltyBalanceRow
{
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string Mobile { get; set; } = "";
    public decimal Points { get; set; }
}

/// <summary>What a CSV upload did: rows added or updated, and each rejected row with its reason.</summary>
public class CsvImportResult
{
    public int Added { get; set; }
    public int Updated { get; set; }
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// The first line always holds the three counts. Only when errors exist does each error follow
    /// on its own line, so two errors give three lines in all.
    /// </summary>
    public string Summary() => $"Added {Added}, updated {Updated}, rejected {Errors.Count}."
                               + (Errors.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, Errors));
}

public class PurchaseLine
{
    public int ItemId { get; set; }
    public string? ItemName { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public decimal BuyPrice { get; set; }
}

public class PurchaseRequest
{
    public int? SupplierId { get; set; }
    public int? UserId { get; set; }
    public string? InvoiceNo { get; set; }
    public DateTime PurchaseDate { get; set; } = DateTime.Today;
    public string? Remarks { get; set; }
    public List<PurchaseLine> Lines { get; set; } = new();
}

public class GrnCsvImportResult
{
    public List<PurchaseLine> Lines { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    /// <summary>
    /// LinesAdded counts whatever is in Lines at the moment it is read, so it follows the list
    /// rather than a separate counter.
    /// </summary>
    public int LinesAdded => Lines.Count;

    /// <summary>
    /// Built the same way as CsvImportResult.Summary, with parsed line and rejection counts first
    /// and then one line per error.
    /// </summary>
    public string Summary() => $"{LinesAdded} line(s) added, {Errors.Count} rejected."
                               + (Errors.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, Errors));
}

public class EInvoiceSettings
{
    /// <summary>
    /// Country starts as "Bangladesh" rather than null, so a new settings object always has a
    /// country set.
    /// </summary>
    public string Country { get; set; } = "Bangladesh";
    public bool Enabled { get; set; }
    public string? CompanyName { get; set; }
    public string? Tin { get; set; }
    public string? Brn { get; set; }
    public string? Msic { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Postcode { get; set; }
    public string? Phone { get; set; }
    public string? SstNo { get; set; }
    public bool SstRegistered { get; set; }
    public decimal SstPercent { get; set; }
    public string? ClientId { get; set; }
    /// <summary>Blank keeps the saved secret.</summary>
    public string? ClientSecret { get; set; }
    public bool Sandbox { get; set; }
    public EInvoiceUploadFrequency Frequency { get; set; }
}

public class EInvoiceRow
{
    public int SaleId { get; set; }
    public string InvoiceNo { get; set; } = "";
    public DateTime SaleDate { get; set; }
    public string Buyer { get; set; } = "";
    public decimal GrandTotal { get; set; }
    public EInvoiceStatus Status { get; set; }
    public string? Uuid { get; set; }
    public DateTime? UploadedAt { get; set; }
    public string? Message { get; set; }
}

public class EInvoicePrintLine
{
    public int No { get; set; }
    public string Description { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal TaxAmt { get; set; }
    public decimal Total { get; set; }
}

public class EInvoicePrintModel
{
    public string SellerName { get; set; } = "";
    public string? SellerTin { get; set; }
    public string? SellerBrn { get; set; }
    public string? SellerMsic { get; set; }
    public string? SellerAddress { get; set; }
    public string? SellerPhone { get; set; }
    public string? SellerEmail { get; set; }
    public string BuyerName { get; set; } = "";
    /// <summary>
    /// BuyerTin starts as "" rather than null, unlike the nullable seller ids above.
    /// </summary>
    public string BuyerTin { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public List<EInvoicePrintLine> Lines { get; set; } = new();
    public decimal SubTotal { get; set; }
    public decimal Tax { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Uuid { get; set; }
    public string? QrText { get; set; }
    /// <summary>
    /// ShowQr is true only when QrText has non-whitespace text, so a null, empty or blank QrText
    /// hides the QR.
    /// </summary>
    public bool ShowQr => !string.IsNullOrWhiteSpace(QrText);
    public string StatusLabel { get; set; } = "";
    public string? ErrorMessage { get; set; }
    public bool Sandbox { get; set; }
}
