/*
 * Reads and writes the settings row and the company row, signs users in, and keeps the licence
 * fields of the settings row in step with the licence server. Every method opens its own context
 * and reads those rows with First, so they must already exist. The sign-in methods call
 * IsLicenseActive first; NoteDailyLogin then advances the usage count and the trusted date, which
 * IsLicenseActive uses as a floor for today. ActivateLicense fetches the approved key for the
 * mobile and device, verifies it and only then stores it. An owner password reset is asked for
 * through OwnerPasswordReset and finished by CompleteOwnerPasswordReset, which asks the server
 * again before changing the hash.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Licensing;
using POS.Core.Models;
using POS.Core.Security;

namespace POS.Data.Services;

/// <summary>First-run settings, shop details, sign-in and the licence held in the settings row.</summary>
public sealed class SetupService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public SetupService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    public AppConfiguration GetConfiguration()
    {
        using var db = _factory.CreateDbContext();
        // Returned without tracking, so changing the object does not save anything; the Save
        // methods here load their own tracked copy.
        return db.Configurations.AsNoTracking().First();
    }

    public Company GetCompany()
    {
        using var db = _factory.CreateDbContext();
        return db.Companies.AsNoTracking().First();
    }

    public ServiceResult SaveInitialConfiguration(BusinessType businessType, StockMode stockMode, SystemMode systemMode,
        string? serverIp, string? counterName, string? country, string? locationCode, string? locationName = null)
    {
        // A counter client needs both a server IP and a counter name; in other modes blank values
        // are stored as null.
        if (systemMode == SystemMode.CounterClient && string.IsNullOrWhiteSpace(serverIp))
            return ServiceResult.Fail("Enter the server PC's IP address.");
        if (systemMode == SystemMode.CounterClient && string.IsNullOrWhiteSpace(counterName))
            return ServiceResult.Fail("Enter a counter name.");

        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        cfg.BusinessType = businessType;
        cfg.StockMode = stockMode;
        cfg.SystemMode = systemMode;
        cfg.ServerIp = string.IsNullOrWhiteSpace(serverIp) ? null : serverIp.Trim();
        cfg.CounterName = string.IsNullOrWhiteSpace(counterName) ? null : counterName.Trim();
        // Blank country or location values keep what is stored; the location code is trimmed and
        // upper-cased, e.g. " shop1 " becomes "SHOP1".
        if (!string.IsNullOrWhiteSpace(country)) cfg.Country = country.Trim();
        if (!string.IsNullOrWhiteSpace(locationCode)) cfg.LicenseLocationCode = locationCode.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(locationName)) cfg.LicenseLocationName = locationName.Trim();
        cfg.Initialized = true;
        // Runs before SaveChanges so any counter row it adds or changes is stored in the same save
        // as the settings.
        CounterSaleService.EnsureLocalCounter(db, cfg);
        db.SaveChanges();
        return ServiceResult.Ok("Configuration saved.");
    }

    public ServiceResult SaveShop(Company model)
    {
        if (string.IsNullOrWhiteSpace(model.ShopName))
            return ServiceResult.Fail("Enter the shop name.");

        using var db = _factory.CreateDbContext();
        var c = db.Companies.First();
        c.ShopName = model.ShopName.Trim();
        c.Address = model.Address;
        c.Mobile = model.Mobile;
        c.Email = model.Email;
        // A blank currency or invoice prefix keeps the current value; the other fields,
        // NextInvoiceNo included, are copied as given.
        c.Currency = string.IsNullOrWhiteSpace(model.Currency) ? c.Currency : model.Currency;
        c.DecimalPlaces = model.DecimalPlaces;
        c.InvoicePrefix = string.IsNullOrWhiteSpace(model.InvoicePrefix) ? c.InvoicePrefix : model.InvoicePrefix.Trim();
        c.NextInvoiceNo = model.NextInvoiceNo;
        c.VatEnabled = model.VatEnabled;
        c.VatPercent = model.VatPercent;
        c.DiscountEnabled = model.DiscountEnabled;
        c.ThankYouMessage = model.ThankYouMessage;
        c.AllowAdjustRateOnInvoice = model.AllowAdjustRateOnInvoice;
        c.AddDescriptionOnInvoice = model.AddDescriptionOnInvoice;
        c.UpdateSalePriceOnInvoice = model.UpdateSalePriceOnInvoice;
        c.UpdateBuyPriceOnGrn = model.UpdateBuyPriceOnGrn;
        c.InvoiceFormat = model.InvoiceFormat;
        // The setup flag is set in the same save as the shop details, so it is stored only
        // together with them.
        db.Configurations.First().ShopSetupDone = true;
        db.SaveChanges();
        return ServiceResult.Ok("Shop saved.");
    }

    public void SaveSmsEnabled(bool enabled)
    {
        using var db = _factory.CreateDbContext();
        db.Configurations.First().SmsEnabled = enabled;
        db.SaveChanges();
    }

    public User? GetOwner()
    {
        using var db = _factory.CreateDbContext();
        // Users loads without tracking, with role, permissions and menu access included.
        return Users(db).FirstOrDefault(x => x.IsOwner && x.IsActive);
    }

    public List<User> ActiveUsers()
    {
        using var db = _factory.CreateDbContext();
        return Users(db).Where(x => x.IsActive).OrderByDescending(x => x.IsOwner).ThenBy(x => x.UserName).ToList();
    }

    /// <summary>Null for an unknown or inactive user, a wrong password, or when the licence is not active.</summary>
    public User? LoginById(int userId, string password)
    {
        // The licence is checked before any user lookup, so an inactive licence makes this method
        // return null for every user.
        if (!IsLicenseActive()) return null;
        using var db = _factory.CreateDbContext();
        var user = Users(db).FirstOrDefault(x => x.UserId == userId && x.IsActive);
        // The password is compared through PasswordHasher.Verify against the stored hash; the user
        // is returned only on a match.
        return user is not null && PasswordHasher.Verify(password, user.PasswordHash) ? user : null;
    }

    /// <summary>Only for a user that has no password stored.</summary>
    public User? LoginWithoutPassword(int userId)
    {
        if (!IsLicenseActive()) return null;
        using var db = _factory.CreateDbContext();
        var user = Users(db).FirstOrDefault(x => x.UserId == userId && x.IsActive);
        // Succeeds only when the stored hash is blank; a user who has a password gets null here.
        return user is not null && string.IsNullOrWhiteSpace(user.PasswordHash) ? user : null;
    }

    /// <summary>Counts each day of use once and moves the trusted date forward, never back.</summary>
    public void NoteDailyLogin(string userName)
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        var today = DateTime.Today;
        // A usage day is counted whenever the last usage date differs from today, e.g. last used
        // yesterday adds one and stores today, and a second login the same day adds nothing.
        if (cfg.LicenseLastUsageDate?.Date != today)
        {
            cfg.LicenseUsageDays++;
            cfg.LicenseLastUsageDate = today;
        }
        // The trusted date only moves forward: a clock reading earlier than the stored value
        // leaves it as it is.
        if (cfg.LicenseTrustedDate is null || cfg.LicenseTrustedDate.Value.Date < today)
            cfg.LicenseTrustedDate = today;
        db.AuditLogs.Add(new AuditLog { Action = "Login", Module = "Security", Details = userName });
        db.SaveChanges();
    }

    /// <summary>action "request" asks the licence server to approve a reset; "status" asks how it stands.</summary>
    public LicenseServerClient.ApiResult OwnerPasswordReset(string action)
    {
        var cfg = GetConfiguration();
        if (string.IsNullOrWhiteSpace(cfg.LicenseMobile))
            return new LicenseServerClient.ApiResult { Reached = true, Message = "License mobile is missing. Activate license first." };
        // The mobile stored at activation and this PC's MAC identify the shop to the server; the
        // action text is passed through unchanged.
        var result = LicenseServerClient.PasswordReset(cfg.LicenseMobile.Trim(), DeviceIdentity.Mac(), action);
        if (result.Reached && result.Success)
        {
            using var db = _factory.CreateDbContext();
            // A successful reply sets the pending flag for "requested" or "approved" and clears it
            // for any other status; an unreached or failed reply leaves it unchanged.
            db.Configurations.First().LicensePasswordResetPending = result.Status is "requested" or "approved";
            db.SaveChanges();
        }
        return result;
    }

    /// <summary>Sets the owner's new password once the licence server reports the reset approved.</summary>
    public ServiceResult CompleteOwnerPasswordReset(string password)
    {
        if (string.IsNullOrWhiteSpace(password))
            return ServiceResult.Fail("Enter the new password.");
        // The server is asked again instead of reading the pending flag; only an "approved" status
        // goes on, and a successful but unapproved reply gets its own message.
        var status = OwnerPasswordReset("status");
        if (!status.Reached || !status.Success || status.Status != "approved")
            return ServiceResult.Fail(status.Success ? "Password reset is not approved." : status.Message);

        using var db = _factory.CreateDbContext();
        // Queried with tracking so the new hash is saved; this takes the first owner whether
        // active or not.
        var owner = db.Users.FirstOrDefault(x => x.IsOwner);
        if (owner is null) return ServiceResult.Fail("Owner not found.");
        owner.PasswordHash = PasswordHasher.Hash(password);
        db.Configurations.First().LicensePasswordResetPending = false;
        db.AuditLogs.Add(new AuditLog { UserId = owner.UserId, Action = "Owner password reset", Module = "Security" });
        db.SaveChanges();
        return ServiceResult.Ok("Password changed.");
    }

    public void EnsureCounterForThisPc()
    {
        using var db = _factory.CreateDbContext();
        CounterSaleService.EnsureLocalCounter(db, db.Configurations.First());
        db.SaveChanges();
    }

    /// <summary>
    /// Active only with a key and an end date that the licence server gave, on the PC it was
    /// activated on, not blocked, and not past its end counted from the trusted date.
    /// </summary>
    public bool IsLicenseActive()
    {
        var cfg = GetConfiguration();
        // A missing key, a missing end date or the blocked flag each make the licence inactive
        // before any date check.
        if (string.IsNullOrWhiteSpace(cfg.LicenseKey) || cfg.LicenseValidUntil is null || cfg.LicenseCloudBlocked)
            return false;
        // A stored MAC must match this PC's, ignoring case; when none is stored the device check
        // is skipped.
        if (!string.IsNullOrWhiteSpace(cfg.LicenseDeviceMac)
            && !string.Equals(cfg.LicenseDeviceMac, DeviceIdentity.Mac(), StringComparison.OrdinalIgnoreCase))
            return false;
        var today = DateTime.Today;
        // The date compared is the later of the clock and the trusted date, e.g. valid until day
        // 10, trusted day 12 and clock day 5 gives day 12, so the licence is inactive.
        if (cfg.LicenseTrustedDate?.Date > today) today = cfg.LicenseTrustedDate.Value.Date;
        return cfg.LicenseValidUntil.Value.Date >= today;
    }

    public ServiceResult RequestLicense(string name, string mobile, bool saveLocally)
    {
        if (string.IsNullOrWhiteSpace(name)) return ServiceResult.Fail("Enter customer name.");
        if (string.IsNullOrWhiteSpace(mobile)) return ServiceResult.Fail("Enter mobile number.");
        var cfg = GetConfiguration();
        // The location code falls back to "MAIN" when none is set.
        var r = LicenseServerClient.Request(name.Trim(), mobile.Trim(), DeviceIdentity.Mac(), cfg.LicenseLocationCode ?? "MAIN");
        if (!r.Success) return ServiceResult.Fail(r.Message);
        // The server request is made either way; saveLocally only decides whether name and mobile
        // are kept in settings.
        if (saveLocally)
        {
            using var db = _factory.CreateDbContext();
            var row = db.Configurations.First();
            row.LicenseName = name.Trim();
            row.LicenseMobile = mobile.Trim();
            db.SaveChanges();
        }
        return ServiceResult.Ok(string.IsNullOrWhiteSpace(r.Message) ? "License requested." : r.Message);
    }

    /// <summary>Stores the key only when the licence server issues and verifies it for this PC.</summary>
    public ServiceResult ActivateLicense(string name, string mobile)
    {
        if (string.IsNullOrWhiteSpace(name)) return ServiceResult.Fail("Enter customer name.");
        if (string.IsNullOrWhiteSpace(mobile)) return ServiceResult.Fail("Enter mobile number.");
        var cfg = GetConfiguration();
        var mac = DeviceIdentity.Mac();
        // Status must return a key issued for this mobile and device before Verify is called with
        // it, the "Server" role and the stored location.
        var status = LicenseServerClient.Status(mobile.Trim(), mac);
        if (!status.Success || string.IsNullOrWhiteSpace(status.Key))
            return ServiceResult.Fail(string.IsNullOrWhiteSpace(status.Message) ? "License is not approved yet." : status.Message);
        var verify = LicenseServerClient.Verify(mobile.Trim(), status.Key, mac, "Server", cfg.LicenseLocationCode, cfg.LicenseLocationName);
        if (!verify.Success || verify.ValidUntil is null)
            return ServiceResult.Fail(string.IsNullOrWhiteSpace(verify.Message) ? "License could not be verified." : verify.Message);

        using var db = _factory.CreateDbContext();
        var row = db.Configurations.First();
        row.LicenseName = name.Trim();
        row.LicenseMobile = mobile.Trim();
        // The key returned by Verify is preferred, with the one from Status as fallback.
        row.LicenseKey = verify.Key ?? status.Key;
        row.LicenseValidUntil = verify.ValidUntil.Value.Date;
        row.LicenseActivatedOn = DateTime.Today;
        // Activation restarts the trusted date at today, records the online check in UTC, binds
        // the licence to this PC's MAC and clears the blocked flag.
        row.LicenseTrustedDate = DateTime.Today;
        row.LicenseLastOnlineCheck = DateTime.UtcNow;
        row.LicenseDeviceMac = mac;
        row.LicenseCloudBlocked = false;
        row.LicenseOnlineSyncEnabled = verify.OnlineSync;
        db.AuditLogs.Add(new AuditLog { Action = "License activated", Module = "Admin", Details = $"Mobile {row.LicenseMobile} until {row.LicenseValidUntil:dd-MM-yyyy}" });
        db.SaveChanges();
        return ServiceResult.Ok($"License active until {row.LicenseValidUntil:dd-MM-yyyy}.");
    }

    public void ApplyCounterInvoiceAfterActivate(string? counterName, string? invoiceCode)
    {
        // A blank invoice code makes this do nothing, even when a counter name is given.
        if (string.IsNullOrWhiteSpace(invoiceCode)) return;
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        if (!string.IsNullOrWhiteSpace(counterName)) cfg.CounterName = counterName.Trim();
        // When no counter comes back, the counter name change is still saved.
        var counter = CounterSaleService.EnsureLocalCounter(db, cfg);
        if (counter is not null) counter.InvoiceCode = invoiceCode.Trim();
        db.SaveChanges();
    }

    /// <summary>Asks the licence server whether cloud sync is on for this shop; at most hourly unless forced.</summary>
    public void RefreshOnlineSyncFromServer(bool forceAttempt)
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        if (string.IsNullOrWhiteSpace(cfg.LicenseMobile) || string.IsNullOrWhiteSpace(cfg.LicenseKey)) return;
        // Skipped when the last check was within the past hour; a null last-check time compares
        // false, so the check goes ahead.
        if (!forceAttempt && cfg.LicenseLastOnlineCheck > DateTime.UtcNow.AddHours(-1)) return;
        var status = LicenseServerClient.Status(cfg.LicenseMobile.Trim(), DeviceIdentity.Mac());
        // If the server was not reached, neither the sync flag nor the check time changes, so the
        // next call tries again.
        if (!status.Reached) return;
        // A reachable server that reports failure turns sync off.
        cfg.LicenseOnlineSyncEnabled = status.Success && status.OnlineSync;
        cfg.LicenseLastOnlineCheck = DateTime.UtcNow;
        db.SaveChanges();
    }

    /// <summary>A licence for another shop's mobile clears this PC's shop data first; the message says so.</summary>
    public ServiceResult WipeForNewShopLicense(string mobile)
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        // With no stored mobile, or the same one after trimming (exact comparison), nothing is
        // wiped and the empty message signals that.
        if (string.IsNullOrWhiteSpace(cfg.LicenseMobile) || string.Equals(cfg.LicenseMobile.Trim(), mobile.Trim(), StringComparison.Ordinal))
            return ServiceResult.Ok("");
        // After the wipe the key and end date are cleared, so IsLicenseActive reports inactive
        // until a new activation.
        AdminService.WipeBusinessData(db);
        cfg.LicenseKey = null;
        cfg.LicenseValidUntil = null;
        db.SaveChanges();
        return ServiceResult.Ok("Previous shop data cleared.");
    }

    private static IQueryable<User> Users(PosDbContext db)
        => db.Users.AsNoTracking().Include(x => x.Role).ThenInclude(x => x!.Permissions).Include(x => x.MenuAccess);
}
