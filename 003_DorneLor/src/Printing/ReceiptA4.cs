/*
 * Renders a receipt print job as an A4 document and rasterizes each page to PNG bytes at 144 DPI,
 * so the caller receives page images rather than a PDF file. Pages sets the page size, margins,
 * default font and a "Page X / Y" footer, then hands the body column to Content. Content stacks,
 * top to bottom, a shop banner, an invoice-number and party row, an optional delivery-date strip,
 * the line-item table, a totals block, an optional QR image and a closing line. HeaderCell, Cell
 * and Total share borders, padding and right alignment so that the numeric columns line up, and
 * blank job fields fall back to fixed default wording.
 */
using System.IO;
using POS.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace DorneLor.Printing;

/// <summary>A4 receipt / invoice / estimate / order as a PDF page.</summary>
public static class ReceiptA4
{
    public static List<byte[]> Pages(ReceiptPrintJob job)
    {
        // The license type is set on every call, before Document.Create, because QuestPDF needs it
        // before any generation.
        QuestPDF.Settings.License = LicenseType.Community;

        // GenerateImages yields one image per laid-out page, so a long item table that flows onto
        // further pages returns several entries, and ToList materializes them for the printer.
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(12, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontSize(10).FontColor("#111111").FontFamily("Segoe UI"));

                page.Content().Column(col => Content(col, job));

                // CurrentPageNumber and TotalPages are filled in by QuestPDF during layout, so the
                // footer shows the right totals even when the content spills onto extra pages.
                page.Footer().AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(x => x.FontSize(8).FontColor("#666666"));
                    t.Span("Page ");
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        }).GenerateImages(new ImageGenerationSettings
        {
            ImageFormat = ImageFormat.Png,
            RasterDpi = 144
        }).ToList();
    }

    static void Content(ColumnDescriptor col, ReceiptPrintJob job)
    {
        // A blank title becomes "Invoice", and any other title is trimmed. The same value labels
        // the number line below and appears uppercased in the banner.
        var title = string.IsNullOrWhiteSpace(job.DocTitle) ? "Invoice" : job.DocTitle.Trim();
        var party = string.IsNullOrWhiteSpace(job.PartyLabel) ? "Customer" : job.PartyLabel.Trim();
        var shopName = string.IsNullOrWhiteSpace(job.ShopName) ? "My shop" : job.ShopName.Trim();
        // Only non-blank parts are joined, and "Tel: " is added only when a mobile number exists,
        // so missing fields leave no stray separators or bare prefix. If all three are blank the
        // result is "", and the banner skips the contact line.
        var contact = string.Join("  ·  ", new[]
        {
            job.Address,
            string.IsNullOrWhiteSpace(job.Mobile) ? null : "Tel: " + job.Mobile,
            job.Email
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // Company banner
        col.Item()
            .Border(2)
            .Padding(10)
            .Column(banner =>
            {
                banner.Item().AlignCenter().Text(shopName).FontSize(18).Bold();
                if (contact.Length > 0)
                    banner.Item().AlignCenter().PaddingTop(3).Text(contact).FontSize(9)
                        .FontColor("#333333");
                banner.Item().AlignCenter().PaddingTop(8)
                    .Text(title.ToUpperInvariant()).FontSize(13).Bold();
            });

        col.Item().PaddingTop(10).Row(row =>
        {
            row.RelativeItem().Column(left =>
            {
                left.Item().Text(title + " No: " + job.InvoiceNo).SemiBold();
                // The date is written day first with a 12-hour clock and an AM/PM marker, so 14:05
                // prints as "02:05 PM".
                left.Item().Text($"Date: {job.SaleDate:dd-MM-yyyy hh:mm tt}");
            });
            row.RelativeItem().Column(right =>
            {
                if (!string.IsNullOrWhiteSpace(job.CustomerName))
                    right.Item().AlignRight().Text(party + ": " + job.CustomerName).SemiBold();
                // Payment method is gated by the same ShowSaleTotals flag that controls the
                // Discount, VAT, Paid and Due/Change rows further down.
                if (job.ShowSaleTotals && !string.IsNullOrWhiteSpace(job.PaymentMethod))
                    right.Item().AlignRight().Text("Payment: " + job.PaymentMethod);
            });
        });

        // Delivery date banner (orders)
        if (job.DeliveryDate is { } deliveryDate)
            col.Item().PaddingTop(6).AlignLeft()
                .Border(1.5f).Background("#FFF8D6")
                .PaddingVertical(4).PaddingHorizontal(8)
                .Text($"Delivery date: {deliveryDate:dd-MM-yyyy}").SemiBold();

        col.Item().PaddingTop(10).Table(table =>
        {
            table.ColumnsDefinition(def =>
            {
                // The "#", quantity, price and total columns are fixed widths in points (28 + 55 +
                // 80 + 90 = 253), and the name column takes all the remaining width.
                def.ConstantColumn(28);
                def.RelativeColumn(4);
                def.ConstantColumn(55);
                def.ConstantColumn(80);
                def.ConstantColumn(90);
            });

            // Table header cells repeat at the top of each page when the item rows break across
            // pages.
            table.Header(h =>
            {
                HeaderCell(h.Cell(), "#");
                HeaderCell(h.Cell(), "Name");
                HeaderCell(h.Cell(), "Qnty", right: true);
                HeaderCell(h.Cell(), "Price", right: true);
                HeaderCell(h.Cell(), "Total", right: true);
            });

            for (var i = 0; i < job.Lines.Count; i++)
            {
                var line = job.Lines[i];
                // Row numbers are 1-based. Quantity uses "0.##" to drop trailing zeros (2.50
                // becomes "2.5", 3 becomes "3"). N2 applies current-culture grouping with two
                // decimals (1234.5 becomes "1,234.50" under en-US).
                Cell(table.Cell(), (i + 1).ToString());
                Cell(table.Cell(), line.DisplayItemName());
                Cell(table.Cell(), line.Qty.ToString("0.##"), right: true);
                Cell(table.Cell(), line.Rate.ToString("N2"), right: true);
                Cell(table.Cell(), line.Amount.ToString("N2"), right: true);
            }
        });

        // The totals block is 240 points wide and right-aligned. Each value column is 110 points,
        // leaving 130 points for the label.
        col.Item().PaddingTop(10).AlignRight().Width(240).Column(totals =>
        {
            Total(totals, "Sub Total", job.SubTotal);
            if (job.ShowSaleTotals)
            {
                Total(totals, "Discount", job.Discount);
                Total(totals, "VAT", job.Vat);
            }
            totals.Item().PaddingTop(3).BorderTop(1.5f).PaddingTop(3)
                .Row(r =>
                {
                    r.RelativeItem().Text("TOTAL").FontSize(12).Bold();
                    r.ConstantItem(110).AlignRight().Text(job.GrandTotal.ToString("N2"))
                        .FontSize(12).Bold();
                });

            if (job.ShowSaleTotals)
            {
                Total(totals, "Paid", job.Paid);
                // A positive Due shows "Due". Otherwise the row shows "Change", so when both are
                // zero it reads "Change 0.00".
                Total(totals, job.Due > 0 ? "Due" : "Change", job.Due > 0 ? job.Due : job.Change);
            }
        });

        // The QR image comes back as base64 PNG text. A blank result means no QR is drawn;
        // otherwise the text is decoded to raw bytes for Image.
        var qrB64 = POS.Printing.EscPosReceipt.QrPngBase64(job);
        if (!string.IsNullOrWhiteSpace(qrB64))
        {
            var qr = Convert.FromBase64String(qrB64);
            col.Item().AlignCenter().PaddingTop(14).Width(72).Height(72)
                .Image(qr);
        }

        // Unlike the other fallbacks, ThankYou is used untrimmed when it is not blank.
        var thanks = string.IsNullOrWhiteSpace(job.ThankYou) ? "Thank you" : job.ThankYou;
        col.Item().AlignCenter().PaddingTop(8).Text(thanks).SemiBold();
    }

    static void HeaderCell(IContainer cell, string text, bool right = false)
    {
        var styled = cell.Border(1).BorderColor("#BDBDBD").Background("#F3F3F3")
            .Padding(5);

        // AlignRight wraps the styled container, and the text goes into whichever container
        // results, so alignment applies inside the border and padding.
        var aligned = right ? styled.AlignRight() : styled;
        aligned.Text(text).FontSize(9).SemiBold();
    }

    static void Cell(IContainer cell, string text, bool right = false)
    {
        var styled = cell.Border(1).BorderColor("#D6D6D6").Padding(5);
        var aligned = right ? styled.AlignRight() : styled;
        aligned.Text(text).FontSize(9);
    }

    /// <summary>
    /// Each call adds one label/value row with the value right-aligned in a 110-point slot,
    /// matching the TOTAL row's width.
    /// </summary>
    static void Total(ColumnDescriptor col, string label, decimal value)
    {
        col.Item().Row(r =>
        {
            r.RelativeItem().Text(label);
            r.ConstantItem(110).AlignRight().Text(value.ToString("N2"));
        });
    }
}
