/*
 * Item, lookup-table, customer and supplier data for the POS: searching and paging items, exact
 * barcode or code lookup, next free item codes, checked saves, and a CSV template, export and
 * import of items. Every public method creates and disposes its own context from the factory, and
 * reads use no tracking. Search builds the shared text filter, List<T> and SaveNamed serve the
 * lookup tables generically, and SaveParty saves customers and suppliers. The CSV methods share
 * ItemCsvHeader, whose columns the import reads by position, creating missing categories, brands
 * and units by name.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>Items and the lookups they point to, customers and suppliers.</summary>
public sealed class CatalogService
{
    /// <summary>
    /// Positions 0 to 8 here are the indexes ImportItemsFromCsv reads, so reordering the header
    /// changes what the import expects.
    /// </summary>
    private const string ItemCsvHeader = "ItemCode,Barcode,ItemName,Category,Brand,Unit,BuyPrice,SalePrice,MinStock";
    private readonly IDbContextFactory<PosDbContext> _factory;

    public CatalogService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    private static IQueryable<Item> Search(PosDbContext db, string? search)
    {
        var q = db.Items.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The text is wrapped for a contains match; any % or _ the user types also acts as a
            // LIKE wildcard. Blank text returns every item.
            var t = $"%{search.Trim()}%";
            q = q.Where(x => EF.Functions.Like(x.ItemName, t) || EF.Functions.Like(x.ItemCode, t) || (x.Barcode != null && EF.Functions.Like(x.Barcode, t)));
        }
        return q;
    }

    public List<Item> GetItems(string? search, bool activeOnly)
    {
        using var db = _factory.CreateDbContext();
        var q = Search(db, search);
        if (activeOnly) q = q.Where(x => x.IsActive);
        return q.OrderBy(x => x.ItemName).ToList();
    }

    public PageResult<Item> GetItemsPage(string? search, int page, int pageSize)
    {
        // Out-of-range input is corrected rather than refused: page 0 becomes 1, and any page size
        // below 10 becomes 25 (5 gives 25, 10 stays 10).
        if (page < 1) page = 1;
        if (pageSize < 10) pageSize = 25;
        using var db = _factory.CreateDbContext();
        var q = Search(db, search);
        // The total counts all matches before paging. Ordering by ItemId after name keeps
        // same-named items in a fixed order across pages; page 3 with size 25 skips 50 rows.
        var total = q.Count();
        var rows = q.OrderBy(x => x.ItemName).ThenBy(x => x.ItemId).Skip((page - 1) * pageSize).Take(pageSize).ToList();
        return new PageResult<Item> { Total = total, Page = page, PageSize = pageSize, Rows = rows };
    }

    public Item? GetItem(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.Items.AsNoTracking().Include(x => x.Rack).Include(x => x.Bin).FirstOrDefault(x => x.ItemId == id);
    }

    /// <summary>An active item whose barcode or code is exactly the text.</summary>
    public Item? FindByBarcodeOrCode(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        using var db = _factory.CreateDbContext();
        // A barcode match wins over a code match: the code is tried only when no active item has
        // that barcode. Blank or null text returns null without a query.
        return db.Items.AsNoTracking().Where(x => x.IsActive).FirstOrDefault(x => x.Barcode == t)
               ?? db.Items.AsNoTracking().Where(x => x.IsActive).FirstOrDefault(x => x.ItemCode == t);
    }

    /// <summary>Active items matching name, code or barcode; with a supplier, its items come first.</summary>
    public List<Item> SearchLookup(string text, int take, int? supplierId = null)
    {
        using var db = _factory.CreateDbContext();
        return Search(db, text).Where(x => x.IsActive)
            .OrderByDescending(x => supplierId != null && x.DefaultSupplierId == supplierId)
            .ThenBy(x => x.ItemName).Take(take).ToList();
    }

    /// <summary>One above the highest all-digit code of a normal item, from 1001.</summary>
    public string NextItemCode() => NextCode(BarcodeType.Normal, 1000).ToString();

    /// <summary>Weighing-scale items take five-digit codes, from 00001.</summary>
    public string NextWeightItemCode() => NextCode(BarcodeType.Weight, 0).ToString("D5");

    private int NextCode(BarcodeType type, int floor)
    {
        using var db = _factory.CreateDbContext();
        var codes = db.Items.AsNoTracking().Where(x => x.BarcodeType == type).Select(x => x.ItemCode).ToList();
        // Codes that are not whole numbers count as 0, and the floor is appended so an empty set
        // still yields floor + 1. Example: codes 1005, A12 and 998 give 1006; with no weight items
        // the result is 1, shown as 00001.
        return codes.Select(c => int.TryParse(c, out var n) ? n : 0).Append(floor).Max() + 1;
    }

    public ServiceResult SaveItem(Item model)
    {
        if (string.IsNullOrWhiteSpace(model.ItemName)) return ServiceResult.Fail("Enter the item name.");
        if (string.IsNullOrWhiteSpace(model.ItemCode)) return ServiceResult.Fail("Enter the item code.");
        if (model.SalePrice < 0 || model.BuyPrice < 0) return ServiceResult.Fail("Prices cannot be negative.");
        using var db = _factory.CreateDbContext();
        var code = model.ItemCode.Trim();
        // A blank barcode is stored as null, and only a non-null barcode is checked for
        // uniqueness, so many items may have none.
        var barcode = string.IsNullOrWhiteSpace(model.Barcode) ? null : model.Barcode.Trim();
        // Both checks exclude the item's own row, letting an edit keep its code and barcode.
        if (db.Items.Any(x => x.ItemCode == code && x.ItemId != model.ItemId))
            return ServiceResult.Fail("This item code is already used.");
        if (barcode is not null && db.Items.Any(x => x.Barcode == barcode && x.ItemId != model.ItemId))
            return ServiceResult.Fail("This barcode is already used.");
        var item = model.ItemId > 0 ? db.Items.FirstOrDefault(x => x.ItemId == model.ItemId) : null;
        if (model.ItemId > 0 && item is null) return ServiceResult.Fail("Item not found.");
        // A new item takes the model's image; an edit replaces it only when an image is given, so
        // a null image keeps the stored one.
        if (item is null) db.Items.Add(item = new Item { Image = model.Image });
        else if (model.Image is not null) item.Image = model.Image;
        item.ItemCode = code;
        item.Barcode = barcode;
        item.BarcodeType = model.BarcodeType;
        item.ItemName = model.ItemName.Trim();
        item.ItemType = model.ItemType;
        item.CategoryId = model.CategoryId;
        item.BrandId = model.BrandId;
        item.UnitId = model.UnitId;
        item.GenericId = model.GenericId;
        item.ManufacturerId = model.ManufacturerId;
        item.DefaultSupplierId = model.DefaultSupplierId;
        item.RackId = model.RackId;
        item.BinId = model.BinId;
        item.BuyPrice = model.BuyPrice;
        item.SalePrice = model.SalePrice;
        item.MinStock = model.MinStock;
        item.Sst = model.Sst;
        item.Lhdn = model.Lhdn;
        item.IsActive = model.IsActive;
        db.SaveChanges();
        // The result carries both the key and the trimmed code.
        return ServiceResult.Ok("Item saved.", item.ItemId, item.ItemCode);
    }

    public List<Unit> Units() => List<Unit>(q => q.OrderBy(x => x.Name));
    public List<Category> Categories() => List<Category>(q => q.OrderBy(x => x.Name));
    public List<Brand> Brands() => List<Brand>(q => q.OrderBy(x => x.Name));
    public List<Generic> Generics() => List<Generic>(q => q.OrderBy(x => x.GenericName));
    public List<Manufacturer> Manufacturers() => List<Manufacturer>(q => q.OrderBy(x => x.Name));
    public List<Rack> Racks() => List<Rack>(q => q.OrderBy(x => x.Name));
    public List<Bin> Bins() => List<Bin>(q => q.OrderBy(x => x.Name));
    public List<Customer> Customers() => List<Customer>(q => q.OrderBy(x => x.CustomerName));
    public List<Supplier> Suppliers() => List<Supplier>(q => q.OrderBy(x => x.SupplierName));

    /// <summary>
    /// The caller's function supplies the ordering over the untracked set; the query runs at
    /// ToList.
    /// </summary>
    private List<T> List<T>(Func<IQueryable<T>, IQueryable<T>> order) where T : class
    {
        using var db = _factory.CreateDbContext();
        return order(db.Set<T>().AsNoTracking()).ToList();
    }

    public ServiceResult SaveUnit(Unit m) => SaveNamed(m, m.UnitId, m.Name, x => x.UnitId, x => x.Name, x => m.UnitId = x.UnitId, "Unit");
    public ServiceResult SaveCategory(Category m) => SaveNamed(m, m.CategoryId, m.Name, x => x.CategoryId, x => x.Name, x => m.CategoryId = x.CategoryId, "Category");
    public ServiceResult SaveBrand(Brand m) => SaveNamed(m, m.BrandId, m.Name, x => x.BrandId, x => x.Name, x => m.BrandId = x.BrandId, "Brand");
    public ServiceResult SaveGeneric(Generic m) => SaveNamed(m, m.GenericId, m.GenericName, x => x.GenericId, x => x.GenericName, x => m.GenericId = x.GenericId, "Generic");
    public ServiceResult SaveManufacturer(Manufacturer m) => SaveNamed(m, m.ManufacturerId, m.Name, x => x.ManufacturerId, x => x.Name, x => m.ManufacturerId = x.ManufacturerId, "Manufacturer");
    public ServiceResult SaveRack(Rack m) => SaveNamed(m, m.RackId, m.Name, x => x.RackId, x => x.Name, x => m.RackId = x.RackId, "Rack");

    /// <summary>
    /// A bin needs a rack before its name is checked.
    /// </summary>
    public ServiceResult SaveBin(Bin m)
        => m.RackId <= 0 ? ServiceResult.Fail("Select a rack.") : SaveNamed(m, m.BinId, m.Name, x => x.BinId, x => x.Name, x => m.BinId = x.BinId, "Bin");

    public ServiceResult SaveCustomer(Customer m)
    {
        if (string.IsNullOrWhiteSpace(m.CustomerName)) return ServiceResult.Fail("Enter the customer name.");
        using var db = _factory.CreateDbContext();
        // A blank code becomes C plus the current count plus one, at least four digits wide: with
        // 12 customers it is C0013, with 10000 it is C10001.
        if (string.IsNullOrWhiteSpace(m.CustomerCode)) m.CustomerCode = $"C{db.Customers.Count() + 1:D4}";
        return SaveParty(db, m, m.CustomerId, "Customer");
    }

    public ServiceResult SaveSupplier(Supplier m)
    {
        if (string.IsNullOrWhiteSpace(m.SupplierName)) return ServiceResult.Fail("Enter the supplier name.");
        using var db = _factory.CreateDbContext();
        if (string.IsNullOrWhiteSpace(m.SupplierCode)) m.SupplierCode = $"S{db.Suppliers.Count() + 1:D4}";
        return SaveParty(db, m, m.SupplierId, "Supplier");
    }

    private static ServiceResult SaveParty<T>(PosDbContext db, T model, int id, string what) where T : class
    {
        // Update on a detached model inserts it when its key is 0 and otherwise overwrites every
        // column. The key is then read through the entry by the name what + Id, so what must match
        // the key property, as Customer does for CustomerId.
        db.Set<T>().Update(model);
        db.SaveChanges();
        return ServiceResult.Ok($"{what} saved.", (int)db.Entry(model).Property(what + "Id").CurrentValue!);
    }

    /// <summary>Adds or updates a lookup row; names are unique within their table.</summary>
    private ServiceResult SaveNamed<T>(T model, int id, string name, Func<T, int> idOf, Func<T, string> nameOf, Action<T> setId, string what) where T : class
    {
        if (string.IsNullOrWhiteSpace(name)) return ServiceResult.Fail($"Enter the {what.ToLowerInvariant()} name.");
        using var db = _factory.CreateDbContext();
        var trimmed = name.Trim();
        // The delegates cannot become SQL, so the whole table is loaded and compared in memory
        // ignoring case: saving pcs when PCS exists fails. The row with the same id is skipped.
        if (db.Set<T>().AsNoTracking().AsEnumerable().Any(x => idOf(x) != id && string.Equals(nameOf(x), trimmed, StringComparison.OrdinalIgnoreCase)))
            return ServiceResult.Fail($"{what} \"{trimmed}\" already exists.");
        // After SaveChanges EF has written any generated key back to the model, which idOf then
        // reads.
        if (id > 0) db.Set<T>().Update(model); else db.Set<T>().Add(model);
        db.SaveChanges();
        setId(model);
        return ServiceResult.Ok($"{what} saved.", idOf(model));
    }

    public string ItemCsvTemplate() => ItemCsvHeader + "\r\n" + Csv.Line("1001", "8900000000017", "Sample item", "General", "", "pcs", 80m, 100m, 5m);

    public string ExportItemsCsv()
    {
        using var db = _factory.CreateDbContext();
        var cats = db.Categories.AsNoTracking().ToDictionary(x => x.CategoryId, x => x.Name);
        var brands = db.Brands.AsNoTracking().ToDictionary(x => x.BrandId, x => x.Name);
        var units = db.Units.AsNoTracking().ToDictionary(x => x.UnitId, x => x.Name);
        var sb = new System.Text.StringBuilder(ItemCsvHeader + "\r\n");
        // Lookup names are loaded once into dictionaries; an id that no longer resolves is passed
        // to Csv.Line as null. Items are ordered by code as text, so 1010 comes before 999.
        foreach (var i in db.Items.AsNoTracking().OrderBy(x => x.ItemCode))
            sb.Append(Csv.Line(i.ItemCode, i.Barcode, i.ItemName,
                i.CategoryId is int c ? cats.GetValueOrDefault(c) : null, i.BrandId is int b ? brands.GetValueOrDefault(b) : null,
                i.UnitId is int u ? units.GetValueOrDefault(u) : null, i.BuyPrice, i.SalePrice, i.MinStock));
        return sb.ToString();
    }

    /// <summary>Rows matched by item code update that item, others add one; category, brand and unit are made by name when new.</summary>
    public CsvImportResult ImportItemsFromCsv(string csv)
    {
        var result = new CsvImportResult();
        var rows = Csv.Parse(csv);
        using var db = _factory.CreateDbContext();
        // Row 0 is taken as the header and skipped whatever it holds; reported numbers are 1-based
        // and count the header, so the first data row is Row 2.
        for (var r = 1; r < rows.Count; r++)
        {
            var row = rows[r];
            var name = Csv.At(row, 2);
            if (name.Length == 0) { result.Errors.Add($"Row {r + 1}: item name is missing."); continue; }
            if (!Csv.Number(Csv.At(row, 6), out var buy) || !Csv.Number(Csv.At(row, 7), out var sale) || !Csv.Number(Csv.At(row, 8), out var min))
            { result.Errors.Add($"Row {r + 1}: price or minimum stock is not a number."); continue; }
            var code = Csv.At(row, 0);
            var barcode = Csv.At(row, 1);
            // A blank code takes the next normal code from this context; since each row is saved
            // before the next, two blank rows get consecutive codes such as 1006 and 1007.
            if (code.Length == 0) code = NextCodeIn(db);
            var item = db.Items.FirstOrDefault(x => x.ItemCode == code);
            // A barcode held by an item with a different code rejects the row before any change is
            // made.
            if (barcode.Length > 0 && db.Items.Any(x => x.Barcode == barcode && x.ItemCode != code))
            { result.Errors.Add($"Row {r + 1}: barcode {barcode} belongs to another item."); continue; }
            if (item is null) { db.Items.Add(item = new Item { ItemCode = code }); result.Added++; }
            else result.Updated++;
            // Blank barcode, category, brand or unit cells keep the item's existing values instead
            // of clearing them.
            item.Barcode = barcode.Length == 0 ? item.Barcode : barcode;
            item.ItemName = name;
            item.CategoryId = Lookup(db, Csv.At(row, 3), db.Categories, x => x.Name, n => new Category { Name = n }, x => x.CategoryId) ?? item.CategoryId;
            item.BrandId = Lookup(db, Csv.At(row, 4), db.Brands, x => x.Name, n => new Brand { Name = n }, x => x.BrandId) ?? item.BrandId;
            item.UnitId = Lookup(db, Csv.At(row, 5), db.Units, x => x.Name, n => new Unit { Name = n }, x => x.UnitId) ?? item.UnitId;
            item.BuyPrice = buy;
            item.SalePrice = sale;
            item.MinStock = min;
            // Saving per row keeps earlier good rows saved when a later row is rejected.
            db.SaveChanges();
        }
        return result;
    }

    /// <summary>
    /// Same rule as NextCode for normal items, but on the import's own context, so codes added
    /// earlier in the same import are counted.
    /// </summary>
    private static string NextCodeIn(PosDbContext db)
        => (db.Items.Where(x => x.BarcodeType == BarcodeType.Normal).Select(x => x.ItemCode).ToList()
            .Select(c => int.TryParse(c, out var n) ? n : 0).Append(1000).Max() + 1).ToString();

    private static int? Lookup<T>(PosDbContext db, string name, DbSet<T> set, Func<T, string> nameOf, Func<string, T> create, Func<T, int> idOf) where T : class
    {
        if (name.Length == 0) return null;
        // Names match ignoring case over the whole table loaded in memory, so general finds
        // General. A missing name is added and saved at once so its generated key can be returned.
        var row = set.AsEnumerable().FirstOrDefault(x => string.Equals(nameOf(x), name, StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            set.Add(row = create(name));
            db.SaveChanges();
        }
        return idOf(row);
    }
}
