/*
 * Renders a tailor order as one A4 page and returns it as PNG bytes through QuestPDF. The page is
 * either a customer invoice or a workshop cutting slip, and a separate test page exists for
 * checking the printer. Each public entry point hands a column-building delegate to Render. Render
 * fixes the page size, margin and default text style, then returns only the first rasterised page,
 * so any content that overflows onto a second page is not in the result. Both layouts read shop
 * details from Session.Company and are built from the shared helpers at the bottom: banner, rules,
 * key-value rows, table cells and signature lines.
 */
using System;
using System.Linq;
using POS.Core.Entities;
using POS.Core.Models;
using POS.Printing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Container = QuestPDF.Infrastructure.IContainer;
using Unit = QuestPDF.Infrastructure.Unit;

namespace DorneLor.Printing
{
    public static class TailorA4
    {
        /// <summary>
        /// The cutting flag only chooses the layout. True gives the workshop slip and false gives
        /// the customer invoice, and both go through the same Render call.
        /// </summary>
        public static byte[] Png(TailorOrderDetail order, bool cutting) =>
            Render(c => { if (cutting) Cutting(c, order); else Customer(c, order); });

        /// <summary>
        /// Prints the given shop name, a label and the local clock time, which is enough to check
        /// A4 output without needing an order.
        /// </summary>
        public static byte[] TestPng(string shopName) =>
            Render(c =>
            {
                c.Item().AlignCenter().Text(shopName).SemiBold().FontSize(18);
                c.Item().PaddingTop(8).AlignCenter().Text("A4 test print").FontSize(12);
                c.Item().AlignCenter().Text(DateTime.Now.ToString("dd-MM-yyyy HH:mm")).FontSize(10);
            });

        // ── Document ─────────────────────────────────────────────────────────

