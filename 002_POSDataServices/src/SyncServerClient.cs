/*
 * Talks to the cloud sync server over HTTP with blocking calls. It uploads a prepared batch and
 * downloads a full restore snapshot, using one shared HttpClient and one set of JSON options. Both
 * calls turn every failure into a result object instead of throwing: an HTTP error, an empty body,
 * unparseable JSON, a timeout or a network error. So callers only need to check Success and
 * Message. The nested Restore* classes mirror the rows of the restore reply.
 * SyncService.ApplyRestore copies them field by field into local entities.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace POS.Data.Services;

/// <summary>
/// Client of the cloud sync server: upload batches and the restore download, keyed by the licence
/// mobile. POS_SYNC_URL points it at the server (stubs/CloudSyncServer on this machine by default).
/// </summary>
public static class SyncServerClient
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading, so
    /// "shopName" in a reply binds to ShopName. The same options serialize upload payloads and the
    /// restore request.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One HttpClient is shared by every call. A request that runs past 60 seconds is cancelled,
    /// and the exception is caught by the calling method and returned as Message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static string BaseUrl => (Environment.GetEnvironmentVariable("POS_SYNC_URL") ?? "http://127.0.0.1:5080").TrimEnd('/');

    /// <summary>
    /// Shape of the upload reply. Success defaults to false, so any result built locally after an
    /// error is a failure.
    /// </summary>
    public sealed class BatchResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Stays null when the server omits it, and on every locally built failure.
        /// </summary>
        public DateTime? UploadedAt { get; set; }
    }

    /// <summary>
    /// Serializes the payload with the shared options and blocks the calling thread until the reply
    /// is read. Any thrown error is caught and returned as a failed result.
    /// </summary>
    public static BatchResult PostBatch(object payload)
    {
        try
        {
            var res = Http.PostAsJsonAsync(BaseUrl + "/api/sync/upload", payload, Json).GetAwaiter().GetResult();
            // The body is parsed even for error status codes, because the server may explain the
            // error in a BatchResult. A body that is not valid JSON throws and ends in the catch
            // below.
            var body = res.Content.ReadFromJsonAsync<BatchResult>(Json).GetAwaiter().GetResult();
            // A JSON null body falls back to a failure that only carries the status code, for
            // example "HTTP 502".
            if (body is null) return new BatchResult { Message = $"HTTP {(int)res.StatusCode}" };
            // The status code overrides the body: a reply of 500 whose JSON says success is still
            // reported as a failure.
            if (!res.IsSuccessStatusCode) body.Success = false;
            return body;
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps to the innermost exception, so the message is, for example,
            // the underlying socket error rather than the outer request wrapper.
            return new BatchResult { Message = ex.GetBaseException().Message };
        }
    }

    /// <summary>
    /// Sends mobile, password and locationCode as the JSON body. Unlike PostBatch, the body's own
    /// Success flag is returned unchanged, whatever the status code.
    /// </summary>
    public static RestorePayload Restore(string mobile, string password, string locationCode)
    {
        try
        {
            var res = Http.PostAsJsonAsync(BaseUrl + "/api/sync/restore", new { mobile, password, locationCode }, Json).GetAwaiter().GetResult();
            var body = res.Content.ReadFromJsonAsync<RestorePayload>(Json).GetAwaiter().GetResult();
            // A JSON null body becomes a failure naming only the HTTP status code.
            return body ?? new RestorePayload { Message = $"HTTP {(int)res.StatusCode}" };
        }
        catch (Exception ex)
        {
            return new RestorePayload { Message = ex.GetBaseException().Message };
        }
    }

    // Restore rows carry the field names of the upload batches.
    public sealed class RestorePayload
    {
        /// <summary>
        /// False by default, so a reply that omits it counts as a failure, and Restore stops before
        /// touching local data.
        /// </summary>
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? ShopName { get; set; }
        public RestoreCompany? Company { get; set; }
        /// <summary>
        /// Each list is null when its key is absent from the reply. ApplyRestore treats a null list
        /// as empty.
        /// </summary>
        public List<RestoreUser>? Users { get; set; }
        /// <summary>
        /// Brands and Units share the RestoreLookup shape and differ only in which id field the
        /// server fills.
        /// </summary>
        public List<RestoreLookup>? Brands { get; set; }
        public List<RestoreLookup>? Units { get; set; }
        public List<RestoreCategory>? Categories { get; set; }
        public List<RestoreCustomer>? Customers { get; set; }
        public List<RestoreSupplier>? Suppliers { get; set; }
        public List<RestoreCounter>? Counters { get; set; }
        public List<RestoreItem>? Items { get; set; }
        public List<RestorePurchase>? Purchases { get; set; }
        public List<RestorePurchaseDetail>? PurchaseDetails { get; set; }
        public List<RestoreStockTransaction>? StockTransactions { get; set; }
        public List<RestoreTailorCategory>? TailorCategories { get; set; }
        public List<RestoreTailorField>? TailorFields { get; set; }
        public List<RestoreTailorOption>? TailorOptions { get; set; }
        public List<RestoreSale>? Sales { get; set; }
        public List<RestoreSaleDetail>? SaleDetails { get; set; }
        public List<RestoreSaleReturn>? SaleReturns { get; set; }
        public List<RestoreSaleReturnDetail>? SaleReturnDetails { get; set; }
        public List<RestoreReceipt>? Receipts { get; set; }
        public List<RestorePayment>? Payments { get; set; }
        public List<RestoreExpense>? Expenses { get; set; }
        public List<RestoreCashDayBalance>? CashDayBalances { get; set; }
        public List<RestoreCashMovement>? CashMovements { get; set; }
        public List<RestoreTailorOrder>? TailorOrders { get; set; }
        public List<RestoreTailorOrderValue>? TailorOrderValues { get; set; }
        public List<RestoreTailorOrderFlag>? TailorOrderOptionFlags { get; set; }
    }

    /// <summary>
    /// The initialisers are the values used when the reply omits a property. ApplyRestore copies
    /// every field over the local company row when Company is present.
    /// </summary>
    public sealed class RestoreCompany
    {
        public string ShopName { get; set; } = "";
        public string? Address { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
        public string Currency { get; set; } = "BDT";
        public int DecimalPlaces { get; set; }
        public string InvoicePrefix { get; set; } = "IN";
        /// <summary>
        /// Copied as-is, so local invoice numbering continues from the restored value.
        /// </summary>
        public int NextInvoiceNo { get; set; }
        public bool VatEnabled { get; set; }
        public decimal VatPercent { get; set; }
        public bool DiscountEnabled { get; set; }
        public string ThankYouMessage { get; set; } = "";
    }

    public sealed class RestoreUser
    {
        /// <summary>
        /// Becomes the local UserId on insert, and is the first key used to match an existing local
        /// user.
        /// </summary>
        public int LocalUserId { get; set; }
        public string UserName { get; set; } = "";
        public string FullName { get; set; } = "";
        public string? Mobile { get; set; }
        /// <summary>
        /// Copied verbatim over the local user's stored hash, so restored users sign in with the
        /// passwords held on the server.
        /// </summary>
        public string PasswordHash { get; set; } = "";
        /// <summary>
        /// Used when the reply omits the role. ApplyRestore looks the name up case-insensitively
        /// among local roles and falls back to the first role if nothing matches.
        /// </summary>
        public string RoleName { get; set; } = "Cashier";
        public bool IsOwner { get; set; }
        public bool IsActive { get; set; }
        public bool AllowMobileApp { get; set; }
    }

    /// <summary>
    /// ApplyRestore takes LocalBrandId (or LocalUnitId) when it is positive, otherwise LocalId. It
    /// drops the row when the chosen id is zero or negative.
    /// </summary>
    public sealed class RestoreLookup
    {
        public int LocalId { get; set; }
        public int LocalBrandId { get; set; }
        public int LocalUnitId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; }
    }

    public sealed class RestoreCategory
    {
        public int LocalCategoryId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; }
    }

    public sealed class RestoreCustomer
    {
        public int LocalCustomerId { get; set; }
        public string CustomerCode { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Address { get; set; }
        public decimal OpeningBalance { get; set; }
        public bool IsActive { get; set; }
    }

    public sealed class RestoreSupplier
    {
        public int LocalSupplierId { get; set; }
        public string SupplierCode { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Address { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal CreditLimit { get; set; }
        public bool IsActive { get; set; }
    }

    public sealed class RestoreCounter
    {
        public int LocalCounterId { get; set; }
        public string CounterName { get; set; } = "";
    }

    public sealed class RestoreItem
    {
        /// <summary>
        /// Becomes ItemId directly. A null category, brand or unit id leaves that reference empty
        /// on the local item.
        /// </summary>
        public int LocalItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string? Barcode { get; set; }
        public string ItemName { get; set; } = "";
        public int? LocalCategoryId { get; set; }
        public int? LocalBrandId { get; set; }
        public int? LocalUnitId { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal SalePrice { get; set; }
        public decimal MinStock { get; set; }
        public bool IsActive { get; set; }
    }

    public sealed class RestorePurchase
    {
        public int LocalPurchaseId { get; set; }
        public string InvoiceNo { get; set; } = "";
        public DateTime PurchaseDate { get; set; }
        public int? LocalSupplierId { get; set; }
        public int? LocalUserId { get; set; }
        public decimal TotalAmount { get; set; }
        public string? Remarks { get; set; }
    }

    public sealed class RestorePurchaseDetail
    {
        public int LocalPurchaseDetailId { get; set; }
        public int LocalPurchaseId { get; set; }
        public int LocalItemId { get; set; }
        public decimal Qty { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class RestoreStockTransaction
    {
        public int LocalTransactionId { get; set; }
        public DateTime Date { get; set; }
        public int LocalItemId { get; set; }
        /// <summary>
        /// Plain integer cast to the TransactionType enum on apply, with no range check. The same
        /// holds for FieldType, PaymentMethod, Status and Kind below.
        /// </summary>
        public int TransactionType { get; set; }
        public int? ReferenceId { get; set; }
        public decimal QtyIn { get; set; }
        public decimal QtyOut { get; set; }
        public decimal Rate { get; set; }
        public string? Remarks { get; set; }
    }

    public sealed class RestoreTailorCategory
    {
        public int LocalTailorCategoryId { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
    }

    public sealed class RestoreTailorField
    {
        public int LocalTailorFieldId { get; set; }
        public int LocalTailorCategoryId { get; set; }
        public string Name { get; set; } = "";
        public int FieldType { get; set; }
        public bool IsRequired { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
    }

    public sealed class RestoreTailorOption
    {
        public int LocalTailorOptionId { get; set; }
        public int LocalTailorCategoryId { get; set; }
        public string Name { get; set; } = "";
        public string? Note { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
    }

    public sealed class RestoreSale
    {
        public int LocalSaleId { get; set; }
        public string InvoiceNo { get; set; } = "";
        public DateTime SaleDate { get; set; }
        public int? LocalCustomerId { get; set; }
        public int? LocalUserId { get; set; }
        public int? LocalCounterId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Vat { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Paid { get; set; }
        public int PaymentMethod { get; set; }
        public int Status { get; set; }
    }

    public sealed class RestoreSaleDetail
    {
        public int LocalSaleDetailId { get; set; }
        public int LocalSaleId { get; set; }
        public int LocalItemId { get; set; }
        public decimal Qty { get; set; }
        public decimal SaleRate { get; set; }
        public decimal CostRate { get; set; }
        public decimal Discount { get; set; }
        public decimal Amount { get; set; }
        public decimal Profit { get; set; }
        public string? LineDescription { get; set; }
    }

    public sealed class RestoreSaleReturn
    {
        public int LocalSaleReturnId { get; set; }
        public string ReturnNo { get; set; } = "";
        public DateTime ReturnDate { get; set; }
        public int LocalSaleId { get; set; }
        public int? LocalUserId { get; set; }
        public decimal TotalAmount { get; set; }
    }

    public sealed class RestoreSaleReturnDetail
    {
        public int LocalSaleReturnDetailId { get; set; }
        public int LocalSaleReturnId { get; set; }
        public int LocalItemId { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class RestoreReceipt
    {
        public int LocalReceiptId { get; set; }
        public DateTime Date { get; set; }
        public int LocalCustomerId { get; set; }
        public decimal Amount { get; set; }
        public string? Remarks { get; set; }
        public int? LocalUserId { get; set; }
    }

    public sealed class RestorePayment
    {
        public int LocalPaymentId { get; set; }
        public DateTime Date { get; set; }
        public int LocalSupplierId { get; set; }
        public decimal Amount { get; set; }
        public string? Remarks { get; set; }
        public int? LocalUserId { get; set; }
    }

    public sealed class RestoreExpense
    {
        public int LocalExpenseId { get; set; }
        public DateTime Date { get; set; }
        public string Title { get; set; } = "";
        public decimal Amount { get; set; }
        public string? Remarks { get; set; }
        public int? LocalUserId { get; set; }
    }

    public sealed class RestoreCashDayBalance
    {
        public int LocalCashDayBalanceId { get; set; }
        /// <summary>
        /// "MAIN" is used when the reply omits the branch. This matches the location fallback used
        /// when requesting a restore.
        /// </summary>
        public string BranchCode { get; set; } = "MAIN";
        /// <summary>
        /// Only the date part is kept on apply; the time of day is discarded.
        /// </summary>
        public DateTime BusinessDate { get; set; }
        public decimal OpeningAmount { get; set; }
        public decimal ClosingAmount { get; set; }
    }

    public sealed class RestoreCashMovement
    {
        public int LocalCashMovementId { get; set; }
        public string BranchCode { get; set; } = "MAIN";
        public DateTime MovementDate { get; set; }
        public int Kind { get; set; }
        public decimal Amount { get; set; }
        public string? Remarks { get; set; }
        public int? LocalUserId { get; set; }
        public bool IsSystem { get; set; }
    }

    public sealed class RestoreTailorOrder
    {
        public int LocalTailorOrderId { get; set; }
        public string OrderNo { get; set; } = "";
        public int? LocalCustomerId { get; set; }
        public int LocalTailorCategoryId { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public int Qty { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Total { get; set; }
        public decimal Advance { get; set; }
        public int Status { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? ReadyAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        /// <summary>
        /// Mapped to the tailor order's CreatedBy user id.
        /// </summary>
        public int? LocalCreatedBy { get; set; }
    }

    public sealed class RestoreTailorOrderValue
    {
        public int LocalTailorOrderValueId { get; set; }
        public int LocalTailorOrderId { get; set; }
        public int LocalTailorFieldId { get; set; }
        /// <summary>
        /// The field name is stored alongside the field id, so the value keeps its label in the
        /// order row itself.
        /// </summary>
        public string FieldName { get; set; } = "";
        /// <summary>
        /// Nullable, so a field left blank on the order restores as null.
        /// </summary>
        public string? Value { get; set; }
    }

    public sealed class RestoreTailorOrderFlag
    {
        public int LocalTailorOrderOptionFlagId { get; set; }
        public int LocalTailorOrderId { get; set; }
        public int LocalTailorOptionId { get; set; }
        public string OptionName { get; set; } = "";
        public bool Selected { get; set; }
    }
}
