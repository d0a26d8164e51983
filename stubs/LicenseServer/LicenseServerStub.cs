// Stand-in for the licence server, which cannot be had. It answers every licence request
// (request, status, verify, password reset, payment) with a refusal, so no licence is ever issued.
// Start: dotnet run --project stubs/LicenseServer [prefix]   (default http://127.0.0.1:5090/)
using System.Net;
using System.Text;

namespace LicenseServer;

public static class LicenseServerStub
{
    public const string Refusal = """{"success":false,"status":"refused","message":"License refused by the stand-in license server."}""";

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
                var body = Encoding.UTF8.GetBytes(Refusal);
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5090/";
        using var listener = Start(prefix);
        Console.WriteLine($"License server stand-in refusing all requests on {prefix}  (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}
