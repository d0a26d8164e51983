/*
 * Prints PNG page images as one Windows print job, with each image filling its own A4 FixedPage.
 * The printer name is first resolved through ReceiptPrint.ResolvePrinterName, and a blank result
 * throws. When RawPrinter.UsesFolder is set, each page is written as a .png file instead and
 * nothing reaches a print queue.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace DorneLor.Printing;

/// <summary>Prints A4 page images (PNG) through the Windows print queue; see RawPrinter for the folder stand-in.</summary>
public static class A4Print
{
    public static BitmapImage ToBitmap(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap no longer depends on the
        // MemoryStream. Freeze then lets it be used from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }

    public static void Image(byte[] png, string docName) => Pages(new List<byte[]> { png }, docName, null);

    public static void Test(string? printerName) =>
        Pages(new List<byte[]> { TailorA4.TestPng(Session.Company.ShopName) }, "A4 test", printerName);

    public static void Pages(List<byte[]> pages, string docName, string? printerName)
    {
        var name = ReceiptPrint.ResolvePrinterName(printerName);
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("No Windows printer found. Set a printer in Printer Setup.");
        if (RawPrinter.UsesFolder)
        {
            foreach (var page in pages) RawPrinter.ToFolder(name, page, ".png");
            return;
        }

        // A4 at 96 dpi: 793.7 x 1122.5 device-independent units.
        var size = new Size(793.7, 1122.5);
        var doc = new FixedDocument();
        // Tells the printing system the sheet size. Each image element is given the full page
        // width and height.
        doc.DocumentPaginator.PageSize = size;
        foreach (var png in pages)
        {
            var page = new FixedPage { Width = size.Width, Height = size.Height };
            page.Children.Add(new Image { Source = ToBitmap(png), Width = size.Width, Height = size.Height });
            doc.Pages.Add(new PageContent { Child = page });
        }
        // Setting PrintQueue means PrintDocument prints straight to the named printer, without
        // showing the dialog.
        var dialog = new PrintDialog { PrintQueue = new LocalPrintServer().GetPrintQueue(name) };
        dialog.PrintDocument(doc.DocumentPaginator, docName);
    }
}
