/*
 * Tests of the role-based menu and of the printed outputs: the ESC/POS receipt and tailor slip,
 * and the tax-invoice PDF of an uploaded e-invoice. The menu test points the static Session at its
 * TestDb's services, so Session state carries over between tests in the same process. The class
 * belongs to the "POS_EINVOICE_URL" xUnit collection, so it does not run in parallel with other
 * classes in that collection; this matters because the PDF test sets that process-wide environment
 * variable to a local stub.
 */
using System.Text;
using DorneLor;
using DorneLor.Printing;
using EInvoiceApi;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Core.Nav;
using POS.Data.Services;
using POS.Printing;
using Xunit;

namespace POS.Tests;

[Collection("POS_EINVOICE_URL")]
public class PrintingAndMenuTests
{
    [Fact]
    public void The_menu_follows_the_shop_type_and_each_user_sees_only_its_pages()
    {
        using var t = new TestDb();
        Session.Services = t.Services;
        var setup = t.Get<SetupService>();
        // Saves a first-time setup for the given shop type, reloads Session's settings from it,
        // and returns the slugs of the menu built from those settings.
        List<string> Slugs(BusinessType type)
        {
            setup.SaveInitialConfiguration(type, StockMode.Allowed, SystemMode.SingleCounter, null, "Front", null, null);
            Session.RefreshSettings();
            return MenuCatalog.Build(Session.MenuCatalogOptions()).Select(x => x.Slug).ToList();
        }

        var tailor = Slugs(BusinessType.TailorShop);
        Assert.Contains("tailor-order", tailor);
        // The tailor shop gets its order page but not the pharmacy, sync or e-invoice pages.
        Assert.DoesNotContain("expiry", tailor);
        Assert.DoesNotContain("cloud-sync", tailor);
        Assert.DoesNotContain("e-invoice", tailor);
        var pharmacy = Slugs(BusinessType.MedicineShop);
        Assert.Contains("expiry", pharmacy);
        Assert.Contains("generic", pharmacy);
        Assert.DoesNotContain("tailor-order", pharmacy);

        // With no user signed in, even the sale page is refused.
        Session.CurrentUser = null;
        Assert.False(Session.CanAccessMenu("sale"));
        Session.CurrentUser = setup.GetOwner();
        Assert.True(Session.CanAccessMenu("audit"));
        // A blank slug is refused even for the owner, who can open any real page.
        Assert.False(Session.CanAccessMenu(" "));
        // This user is granted only the "sale" page.
        var staff = t.Get<AdminService>().SaveUser(new User { UserName = "017", FullName = "Cashier", IsActive = true }, "pw", new[] { "sale" }).Id;
        Session.CurrentUser = setup.ActiveUsers().Single(x => x.UserId == staff);
        // " SALE " matches the granted "sale", so slugs are compared trimmed and without regard to
        // case.
        Assert.True(Session.CanAccessMenu(" SALE "));
        Assert.False(Session.CanAccessMenu("purchase"));
        // Module checks follow the same grants: the sale module is allowed and the admin module is
        // not.
        Assert.True(Session.CanAccessModule("SALE"));
        Assert.False(Session.CanAccessModule("ADMIN"));
    }

