// Stand-in for the cloud sync server, which cannot be had here. It keeps each shop's uploaded
// batches in memory, keyed by licence mobile and location, merging rows by their local id, and
// gives them back on restore. The first upload sets the account password; later uploads and
// restores must give the same one.
// Start: dotnet run --project stubs/CloudSyncServer [prefix]   (default http://127.0.0.1:5080/)
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudSyncServer;

public static class CloudSyncServerStub
{
    private sealed class Account
    {
        public string Password = "";
        public JsonNode? Company;
        public readonly Dictionary<string, Dictionary<string, JsonNode>> Tables = new();
    }

    private static readonly ConcurrentDictionary<string, Account> Accounts = new();

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { break; }
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var answer = Handle(ctx.Request.Url!.AbsolutePath, JsonNode.Parse(reader.ReadToEnd())!.AsObject());
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    private static JsonObject Refuse(string message) => new() { ["success"] = false, ["message"] = message };

    private static JsonObject Handle(string path, JsonObject body)
    {
        var key = $"{body["mobile"]}|{body["locationCode"]}";
        lock (Accounts)
        {
            if (path == "/api/sync/upload")
            {
                var account = Accounts.GetOrAdd(key, _ => new Account { Password = body["adminPassword"]?.ToString() ?? "" });
                if (account.Password != body["adminPassword"]?.ToString()) return Refuse("Wrong password.");
                foreach (var (name, value) in body)
                {
                    if (name == "company") account.Company = value?.DeepClone();
                    if (value is not JsonArray rows) continue;
                    var table = account.Tables.TryGetValue(name, out var t) ? t : account.Tables[name] = new();
                    // Rows are merged by their first property, the local id.
                    foreach (var row in rows.OfType<JsonObject>())
                        table[row.First().Value?.ToString() ?? ""] = row.DeepClone();
                }
                return new JsonObject { ["success"] = true, ["uploadedAt"] = DateTime.UtcNow };
            }
            if (path == "/api/sync/restore")
            {
                if (!Accounts.TryGetValue(key, out var account)) return Refuse("No cloud data for this mobile and location.");
                if (account.Password != body["password"]?.ToString()) return Refuse("Wrong password.");
                var answer = new JsonObject { ["success"] = true, ["shopName"] = account.Company?["shopName"]?.DeepClone(), ["company"] = account.Company?.DeepClone() };
                foreach (var (name, rows) in account.Tables)
                    answer[name] = new JsonArray(rows.Values.Select(x => x.DeepClone()).ToArray());
                return answer;
            }
        }
        return Refuse("Unknown path.");
    }

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        using var listener = Start(prefix);
        Console.WriteLine($"Cloud sync server stand-in on {prefix}  (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}
