using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>
/// Malaysian e-invoicing: completed sales are queued and uploaded to the tax authority's API on
/// the configured schedule. POS_EINVOICE_URL points the client at the API (stubs/EInvoiceApi on
/// this machine by default).
/// </summary>
public sealed class EInvoiceService
{
    private const string GeneralPublicTin = "EI00000000010";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly IDbContextFactory<PosDbContext> _factory;

    public EInvoiceService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    public static string BaseUrl => (Environment.GetEnvironmentVariable("POS_EINVOICE_URL") ?? "http://127.0.0.1:5070").TrimEnd('/');

    public static readonly List<string> Countries = new() { "Bangladesh", "Malaysia" };

    public static readonly List<string> MsicChoices = new()
    {
        "00000 : Not applicable", "47111 : Retail sale in non-specialized stores with food predominating",
        "47190 : Other retail sale in non-specialized stores", "47721 : Retail sale of pharmaceutical and medical goods",
        "56101 : Restaurants and restaurant cum night clubs", "14101 : Manufacture of wearing apparel (tailoring)"
    };

    public static readonly List<string> StateChoices = new()
    {
        "01 : Johor", "02 : Kedah", "03 : Kelantan", "04 : Melaka", "05 : Negeri Sembilan", "06 : Pahang", "07 : Pulau Pinang",
        "08 : Perak", "09 : Perlis", "10 : Selangor", "11 : Terengganu", "12 : Sabah", "13 : Sarawak",
        "14 : Wilayah Persekutuan Kuala Lumpur", "15 : Wilayah Persekutuan Labuan", "16 : Wilayah Persekutuan Putrajaya"
    };

    public static readonly List<string> LhdnChoices = new() { "N/A : Not applicable", "022 : Others", "008 : E-commerce", "004 : Consolidated e-invoice" };

    public static bool IsMalaysia(string? country) => string.Equals(country?.Trim(), "Malaysia", StringComparison.OrdinalIgnoreCase);

    public static bool IsActive(AppConfiguration config) => config.EInvoiceEnabled && IsMalaysia(config.Country);

    /// <summary>The code before " : ".</summary>
    public static string CodeOnly(string choice) => choice.Split(" : ")[0].Trim();

    /// <summary>The choice whose code is the value; the value itself when none matches.</summary>
    public static string MatchChoice(List<string> choices, string? value)
        => choices.FirstOrDefault(x => CodeOnly(x) == value?.Trim()) ?? value ?? "";

    public static string MatchLhdnChoice(string? value) => string.IsNullOrWhiteSpace(value) ? LhdnChoices[0] : MatchChoice(LhdnChoices, value);