    [Fact]
    public void A_saved_two_line_sale_prints_names_totals_qr_and_cut()
    {
        using var t = new TestDb();
        var a = t.AddItem("Paracetamol 500mg tablet strip", 30, 50, 10);
        var b = t.AddItem("Saline", 20, 30, 10);
        var sales = t.Get<SaleService>();
        // TwoLines totals 2 × 50 + 1 × 30 = 130, paid 200, giving change of 70.
        var r = sales.Checkout(SaleServiceTests.TwoLines(a, b));
        var sale = sales.GetSale(r.Id)!;
        var job = new ReceiptPrintJob
        {
            PaperMm = 58, ShopName = "Green Pharmacy", InvoiceNo = sale.InvoiceNo, SaleDate = sale.SaleDate,
            SubTotal = sale.SubTotal, Discount = sale.Discount, Vat = sale.Vat, GrandTotal = sale.GrandTotal, Paid = sale.Paid, Change = sale.ChangeAmount,
            Lines = sale.Details.Select(x => new ReceiptPrintLine { ItemName = x.Item!.ItemName, Qty = x.Qty, Rate = x.SaleRate, Amount = x.Amount }).ToList()
        };

        var bytes = EscPosReceipt.Build(job);
        var text = Encoding.UTF8.GetString(bytes);
        // At 58 mm the item row fills the 32 columns: the name column is 11 wide, so the long
        // name wraps onto further rows.
        Assert.Contains("\nParacetamol    2   50.00  100.00\n", text);
        // The second row of the wrapped name carries on with a leading space and is cut to the
        // column width.
        Assert.Contains("\n 500mg tabl", text);
        Assert.Contains("Saline", text);
        Assert.Matches(@"TOTAL +130\.00", text);
        Assert.Matches(@"Change +70\.00", text);
        // The bytes expected in the receipt are the QR payload with its length + 3 in the fourth
        // byte, so the test follows the payload's length.
        var payload = Encoding.UTF8.GetBytes(EscPosReceipt.QrText(job));
        var store = new byte[] { 0x1D, 0x28, 0x6B, (byte)(payload.Length + 3), 0x00, 0x31, 0x50, 0x30 }.Concat(payload).ToArray();
        Assert.True(bytes.AsSpan().IndexOf(store) > 0);
        Assert.Contains(sale.InvoiceNo, EscPosReceipt.QrText(job));
        // The last four bytes of the receipt must be exactly this sequence, so nothing may be
        // written after it.
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x41, 0x18 }, bytes[^4..]);
    }

    [Fact]
    public void A_tailor_slip_shows_money_on_the_customer_copy_and_all_options_on_the_cutting_copy()
    {
        using var t = new TestDb();
        var tailor = t.Get<TailorService>();
        var cat = tailor.SaveCategory(0, "Panjabi", 700, true).Id;
        // The category gets one measurement field and two options.
        tailor.SaveSetup(new TailorCategoryDto
        {
            TailorCategoryId = cat, Price = 700,
            Fields = { new TailorFieldRow { Name = "Length" } },
            Options = { new TailorOptionRow { Name = "Collar" }, new TailorOptionRow { Name = "Pocket" } }
        });
        var setup = tailor.GetCategory(cat)!;
        setup.Fields[0].Value = "42";
        // Only the second option, Pocket, is selected.
        setup.Options[1].Selected = true;
        // Due is 1 × 700 − 300 advance = 400.
        var order = new TailorOrder { CustomerId = TailorEInvoiceSyncTests.AddCustomer(t, "Rahim"), TailorCategoryId = cat, Qty = 1, UnitPrice = 700, Advance = 300 };
        var detail = tailor.GetOrder(tailor.SaveOrder(order, setup.Fields, setup.Options).Id)!;
        var shop = t.Get<SetupService>().GetCompany();

        var customer = Encoding.UTF8.GetString(EscPosTailor.Build(shop, detail, cutting: false));
        Assert.Contains(detail.OrderNo, customer);
        Assert.Contains("Rahim", customer);
        Assert.Matches(@"Due +Tk 400\.00", customer);
        Assert.Matches(@"Length +42", customer);
        Assert.Contains("[x] Pocket", customer);
        // The customer copy lists only the selected option.
        Assert.DoesNotContain("Collar", customer);

        var cutting = Encoding.UTF8.GetString(EscPosTailor.Build(shop, detail, cutting: true));
        // The cutting copy lists every option, unselected ones as "[ ]", and leaves out the money
        // lines.
        Assert.Contains("[ ] Collar", cutting);
        Assert.DoesNotContain("Advance", cutting);
    }

    [Fact]
    public void The_tax_invoice_pdf_of_an_uploaded_sale_has_its_page_text_and_qr_image()
    {
        using var t = new TestDb();
        var port = TestDb.FreePort();
        // Sends the e-invoice calls to the local stub started below.
        Environment.SetEnvironmentVariable("POS_EINVOICE_URL", $"http://127.0.0.1:{port}");
        var einvoice = t.Get<EInvoiceService>();
        einvoice.SaveSettings(new EInvoiceSettings { Country = "Malaysia", Enabled = true, Tin = "C123", ClientId = "id", ClientSecret = "secret", Sandbox = true });
        var item = t.AddItem("Kopi", 2, 5, 100);
        var sale = t.Get<SaleService>().Checkout(new SaleRequest { PaymentMethod = PaymentMethod.Cash, Paid = 10, Lines = { new SaleLineRequest { ItemId = item, Qty = 2, SaleRate = 5, Amount = 10 } } });
        // The stub runs only while the upload is made.
        using (EInvoiceApiStub.Start($"http://127.0.0.1:{port}/"))
            Assert.Equal("Uploaded 1, rejected 0.", einvoice.UploadNow().Message);
        var model = einvoice.GetPrintModel(sale.Id)!;
        Assert.True(model.ShowQr);
        // A random suffix makes the temp file name unique, so the search below finds only this
        // run's PDF.
        model.InvoiceNo += "-" + Guid.NewGuid().ToString("N")[..6];

        // Open writes the file and then hands it to the desktop's PDF viewer, which a build
        // machine may not have.
        try { TaxInvoicePdf.Open(model); }
        catch (System.ComponentModel.Win32Exception) { }

        var path = Assert.Single(Directory.GetFiles(Path.GetTempPath(), $"tax-invoice-{model.InvoiceNo}-*.pdf"));
        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Assert.Equal(1, pdf.PageCount);
        // The page's content stream is read as Latin-1 so its text operators can be searched as a
        // string.
        var content = Encoding.Latin1.GetString(pdf.Pages[0].Contents.CreateSingleContent().Stream.UnfilteredValue);
        Assert.Contains(model.InvoiceNo, content);
        Assert.Contains("Kopi", content);
        // Each XObject entry is a reference to a dictionary; one with subtype /Image is the QR
        // picture.
        var images = pdf.Pages[0].Resources.Elements.GetDictionary("/XObject")!.Elements.Values
            .Select(x => ((PdfReference)x!).Value as PdfDictionary);
        Assert.Contains(images, x => x!.Elements.GetName("/Subtype") == "/Image");
        File.Delete(path);
    }
}
