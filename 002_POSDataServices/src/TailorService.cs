/*
 * Reads and writes tailoring data, opening a fresh context from the injected factory in each
 * method, so no tracked state carries over between calls. Category setup takes two steps:
 * SaveCategory creates or renames the category row, then SaveSetup rewrites its field and option
 * lists and leaves dropped rows inactive. SaveOrder records an order with copied measurement and
 * option names, Advance moves it through its stages, and ApplyCollection raises advances to absorb
 * later payments. The shared Lines query joins orders to categories and customers and feeds the
 * order list, the detail view and the payment summary.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>Tailor categories with their measurement fields and options, orders, their stages and payments.</summary>
public sealed class TailorService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public TailorService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    public List<TailorCategory> Categories(bool activeOnly)
    {
        using var db = _factory.CreateDbContext();
        // With activeOnly false the filter lets every row through. Rows with the same SortOrder
        // are ordered by name.
        return db.TailorCategories.AsNoTracking().Where(x => !activeOnly || x.IsActive).OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
    }

    public TailorCategoryDto? GetCategory(int id)
    {
        using var db = _factory.CreateDbContext();
        var c = db.TailorCategories.AsNoTracking().FirstOrDefault(x => x.TailorCategoryId == id);
        // An unknown id gives null. Only active fields and options are listed, ordered by the
        // SortOrder that SaveSetup writes from list position.
        if (c is null) return null;
        return new TailorCategoryDto
        {
            TailorCategoryId = c.TailorCategoryId, Name = c.Name, Price = c.Price,
            Fields = db.TailorFields.AsNoTracking().Where(x => x.TailorCategoryId == id && x.IsActive).OrderBy(x => x.SortOrder)
                .Select(x => new TailorFieldRow { TailorFieldId = x.TailorFieldId, Name = x.Name, FieldType = x.FieldType, IsRequired = x.IsRequired }).ToList(),
            Options = db.TailorOptions.AsNoTracking().Where(x => x.TailorCategoryId == id && x.IsActive).OrderBy(x => x.SortOrder)
                .Select(x => new TailorOptionRow { TailorOptionId = x.TailorOptionId, Name = x.Name, Note = x.Note }).ToList()
        };
    }

    public ServiceResult SaveCategory(int id, string name, decimal price, bool active)
    {
        if (string.IsNullOrWhiteSpace(name)) return ServiceResult.Fail("Enter the category name.");
        if (price < 0) return ServiceResult.Fail("Price cannot be negative.");
        using var db = _factory.CreateDbContext();
        var trimmed = name.Trim();
        // The category's own row is excluded, so saving an existing category under its current
        // name passes this check.
        if (db.TailorCategories.Any(x => x.Name == trimmed && x.TailorCategoryId != id)) return ServiceResult.Fail("This category already exists.");
        var row = id > 0 ? db.TailorCategories.FirstOrDefault(x => x.TailorCategoryId == id) : null;
        // A positive id always means an edit, so a missing row fails here instead of creating a
        // new category.
        if (id > 0 && row is null) return ServiceResult.Fail("Category not found.");
        // A new category is placed after the existing ones. With 4 rows it gets SortOrder 5.
        if (row is null) db.TailorCategories.Add(row = new TailorCategory { SortOrder = db.TailorCategories.Count() + 1 });
        row.Name = trimmed;
        row.Price = price;
        row.IsActive = active;
        db.SaveChanges();
        // The id is read after SaveChanges, so a new row returns its generated key.
        return ServiceResult.Ok("Category saved.", row.TailorCategoryId);
    }

    /// <summary>Saves price, fields and options in the given order; rows left out are switched off, so old orders keep them.</summary>
    public ServiceResult SaveSetup(TailorCategoryDto dto)
    {
        // All names are checked before the context opens, so one blank name changes nothing.
        if (dto.Fields.Any(x => string.IsNullOrWhiteSpace(x.Name)) || dto.Options.Any(x => string.IsNullOrWhiteSpace(x.Name)))
            return ServiceResult.Fail("Every field and option needs a name.");
        using var db = _factory.CreateDbContext();
        var cat = db.TailorCategories.FirstOrDefault(x => x.TailorCategoryId == dto.TailorCategoryId);
        if (cat is null) return ServiceResult.Fail("Select a category.");
        cat.Price = dto.Price;
        var fields = db.TailorFields.Where(x => x.TailorCategoryId == cat.TailorCategoryId).ToList();
        // Every existing field is switched off first. The loop switches matched ones back on, and
        // the rest stay stored but inactive.
        foreach (var f in fields) f.IsActive = false;
        for (var i = 0; i < dto.Fields.Count; i++)
        {
            var src = dto.Fields[i];
            // A match needs a positive id among this category's own fields. An id of 0, or an id
            // from another category, produces a new row.
            var f = fields.FirstOrDefault(x => x.TailorFieldId == src.TailorFieldId && src.TailorFieldId > 0);
            // SortOrder follows list position, so the third entry gets 3.
            if (f is null) db.TailorFields.Add(f = new TailorField { TailorCategoryId = cat.TailorCategoryId });
            (f.Name, f.FieldType, f.IsRequired, f.SortOrder, f.IsActive) = (src.Name.Trim(), src.FieldType, src.IsRequired, i + 1, true);
        }
        var options = db.TailorOptions.Where(x => x.TailorCategoryId == cat.TailorCategoryId).ToList();
        foreach (var o in options) o.IsActive = false;
        for (var i = 0; i < dto.Options.Count; i++)
        {
            var src = dto.Options[i];
            var o = options.FirstOrDefault(x => x.TailorOptionId == src.TailorOptionId && src.TailorOptionId > 0);
            // Options follow the same match, add and reorder rules as fields.
            if (o is null) db.TailorOptions.Add(o = new TailorOption { TailorCategoryId = cat.TailorCategoryId });
            (o.Name, o.Note, o.SortOrder, o.IsActive) = (src.Name.Trim(), src.Note, i + 1, true);
        }
        // One SaveChanges writes the price, the deactivations and the new rows together.
        db.SaveChanges();
        return ServiceResult.Ok("Setup saved.", cat.TailorCategoryId);
    }

    /// <summary>
    /// A new order for a customer and category: total is qty × unit price, the advance is paid now,
    /// required measurements must be filled.
    /// </summary>
    public ServiceResult SaveOrder(TailorOrder order, List<TailorFieldRow> measurements, List<TailorOptionRow> options)
    {
        if (order.CustomerId is null or <= 0) return ServiceResult.Fail("Select a customer.");
        if (order.Qty <= 0) return ServiceResult.Fail("Quantity must be greater than zero.");
        // The first required measurement left blank names the error message.
        if (measurements.FirstOrDefault(x => x.IsRequired && string.IsNullOrWhiteSpace(x.Value)) is { } missing)
            return ServiceResult.Fail($"Enter {missing.Name}.");
        // The total is rounded to 2 places before the advance check. For example, 3 × 12.345 =
        // 37.035 becomes 37.04.
        var total = Math.Round(order.Qty * order.UnitPrice, 2);
        // Both an advance of 0 and an advance equal to the total are accepted.
        if (order.Advance < 0 || order.Advance > total) return ServiceResult.Fail("Advance must be between 0 and the total.");
        using var db = _factory.CreateDbContext();
        if (!db.TailorCategories.Any(x => x.TailorCategoryId == order.TailorCategoryId)) return ServiceResult.Fail("Select a category.");
        // Append(0) stops Max from throwing on an empty table, so the first order gets number 1.
        // The number is the highest existing id plus one, formatted as "T-", a two-digit year, "-"
        // and five digits, such as 00007.
        var next = db.TailorOrders.Select(x => x.TailorOrderId).ToList().Append(0).Max() + 1;
        var row = new TailorOrder
        {
            OrderNo = $"T-{DateTime.Now:yy}-{next:D5}", CustomerId = order.CustomerId, TailorCategoryId = order.TailorCategoryId,
            DeliveryDate = order.DeliveryDate, Qty = order.Qty, UnitPrice = order.UnitPrice, Total = total, Advance = order.Advance,
            Status = TailorOrderStatus.Pending, Notes = order.Notes, CreatedAt = DateTime.Now, CreatedBy = order.CreatedBy
        };
        db.TailorOrders.Add(row);
        // This first save generates row.TailorOrderId, which the value and flag rows below need.
        db.SaveChanges();
        // Blank measurements are not stored. The field name is copied, so a later rename in
        // SaveSetup does not change what GetOrder shows for this order.
        foreach (var m in measurements.Where(x => !string.IsNullOrWhiteSpace(x.Value)))
            db.TailorOrderValues.Add(new TailorOrderValue { TailorOrderId = row.TailorOrderId, TailorFieldId = m.TailorFieldId, FieldName = m.Name, Value = m.Value!.Trim() });
        // Every option passed in is stored with its Selected flag, whether chosen or not.
        foreach (var o in options)
            db.TailorOrderOptionFlags.Add(new TailorOrderOptionFlag { TailorOrderId = row.TailorOrderId, TailorOptionId = o.TailorOptionId, OptionName = o.Name, Selected = o.Selected });
        db.AuditLogs.Add(new AuditLog { UserId = order.CreatedBy, Action = "Tailor order saved", Module = "Tailor", Details = row.OrderNo });
        // The second save writes the measurements, option flags and audit entry.
        db.SaveChanges();
        return ServiceResult.Ok("Order saved.", row.TailorOrderId, row.OrderNo);
    }

    /// <summary>
    /// The inner join drops any order whose category row is missing. The customer join is a left
    /// join, so a missing customer gives an empty name and null contact fields, and a null
    /// CustomerId becomes 0. Rows are built as TailorOrderDetail so GetOrder can cast them back.
    /// </summary>
    private static IQueryable<TailorOrderLine> Lines(PosDbContext db)
        => from o in db.TailorOrders.AsNoTracking()
           join c in db.TailorCategories on o.TailorCategoryId equals c.TailorCategoryId
           join cu in db.Customers on o.CustomerId equals cu.CustomerId into cs
           from cu in cs.DefaultIfEmpty()
           select new TailorOrderDetail
           {
               TailorOrderId = o.TailorOrderId, CustomerId = o.CustomerId ?? 0, OrderNo = o.OrderNo, CreatedAt = o.CreatedAt,
               CategoryName = c.Name, Qty = o.Qty, UnitPrice = o.UnitPrice, Status = o.Status, DeliveryDate = o.DeliveryDate,
               CustomerName = cu == null ? "" : cu.CustomerName, Mobile = cu == null ? null : cu.Mobile, Address = cu == null ? null : cu.Address,
               Total = o.Total, Advance = o.Advance, Notes = o.Notes
           };

    public List<TailorOrderLine> Orders(TailorOrderStatus? status = null)
    {
        using var db = _factory.CreateDbContext();
        // A null status returns every order, newest id first.
        return Lines(db).Where(x => status == null || x.Status == status).OrderByDescending(x => x.TailorOrderId).ToList();
    }

    public TailorOrderDetail? GetOrder(int id)
    {
        using var db = _factory.CreateDbContext();
        // The type pattern both checks for a match and casts to the detail type that the Lines
        // projection built.
        if (Lines(db).FirstOrDefault(x => x.TailorOrderId == id) is not TailorOrderDetail d) return null;
        // Measurements and flags are ordered by their own ids, which follows the order they were
        // added in SaveOrder.
        d.Measurements = db.TailorOrderValues.AsNoTracking().Where(x => x.TailorOrderId == id).OrderBy(x => x.TailorOrderValueId)
            .Select(x => new TailorFieldRow { TailorFieldId = x.TailorFieldId, Name = x.FieldName, Value = x.Value }).ToList();
        d.Options = db.TailorOrderOptionFlags.AsNoTracking().Where(x => x.TailorOrderId == id).OrderBy(x => x.TailorOrderOptionFlagId)
            .Select(x => new TailorOptionRow { TailorOptionId = x.TailorOptionId, Name = x.OptionName, Selected = x.Selected }).ToList();
        return d;
    }

    /// <summary>Moves the order to its next stage, stamping ready and delivered times.</summary>
    public ServiceResult Advance(int id)
    {
        using var db = _factory.CreateDbContext();
        var o = db.TailorOrders.FirstOrDefault(x => x.TailorOrderId == id);
        if (o is null) return ServiceResult.Fail("Order not found.");
        // When NextTailorStatus gives no next stage, the order cannot move further.
        if (EnumText.NextTailorStatus(o.Status) is not { } next) return ServiceResult.Fail("Order is already delivered.");
        o.Status = next;
        // ReadyAt and DeliveredAt are set with local time, only on entering that stage.
        if (next == TailorOrderStatus.Ready) o.ReadyAt = DateTime.Now;
        if (next == TailorOrderStatus.Delivered) o.DeliveredAt = DateTime.Now;
        db.SaveChanges();
        return ServiceResult.Ok($"{o.OrderNo}: {EnumText.TailorStatus(next)}.", o.TailorOrderId, o.OrderNo);
    }

    /// <summary>
    /// Puts a customer's payment against tailor dues: the given order first, then the customer's
    /// other orders, oldest first. Returns the amount used; the rest is the caller's to book.
    /// </summary>
    public decimal ApplyCollection(int customerId, decimal amount, int? tailorOrderId)
    {
        using var db = _factory.CreateDbContext();
        // Orders with nothing due are filtered in memory after loading. Sorting descending on the
        // match puts the given order first, then the rest by ascending id. A null tailorOrderId
        // matches none, giving plain oldest-first order.
        var orders = db.TailorOrders.Where(x => x.CustomerId == customerId).ToList()
            .Where(x => x.Total > x.Advance)
            .OrderByDescending(x => x.TailorOrderId == tailorOrderId).ThenBy(x => x.TailorOrderId).ToList();
        var left = amount;
        foreach (var o in orders)
        {
            // A zero or negative amount breaks at once, so nothing changes and 0 is returned.
            if (left <= 0) break;
            // For example, 500 against dues of 300 on the given order and 400 on another takes 300
            // and then 200, and returns 500. 1000 against total dues of 700 returns 700, leaving
            // 300 for the caller.
            var take = Math.Min(left, o.Total - o.Advance);
            o.Advance += take;
            left -= take;
        }
        // The orders were loaded tracked, so this save writes the raised advances.
        db.SaveChanges();
        return amount - left;
    }

    public TailorPaymentSummary Payments()
    {
        using var db = _factory.CreateDbContext();
        // Every order is counted whatever its status, and the totals are summed in memory from the
        // loaded rows.
        var rows = Lines(db).OrderByDescending(x => x.TailorOrderId).ToList();
        return new TailorPaymentSummary
        {
            OrderCount = rows.Count, Total = rows.Sum(x => x.Total), Advance = rows.Sum(x => x.Advance), Due = rows.Sum(x => x.Due), Rows = rows
        };
    }
}
