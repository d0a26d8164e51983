/*
 * Wraps the licence server's JSON endpoints in blocking calls. Each operation posts an anonymous
 * object to /api/license/{op} and reads back an ApiResult, while payment details come from a GET.
 * Every call blocks on async HttpClient methods through GetAwaiter().GetResult() and shares one
 * HttpClient with a 20-second timeout. Failures do not escape: Post turns them into an ApiResult
 * with Reached false, and PaymentInfoOrNull turns them into null.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace POS.Data.Services;

/// <summary>
/// Client of the licence server. POS_LICENSE_URL points it at the server; by default it is this
/// machine (stubs/LicenseServer, which refuses every request).
/// </summary>
public static class LicenseServerClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, matching the lower-case keys
    /// of the posted bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// The environment variable is read on every call, so a change takes effect on the next
    /// request. The trailing slash is trimmed so the joined paths do not get a double slash.
    /// </summary>
    public static string BaseUrl => (Environment.GetEnvironmentVariable("POS_LICENSE_URL") ?? "http://127.0.0.1:5090").TrimEnd('/');

    public sealed class ApiResult
    {
        /// <summary>False when no answer came from the server at all.</summary>
        public bool Reached { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public string? Status { get; set; }
        public string? Key { get; set; }
        public DateTime? ValidUntil { get; set; }
        public bool OnlineSync { get; set; }
    }

    public sealed class PaymentInfo
    {
        public string? BkashNumber { get; set; }
        public string? Note { get; set; }
        public int MonthFee { get; set; }
        public int YearFee { get; set; }
        public string? QrPngBase64 { get; set; }
    }

    public static ApiResult Request(string name, string mobile, string mac, string locationCode)
        => Post("request", new { name, mobile, mac, locationCode });

    public static ApiResult Status(string mobile, string mac) => Post("status", new { mobile, mac });

    public static ApiResult Verify(string mobile, string key, string mac, string kind, string? locationCode, string? locationName)
        => Post("verify", new { mobile, key, mac, kind, locationCode, locationName });

    public static ApiResult PasswordReset(string mobile, string mac, string action)
        => Post("password-reset", new { mobile, mac, action });

    public static PaymentInfo? PaymentInfoOrNull()
    {
        try
        {
            return Http.GetFromJsonAsync<PaymentInfo>(BaseUrl + "/api/license/payment-info", Json).GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Null when the server gave no answer.</summary>
    public static ApiResult? SubmitPayment(string mobile, string trxId, string sender, string mac, string period, decimal amount)
    {
        var r = Post("payment", new { mobile, trxId, sender, mac, period, amount });
        // Any answer from the server is passed on, accepted or not. Only a Reached false result
        // becomes null.
        return r.Reached ? r : null;
    }

    private static ApiResult Post(string op, object body)
    {
        try
        {
            var res = Http.PostAsJsonAsync($"{BaseUrl}/api/license/{op}", body, Json).GetAwaiter().GetResult();
            // If the body reads as JSON null, the method returns a new result whose message
            // carries the status code, for example "HTTP 502".
            var result = res.Content.ReadFromJsonAsync<ApiResult>(Json).GetAwaiter().GetResult() ?? new ApiResult { Message = $"HTTP {(int)res.StatusCode}" };
            result.Reached = true;
            // A non-2xx status forces Success to false even if the body said otherwise. Reached
            // stays true because the server did answer.
            if (!res.IsSuccessStatusCode) result.Success = false;
            return result;
        }
        catch (Exception ex)
        {
            return new ApiResult { Reached = false, Message = "Cannot reach the license server: " + ex.GetBaseException().Message };
        }
    }
}
