// Stand-in for the tax authority's e-invoice API, which cannot be had here. It issues a token for
// any non-blank client id and secret and accepts an invoice that has a number and at least one
// line, answering with a new UUID; anything else is refused.
// Start: dotnet run --project stubs/EInvoiceApi [prefix]   (default http://127.0.0.1:5070/)
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace EInvoiceApi;

public static class EInvoiceApiStub
{
    private static readonly ConcurrentDictionary<string, bool> Tokens = new();
    public static readonly ConcurrentDictionary<string, string> Documents = new();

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
                var (status, answer) = Handle(ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["Authorization"], reader.ReadToEnd());
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    private static (int, object) Handle(string path, string? auth, string body)
    {
        if (path == "/connect/token")
        {
            var form = body.Split('&').Select(x => x.Split('=')).ToDictionary(x => x[0], x => x.Length > 1 ? Uri.UnescapeDataString(x[1]) : "");
            if (form.GetValueOrDefault("client_id", "").Length == 0 || form.GetValueOrDefault("client_secret", "").Length == 0)
                return (401, new { message = "Invalid client." });
            var token = Guid.NewGuid().ToString("N");
            // The stub returns expires_in 3600, as an OAuth 2 token response does, but it never
            // expires or removes a token, so each token stays valid until the process stops.
            Tokens[token] = true;
            return (200, new { access_token = token, expires_in = 3600 });
        }
        if (path == "/api/documents")
        {
            if (auth is null || !auth.StartsWith("Bearer ") || !Tokens.ContainsKey(auth[7..])) return (401, new { message = "Not signed in." });
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var invoiceNo = root.TryGetProperty("invoiceNo", out var n) ? n.GetString() : null;
            if (string.IsNullOrWhiteSpace(invoiceNo) || !root.TryGetProperty("lines", out var lines) || lines.GetArrayLength() == 0)
                return (400, new { message = "Invoice number and lines are required." });
            var uuid = Guid.NewGuid().ToString("N")[..26].ToUpperInvariant();
            Documents[uuid] = body;
            return (200, new { uuid, status = "Valid", message = "Accepted." });
        }
        return (404, new { message = "Unknown path." });
    }

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5070/";
        using var listener = Start(prefix);
        Console.WriteLine($"E-invoice API stand-in on {prefix}  (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}
