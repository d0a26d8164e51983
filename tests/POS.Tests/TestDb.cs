/*
 * Gives each test its own SQLite database file and DI container built with AddPosData and
 * InitializeDatabase. It offers helpers to resolve services, open contexts, edit the configuration
 * row and add stocked items. FreePort supplies ports for the local HTTP servers, and Dispose tears
 * everything down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Data;

namespace POS.Tests;

/// <summary>A fresh SQLite file in a temp folder, set up the way Session.Start does it.</summary>
public sealed class TestDb : IDisposable
{
    public string File { get; } = Path.Combine(Path.GetTempPath(), $"pos-test-{Guid.NewGuid():N}.db");
    public ServiceProvider Services { get; }
    /// <summary>
    /// Each call resolves the context factory from the container, and Db() builds a new, separate
    /// context from it.
    /// </summary>
    public IDbContextFactory<PosDbContext> Factory => Services.GetRequiredService<IDbContextFactory<PosDbContext>>();

    public TestDb()
    {
        Services = new ServiceCollection().AddPosData(File).BuildServiceProvider();
        Services.InitializeDatabase();
    }

    /// <summary>
    /// Throws if the type is not registered in the container.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public PosDbContext Db() => Factory.CreateDbContext();

    public void Configure(Action<AppConfiguration> change)
    {
        using var db = Db();
        // Edits the first configuration row, and the change is saved immediately.
        change(db.Configurations.First());
        db.SaveChanges();
    }

    /// <summary>An item with opening stock on the ledger and, when batchNo is given, in a batch.</summary>
    public int AddItem(string name, decimal buy, decimal sale, decimal stock, string? batchNo = null)
    {
        using var db = Db();
        var item = new Item { ItemCode = name, ItemName = name, BuyPrice = buy, SalePrice = sale };
        db.Items.Add(item);
        // The item is saved first so its generated ItemId can be used by the batch and the ledger
        // row.
        db.SaveChanges();
        int? batchId = null;
        if (batchNo is not null)
        {
            var batch = new ItemBatch { ItemId = item.ItemId, BatchNo = batchNo, PurchasePrice = buy, SalePrice = sale, Qty = stock, ExpiryDate = DateTime.Today.AddDays(30) };
            db.ItemBatches.Add(batch);
            db.SaveChanges();
            batchId = batch.ItemBatchId;
        }
        // Opening stock goes in as an Opening transaction, with QtyIn set to the stock amount and
        // Rate set to the buy price.
        db.StockTransactions.Add(new StockTransaction { Date = DateTime.Now, ItemId = item.ItemId, ItemBatchId = batchId, TransactionType = TransactionType.Opening, QtyIn = stock, Rate = buy });
        db.SaveChanges();
        return item.ItemId;
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port, which is read and then released for a
        // server to use.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        Services.Dispose();
        // Clearing the pooled SQLite connections releases the file handle so the file can be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A delete that fails with IOException is ignored so cleanup cannot fail the test.
        try { System.IO.File.Delete(File); } catch (IOException) { }
    }
}
