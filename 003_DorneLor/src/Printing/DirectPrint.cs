using System.Drawing.Printing;

namespace DorneLor.Printing;

public static class DirectPrint
{
    /// <summary>Printers installed in Windows; the folder stand-in (see RawPrinter) shows as one printer.</summary>
    public static List<string> InstalledPrinters()
    {
        if (RawPrinter.UsesFolder)
            return new List<string> { "Folder printer" };
        return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
    }
}
