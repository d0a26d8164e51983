namespace POS.Core.Enums;

// Several files name the same value differently; each alias shares the value of the first name.
public enum SaleStatus { Complete = 0, Final = 0, Normal = 0, Hold = 1, Held = 1, Returned = 2 }

/// <summary>Names used by the reports and cash book for sale states.</summary>
public static class InvoiceStatus
{
    public const SaleStatus Paid = SaleStatus.Complete;
    public const SaleStatus Draft = SaleStatus.Hold;
}

public static class PostableStatus
{
    public const SaleStatus Posted = SaleStatus.Complete;
}

public enum SystemMode
{
    SingleCounter = 0, Single = 0, SingleMode = 0, Standalone = 0, StandAlone = 0,
    MainServer = 1, Server = 1, ServerMode = 1, PcServer = 1,
    CounterClient = 2, Counter = 2, CounterMode = 2, CounterLan = 2, LanCounter = 2, LanSub = 2,
    Client = 2, LocalNetwork = 2, CounterOrGodown = 2
}

/// <summary>Allowed: a sale may go below stock. NotAllowed: no invoice before stock.</summary>
public enum StockMode { Allowed = 0, Allow = 0, NotAllowed = 1, NotAllow = 1, NoInvoiceBeforeStock = 1, OfflineStock = 1 }

public enum BusinessType
{
    GeneralGrocery = 0, General = 0,
    RestaurantCafe = 1, Restaurant = 1,
    MedicineShop = 2, Medicine = 2, Pharmacy = 2,
    BothMedicineAndGrocery = 3, Both = 3, Hospital = 3,
    TailorShop = 4, Tailor = 4, TailoringShop = 4,
    AccessoriesShop = 5, Accessories = 5
}

public enum PaymentMethod { Cash, Card, Mobile, Credit, Other }

public enum TransactionType { Opening, Purchase, Sale, SaleReturn, PurchaseReturn, Adjustment }

public enum ItemType { Normal = 0, InHouse = 0, Service = 1 }

public enum BarcodeType { Normal, Weight }

public enum CashMovementKind { OpeningBalance, CashIn, CashOut }

public enum InvoiceFormat { Thermal80mm, ThermalHalfA4 }

public enum PaperSizeMm { Mm58 = 58, Mm80 = 80, Mm210 = 210, mm58 = Mm58 }

public enum PrinterConnectionType { USB, Network }

public enum TailorOrderStatus { Pending, Cutting, Sewing, Ready, Delivered }

public enum TailorFieldType { Measurement, Option }

public enum EInvoiceStatus { Pending, Uploaded, Failed, Rejected }

public enum EInvoiceUploadFrequency { RealTime, EveryFourHours, EndOfDay, Weekly }

public static class EnumText
{
    /// <summary>Both stock modes keep the stock ledger; they differ only in selling below stock.</summary>
    public static bool TracksStock(this StockMode mode) => Enum.IsDefined(mode);

    public static string Business(this BusinessType type) => type switch
    {
        BusinessType.General => "General", BusinessType.Restaurant => "Restaurant", BusinessType.Medicine => "Medicine",
        BusinessType.Both => "Both", BusinessType.Tailor => "Tailor", _ => "Accessories"
    };

    public static string Stock(this StockMode mode) =>
        mode == StockMode.Allowed ? "Allow sale without stock" : "Do not allow sale without stock";

    public static string System(this SystemMode mode) =>
        mode switch { SystemMode.Single => "Single PC", SystemMode.Server => "Server", _ => "Counter" };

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
