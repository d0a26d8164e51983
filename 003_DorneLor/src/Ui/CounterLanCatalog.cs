/*
 * Pulls data from the LAN server into the local database when this PC runs as a counter; on a
 * non-counter PC the pull methods do nothing and report success with an empty message. Settings
 * are refreshed before the counter check so the role and server IP come from the latest saved
 * configuration.
 */
using Microsoft.Extensions.DependencyInjection;
using POS.Core.Entities;
using POS.Core.Models;
using POS.Data.Services;

namespace DorneLor.Ui;

public static class CounterLanCatalog
{
    private const int DefaultLanPort = 5050;

    public static ServiceResult PullFromServerIfCounter()
    {
        Session.RefreshSettings();
        if (!CounterUiHelper.IsCounter)
        {
            return ServiceResult.Ok("");
        }

        AppConfiguration config = Session.Config;
        // The ?. makes a null IP count as blank, so a null or whitespace-only IP fails here before
        // any pull is tried.
        if (string.IsNullOrWhiteSpace(config.ServerIp?.Trim()))
        {
            return ServiceResult.Fail("Server IP missing.");
        }

        var factory = Session.Services.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<POS.Data.PosDbContext>>();
        return LanSyncClient.PullCatalog(config, factory);
    }

    public static void EnsureLocalCounterIfCounter()
    {
        // Unlike the other methods, the counter check here runs before settings are refreshed.
        if (!CounterUiHelper.IsCounter)
        {
            return;
        }

        Session.RefreshSettings();
        Session.Setup.EnsureCounterForThisPc();
    }

    public static ServiceResult SyncAllFromServer()
    {
        Session.RefreshSettings();
        if (!CounterUiHelper.IsCounter)
        {
            return ServiceResult.Ok("");
        }

        var factory = Session.Services.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<POS.Data.PosDbContext>>();
        AppConfiguration config = Session.Config;
        // The catalog is pulled first and its failure stops the sync; the sales and purchase
        // history results are not checked for failure, only their messages are kept.
        ServiceResult catalog = LanSyncClient.PullCatalog(config, factory);
        if (!catalog.Success)
        {
            return catalog;
        }

        ServiceResult sales = LanSyncClient.PullSalesHistory(config, factory);
        ServiceResult purchases = LanSyncClient.PullPurchaseHistory(config, factory);
        Session.RefreshSettings();
        // Joins the three messages with spaces; Trim removes the leftover spaces when some are
        // empty, e.g. "Catalog ok", "" and "" give "Catalog ok".
        return ServiceResult.Ok($"{catalog.Message} {sales.Message} {purchases.Message}".Trim());
    }
}
