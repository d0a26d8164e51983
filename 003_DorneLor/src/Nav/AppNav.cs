using System;
using System.Collections.Generic;
using System.Linq;
using POS.Core.Nav;

namespace DorneLor.Nav;

/// <summary>
/// View of <see cref="MenuCatalog"/> for the desktop nav. Each page is a (Title, Permission, Slug) record.
/// </summary>
public static class AppNav
{
    /// <summary>Sections shown for the current shop type.</summary>
    public static IReadOnlyList<string> ModuleKeys()
    {
        // Tailor shops get this fixed list; the stock switch is never consulted for them.
        if (Session.IsTailor)
            return new[] { "TAILOR", "ACCOUNTS", "ADMIN" };

        // The order of the adds is the order the sections appear, with SALE always first.
        var list = new List<string> { "SALE" };
        if (Session.StockEnabled) list.Add("PURCHASE");   // purchases feed stock
        if (Session.StockEnabled) list.Add("INVENTORY");
        list.Add("MASTER");
        list.Add("ACCOUNTS");
        list.Add("REPORTS");
        list.Add("ADMIN");
        return list;
    }

    /// <summary>All menu pages declared for a module.</summary>
    public static IReadOnlyList<NavPage> Pages(string module) =>
        MenuCatalog.Build(Session.MenuCatalogOptions())
                   .Where(x => string.Equals(x.ModuleKey, module, StringComparison.OrdinalIgnoreCase))
                   .Select(x => new NavPage(x.Title, x.ModuleKey, x.Slug))
                   .ToList();

    /// <summary>Pages the current user may see in this module.</summary>
    public static IEnumerable<NavPage> Visible(string module)
    {
        foreach (var p in Pages(module))
        {
            // Permission is checked first; a permitted page is still dropped when its feature
            // switch below is off.
            if (!Session.CanAccessMenu(p.Slug))
                continue;
            if ((p.Slug == "e-invoice" || p.Slug == "e-invoice-report") && !Session.EInvoiceOn) continue;
            if (p.Slug == "cloud-sync" && !Session.OnlineSyncOn) continue;
            yield return p;
        }
    }

    /// <summary>
    /// Landing slug for the current shop type, picked from the visible pages.
    /// </summary>
    public static string HomeSlug()
    {
        if (Session.IsTailor)
            return PickHome(Visible("TAILOR"), "tailor-dashboard", "tailor-order");
        return PickHome(Visible("SALE"), "sale", "dashboard");
    }

    /// <summary>
    /// Must name the same module HomeSlug searches, or the landing page opens under the wrong
    /// section.
    /// </summary>
    public static string HomeModule() => Session.IsTailor ? "TAILOR" : "SALE";

    /// <summary>
    /// Returns the preferred slug if visible, otherwise the first visible page in catalog order.
    /// With no visible pages it returns the fallback without checking permission.
    /// </summary>
    private static string PickHome(IEnumerable<NavPage> visible, string prefer, string fallback)
    {
        var list = visible.ToList();
        if (list.Count == 0) return fallback;
        return list.FirstOrDefault(x => x.Slug == prefer)?.Slug
               ?? list.First().Slug;
    }

    /// <summary>Icon kind name for a module.</summary>
    public static string Icon(string module) => module switch
    {
        "SALE" => "PointOfSale",
        "PURCHASE" => "TruckDelivery",
        "INVENTORY" => "Warehouse",
        "MASTER" => "Database",
        "ACCOUNTS" => "CashMultiple",
        "REPORTS" => "ChartBar",
        "ADMIN" => "Cog",
        "TAILOR" => "ContentCut",
        _ => "CircleOutline",
    };
}

/// <summary>One page entry in the nav.</summary>
public sealed record NavPage(string Title, string Permission, string Slug);
