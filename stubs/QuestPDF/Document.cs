// Stand-in for QuestPDF's Document (see Infrastructure.cs): pages, paging and the PDF / image output.
using System.Buffers.Binary;
using System.IO;
using System.IO.Hashing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = new();

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var doc = new Document();
        handler(doc);
        return doc;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    private static void CheckLicense()
    {
        if (Settings.License is null) throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");
    }

    /// <summary>One drawn page: its descriptor and the content blocks that fit on it.</summary>
    private sealed record Sheet(PageDescriptor Page, List<Element> Blocks);

    /// <summary>
    /// Content that is a column is split between its items, and a table item between its rows, the
    /// table header repeating on each page it continues on.
    /// </summary>
    private List<Sheet> Paginate(Canvas c)
    {
        var sheets = new List<Sheet>();
        foreach (var page in _pages)
        {
            c.PageStyle = page.Style;
            var width = page.Size_.Width - 2 * page.Margin_;
            var area = page.Size_.Height - 2 * page.Margin_ - page.HeaderSlot.Height(c, width) - page.FooterSlot.Height(c, width);
            var blocks = new List<(Element Block, Element? Header)>();
            if (page.ContentSlot.Child is ColumnDescriptor col)
                foreach (var item in col.Items)
                {
                    if (item.Child is TableDescriptor table)
                    {
                        var rows = table.Rows(out var header);
                        if (header is not null) blocks.Add((header, null));
                        blocks.AddRange(rows.Select(r => (r, header)));
                    }
                    else blocks.Add((item, null));
                }
            else if (page.ContentSlot.Child is not null) blocks.Add((page.ContentSlot, null));

            var current = new Sheet(page, new());
            float used = 0;
            foreach (var (block, header) in blocks)
            {
                var h = block.Height(c, width);
                if (used + h > area && current.Blocks.Count > 0)
                {
                    sheets.Add(current);
                    current = new Sheet(page, new());
                    used = 0;
                    if (header is not null)
                    {
                        current.Blocks.Add(header);
                        used += header.Height(c, width);
                    }
                }
                current.Blocks.Add(block);
                used += h;
            }
            sheets.Add(current);
        }
        return sheets;
    }

    private static void DrawSheet(Canvas c, Sheet sheet)
    {
        var p = sheet.Page;
        c.PageStyle = p.Style;
        var x = p.Margin_;
        var width = p.Size_.Width - 2 * p.Margin_;
        var y = p.Margin_;
        var hh = p.HeaderSlot.Height(c, width);
        p.HeaderSlot.Draw(c, x, y, width, hh);
        y += hh;
        foreach (var block in sheet.Blocks)
        {
            var bh = block.Height(c, width);
            block.Draw(c, x, y, width, bh);
            y += bh;
        }
        var fh = p.FooterSlot.Height(c, width);
        p.FooterSlot.Draw(c, x, p.Size_.Height - p.Margin_ - fh, width, fh);
    }

    public byte[] GeneratePdf()
    {
        CheckLicense();
        var measure = new PdfCanvas(null);
        var sheets = Paginate(measure);
        using var pdf = new PdfDocument();
        for (var i = 0; i < sheets.Count; i++)
        {
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(sheets[i].Page.Size_.Width);
            page.Height = XUnit.FromPoint(sheets[i].Page.Size_.Height);
            using var gfx = XGraphics.FromPdfPage(page);
            DrawSheet(new PdfCanvas(gfx) { PageNumber = i + 1, PageCount = sheets.Count }, sheets[i]);
        }
        using var ms = new MemoryStream();
        pdf.Save(ms);
        return ms.ToArray();
    }

    public void GeneratePdf(string path) => File.WriteAllBytes(path, GeneratePdf());

    /// <summary>One PNG per page. Drawing pages as images needs WPF, so Windows only.</summary>
    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings)
    {
        CheckLicense();
#if WINDOWS
        var sheets = Paginate(new PdfCanvas(null));
        return sheets.Select((s, i) => WpfCanvas.Render(s.Page.Size_, settings.RasterDpi, c =>
        {
            c.PageNumber = i + 1;
            c.PageCount = sheets.Count;
            DrawSheet(c, s);
        })).ToList();
#else
        throw new PlatformNotSupportedException("Page images are drawn with WPF, on Windows only.");
#endif
    }
}

/// <summary>Where elements measure and draw; text is measured with PDFsharp's fonts everywhere.</summary>
public abstract class Canvas
{
    private static readonly XGraphics Measure = CreateMeasure();
    internal int PageNumber { get; set; } = 1;
    internal int PageCount { get; set; } = 1;
    internal TextStyle PageStyle { get; set; } = new();

