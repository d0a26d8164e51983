using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;

namespace POS.Data.Services;

/// <summary>The counter row of this PC, named by the configuration's CounterName.</summary>
public static class CounterSaleService
{
    public static int? ResolveSaleCounterId(PosDbContext db, AppConfiguration cfg)
        => EnsureLocalCounter(db, cfg)?.CounterId;

    /// <summary>Finds this PC's counter by name, adding it when missing; null without a counter name.</summary>
    public static Counter? EnsureLocalCounter(PosDbContext db, AppConfiguration cfg)
    {
        var name = cfg.CounterName?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        var counter = db.Counters.Local.FirstOrDefault(x => x.CounterName == name) ?? db.Counters.FirstOrDefault(x => x.CounterName == name);
        if (counter is not null) return counter;
        counter = new Counter { CounterName = name };
        db.Counters.Add(counter);
        db.SaveChanges();
        return counter;
    }
}
