using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Core.Entities;
using POS.Data.Services;

namespace POS.Data;

public static class PosPaths
{
    /// <summary>POS_DB_FILE points the database elsewhere (tests, a second shop); else the user's app-data folder.</summary>
    public static string DatabaseFile
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable("POS_DB_FILE");
            if (!string.IsNullOrWhiteSpace(custom)) return custom;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneLor");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "pos.db");
        }
    }
}

public static class PosDataSetup
{
    public static IServiceCollection AddPosData(this IServiceCollection services, string? databaseFile = null)
    {
        var file = databaseFile ?? PosPaths.DatabaseFile;
        services.AddDbContextFactory<PosDbContext>(o => o.UseSqlite($"Data Source={file}"));
        services.AddSingleton<LoyaltyService>();
        services.AddSingleton<SaleService>();
        services.AddSingleton<CashService>();
        services.AddSingleton<ReportService>();
        services.AddSingleton<SyncService>();
        services.AddSingleton<LanSyncService>();
        services.AddSingleton<EInvoiceService>();
        services.AddSingleton<StockService>();
        services.AddSingleton<AdminService>();
        services.AddSingleton<SetupService>();
        services.AddSingleton<CatalogService>();
        services.AddSingleton<PurchaseService>();
        services.AddSingleton<PromotionService>();
        services.AddSingleton<TailorService>();
        services.AddSingleton<PosLanServerHost>();
        return services;
    }

    /// <summary>Creates the schema on first run and the rows every service expects: one settings row, one company, the roles.</summary>
    public static void InitializeDatabase(this IServiceProvider provider)
    {
        using var db = provider.GetRequiredService<IDbContextFactory<PosDbContext>>().CreateDbContext();
        db.Database.EnsureCreated();
        if (!db.Configurations.Any()) db.Configurations.Add(new AppConfiguration());
        if (!db.Companies.Any()) db.Companies.Add(new Company());
        if (!db.Roles.Any())
            db.Roles.AddRange(new Role { RoleName = "Admin" }, new Role { RoleName = "Manager" }, new Role { RoleName = "Cashier" });
        db.SaveChanges();
        // The owner starts without a password and signs in without one until it sets its own.
        if (!db.Users.Any(x => x.IsOwner))
            db.Users.Add(new User { UserName = "owner", FullName = "Owner", IsOwner = true, RoleId = db.Roles.First(x => x.RoleName == "Admin").RoleId });
        db.SaveChanges();
    }
}
