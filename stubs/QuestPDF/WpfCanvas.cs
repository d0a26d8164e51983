// Stand-in for QuestPDF (see Infrastructure.cs): draws pages as PNG images with WPF, on Windows.
#if WINDOWS
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

internal sealed class WpfCanvas(DrawingContext dc) : Canvas
{
    public static byte[] Render(PageSize size, int dpi, Action<Canvas> draw)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, size.Width, size.Height));
            draw(new WpfCanvas(dc));
        }
        // Drawing is in points; scaled to WPF units (1/96 in), then rendered at the asked dpi.
        visual.Transform = new ScaleTransform(96.0 / 72, 96.0 / 72);
        var bmp = new RenderTargetBitmap((int)(size.Width * dpi / 72), (int)(size.Height * dpi / 72), dpi, dpi, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static Brush Brush(string? hex)
    {
        var (r, g, b) = Rgb(hex);
        return new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    internal override void Text(string text, TextStyle s, float x, float baseline)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(s.Family ?? "Segoe UI"), FontStyles.Normal, s.IsBold == true ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            FontSize(s), Brush(s.Color), 1.0);
        dc.DrawText(ft, new Point(x, baseline - ft.Baseline));
    }

    internal override void Rect(float x, float y, float w, float h, string color) => dc.DrawRectangle(Brush(color), null, new Rect(x, y, w, h));

    internal override void Line(float x1, float y1, float x2, float y2, float width, string color)
        => dc.DrawLine(new Pen(Brush(color), width), new Point(x1, y1), new Point(x2, y2));

    internal override void Image(byte[] png, float x, float y, float w, float h)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(png);
        img.EndInit();
        dc.DrawImage(img, new Rect(x, y, w, h));
    }
}
#endif