    private static XGraphics CreateMeasure()
    {
        FontFiles.Install();
        return XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
    }

    internal float FontSize(TextStyle s) => s.Size ?? 12;

    internal static XFont Font(TextStyle s) => new(s.Family ?? "Segoe UI", s.Size ?? 12, s.IsBold == true ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    internal float TextWidth(string text, TextStyle s) => (float)Measure.MeasureString(text, Font(s)).Width;

    /// <summary>Height over width of a PNG, read from its header.</summary>
    internal float ImageRatio(byte[] png)
    {
        if (png.Length < 24) return 1;
        int Read(int at) => (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
        var w = Read(16);
        return w == 0 ? 1 : Read(20) / (float)w;
    }

    internal static (byte R, byte G, byte B) Rgb(string? hex)
    {
        var h = (hex ?? "#000000").TrimStart('#');
        if (h.Length != 6) return (0, 0, 0);
        return (Convert.ToByte(h[..2], 16), Convert.ToByte(h[2..4], 16), Convert.ToByte(h[4..], 16));
    }

    internal abstract void Text(string text, TextStyle s, float x, float baseline);
    internal abstract void Rect(float x, float y, float w, float h, string color);
    internal abstract void Line(float x1, float y1, float x2, float y2, float width, string color);
    internal abstract void Image(byte[] png, float x, float y, float w, float h);
}

internal sealed class PdfCanvas(XGraphics? gfx) : Canvas
{
    private static XColor Color(string? hex)
    {
        var (r, g, b) = Rgb(hex);
        return XColor.FromArgb(r, g, b);
    }

    internal override void Text(string text, TextStyle s, float x, float baseline)
        => gfx?.DrawString(text, Font(s), new XSolidBrush(Color(s.Color)), x, baseline);

    internal override void Rect(float x, float y, float w, float h, string color) => gfx?.DrawRectangle(new XSolidBrush(Color(color)), x, y, w, h);

    internal override void Line(float x1, float y1, float x2, float y2, float width, string color)
        => gfx?.DrawLine(new XPen(Color(color), width), x1, y1, x2, y2);

    internal override void Image(byte[] png, float x, float y, float w, float h)
    {
        if (gfx is null) return;
        using var image = XImage.FromStream(new MemoryStream(Paletted(png)));
        gfx.DrawImage(image, x, y, w, h);
    }

    /// <summary>
    /// PDFsharp takes no greyscale PNG, so one of up to 8 bits (QRCoder's QR codes are 1-bit) gets
    /// the same pixels with a palette of as many grey levels.
    /// </summary>
    private static byte[] Paletted(byte[] png)
    {
        if (png.Length < 33 || png[25] != 0 || png[24] > 8) return png;
        var levels = 1 << png[24];
        var plte = new byte[8 + 3 * levels + 4];
        BinaryPrimitives.WriteInt32BigEndian(plte, 3 * levels);
        "PLTE"u8.CopyTo(plte.AsSpan(4));
        for (var i = 0; i < levels; i++)
            plte[8 + 3 * i] = plte[9 + 3 * i] = plte[10 + 3 * i] = (byte)(i * 255 / (levels - 1));
        BinaryPrimitives.WriteUInt32BigEndian(plte.AsSpan(plte.Length - 4), Crc32.HashToUInt32(plte.AsSpan(4, plte.Length - 8)));
        // Signature and IHDR (8 + 25 bytes), with colour type 3 and its checksum anew.
        var head = png[..33];
        head[25] = 3;
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(29), Crc32.HashToUInt32(head.AsSpan(12, 17)));
        return [.. head, .. plte, .. png[33..]];
    }
}

/// <summary>Finds TrueType files for PDFsharp: Segoe UI or Arial on Windows, DejaVu Sans elsewhere.</summary>
internal sealed class FontFiles : IFontResolver
{
    private static readonly object Gate = new();
    private static bool _installed;

    public static void Install()
    {
        lock (Gate)
        {
            if (_installed) return;
            if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = new FontFiles();
            _installed = true;
        }
    }

    private static string? Find(bool bold)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        var candidates = new[]
        {
            Path.Combine(windows, bold ? "segoeuib.ttf" : "segoeui.ttf"), Path.Combine(windows, bold ? "arialbd.ttf" : "arial.ttf"),
            bold ? "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
        };
        return candidates.FirstOrDefault(File.Exists)
               ?? (Directory.Exists("/usr/share/fonts") ? Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories).FirstOrDefault() : null);
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "bold" : "regular");

    public byte[]? GetFont(string faceName)
    {
        var file = Find(faceName == "bold") ?? Find(false);
        return file is null ? null : File.ReadAllBytes(file);
    }
}
