/*
 * Holds the app-wide state for one running instance: the service container, the signed-in user,
 * and the loaded configuration and company records. Start builds the container, prepares the
 * database, stores the provider and then loads settings. It must run before any service accessor,
 * RefreshSettings or LicenseBar, because those read Services with a null-forgiving operator. The
 * feature flags and menu checks are computed on each read from the current Config and CurrentUser,
 * so they change as soon as either is replaced.
 */
using Microsoft.Extensions.DependencyInjection;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Licensing;
using POS.Core.Nav;
using POS.Data;
using POS.Data.Services;

namespace DorneLor;

public static class Session
{
    public const string AppName = "My shop";
    public const string SupportName = "Jordan Lee";
    public const string SupportPhone = "01000000000";
    public static string SupportContact => $"Contact No: {SupportPhone}";
    /// <summary>
    /// Null means no one is signed in; CanAccessMenu then returns false and HideCost returns false.
    /// </summary>
    public static User? CurrentUser { get; set; }
    public static int? PendingTailorCategoryId { get; set; }

    public static IServiceProvider? Services { get; set; }

    /// <summary>
    /// These start as empty default instances and are replaced as whole objects by RefreshSettings.
    /// </summary>
    public static AppConfiguration Config { get; set; } = new();
    public static Company Company { get; set; } = new();

    public static IServiceProvider Start()
    {
        var sc = new ServiceCollection();
        sc.AddPosData();
        var provider = sc.BuildServiceProvider();
        // The database is prepared before Services is set and settings are read, because
        // RefreshSettings loads Config and Company through SetupService.
        provider.InitializeDatabase();
        Services = provider;
        RefreshSettings();
        return provider;
    }

    /// <summary>
    /// Each accessor resolves from the provider on every read; nothing is cached here.
    /// </summary>
    public static SetupService Setup => Services!.GetRequiredService<SetupService>();
    public static CatalogService Catalog => Services!.GetRequiredService<CatalogService>();
    public static SaleService Sales => Services!.GetRequiredService<SaleService>();
    public static PurchaseService Purchases => Services!.GetRequiredService<PurchaseService>();
    public static StockService Stock => Services!.GetRequiredService<StockService>();
    public static ReportService Reports => Services!.GetRequiredService<ReportService>();
    public static CashService Cash => Services!.GetRequiredService<CashService>();
    public static AdminService Admin => Services!.GetRequiredService<AdminService>();
    public static TailorService Tailor => Services!.GetRequiredService<TailorService>();
    public static EInvoiceService EInvoice => Services!.GetRequiredService<EInvoiceService>();
    public static SyncService CloudSync => Services!.GetRequiredService<SyncService>();
    public static PromotionService Promotions => Services!.GetRequiredService<PromotionService>();
    public static LoyaltyService Loyalty => Services!.GetRequiredService<LoyaltyService>();

    public static bool MedicineEnabled =>
        Config.BusinessType is BusinessType.MedicineShop or BusinessType.BothMedicineAndGrocery;

    public static bool StockEnabled => Config.StockMode.TracksStock();
    public static bool RequireStock => Config.StockMode == StockMode.NotAllowed;
    public static bool IsTailor => Config.BusinessType == BusinessType.TailorShop;
    public static bool EInvoiceOn => EInvoiceService.IsActive(Config);
    public static bool OnlineSyncOn => Config.LicenseOnlineSyncEnabled;
    /// <summary>
    /// The `== true` comparison turns a null user or null role into false; one permission with the
    /// flag is enough to hide cost.
    /// </summary>
    public static bool HideCost => CurrentUser?.Role?.Permissions.Any(x => x.HideCostAndProfit) == true;

    /// <summary>
    /// Owners pass every slug. Other users need a MenuAccess entry equal to the trimmed slug,
    /// ignoring case, so " Sales " matches "sales". The stored MenuSlug is not trimmed.
    /// </summary>
    public static bool CanAccessMenu(string slug)
    {
        if (CurrentUser is null || string.IsNullOrWhiteSpace(slug)) return false;
        if (CurrentUser.IsOwner) return true;
        return CurrentUser.MenuAccess.Any(x =>
            string.Equals(x.MenuSlug, slug.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the whole menu catalog for the current feature flags on each call. The result is true
    /// if any item with this module key is reachable through CanAccessMenu, so a module hidden by
    /// the flags is denied.
    /// </summary>
    public static bool CanAccessModule(string moduleKey) =>
        MenuCatalog.Build(MenuCatalogOptions()).Any(m =>
            string.Equals(m.ModuleKey, moduleKey, StringComparison.OrdinalIgnoreCase)
            && CanAccessMenu(m.Slug));

    public static MenuCatalogOptions MenuCatalogOptions() => new()
    {
        Tailor = IsTailor,
        Stock = StockEnabled,
        Medicine = MedicineEnabled,
        EInvoice = EInvoiceOn,
        OnlineSync = OnlineSyncOn
    };

    /// <summary>
    /// The text has three outcomes: no end date means not activated, an inactive licence shows its
    /// end date, and otherwise the end date plus the days remaining. The day count is used only in
    /// the last case.
    /// </summary>
    public static string LicenseBar()
    {
        if (!Config.LicenseValidUntil.HasValue) return "License not activated";
        var days = LicenseKeyService.DaysRemaining(Config.LicenseValidUntil, Config.LicenseUsageDays, Config.LicenseTrustedDate);
        if (!Setup.IsLicenseActive())
            return $"License ended {Config.LicenseValidUntil:dd-MM-yyyy}";
        return $"License until {Config.LicenseValidUntil:dd-MM-yyyy}  ·  {days} day(s)";
    }

    public static void RefreshSettings()
    {
        Config = Setup.GetConfiguration();
        Company = Setup.GetCompany();
    }

    /// <summary>
    /// Stays unset until StartLanServerHostIfNeeded runs.
    /// </summary>
    public static string LanStartHint { get; private set; }

    public static void StartLanServerHostIfNeeded()
    {
        // Only MainServer and SingleCounter host the LAN server; any other mode records a hint and
        // returns.
        if (Config.SystemMode is not (SystemMode.MainServer or SystemMode.SingleCounter))
        {
            LanStartHint = $"LAN off — mode is {Config.SystemMode}. Use Server or Single PC on the shop server.";
            return;
        }

        // An ApiPort outside 1–65535 falls back to the default, so 0 uses DefaultPort while 8080
        // is kept.
        var port = Config.ApiPort is >= 1 and <= 65535 ? Config.ApiPort : PosLanServerHost.DefaultPort;
        try
        {
            // Failures while resolving or starting the host are caught, and the hint shows the
            // innermost exception's message.
            var host = Services!.GetRequiredService<PosLanServerHost>();
            host.Start(port);
            // The hint depends on IsListening after Start returns, not on Start completing without
            // an exception.
            LanStartHint = host.IsListening
                ? $"LAN listening (engine 3): port(s) {string.Join(", ", host.ActivePorts)}. Ping must show \"lanEngine\":3 — http://127.0.0.1:{port}/api/lan/ping"
                : $"LAN did not start. Stop ALL DorneLor → Rebuild → Server mode. {PosLanServerHost.LastStartError}";
        }
        catch (Exception ex)
        {
            LanStartHint = "LAN start failed: " + ex.GetBaseException().Message;
        }
    }
}
