/*
 * Chooses where and how a receipt is printed, based on the active printer rows from Session.Admin.
 * Print branches on paper size. For 210 mm paper, the job is rendered to A4 page images and passed
 * to A4Print. Otherwise a Windows printer name is resolved, the paper width is normalized to 58 or
 * 80, and the ESC/POS bytes are sent raw. PrintRaw sends caller-built bytes through the same name
 * resolution. A missing printer or a failed send is raised as InvalidOperationException.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Printing;

namespace DorneLor.Printing;

/// <summary>Configured receipt printer + silent ESC/POS output.</summary>
public static class ReceiptPrint
{
    /// <summary>
    /// Reads AutoPrint from the active printer with the lowest PrinterId, and gives false when no
    /// printer is active.
    /// </summary>
    public static bool AutoPrintEnabled() =>
        Session.Admin.Printers().Where(x => x.IsActive).OrderBy(x => x.PrinterId).Select(x => x.AutoPrint).FirstOrDefault();

    /// <summary>Preferred printer, else configured Printer row, else first installed printer.</summary>
    public static string ResolvePrinterName(string? preferred = null)
    {
        // The preferred name wins only if it matches an installed printer case-insensitively, and
        // it is returned exactly as passed.
        var installed = DirectPrint.InstalledPrinters();
        if (!string.IsNullOrWhiteSpace(preferred) &&
            installed.Any(x => x.Equals(preferred, StringComparison.OrdinalIgnoreCase)))
            return preferred!;

        var configured = Session.Admin.Printers().FirstOrDefault(x => x.IsActive);
        if (configured is not null &&
            installed.Any(x => x.Equals(configured.PrinterName, StringComparison.OrdinalIgnoreCase)))
            return configured.PrinterName;

        // Returns "" when no printers are installed at all, which callers treat as "no printer
        // found".
        return installed.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Gives 58 only when the active printer is set to 58 mm. Any other size, or no active printer,
    /// gives 80.
    /// </summary>
    public static int PaperMm() =>
        Session.Admin.Printers().FirstOrDefault(x => x.IsActive)?.PaperSize == PaperSizeMm.Mm58
            ? 58
            : 80;

    /// <summary>True when the configured printer is A4 (210mm paper).</summary>
    public static bool IsA4() =>
        Session.Admin.Printers().FirstOrDefault(x => x.IsActive) is { } printer && printer.PaperSize == PaperSizeMm.Mm210;

    public static void Print(ReceiptPrintJob job)
    {
        if (IsA4())
        {
            // The A4 path passes job.PrinterName through unresolved and uses the same "Invoice"
            // title fallback as ReceiptA4.
            A4Print.Pages(ReceiptA4.Pages(job), string.IsNullOrWhiteSpace(job.DocTitle) ? "Invoice" : job.DocTitle, job.PrinterName);
            return;
        }

        var printerName = ResolvePrinterName(job.PrinterName);
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException(
                "No Windows printer found. Set a USB POS printer in Printer Setup.");

        // The resolved name is written back into the job, so the caller's job object is changed.
        job.PrinterName = printerName;
        // Any width other than 58 or 80, such as an unset 0, is replaced by the configured width.
        if (job.PaperMm is not (58 or 80))
            job.PaperMm = PaperMm();

        if (!RawPrinter.Send(printerName, EscPosReceipt.Build(job)))
            throw new InvalidOperationException(
                $"Could not print to '{printerName}'.");
    }

    public static void PrintRaw(byte[] data, string? printerName = null)
    {
        var name = ResolvePrinterName(printerName);
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException(
                "No Windows printer found. Set a USB POS printer in Printer Setup.");

        if (!RawPrinter.Send(name, data))
            throw new InvalidOperationException(
                $"Could not print to '{name}'.");
    }

    /// <summary>
    /// Goes through Print, so an A4-configured printer produces an A4 test page, and a single
    /// zero-priced line keeps the totals at 0.00.
    /// </summary>
    public static void Test(string? printerName = null) =>
        Print(new ReceiptPrintJob
        {
            PrinterName = printerName,
            PaperMm = PaperMm(),
            ShopName = Session.Company.ShopName,
            InvoiceNo = "TEST",
            SaleDate = DateTime.Now,
            ThankYou = "Test print",
            Lines = [new ReceiptPrintLine { ItemName = "Test item", Qty = 1, Rate = 0, Amount = 0 }]
        });
}
