/*
 * Activates a license on a counter PC by asking the shop's server POS over the LAN; in any other
 * mode it passes straight to the normal setup activation. Run is the entry point. In counter mode
 * it fills a blank name or mobile from the server's info endpoint, confirms and wipes local data
 * for a new shop, and posts an activate request to a list of candidate ports. It then writes the
 * returned key into the local configuration row. Replies are parsed leniently: the outermost
 * braces are extracted, properties are read case-insensitively, and regex and text-marker checks
 * cover bodies that are not clean JSON. Failures come back as LanReply or ServerLicenseInfo
 * objects that carry a user-facing message, not as exceptions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Core.Licensing;
using POS.Core.Models;
using POS.Data;
using POS.Data.Services;

namespace DorneLor.Ui;

public static class CounterLicenseActivate
{
    /// <summary>
    /// First port tried on the server. The candidate list is this port, then Config.ApiPort if it
    /// is valid and different, then 5000.
    /// </summary>
    public const int DefaultLanPort = 5050;
    /// <summary>
    /// Options passed to the payload serializer; the anonymous object's lowercase property names
    /// are written as declared.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Asks the server POS for its license name, mobile and location code, trying each reachable
    /// candidate port and returning the first successful reply. It proceeds only in counter mode
    /// with a server IP set. Every path returns an object: a failure carries a reason in Message.
    /// </summary>
    public static ServerLicenseInfo? TryFetchShopFromServer()
    {
        Session.RefreshSettings();
        if (Session.Config.SystemMode != POS.Core.Enums.SystemMode.CounterClient)
            return new ServerLicenseInfo { Success = false, Message = "Not counter mode." };

        var host = Session.Config.ServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(host))
            return new ServerLicenseInfo { Success = false, Message = "Server IP missing." };

        // Example: ApiPort 8080 gives 5050, 8080, 5000; ApiPort 5000 gives 5050, 5000; an
        // out-of-range ApiPort such as 0 gives 5050, 5000.
        var ports = new List<int> { CounterLicenseActivate.DefaultLanPort };
        if (Session.Config.ApiPort is >= 1 and <= 65535 && !ports.Contains(Session.Config.ApiPort))
            ports.Add(Session.Config.ApiPort);
        if (!ports.Contains(5000)) ports.Add(5000);

        foreach (var port in ports)
        {
            // A 2500 ms connect probe skips dead ports before the slower HTTP call. Both an
            // unreachable port and a failed reply move on to the next port.
            if (!ServerReachability.CanConnect(host, port, 2500)) continue;

            var info = GetLicenseInfo(host, port);
            if (info.Success) return info;
        }

        return new ServerLicenseInfo
        {
            Success = false,
            Message = "Cannot reach server or server license not active. Open DorneLor on server and Activate online first."
        };
    }

    /// <summary>
    /// Activates this PC's license and returns a ServiceResult whose message is meant for the user.
    /// Outside counter mode, name and mobile are required and the call goes straight to
    /// Setup.ActivateLicense; only that path honors confirmNewShopWipe to skip the shop-switch
    /// prompt.
    /// </summary>
    public static ServiceResult Run(string name, string mobile, bool confirmNewShopWipe = false)
    {
        Session.RefreshSettings();
        if (Session.Config.SystemMode != POS.Core.Enums.SystemMode.CounterClient)
        {
            if (string.IsNullOrWhiteSpace(name)) return ServiceResult.Fail("Enter customer name.");
            if (string.IsNullOrWhiteSpace(mobile)) return ServiceResult.Fail("Enter mobile number.");
            if (!confirmNewShopWipe && !ShopSwitchConfirm.ConfirmIfNeeded(mobile))
                return ServiceResult.Fail("Cancelled.");
            return Session.Setup.ActivateLicense(name, mobile);
        }

        // In counter mode, if either name or mobile is blank, both are replaced by the server's
        // values, even one that was typed.
        name = name.Trim();
        mobile = mobile.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(mobile))
        {
            var fromServer = TryFetchShopFromServer();
            if (fromServer is not { Success: true })
                return ServiceResult.Fail(fromServer?.Message ?? "Could not load shop info from server.");

            name = fromServer.Name?.Trim() ?? "";
            mobile = fromServer.Mobile?.Trim() ?? "";
        }

        // The mobile can still be blank here if the server's info reply had no string mobile.
        if (string.IsNullOrWhiteSpace(mobile))
            return ServiceResult.Fail("Server did not return license mobile.");

        // The shop-switch prompt runs before the wipe, so cancelling returns before
        // WipeForNewShopLicense is called.
        if (!ShopSwitchConfirm.ConfirmIfNeeded(mobile))
            return ServiceResult.Fail("Cancelled.");

        var wipePrefix = "";
        // The wipe runs before the LAN call. A non-empty wipe message is kept as a prefix for the
        // final success text and triggers a settings refresh.
        var wipe = Session.Setup.WipeForNewShopLicense(mobile);
        if (!wipe.Success) return wipe;
        if (wipe.Message.Length > 0)
        {
            wipePrefix = wipe.Message + " ";
            Session.RefreshSettings();
        }

        var remote = CallServerActivate(name, mobile);
        // Only a success reply with a key is saved; a success without a key is reported as a
        // failure below.
        if (remote.Success && !string.IsNullOrWhiteSpace(remote.Key))
        {
            // The same DeviceIdentity.Mac() value that PostActivate sends to the server is stored
            // with the license.
            var local = SaveLicenseLocally(name.Trim(), mobile.Trim(), DeviceIdentity.Mac(), remote);
            // The wipe prefix is added only when the local save succeeded; a failed save is
            // returned as it is.
            return local.Success && wipePrefix.Length > 0
                ? ServiceResult.Ok(wipePrefix + local.Message)
                : local;
        }

        var detail = remote.Message ?? "LAN activate failed.";
        if (remote.Success && string.IsNullOrWhiteSpace(remote.Key))
            detail = "Server responded but no license key. Activate license on the server PC first (online).";
        // Every LAN failure gets the same trailing hint about the ping marker and branch MAIN.
        return ServiceResult.Fail(detail + "\n\n(LAN is OK if ping shows DorneLor-LAN-v2. Fix server license / mobile / branch MAIN, then Activate again.)");
    }

    /// <summary>
    /// Parsed activate reply. TryParseJson fills every field, while Fail builds the message-only
    /// failure form.
    /// </summary>
    private sealed class LanReply
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Key { get; set; }
        public DateTime? ValidUntil { get; set; }
        public string? InvoiceCode { get; set; }
        public int? CounterId { get; set; }
        public string? CounterName { get; set; }
    }

    private static LanReply Fail(string message) => new() { Success = false, Message = message };

    /// <summary>
    /// Result of the info request; Run uses Name and Mobile to fill a blank name or mobile.
    /// </summary>
    public sealed class ServerLicenseInfo
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Name { get; set; }
        public string? Mobile { get; set; }
        public string? LocationCode { get; set; }
    }

    /// <summary>
    /// GETs the info endpoint and maps the reply to ServerLicenseInfo. A reply with no success
    /// property counts as success; a rejection needs a success property that is present and not
    /// literal true. Network, timeout and parse errors are caught and reported through the
    /// innermost exception message.
    /// </summary>
    private static ServerLicenseInfo GetLicenseInfo(string host, int port)
    {
        try
        {
            // The proxy is turned off so the request goes directly to the server IP; the same
            // setup is used for the activate POST.
            using var handler = new HttpClientHandler { UseProxy = false, Proxy = null };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            var url = $"http://{host}:{port}/api/license/counter/info";
            // ExtractJson drops any text around the outermost braces; null means the body had no
            // JSON object.
            var text = ExtractJson(client.GetStringAsync(url).GetAwaiter().GetResult());
            if (text == null)
                return new ServerLicenseInfo { Success = false, Message = "Invalid response from server." };

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (TryGetProp(root, "success", out var se) && se.ValueKind != JsonValueKind.True)
            {
                TryGetProp(root, "message", out var me);
                return new ServerLicenseInfo
                {
                    Success = false,
                    Message = me.ValueKind == JsonValueKind.String ? me.GetString() : "Server rejected info request."
                };
            }

            return new ServerLicenseInfo
            {
                Success = true,
                Name = GetStr(root, "name"),
                Mobile = GetStr(root, "mobile"),
                LocationCode = GetStr(root, "locationCode"),
                Message = GetStr(root, "message")
            };
        }
        catch (Exception ex)
        {
            return new ServerLicenseInfo { Success = false, Message = ex.GetBaseException().Message };
        }
    }

    /// <summary>
    /// Tries activation against each reachable candidate port. A success with a key returns at
    /// once. A failure with a message also returns at once, unless the message mentions the old
    /// program, in which case the next port is tried. Any other reply is remembered, so after the
    /// loop the last one is returned; if no port was reachable, the message lists the ports tried.
    /// </summary>
    private static LanReply CallServerActivate(string name, string mobile)
    {
        var cfg = Session.Config;
        var host = cfg.ServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(host))
            return Fail("Server IP missing. Admin → Configuration → Counter + server IP.");

        var ports = new List<int> { CounterLicenseActivate.DefaultLanPort };
        if (cfg.ApiPort is >= 1 and <= 65535 && !ports.Contains(cfg.ApiPort))
            ports.Add(cfg.ApiPort);
        if (!ports.Contains(5000)) ports.Add(5000);

        LanReply? lastFail = null;
        foreach (var port in ports)
        {
            if (!ServerReachability.CanConnect(host, port, 2500)) continue;

            var reply = PostActivate(host, port, name, mobile, cfg);
            if (reply.Success && !string.IsNullOrWhiteSpace(reply.Key)) return reply;
            lastFail = reply;
            if (!reply.Success && reply.Message is { Length: > 0 } &&
                !reply.Message.Contains("OLD program", StringComparison.OrdinalIgnoreCase))
                return reply;
        }

        return lastFail ?? Fail($"Cannot reach server POS at {host} (tried ports {string.Join(", ", ports)}). Open DorneLor on server PC.");
    }

    /// <summary>
    /// Sends one activate request to one host and port. The payload holds the trimmed mobile and
    /// name, the device MAC, the counter name, and the location code, which defaults to MAIN. A raw
    /// HTTP post with a 15-second limit goes first. If it yields no body, HttpClient is tried; if
    /// that also fails, a raw body returned together with an error is parsed as a last resort.
    /// </summary>
    private static LanReply PostActivate(string host, int port, string name, string mobile, POS.Core.Entities.AppConfiguration cfg)
    {
        var locCode = string.IsNullOrWhiteSpace(cfg.LicenseLocationCode) ? "MAIN" : cfg.LicenseLocationCode.Trim();
        var payload = JsonSerializer.Serialize(new
        {
            mobile = mobile.Trim(),
            mac = DeviceIdentity.Mac(),
            name = name.Trim(),
            counterName = cfg.CounterName,
            locationCode = locCode
        }, Json);

        var (webOk, webJson, webError) = LanRawHttp.PostJson(
            host, port, "/api/license/counter/activate", payload, 15000);

        if (webOk && !string.IsNullOrWhiteSpace(webJson))
            return ParseLanResponse(webJson, host, port);

        var httpReply = PostActivateHttpClient(host, port, payload);
        if (httpReply.Success || !string.IsNullOrWhiteSpace(httpReply.Key))
            return httpReply;

        if (!string.IsNullOrWhiteSpace(webJson))
            return ParseLanResponse(webJson, host, port);

        // When neither path produced a body, the raw client's error, or "No response", is reported
        // with the host and port.
        var err = webError ?? "No response";
        return Fail($"LAN ({host}:{port}): {err}");
    }

    /// <summary>
    /// Fallback POST through HttpClient with a 12-second timeout and no proxy. The body is read
    /// before the status check so a non-2xx reply can show up to 160 characters of it. Exceptions
    /// become failures carrying the innermost message.
    /// </summary>
    private static LanReply PostActivateHttpClient(string host, int port, string payload)
    {
        try
        {
            using var handler = new HttpClientHandler { UseProxy = false, Proxy = null };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
            var url = $"http://{host}:{port}/api/license/counter/activate";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            // The request is sent as HTTP/1.0 without an Expect: 100-continue header, so the body
            // travels with the headers and no handshake takes place.
            request.Version = new Version(1, 0);
            request.Headers.ExpectContinue = false;

            var response = client.SendAsync(request).GetAwaiter().GetResult();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                return Fail($"HTTP {(int)response.StatusCode}: {TrimForUi(text)}");

            return ParseLanResponse(text, host, port);
        }
        catch (Exception ex)
        {
            return Fail(ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Turns a raw reply body into a LanReply that is a failure unless the JSON has success true
    /// and a non-blank key. Checks run in this order: cloud-redirect markers, parsed JSON, the
    /// legacy server marker, then a generic empty or bad-response message.
    /// </summary>
    private static LanReply ParseLanResponse(string text, string host, int port)
    {
        // Text from the cloud license admin means the request never reached the LAN server.
        if (text.Contains("admin.lanrolor.example", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("is not the license admin", StringComparison.OrdinalIgnoreCase))
        {
            return Fail("Proxy sent LAN traffic to cloud. Disable proxy/VPN.");
        }

        var parsed = TryParseJson(text);
        if (parsed != null)
        {
            // This is the only branch that returns the parsed reply itself, keeping ValidUntil,
            // InvoiceCode and the counter fields.
            if (parsed.Success && !string.IsNullOrWhiteSpace(parsed.Key)) return parsed;
            if (!parsed.Success)
                return Fail(parsed.Message ?? "Server rejected activate. Same mobile + branch as server license (MAIN).");
            if (parsed.Success && string.IsNullOrWhiteSpace(parsed.Key))
                return Fail(parsed.Message ?? "Activate license on the server PC first (online).");
        }

        // A body with the older DorneLor-LAN marker but neither the v2 marker nor lanLicense gets
        // a fixed instruction message about updating the server build.
        if (text.Contains("DorneLor-LAN", StringComparison.OrdinalIgnoreCase) &&
            !text.Contains("DorneLor-LAN-v2", StringComparison.OrdinalIgnoreCase) &&
            !text.Contains("lanLicense", StringComparison.OrdinalIgnoreCase))
        {
            return Fail(
                $"Port {port} এ পুরনো DorneLor চলছে (DorneLor-LAN, v2 নয়). " +
                "Server PC: Task Manager → সব DorneLor বন্ধ → নতুন build → Server mode → Activate → POS একবার খুলুন। " +
                "তারপর browser: http://SERVER-IP:5050/api/lan/ping → DorneLor-LAN-v2 দেখতে হবে।");
        }

        // Empty bodies and non-JSON bodies get different messages; a non-JSON body is shown cut to
        // 160 characters by TrimForUi.
        return Fail(string.IsNullOrWhiteSpace(text)
            ? $"Empty response from {host}:{port}."
            : $"Bad response from {host}:{port}: {TrimForUi(text)}");
    }

    /// <summary>
    /// Case-insensitive property lookup that returns the first matching name, so "Success" and
    /// "success" both match. root must be a JSON object, since EnumerateObject throws otherwise;
    /// every caller here runs inside a try.
    /// </summary>
    private static bool TryGetProp(JsonElement root, string name, out JsonElement value)
    {
        foreach (var prop in root.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Regex fallback that pulls the first "message" string value out of the text and allows
    /// escaped quotes inside it. Regex.Unescape then turns sequences such as \n back into
    /// characters.
    /// </summary>
    private static string? TryExtractMessageString(string json)
    {
        var match = Regex.Match(json, "\"message\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        return Regex.Unescape(match.Groups[1].Value);
    }

    /// <summary>
    /// Builds a message for a failed reply that sent none. pending is checked before locked; if
    /// neither flag is true, a generic mobile and branch message is used.
    /// </summary>
    private static string InferFailureFromFlags(JsonElement root)
    {
        if (TryGetProp(root, "pending", out var p) && p.ValueKind == JsonValueKind.True)
            return "License pending. Admin must Approve on admin panel first.";
        if (TryGetProp(root, "locked", out var l) && l.ValueKind == JsonValueKind.True)
            return "License locked. Contact support.";

        return "Server rejected activate. Use the same mobile as the server PC license and branch MAIN.";
    }

    /// <summary>
    /// Prepares server text for a dialog: blank becomes empty, anything else is trimmed and cut to
    /// 160 characters plus an ellipsis, so a 200-character body shows its first 160.
    /// </summary>
    private static string TrimForUi(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        text = text.Trim();
        return text.Length <= 160 ? text : text[..160] + "…";
    }

    /// <summary>
    /// Returns the JSON object inside surrounding text. A trimmed string that is fully braced comes
    /// back as it is; otherwise the span from the first { to the last } is returned. Example: OK
    /// {"success":true} end yields {"success":true}; text with no { or with } only before it yields
    /// null.
    /// </summary>
    private static string? ExtractJson(string text)
    {
        text = text.Trim();
        if (text.StartsWith('{') && text.EndsWith('}')) return text;

        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        return start >= 0 && end > start ? text[start..(end + 1)] : null;
    }

    /// <summary>
    /// Parses a reply into a LanReply without throwing. success is true only for a literal JSON
    /// true, so a string "true" or a missing field means failure. null means either no braces were
    /// found, or parsing failed and the regex found no message.
    /// </summary>
    private static LanReply? TryParseJson(string text)
    {
        var json = ExtractJson(text);
        if (json == null) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var success = false;
            if (TryGetProp(root, "success", out var successEl))
                success = successEl.ValueKind == JsonValueKind.True;

            string? message = null;
            if (TryGetProp(root, "message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String)
                message = messageEl.GetString();
            // A blank or non-string message falls back to a regex scan of the raw JSON.
            if (string.IsNullOrWhiteSpace(message))
                message = TryExtractMessageString(json);

            string? key = null;
            // A numeric key keeps its raw digits as text; any other non-string kind leaves the key
            // null.
            if (TryGetProp(root, "key", out var keyEl))
                key = keyEl.ValueKind switch
                {
                    JsonValueKind.String => keyEl.GetString(),
                    JsonValueKind.Number => keyEl.GetRawText(),
                    JsonValueKind.Null => null,
                    _ => null
                };

            DateTime? validUntil = null;
            // validUntil accepts a string that DateTime.TryParse understands, or else an ISO
            // string through TryGetDateTime; only the date part is kept. A value of another kind
            // throws from TryGetDateTime and ends in the catch below.
            if (TryGetProp(root, "validUntil", out var untilEl) && untilEl.ValueKind != JsonValueKind.Null)
            {
                if (untilEl.ValueKind == JsonValueKind.String && DateTime.TryParse(untilEl.GetString(), out var dt))
                    validUntil = dt.Date;
                else if (untilEl.TryGetDateTime(out var dtv))
                    validUntil = dtv.Date;
            }

            string? invoiceCode = null;
            if (TryGetProp(root, "invoiceCode", out var invEl) && invEl.ValueKind == JsonValueKind.String)
                invoiceCode = invEl.GetString();

            string? counterName = null;
            if (TryGetProp(root, "counterName", out var cnEl) && cnEl.ValueKind == JsonValueKind.String)
                counterName = cnEl.GetString();

            int? counterId = null;
            // TryGetInt32 throws for a counterId that is not a number, which also ends in the
            // catch.
            if (TryGetProp(root, "counterId", out var cidEl) && cidEl.TryGetInt32(out var cid))
                counterId = cid;

            // When a failure carries no message at all, the text is built from the pending and
            // locked flags.
            if (!success && string.IsNullOrWhiteSpace(message))
                message = InferFailureFromFlags(root);

            return new LanReply
            {
                Success = success,
                Message = message,
                Key = key,
                ValidUntil = validUntil,
                InvoiceCode = invoiceCode,
                CounterId = counterId,
                CounterName = counterName
            };
        }
        catch
        {
            // Malformed JSON or a throwing accessor still gives a failure if the regex finds a
            // message; otherwise null lets ParseLanResponse fall through to its text-marker
            // checks.
            var msg = TryExtractMessageString(json);
            return msg != null ? new LanReply { Success = false, Message = msg } : null;
        }
    }

    /// <summary>
    /// Reads a property case-insensitively and returns null when it is absent or not a JSON string.
    /// </summary>
    private static string? GetStr(JsonElement root, string key) =>
        TryGetProp(root, key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static LanReply? TryCloudCounterActivate(string name, string mobile)
    {
        var mac = DeviceIdentity.Mac();
        var locationCode = Session.Config.LicenseLocationCode;

        var status = LicenseServerClient.Status(mobile.Trim(), mac);
        if (!status.Reached)
            return Fail(status.Message ?? "Cannot reach license admin. Publish LICENSE-ADMIN on admin.lanrolor.example.");
        if (string.Equals(status.Status, "pending", StringComparison.OrdinalIgnoreCase))
            return Fail("License pending. Admin must Approve on admin.lanrolor.example first.");
        if (string.IsNullOrWhiteSpace(status.Key))
            return Fail(status.Message ?? "No license key from admin. Approve shop on admin panel.");

        var verify = LicenseServerClient.Verify(
            mobile.Trim(), status.Key, mac, "Counter", locationCode, Session.Config.LicenseLocationName);
        if (!verify.Success)
            return Fail(verify.Message ?? "Counter not allowed (limit or branch). Check admin → Locations.");

        return new LanReply
        {
            Success = true,
            Key = verify.Key ?? status.Key,
            ValidUntil = verify.ValidUntil,
            Message = verify.Message ?? "Counter activated via license admin (cloud)."
        };
    }

    /// <summary>
    /// Writes the LAN-issued license into the first configuration row, and adds an audit entry, in
    /// one SaveChanges. The key falls back to any stored key, and validity defaults to 30 days from
    /// today when the server sent no date. Usage days are set to one and the cloud-blocked flag is
    /// cleared. Counter invoice settings are applied and session settings reloaded only after the
    /// save succeeds.
    /// </summary>
    private static ServiceResult SaveLicenseLocally(string name, string mobile, string mac, LanReply remote)
    {
        // A new context from the registered factory, disposed when the method ends.
        using var db = Session.Services.GetRequiredService<IDbContextFactory<PosDbContext>>().CreateDbContext();
        var cfg = db.Configurations.First();
        var today = remote.ValidUntil?.Date ?? DateTime.Today;

        cfg.LicenseName = name;
        cfg.LicenseMobile = mobile;
        cfg.LicenseKey = remote.Key ?? cfg.LicenseKey ?? "";
        cfg.LicenseActivatedOn = DateTime.Today;
        cfg.LicenseValidUntil = remote.ValidUntil?.Date ?? DateTime.Today.AddDays(30);
        cfg.LicenseUsageDays = 1;
        cfg.LicenseLastUsageDate = today;
        cfg.LicenseTrustedDate = today;
        // The last online check is stored in UTC, while the other dates use local time.
        cfg.LicenseLastOnlineCheck = DateTime.UtcNow;
        cfg.LicenseDeviceMac = mac;
        cfg.LicenseCloudBlocked = false;

        db.AuditLogs.Add(new POS.Core.Entities.AuditLog
        {
            Action = "Counter license",
            Module = "Admin",
            Details = $"Mobile {mobile} until {cfg.LicenseValidUntil:dd-MM-yyyy}"
        });

        try
        {
            db.SaveChanges();
        }
        catch (Exception ex)
        {
            // A save error is turned into a readable message and returned, not thrown.
            return ServiceResult.Fail(ExplainSaveError(ex));
        }

        Session.Setup.ApplyCounterInvoiceAfterActivate(remote.CounterName, remote.InvoiceCode);
        Session.RefreshSettings();

        var invoicePart = string.IsNullOrWhiteSpace(remote.InvoiceCode)
            ? ""
            : " Invoice code: " + remote.InvoiceCode + ".";
        // A server message replaces the default text; the invoice code, when present, is added in
        // either case.
        return ServiceResult.Ok((remote.Message ?? $"Counter activated until {cfg.LicenseValidUntil:dd-MM-yyyy}.") + invoicePart);
    }

    /// <summary>
    /// Walks to the innermost exception. A UNIQUE failure that mentions Users gets a login ID
    /// conflict message; any other error is shown with its raw text.
    /// </summary>
    private static string ExplainSaveError(Exception ex)
    {
        var inner = ex;
        while (inner.InnerException != null) inner = inner.InnerException;
        var msg = inner.Message;
        if (msg.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) &&
            msg.Contains("Users", StringComparison.OrdinalIgnoreCase))
        {
            return "Could not save license (login ID conflict). Update counter POS to latest build and Activate again.";
        }

        return "Could not save license on this PC: " + msg;
    }
}