        private static byte[] Render(Action<ColumnDescriptor> content)
        {
            // The license type is set on every render, before Document.Create, because QuestPDF
            // needs it set before it generates anything.
            QuestPDF.Settings.License = LicenseType.Community;
            var doc = Document.Create(d =>
                d.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(12, Unit.Millimetre);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Segoe UI").FontColor("#111111"));
                    page.Content().Column(content);
                }));
            // GenerateImages yields one image per page and First keeps page one. At 144 DPI an A4
            // page (about 8.27 × 11.69 in) comes out near 1191 × 1684 pixels.
            return doc.GenerateImages(new ImageGenerationSettings
            {
                ImageFormat = ImageFormat.Png,
                RasterDpi = 144
            }).First();
        }

        // ── Customer invoice ─────────────────────────────────────────────────

        static void Customer(ColumnDescriptor col, TailorOrderDetail o)
        {
            var shop = Session.Company;
            // The receipt job is used here only as input for the QR image drawn near the bottom.
            var job = TailorSlipPrint.CustomerJob(o);
            Header(col, shop, "INVOICE");

            col.Item().PaddingTop(10).Text($"Invoice: {o.OrderNo}").SemiBold();
            col.Item().Text($"Date: {o.CreatedAt:dd-MM-yyyy}");
            // If the customer name is blank, the customer line is left out entirely rather than
            // printed empty.
            if (!string.IsNullOrWhiteSpace(o.CustomerName))
                col.Item().Text("Customer: " + o.CustomerName);

            // Delivery date highlight
            col.Item().PaddingTop(6)
                .AlignLeft()
                .Border(1.5f)
                .Background("#FFF8D6")
                .PaddingVertical(4).PaddingHorizontal(8)
                .Text($"Delivery date: {o.DeliveryDate?.ToString("dd-MM-yyyy") ?? "—"}")
                .SemiBold();

            Rule(col);

            // Items
            col.Item().Table(table =>
            {
                // The item column takes whatever width is left after the three fixed numeric
                // columns of 50, 70 and 70 points.
                table.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(3);
                    c.ConstantColumn(50);
                    c.ConstantColumn(70);
                    c.ConstantColumn(70);
                });
                table.Header(h =>
                {
                    h.Cell().Text("Item").SemiBold();
                    h.Cell().AlignRight().Text("Qty").SemiBold();
                    h.Cell().AlignRight().Text("Rate").SemiBold();
                    h.Cell().AlignRight().Text("Amt").SemiBold();
                });
                // The table always has exactly one body row, built from the order itself. A blank
                // category falls back to the word "Item".
                table.Cell().Text(string.IsNullOrWhiteSpace(o.CategoryName) ? "Item" : o.CategoryName);
                // Qty is shown as at least 1, so 0 or a negative value prints as 1. Amt still
                // shows o.Total as stored; it is not recomputed from quantity times rate.
                table.Cell().AlignRight().Text(Math.Max(1, o.Qty).ToString());
                table.Cell().AlignRight().Text(o.UnitPrice.ToString("N2"));
                table.Cell().AlignRight().Text(o.Total.ToString("N2"));
            });

            Rule(col);
            // The discount row prints fixed text, so Sub Total and TOTAL always show the same
            // o.Total value.
            Totals(col, "Sub Total", o.Total.ToString("N2"));
            Totals(col, "Discount", "0.00");
            Totals(col, "TOTAL", o.Total.ToString("N2"), bold: true);

            // If no QR data comes back, Qr returns early, and the thank-you line still prints.
            Qr(col, job);
            col.Item().PaddingTop(8).AlignCenter()
                .Text(string.IsNullOrWhiteSpace(shop.ThankYouMessage) ? "Thank You!" : shop.ThankYouMessage)
                .SemiBold();
        }

        // ── Cutting slip ─────────────────────────────────────────────────────

        static void Cutting(ColumnDescriptor col, TailorOrderDetail o)
        {
            var shop = Session.Company;
            Header(col, shop, "TAILOR CUTTING SLIP");

            // Order | Customer
            col.Item().PaddingTop(8).Row(row =>
            {
                // The two boxes get equal relative widths and are separated by the 8-point
                // ConstantItem spacer that follows.
                row.RelativeItem(1).Border(1).Padding(8).Column(box =>
                {
                    box.Item().BorderBottom(1).PaddingBottom(3).Text("ORDER").SemiBold().FontSize(9);
                    Kv(box, "Order No", o.OrderNo);
                    Kv(box, "Order date", o.CreatedAt.ToString("dd-MMM-yyyy"));
                    Kv(box, "Garment", Blank(o.CategoryName));
                    Kv(box, "Qty", $"{Math.Max(1, o.Qty)} pcs");
                    box.Item().PaddingTop(6)
                        .Border(1.5f).Background("#FFF8D6").Padding(6)
                        .Text($"Delivery date: {o.DeliveryDate?.ToString("dd-MMM-yyyy") ?? "—"}")
                        .SemiBold();
                });
                row.ConstantItem(8);
                row.RelativeItem(1).Border(1).Padding(8).Column(box =>
                {
                    box.Item().BorderBottom(1).PaddingBottom(3).Text("CUSTOMER").SemiBold().FontSize(9);
                    Kv(box, "Name", Blank(o.CustomerName));
                    Kv(box, "Mobile", Blank(o.Mobile));
                    Kv(box, "Address", Blank(o.Address));
                });
            });

            // Measurements
            Section(col, "MEASUREMENT");
            // When there are no measurements, a bordered placeholder box is drawn instead of an
            // empty table.
            if (o.Measurements.Count == 0)
                col.Item().Border(1).Padding(8).Text("No measurements saved.");
            else
            {
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(c => { c.RelativeColumn(); c.RelativeColumn(); c.RelativeColumn(); c.RelativeColumn(); });
                    HeaderCell(table, "Field");
                    HeaderCell(table, "Value");
                    HeaderCell(table, "Field");
                    HeaderCell(table, "Value");

                    // Measurements are laid out two per row across four columns. With 5 entries,
                    // the rows are (0,1), (2,3), then (4, blank).
                    for (var i = 0; i < o.Measurements.Count; i += 2)
                    {
                        var left = o.Measurements[i];
                        Cell(table, left.Name);
                        Cell(table, Display(left.Value));
                        if (i + 1 < o.Measurements.Count)
                        {
                            var right = o.Measurements[i + 1];
                            Cell(table, right.Name);
                            Cell(table, Display(right.Value));
                        }
                        else
                        {
                            // The two empty cells keep each row at four cells. QuestPDF fills
                            // cells in order, so without them the following cells would shift out
                            // of line.
                            Cell(table, "");
                            Cell(table, "");
                        }
                    }
                });
            }

            // Options
            Section(col, "EXTRA OPTIONS");
            if (o.Options.Count == 0)
                col.Item().Border(1).Padding(8).Text("None");
            else
            {
                col.Item().Column(list =>
                {
                    // Options use the same pairing. For an odd count, the last row's right side is
                    // null and prints as empty text.
                    for (var i = 0; i < o.Options.Count; i += 2)
                    {
                        var left = o.Options[i];
                        var right = i + 1 < o.Options.Count ? o.Options[i + 1] : null;
                        list.Item().Row(row =>
                        {
                            row.RelativeItem(1).Text(OptionLine(left));
                            row.RelativeItem(1).Text(right == null ? "" : OptionLine(right!));
                        });
                    }
                });
            }

            // Notes
            Section(col, "CUTTING NOTES");
            // MinHeight keeps room for handwriting even when there are no notes. Blank notes print
            // as a single space rather than no text.
            col.Item().MinHeight(42).Border(1).Padding(8)
                .Text(string.IsNullOrWhiteSpace(o.Notes) ? " " : o.Notes.Trim());

            // Fabric / sign
            Section(col, "FABRIC / CUTTING");
            col.Item().Border(1).Padding(8).Column(box =>
            {
                // Underscore runs are blank lines for the workshop to fill in by hand.
                Kv(box, "Fabric", "______________________________");
                Kv(box, "Color", "______________________________");
                Kv(box, "Fabric ref", "______________________________");
            });
            // Each Sign call adds an equal-width column whose top border serves as the signature
            // line.
            col.Item().PaddingTop(28).Row(row =>
            {
                Sign(row, "Cutting by");
                Sign(row, "Cutting date");
                Sign(row, "Checked by");
            });

            col.Item().PaddingTop(14).BorderTop(1.5f).BorderColor("#111")
                .PaddingTop(8).AlignCenter()
                .Text($"CUTTING COPY  ·  A4  ·  {o.OrderNo}").SemiBold().FontSize(9);
        }

        // ── Building blocks ──────────────────────────────────────────────────

        static void Header(ColumnDescriptor col, Company shop, string title)
        {
            // A blank shop name falls back to "My shop".
            var shopName = string.IsNullOrWhiteSpace(shop.ShopName) ? "My shop" : shop.ShopName.Trim();
            // Address and "Tel: " plus mobile are joined with a dot separator, and blank parts are
            // filtered out first. If both are blank, the result is empty and the address line is
            // skipped.
            var addr = string.Join("  ·  ", new[]
            {
                shop.Address,
                string.IsNullOrWhiteSpace(shop.Mobile) ? null : "Tel: " + shop.Mobile
            }.Where(x => !string.IsNullOrWhiteSpace(x)));

            col.Item().Border(2).Padding(10).Column(banner =>
            {
                banner.Item().AlignCenter().Text(shopName).Bold().FontSize(18);
                if (!string.IsNullOrWhiteSpace(addr))
                    banner.Item().PaddingTop(3).AlignCenter().Text(addr).FontSize(9).FontColor("#333333");
                banner.Item().PaddingTop(8).AlignCenter().Text(title).Bold().FontSize(13);
            });
        }

        static void Qr(ColumnDescriptor col, ReceiptPrintJob job)
        {
            // The QR PNG arrives as base64 and is decoded here. A blank string means no image is
            // drawn.
            var b64 = EscPosReceipt.QrPngBase64(job);
            if (string.IsNullOrWhiteSpace(b64)) return;
            // The image is fixed at 72 × 72 points and centred.
            col.Item().PaddingTop(12).AlignCenter()
                .Width(72).Height(72)
                .Image(System.Convert.FromBase64String(b64));
        }

        static void Rule(ColumnDescriptor col) =>
            col.Item().PaddingVertical(8).LineHorizontal(1).LineColor("#111111");

        static void Totals(ColumnDescriptor col, string label, string value, bool bold = false)
        {
            col.Item().Row(row =>
            {
                // The label takes the flexible width and the value sits in an 80-point
                // right-aligned slot. Bold is applied to both text spans.
                var l = row.RelativeItem(1).Text(label);
                var v = row.ConstantItem(80).AlignRight().Text(value);
                if (bold) { l.SemiBold(); v.SemiBold(); }
            });
        }

        static void Section(ColumnDescriptor col, string title)
        {
            col.Item().PaddingTop(12).BorderBottom(1).PaddingBottom(3)
                .Text(title).SemiBold().FontSize(10);
        }

        static void Kv(ColumnDescriptor box, string key, string value)
        {
            box.Item().Row(row =>
            {
                // The fixed 78-point key column keeps values aligned across every Kv row in a box.
                row.ConstantItem(78).Text(key).FontSize(9).FontColor("#444444").SemiBold();
                row.RelativeItem().Text(value).FontSize(9).SemiBold();
            });
        }

        static void HeaderCell(TableDescriptor table, string text)
        {
            table.Cell().Border(1).Background("#F3F3F3").Padding(5)
                .Text(text).SemiBold().FontSize(9);
        }

        static void Cell(TableDescriptor table, string text)
        {
            table.Cell().Border(1).Padding(5).Text(text).FontSize(9);
        }

        static void Sign(RowDescriptor row, string label)
        {
            row.RelativeItem().PaddingHorizontal(8).BorderTop(1).PaddingTop(6)
                .AlignCenter().Text(label).SemiBold().FontSize(9);
        }

        static string OptionLine(TailorOptionRow opt)
        {
            // Builds a checkbox-style marker plus the name, with any trimmed note added after a
            // dash. For example, selected option "Pocket" with note " left " becomes "[x] Pocket —
            // left".
            var line = (opt.Selected ? "[x] " : "[ ] ") + opt.Name;
            if (!string.IsNullOrWhiteSpace(opt.Note)) line += " — " + opt.Note.Trim();
            return line;
        }

        /// <summary>
        /// A blank or whitespace value becomes an em dash, so an empty table cell still shows a
        /// mark; any other value is trimmed.
        /// </summary>
        static string Display(string value) =>
            string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

        /// <summary>
        /// Same rule as Display, used for key-value rows: blank becomes an em dash, otherwise the
        /// value is trimmed.
        /// </summary>
        static string Blank(string value) =>
            string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }
}
