/*
 * Declares the shared enumerations for sales, stock, printing, tailoring and e-invoicing. EnumText
 * adds helpers that turn these values into short display labels and move a tailor order to its
 * next stage. Each helper is a pure switch or comparison with no shared state. Several helpers end
 * in a default arm, so any value not listed there, including an undefined cast, gets the last
 * label.
 */
namespace POS.Core.Enums;

public enum SaleStatus { Complete = 0, Hold = 1, Returned = 2 }

public enum SystemMode { SingleCounter = 0, MainServer = 1, CounterClient = 2 }

/// <summary>Allowed: a sale may go below stock. NotAllowed: no invoice before stock.</summary>
public enum StockMode { Allowed = 0, NotAllowed = 1 }

public enum BusinessType
{
    GeneralGrocery = 0,
    RestaurantCafe = 1,
    MedicineShop = 2,
    BothMedicineAndGrocery = 3,
    TailorShop = 4,
    AccessoriesShop = 5
}

/// <summary>
/// These members have no explicit values, so they are numbered from 0 in declaration order, and
/// inserting a member shifts every later value.
/// </summary>
public enum PaymentMethod { Cash, Card, Mobile, Credit, Other }

public enum TransactionType { Opening, Purchase, Sale, SaleReturn, PurchaseReturn, Adjustment }

public enum ItemType { Normal = 0, Service = 1 }

public enum BarcodeType { Normal, Weight }

public enum CashMovementKind { OpeningBalance, CashIn, CashOut }

public enum InvoiceFormat { Thermal80mm, ThermalHalfA4 }

/// <summary>
/// Each value is the paper width in millimetres, so (int)PaperSizeMm.Mm80 gives 80.
/// </summary>
public enum PaperSizeMm { Mm58 = 58, Mm80 = 80, Mm210 = 210 }

public enum PrinterConnectionType { USB, Network }

/// <summary>
/// NextTailorStatus adds one to the value, so this declaration order is the stage order: Cutting is
/// followed by Sewing, and Delivered has no next stage.
/// </summary>
public enum TailorOrderStatus { Pending, Cutting, Sewing, Ready, Delivered }

public enum TailorFieldType { Measurement, Option }

public enum EInvoiceStatus { Pending, Uploaded, Failed, Rejected }

public enum EInvoiceUploadFrequency { RealTime, EveryFourHours, EndOfDay, Weekly }

public static class EnumText
{
    /// <summary>Both stock modes keep the stock ledger; they differ only in selling below stock.</summary>
    public static bool TracksStock(this StockMode mode) => Enum.IsDefined(mode);

    /// <summary>
    /// The default arm covers AccessoriesShop and any undefined cast value alike, so both read
    /// "Accessories".
    /// </summary>
    public static string Business(this BusinessType type) => type switch
    {
        BusinessType.GeneralGrocery => "General", BusinessType.RestaurantCafe => "Restaurant", BusinessType.MedicineShop => "Medicine",
        BusinessType.BothMedicineAndGrocery => "Both", BusinessType.TailorShop => "Tailor", _ => "Accessories"
    };

    public static string Stock(this StockMode mode) =>
        mode == StockMode.Allowed ? "Allow sale without stock" : "Do not allow sale without stock";

    /// <summary>
    /// CounterClient has no arm of its own and falls to the default, which reads "Counter".
    /// </summary>
    public static string System(this SystemMode mode) =>
        mode switch { SystemMode.SingleCounter => "Single PC", SystemMode.MainServer => "Server", _ => "Counter" };

    public static string TailorStatus(TailorOrderStatus status) => status.ToString();

    /// <summary>The stage after this one; null once delivered.</summary>
    public static TailorOrderStatus? NextTailorStatus(TailorOrderStatus status)
        => status == TailorOrderStatus.Delivered ? null : status + 1;

    public static string EInvoiceFrequency(EInvoiceUploadFrequency frequency) => frequency switch
    {
        EInvoiceUploadFrequency.RealTime => "Real time",
        EInvoiceUploadFrequency.EveryFourHours => "Every 4 hours",
        EInvoiceUploadFrequency.EndOfDay => "End of day",
        _ => "Weekly"
    };
}