    public ServiceResult SaveSettings(EInvoiceSettings s)
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        var secret = string.IsNullOrWhiteSpace(s.ClientSecret) ? cfg.EinvoiceClientSecret : s.ClientSecret.Trim();
        if (s.Enabled)
        {
            if (!IsMalaysia(s.Country)) return ServiceResult.Fail("E-invoice is available for Malaysia only.");
            if (string.IsNullOrWhiteSpace(s.Tin)) return ServiceResult.Fail("Enter the seller TIN.");
            if (string.IsNullOrWhiteSpace(s.ClientId) || string.IsNullOrWhiteSpace(secret)) return ServiceResult.Fail("Enter the client id and secret.");
        }
        cfg.Country = s.Country;
        cfg.EInvoiceEnabled = s.Enabled;
        cfg.EinvoiceCompanyName = s.CompanyName;
        cfg.EinvoiceTin = s.Tin?.Trim();
        cfg.EinvoiceBrn = s.Brn;
        cfg.EinvoiceMsic = string.IsNullOrWhiteSpace(s.Msic) ? null : CodeOnly(s.Msic);
        cfg.EinvoiceAddress = s.Address;
        cfg.EinvoiceCity = s.City;
        cfg.EinvoiceState = string.IsNullOrWhiteSpace(s.State) ? null : CodeOnly(s.State);
        cfg.EinvoicePostcode = s.Postcode;
        cfg.EinvoicePhone = s.Phone;
        cfg.EinvoiceSstNo = s.SstNo;
        cfg.EinvoiceSstRegistered = s.SstRegistered;
        cfg.EinvoiceSstPercent = s.SstPercent;
        cfg.EinvoiceClientId = s.ClientId?.Trim();
        cfg.EinvoiceClientSecret = secret;
        cfg.EinvoiceSandbox = s.Sandbox;
        cfg.EinvoiceUploadFrequency = s.Frequency;
        db.SaveChanges();
        return ServiceResult.Ok("E-invoice settings saved.");
    }

    public ServiceResult TestConnection(string clientId, string secret, bool sandbox, string tin)
    {
        var token = Token(clientId, secret, tin);
        return token.Token is null ? ServiceResult.Fail(token.Error!) : ServiceResult.Ok($"Connected to the e-invoice {(sandbox ? "sandbox" : "live")} API.");
    }

    private static (string? Token, string? Error) Token(string? clientId, string? secret, string? tin)
    {
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = clientId ?? "", ["client_secret"] = secret ?? "", ["tin"] = tin ?? ""
            });
            var res = Http.PostAsync(BaseUrl + "/connect/token", form).GetAwaiter().GetResult();
            if (!res.IsSuccessStatusCode) return (null, $"Login refused by the e-invoice API (HTTP {(int)res.StatusCode}).");
            var body = res.Content.ReadFromJsonAsync<JsonElement>().GetAwaiter().GetResult();
            return (body.GetProperty("access_token").GetString(), null);
        }
        catch (Exception ex)
        {
            return (null, "Cannot reach the e-invoice API: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Queues a completed sale for upload when e-invoicing is on.</summary>
    public void EnqueueCompletedSale(int saleId)
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (!IsActive(cfg) || db.EInvoiceQueues.Any(x => x.SaleId == saleId)) return;
        db.EInvoiceQueues.Add(new EInvoiceQueue { SaleId = saleId, Status = EInvoiceStatus.Pending, CreatedAt = DateTime.Now });
        db.SaveChanges();
        if (cfg.EinvoiceUploadFrequency == EInvoiceUploadFrequency.RealTime) UploadNow();
    }

    /// <summary>Uploads every pending or failed invoice; a server that cannot be reached leaves them queued.</summary>
    public ServiceResult UploadNow()
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        if (!IsActive(cfg)) return ServiceResult.Fail("E-invoice is not enabled.");
        var queue = db.EInvoiceQueues.Where(x => x.Status == EInvoiceStatus.Pending || x.Status == EInvoiceStatus.Failed).ToList();
        cfg.EinvoiceLastRunAt = DateTime.Now;
        db.SaveChanges();
        if (queue.Count == 0) return ServiceResult.Ok("Nothing to upload.");
        var token = Token(cfg.EinvoiceClientId, cfg.EinvoiceClientSecret, cfg.EinvoiceTin);
        if (token.Token is null) return ServiceResult.Fail(token.Error!);

        int sent = 0, rejected = 0;
        foreach (var q in queue)
        {
            var doc = GetPrintModel(q.SaleId);
            if (doc is null) continue;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/documents") { Content = JsonContent.Create(doc, options: Json) };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
                var res = Http.Send(req);
                var body = res.Content.ReadFromJsonAsync<JsonElement>().GetAwaiter().GetResult();
                var accepted = res.IsSuccessStatusCode && body.TryGetProperty("uuid", out var uuid) && uuid.GetString() is { Length: > 0 };
                q.Status = accepted ? EInvoiceStatus.Uploaded : EInvoiceStatus.Rejected;
                q.Uuid = accepted ? body.GetProperty("uuid").GetString() : null;
                q.Message = body.TryGetProperty("message", out var m) ? m.GetString() : null;
                q.UploadedAt = accepted ? DateTime.Now : null;
                if (accepted) sent++; else rejected++;
            }
            catch (Exception ex)
            {
                q.Status = EInvoiceStatus.Failed;
                q.Message = ex.GetBaseException().Message;
            }
            db.SaveChanges();
        }
        return sent + rejected == 0
            ? ServiceResult.Fail("Upload failed: " + queue[0].Message)
            : ServiceResult.Ok($"Uploaded {sent}, rejected {rejected}.");
    }

    /// <summary>Uploads when the configured interval has passed since the last run.</summary>
    public void RunScheduleIfDue()
    {
        var cfg = new SetupService(_factory).GetConfiguration();
        if (!IsActive(cfg)) return;
        var last = cfg.EinvoiceLastRunAt ?? DateTime.MinValue;
        var due = cfg.EinvoiceUploadFrequency switch
        {
            EInvoiceUploadFrequency.RealTime => true,
            EInvoiceUploadFrequency.EveryFourHours => DateTime.Now >= last.AddHours(4),
            EInvoiceUploadFrequency.EndOfDay => last.Date < DateTime.Today && DateTime.Now.Hour >= 21 || last.Date < DateTime.Today.AddDays(-1),
            _ => DateTime.Now >= last.AddDays(7)
        };
        if (due) UploadNow();
    }

    public List<EInvoiceRow> List(DateTime? from, DateTime? to, EInvoiceStatus? status, string? search)
    {
        using var db = _factory.CreateDbContext();
        var q = from e in db.EInvoiceQueues.AsNoTracking()
                join s in db.Sales.Include(x => x.Customer) on e.SaleId equals s.SaleId
                select new { e, s };
        if (from is DateTime f) q = q.Where(x => x.s.SaleDate >= f.Date);
        if (to is DateTime t) q = q.Where(x => x.s.SaleDate < t.Date.AddDays(1));
        if (status is EInvoiceStatus st) q = q.Where(x => x.e.Status == st);
        var rows = q.OrderByDescending(x => x.s.SaleDate).ToList().Select(x => new EInvoiceRow
        {
            SaleId = x.s.SaleId, InvoiceNo = x.s.InvoiceNo, SaleDate = x.s.SaleDate, Buyer = x.s.Customer?.CustomerName ?? "General Public",
            GrandTotal = x.s.GrandTotal, Status = x.e.Status, Uuid = x.e.Uuid, UploadedAt = x.e.UploadedAt, Message = x.e.Message
        });
        if (!string.IsNullOrWhiteSpace(search))
            rows = rows.Where(x => x.InvoiceNo.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) || x.Buyer.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase));
        return rows.ToList();
    }

    public string ExportCsv(DateTime? from, DateTime? to, EInvoiceStatus? status, string? search)
        => Export(from, to, status, search, (fields) => Csv.Line(fields));

    /// <summary>Tab-separated text, which spreadsheet programs open as a sheet.</summary>
    public string ExportExcel(DateTime? from, DateTime? to, EInvoiceStatus? status, string? search)
        => Export(from, to, status, search, fields => string.Join('\t', fields.Select(x => x?.ToString()?.Replace('\t', ' '))) + "\r\n");

    private string Export(DateTime? from, DateTime? to, EInvoiceStatus? status, string? search, Func<object?[], string> line)
    {
        var sb = new StringBuilder(line(new object?[] { "Invoice", "Date", "Buyer", "Total", "Status", "UUID", "Uploaded", "Message" }));
        foreach (var r in List(from, to, status, search))
            sb.Append(line(new object?[] { r.InvoiceNo, r.SaleDate.ToString("yyyy-MM-dd HH:mm"), r.Buyer, r.GrandTotal, r.Status.ToString(), r.Uuid, r.UploadedAt?.ToString("yyyy-MM-dd HH:mm"), r.Message }));
        return sb.ToString();
    }

    /// <summary>The tax invoice of a sale: seller from the e-invoice settings, lines with SST when registered.</summary>
    public EInvoicePrintModel? GetPrintModel(int saleId)
    {
        using var db = _factory.CreateDbContext();
        var sale = db.Sales.AsNoTracking().Include(x => x.Customer).Include(x => x.Details).ThenInclude(x => x.Item).FirstOrDefault(x => x.SaleId == saleId);
        if (sale is null) return null;
        var cfg = db.Configurations.AsNoTracking().First();
        var company = db.Companies.AsNoTracking().First();
        var queue = db.EInvoiceQueues.AsNoTracking().FirstOrDefault(x => x.SaleId == saleId);
        var no = 0;
        var lines = sale.Details.Select(d =>
        {
            var pct = cfg.EinvoiceSstRegistered ? (d.Item.Sst > 0 ? d.Item.Sst : cfg.EinvoiceSstPercent) : 0;
            var tax = Math.Round(d.Amount * pct / 100m, 2);
            return new EInvoicePrintLine { No = ++no, Description = d.Item.ItemName, Qty = d.Qty, UnitPrice = d.SaleRate, TaxPercent = pct, TaxAmt = tax, Total = d.Amount + tax };
        }).ToList();
        return new EInvoicePrintModel
        {
            SellerName = cfg.EinvoiceCompanyName ?? company.ShopName, SellerTin = cfg.EinvoiceTin, SellerBrn = cfg.EinvoiceBrn, SellerMsic = cfg.EinvoiceMsic,
            SellerAddress = cfg.EinvoiceAddress ?? company.Address, SellerPhone = cfg.EinvoicePhone ?? company.Mobile, SellerEmail = company.Email,
            BuyerName = sale.Customer?.CustomerName ?? "General Public", BuyerTin = GeneralPublicTin,
            InvoiceNo = sale.InvoiceNo, InvoiceDate = sale.SaleDate, Lines = lines,
            SubTotal = lines.Sum(x => x.Total - x.TaxAmt), Tax = lines.Sum(x => x.TaxAmt), GrandTotal = lines.Sum(x => x.Total),
            Uuid = queue?.Uuid, QrText = queue?.Uuid is { } u ? $"{BaseUrl}/{u}/share" : null,
            StatusLabel = queue?.Status.ToString() ?? "Not queued", ErrorMessage = queue?.Status == EInvoiceStatus.Uploaded ? null : queue?.Message,
            Sandbox = cfg.EinvoiceSandbox
        };
    }
}
