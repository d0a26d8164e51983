using System.IO;
using System.Runtime.InteropServices;

namespace DorneLor.Printing;

/// <summary>
/// Sends ESC/POS bytes to a printer as one RAW spooler job (winspool). The printer is a device:
/// when the POS_PRINTER_DIR setting names a folder, or off Windows, this stand-in writes each job
/// there as a .bin file instead of printing.
/// </summary>
public static class RawPrinter
{
    public static string? OutputFolder => Environment.GetEnvironmentVariable("POS_PRINTER_DIR");

    /// <summary>True when jobs go to the folder stand-in instead of the spooler.</summary>
    internal static bool UsesFolder => !string.IsNullOrWhiteSpace(OutputFolder) || !OperatingSystem.IsWindows();

    public static bool Send(string printerName, byte[] data)
    {
        if (UsesFolder)
            return ToFolder(printerName, data, ".bin");
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero)) return false;
        try
        {
            var doc = new DocInfo1 { DocName = "DorneLor receipt", DataType = "RAW" };
            if (!StartDocPrinter(handle, 1, ref doc)) return false;
            var ok = StartPagePrinter(handle) && WritePrinter(handle, data, data.Length, out var written) && written == data.Length;
            EndPagePrinter(handle);
            EndDocPrinter(handle);
            return ok;
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>The folder stand-in: one file per job, named by printer and time.</summary>
    internal static bool ToFolder(string printerName, byte[] data, string extension)
    {
        var dir = string.IsNullOrWhiteSpace(OutputFolder) ? Path.Combine(Path.GetTempPath(), "pos-printer") : OutputFolder;
        Directory.CreateDirectory(dir);
        var safe = string.Concat(printerName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        File.WriteAllBytes(Path.Combine(dir, $"{safe}-{DateTime.Now:yyyyMMddHHmmssfff}{extension}"), data);
        return true;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(IntPtr handle, int level, ref DocInfo1 doc);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);
}
