/*
 * Renders an e-invoice print model as an A4 PDF in the temp folder and opens it in the shell's
 * default viewer. Open builds the whole document in one QuestPDF chain. The page holds the seller
 * details, the invoice header with an optional QR, an LHDN banner, the buyer box, the line table,
 * the totals and a sandbox note. Head and Total are small styling helpers used by the two tables.
 * Nothing is returned, and the generated file is left in the temp folder.
 */
using System.Diagnostics;
using System.IO;
using POS.Core.Models;
using POS.Printing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace DorneLor.Printing;

public static class TaxInvoicePdf
{
    public static void Open(EInvoicePrintModel doc)
    {
        // QuestPDF refuses to generate until a license type is set, so it is assigned here before
        // any document is built.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        // QR bytes are made only when the QR will be shown; otherwise an empty array is kept, and
        // the Image call that would use it is guarded by the same flag.
        var qr = doc.ShowQr ? QrImage.Png(doc.QrText, 8) : [];
        // The name combines the invoice number with the time to the second, e.g. invoice INV12 at
        // 14:30:05 gives tax-invoice-INV12-143005.pdf; two calls within the same second write to
        // the same path.
        var path = Path.Combine(
            Path.GetTempPath(),
            $"tax-invoice-{doc.InvoiceNo}-{DateTime.Now:HHmmss}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Segoe UI").FontColor("#111827"));
                page.Content().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1).Column(left =>
                        {
                            left.Item().Text(doc.SellerName).SemiBold().FontSize(16);
                            left.Item().PaddingTop(6).Text($"TIN: {doc.SellerTin}");
                            left.Item().Text($"BRN / NRIC: {doc.SellerBrn}");
                            left.Item().Text($"MSIC: {doc.SellerMsic}");
                            left.Item().Text($"Address: {doc.SellerAddress}");
                            left.Item().Text($"Tel: {doc.SellerPhone}");
                            if (!string.IsNullOrWhiteSpace(doc.SellerEmail))
                                left.Item().Text($"Email: {doc.SellerEmail}");
                        });

                        // The right column is fixed at 210 points, and the seller column takes the
                        // rest of the row width.
                        row.ConstantItem(210).AlignRight().Column(right =>
                        {
                            right.Item().AlignRight().Text("TAX INVOICE").SemiBold().FontSize(16).FontColor("#0F766E");
                            right.Item().AlignRight().Text(doc.Sandbox ? "Malaysia e-Invoice (Sandbox)" : "Malaysia e-Invoice (MyInvois)")
                                .FontSize(8).FontColor("#6B7280");
                            right.Item().AlignRight().PaddingTop(8).Text($"Invoice No: {doc.InvoiceNo}");
                            right.Item().AlignRight().Text($"Date: {doc.InvoiceDate:dd-MM-yyyy HH:mm}");
                            // The status text is green only for the exact string VALIDATED; any
                            // other label, including a different letter case, is red.
                            right.Item().AlignRight().Text($"LHDN Status: {doc.StatusLabel}")
                                .SemiBold()
                                .FontColor(doc.StatusLabel == "VALIDATED" ? "#0F766E" : "#B91C1C");
                            right.Item().AlignRight().Text($"UUID: {doc.Uuid}").FontSize(8);
                            if (doc.ShowQr)
                            {
                                // The QR image is scaled to 110 points wide and right-aligned
                                // under the header lines.
                                right.Item().AlignRight().PaddingTop(8).Width(110).Image(qr);
                                right.Item().AlignRight().Text(
                                        doc.Sandbox ? "Sandbox QR (local)" : "Scan to verify on MyInvois")
                                    .FontSize(7).FontColor("#6B7280");
                            }
                        });
                    });

                    // With an error and no QR, a red error box appears. With an error, a QR shown,
                    // sandbox on and a status other than VALIDATED, an orange not-accepted box
                    // appears. Every other case shows no banner, e.g. a sandbox invoice with a QR,
                    // an error and status VALIDATED.
                    if (!string.IsNullOrWhiteSpace(doc.ErrorMessage) && !doc.ShowQr)
                    {
                        col.Item().PaddingTop(10).Background("#FEF2F2").Padding(8)
                            .Text($"LHDN: {doc.ErrorMessage}")
                            .FontColor("#B91C1C");
                    }
                    else if (!string.IsNullOrWhiteSpace(doc.ErrorMessage) && doc.Sandbox && doc.StatusLabel != "VALIDATED")
                    {
                        col.Item().PaddingTop(10).Background("#FFF7ED").Padding(8)
                            .Text($"LHDN not accepted: {doc.ErrorMessage}")
                            .FontColor("#9A3412");
                    }

                    col.Item().PaddingTop(16).Background("#F3F4F6").Padding(8).Column(bill =>
                    {
                        bill.Item().Text("BILL TO (BUYER)").SemiBold().FontSize(8).FontColor("#6B7280");
                        bill.Item().Text(doc.BuyerName).SemiBold();
                        bill.Item().Text($"TIN: {doc.BuyerTin}");
                    });

                    // There are seven columns: six fixed widths plus the description, which takes
                    // the leftover width. The header titles and the cells written for each line
                    // must match this count and order.
                    col.Item().PaddingTop(12).Table(table =>
                    {
                        table.ColumnsDefinition(d =>
                        {
                            d.ConstantColumn(22);
                            d.RelativeColumn(3);
                            d.ConstantColumn(50);
                            d.ConstantColumn(70);
                            d.ConstantColumn(48);
                            d.ConstantColumn(60);
                            d.ConstantColumn(70);
                        });
                        table.Header(h =>
                        {
                            foreach (var title in new[] { "#", "Description", "Qty", "Unit Price", "Tax %", "Tax Amt", "Line Total" })
                                h.Cell().Element(Head).Text(title);
                        });
                        // QuestPDF fills the table cell by cell, left to right, so each line must
                        // write exactly seven cells or every later cell shifts.
                        foreach (var line in doc.Lines)
                        {
                            table.Cell().BorderBottom(0.4f).BorderColor("#E5E7EB").Padding(4).Text(line.No.ToString());
                            table.Cell().BorderBottom(0.4f).BorderColor("#E5E7EB").Padding(4).Text(line.Description);
                            // Qty and tax percent drop trailing zeros (2.50 prints as 2.5, 6.00 as
                            // 6), while money uses N2 with group separators in the current
                            // culture.
                            table.Cell().BorderBottom(0.4f).BorderColor("#E5E7EB").Padding(4).AlignRight().Text(line.Qty.ToString("0.##"));
                            table.Cell().BorderBottom(0.4f).BorderColor("#E5E7EB").Padding(4).AlignRight().Text(line.UnitPrice.ToString("N2"));
                            table.Cell().BorderBottom(0.4f).BorderColor("#E5E7EB").Padding(4).AlignRight().Text(line.TaxPercent.ToString("0.##"));
                            table.Cell().BorderBottom(0.4f).BorderColor("#E5E7EB").Padding(4).AlignRight().Text(line.TaxAmt.ToString("N2"));
                            table.Cell().BorderBottom(0.4f).BorderColor("#E5E7EB").Padding(4).AlignRight().Text(line.Total.ToString("N2"));
                        }
                    });

                    // The totals box is 240 points wide and right-aligned; the 90-point amount
                    // column leaves 150 points for the labels.
                    col.Item().PaddingTop(10).AlignRight().Width(240).Table(t =>
                    {
                        t.ColumnsDefinition(d =>
                        {
                            d.RelativeColumn();
                            d.ConstantColumn(90);
                        });
                        Total(t, "Subtotal (MYR)", doc.SubTotal);
                        Total(t, "Total Tax / SST (MYR)", doc.Tax);
                        // The payable row is written directly rather than through Total so it gets
                        // its own green background and bold text.
                        t.Cell().Background("#ECFDF5").Padding(5).Text("Total Payable (MYR)").SemiBold();
                        t.Cell().Background("#ECFDF5").Padding(5).AlignRight().Text(doc.GrandTotal.ToString("N2")).SemiBold();
                    });

                    if (doc.Sandbox)
                    {
                        col.Item().PaddingTop(12)
                            .Text("Sandbox: this PDF and QR are created locally. A real MyInvois UUID is used only when LHDN accepts the document.")
                            .FontSize(8).FontColor("#6B7280");
                    }
                });
            });
        }).GeneratePdf(path);

        // UseShellExecute lets the .pdf path open in its associated viewer instead of being
        // started as an executable.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Styles a header cell with a teal background and white semibold 8-point text, applied through
    /// Element(Head).
    /// </summary>
    static IContainer Head(IContainer c) =>
        c.Background("#0F766E").Padding(4).DefaultTextStyle(x => x.FontColor("#FFFFFF").SemiBold().FontSize(8));

    /// <summary>
    /// Adds one label/amount pair as two cells, filling exactly one row of the two-column totals
    /// table.
    /// </summary>
    static void Total(TableDescriptor t, string label, decimal amount)
    {
        t.Cell().Background("#F9FAFB").Padding(4).Text(label);
        t.Cell().Background("#F9FAFB").Padding(4).AlignRight().Text(amount.ToString("N2"));
    }
}
