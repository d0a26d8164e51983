// Stand-in for QuestPDF's fluent API (see Infrastructure.cs): element tree and descriptors.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>A box that measures its height for a width and draws itself.</summary>
public abstract class Element
{
    internal abstract float Height(Canvas c, float width);

    /// <summary>The width it needs, at most max; boxes that fill take all of it.</summary>
    internal virtual float NaturalWidth(Canvas c, float max) => max;

    internal abstract void Draw(Canvas c, float x, float y, float width, float height);
}

/// <summary>An element that wraps one child, which the next fluent call puts in.</summary>
public class Slot : Element, IContainer
{
    public Element? Child { get; set; }
    internal override float Height(Canvas c, float width) => Child?.Height(c, width) ?? 0;
    internal override float NaturalWidth(Canvas c, float max) => Child?.NaturalWidth(c, max) ?? 0;
    internal override void Draw(Canvas c, float x, float y, float width, float height) => Child?.Draw(c, x, y, width, height);
}

internal sealed class PaddingBox(float l, float t, float r, float b) : Slot
{
    internal override float Height(Canvas c, float w) => t + b + base.Height(c, Math.Max(0, w - l - r));
    internal override float NaturalWidth(Canvas c, float max) => l + r + base.NaturalWidth(c, Math.Max(0, max - l - r));
    internal override void Draw(Canvas c, float x, float y, float w, float h) => base.Draw(c, x + l, y + t, Math.Max(0, w - l - r), Math.Max(0, h - t - b));
}

internal sealed class BorderBox(float l, float t, float r, float b) : Slot
{
    public string Color = "#000000";
    internal override void Draw(Canvas c, float x, float y, float w, float h)
    {
        base.Draw(c, x, y, w, h);
        if (t > 0) c.Line(x, y, x + w, y, t, Color);
        if (b > 0) c.Line(x, y + h, x + w, y + h, b, Color);
        if (l > 0) c.Line(x, y, x, y + h, l, Color);
        if (r > 0) c.Line(x + w, y, x + w, y + h, r, Color);
    }
}

internal sealed class BackgroundBox(string color) : Slot
{
    internal override void Draw(Canvas c, float x, float y, float w, float h)
    {
        c.Rect(x, y, w, h, color);
        base.Draw(c, x, y, w, h);
    }
}

internal sealed class AlignBox(int where) : Slot
{
    internal override float NaturalWidth(Canvas c, float max) => max;
    internal override void Draw(Canvas c, float x, float y, float w, float h)
    {
        var nw = Math.Min(w, base.NaturalWidth(c, w));
        base.Draw(c, x + (w - nw) * where / 2f, y, nw, h);
    }
}

internal sealed class SizeBox(float? width, float? height, float minHeight) : Slot
{
    internal override float Height(Canvas c, float w) => height ?? Math.Max(minHeight, base.Height(c, Math.Min(w, width ?? w)));
    internal override float NaturalWidth(Canvas c, float max) => width is float fw ? Math.Min(fw, max) : base.NaturalWidth(c, max);
    internal override void Draw(Canvas c, float x, float y, float w, float h) => base.Draw(c, x, y, Math.Min(w, width ?? w), h);
}

/// <summary>Gives its content a text style to fall back to.</summary>
internal sealed class StyleBox(TextStyle style) : Slot
{
    private T With<T>(Canvas c, Func<T> inner)
    {
        var saved = c.PageStyle;
        c.PageStyle = style.Over(saved);
        try { return inner(); }
        finally { c.PageStyle = saved; }
    }
    internal override float Height(Canvas c, float w) => With(c, () => base.Height(c, w));
    internal override float NaturalWidth(Canvas c, float max) => With(c, () => base.NaturalWidth(c, max));
    internal override void Draw(Canvas c, float x, float y, float w, float h) => With(c, () => { base.Draw(c, x, y, w, h); return 0; });
}

internal sealed class LineBox(float thickness) : Element
{
    public string Color = "#000000";
    internal override float Height(Canvas c, float w) => thickness;
    internal override void Draw(Canvas c, float x, float y, float w, float h) => c.Line(x, y + thickness / 2, x + w, y + thickness / 2, thickness, Color);
}

internal sealed class ImageBox(byte[] png) : Element
{
    private float Ratio(Canvas c) => c.ImageRatio(png);
    internal override float Height(Canvas c, float w) => png.Length == 0 ? 0 : w * Ratio(c);
    internal override void Draw(Canvas c, float x, float y, float w, float h)
    {
        if (png.Length == 0) return;
        var dw = Math.Min(w, h / Ratio(c));
        c.Image(png, x + (w - dw) / 2, y, dw, dw * Ratio(c));
    }
}

public sealed class ColumnDescriptor : Element
{
    internal readonly List<Slot> Items = new();
    public IContainer Item()
    {
        var s = new Slot();
        Items.Add(s);
        return s;
    }
    internal override float Height(Canvas c, float w) => Items.Sum(x => x.Height(c, w));
    internal override float NaturalWidth(Canvas c, float max) => Items.Count == 0 ? 0 : Items.Max(x => x.NaturalWidth(c, max));
    internal override void Draw(Canvas c, float x, float y, float w, float h)
    {
        foreach (var item in Items)
        {
            var ih = item.Height(c, w);
            item.Draw(c, x, y, w, ih);
            y += ih;
        }
    }
}

public sealed class RowDescriptor : Element
{
    private readonly List<(Slot Slot, float? Constant, float Relative)> _items = new();
    public IContainer RelativeItem(float size = 1) => Add(null, size);
    public IContainer ConstantItem(float size) => Add(size, 0);
    private IContainer Add(float? constant, float relative)
    {
        var s = new Slot();
        _items.Add((s, constant, relative));
        return s;
    }
    private float[] Widths(float w)
    {
        var fixedW = _items.Sum(x => x.Constant ?? 0);
        var rel = _items.Sum(x => x.Relative);
        return _items.Select(x => x.Constant ?? (rel == 0 ? 0 : Math.Max(0, w - fixedW) * x.Relative / rel)).ToArray();
    }
    internal override float Height(Canvas c, float w)
    {
        var ws = Widths(w);
        return _items.Count == 0 ? 0 : _items.Select((x, i) => x.Slot.Height(c, ws[i])).Max();
    }
    internal override void Draw(Canvas c, float x, float y, float w, float h)
    {
        var ws = Widths(w);
        for (var i = 0; i < _items.Count; i++)
        {
            _items[i].Slot.Draw(c, x, y, ws[i], h);
            x += ws[i];
        }
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<(float? Constant, float Relative)> Columns = new();
    public void RelativeColumn(float size = 1) => Columns.Add((null, size));
    public void ConstantColumn(float size) => Columns.Add((size, 0));
}

public sealed class TableCellDescriptor
{
    internal readonly List<Slot> Cells = new();
    public IContainer Cell()
    {
        var s = new Slot();
        Cells.Add(s);
        return s;
    }
}

public sealed class TableDescriptor : Element
{
    private readonly TableColumnsDefinitionDescriptor _columns = new();
    private readonly TableCellDescriptor _header = new();
    private readonly TableCellDescriptor _body = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(_columns);
    public void Header(Action<TableCellDescriptor> handler) => handler(_header);
    public IContainer Cell() => _body.Cell();

    private float[] Widths(float w)
    {
        var fixedW = _columns.Columns.Sum(x => x.Constant ?? 0);
        var rel = _columns.Columns.Sum(x => x.Relative);
        return _columns.Columns.Select(x => x.Constant ?? (rel == 0 ? 0 : Math.Max(0, w - fixedW) * x.Relative / rel)).ToArray();
    }

    /// <summary>The header row (if any) and then each body row, as separate blocks for paging.</summary>
    internal List<Element> Rows(out Element? header)
    {
        var n = Math.Max(1, _columns.Columns.Count);
        header = _header.Cells.Count == 0 ? null : new TableRow(this, _header.Cells);
        return _body.Cells.Chunk(n).Select(cells => (Element)new TableRow(this, cells.ToList())).ToList();
    }

    internal override float Height(Canvas c, float w)
    {
        var rows = Rows(out var header);
        return (header?.Height(c, w) ?? 0) + rows.Sum(r => r.Height(c, w));
    }

    internal override void Draw(Canvas c, float x, float y, float w, float h)
    {
        var rows = Rows(out var header);
        foreach (var row in header is null ? rows : rows.Prepend(header))
        {
            var rh = row.Height(c, w);
            row.Draw(c, x, y, w, rh);
            y += rh;
        }
    }

    private sealed class TableRow(TableDescriptor table, List<Slot> cells) : Element
    {
        internal override float Height(Canvas c, float w)
        {
            var ws = table.Widths(w);
            return cells.Count == 0 ? 0 : cells.Select((x, i) => x.Height(c, ws[Math.Min(i, ws.Length - 1)])).Max();
        }
        internal override void Draw(Canvas c, float x, float y, float w, float h)
        {
            var ws = table.Widths(w);
            for (var i = 0; i < cells.Count && i < ws.Length; i++)
            {
                cells[i].Draw(c, x, y, ws[i], h);
                x += ws[i];
            }
        }
    }
}

/// <summary>A run of text with its own style; returned by Text and Span for chained styling.</summary>
public class TextSpanDescriptor
{
    internal string Value;
    internal TextStyle Style = new();
    internal Func<Canvas, string>? Dynamic;

    internal TextSpanDescriptor(string value) => Value = value;

    public TextSpanDescriptor FontSize(float size) { Style = Style.FontSize(size); return this; }
    public TextSpanDescriptor FontColor(string color) { Style = Style.FontColor(color); return this; }
    public TextSpanDescriptor FontFamily(string family) { Style = Style.FontFamily(family); return this; }
    public TextSpanDescriptor Bold() { Style = Style.Bold(); return this; }
    /// <summary>
    /// In QuestPDF, SemiBold sets a semi-bold weight of 600, lighter than Bold; this stub makes it
    /// fully bold instead.
    /// </summary>
    public TextSpanDescriptor SemiBold() => Bold();
}

public sealed class TextDescriptor : Element
{
    internal readonly List<TextSpanDescriptor> Spans = new();
    private TextStyle _default = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _default = style(_default);
    public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor(text ?? ""));
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor("") { Dynamic = c => c.PageNumber.ToString() });
    public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor("") { Dynamic = c => c.PageCount.ToString() });

    private TextSpanDescriptor Add(TextSpanDescriptor span)
    {
        Spans.Add(span);
        return span;
    }

    /// <summary>Words of every span, each with its resolved style, laid into lines that fit the width.</summary>
    private List<List<(string Word, TextStyle Style, float Width)>> Lines(Canvas c, float w)
    {
        var lines = new List<List<(string, TextStyle, float)>> { new() };
        float used = 0;
        foreach (var span in Spans)
        {
            var style = span.Style.Over(_default).Over(c.PageStyle);
            var text = span.Dynamic?.Invoke(c) ?? span.Value;
            var parts = text.Replace("\r", "").Split('\n');
            for (var p = 0; p < parts.Length; p++)
            {
                if (p > 0) { lines.Add(new()); used = 0; }
                foreach (var word in System.Text.RegularExpressions.Regex.Split(parts[p], @"(?<= )"))
                {
                    if (word.Length == 0) continue;
                    var ww = c.TextWidth(word, style);
                    if (used + ww > w + 0.01f && used > 0) { lines.Add(new()); used = 0; }
                    lines[^1].Add((word, style, ww));
                    used += ww;
                }
            }
        }
        return lines;
    }

    private float LineHeight(Canvas c, List<(string Word, TextStyle Style, float Width)> line)
        => (line.Count == 0 ? c.FontSize(Spans.FirstOrDefault()?.Style.Over(_default).Over(c.PageStyle) ?? c.PageStyle) : line.Max(x => c.FontSize(x.Style))) * 1.25f;

    internal override float Height(Canvas c, float w) => Lines(c, w).Sum(l => LineHeight(c, l));

    internal override float NaturalWidth(Canvas c, float max) => Math.Min(max, Lines(c, float.MaxValue).Max(l => l.Sum(x => x.Width)));

    internal override void Draw(Canvas c, float x, float y, float w, float h)
    {
        foreach (var line in Lines(c, w))
        {
            var lh = LineHeight(c, line);
            var cx = x;
            foreach (var (word, style, width) in line)
            {
                c.Text(word, style, cx, y + lh * 0.8f);
                cx += width;
            }
            y += lh;
        }
    }
}

public sealed class PageDescriptor
{
    internal Infrastructure.PageSize Size_ = Helpers.PageSizes.A4;
    internal float Margin_;
    internal TextStyle Style = new();
    internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    public void Size(Infrastructure.PageSize size) => Size_ = size;
    public void Margin(float value, Unit unit = Unit.Point) => Margin_ = value * Units.Points(unit);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

internal static class Units
{
    public static float Points(Unit unit) => unit switch
    {
        Unit.Millimetre => 72f / 25.4f,
        Unit.Centimetre => 72f / 2.54f,
        Unit.Inch => 72f,
        _ => 1f
    };
}

public static class ContainerExtensions
{
    private static T Put<T>(IContainer c, T e) where T : Element
    {
        c.Child = e;
        return e;
    }

    public static IContainer Padding(this IContainer c, float v) => Put(c, new PaddingBox(v, v, v, v));
    public static IContainer PaddingTop(this IContainer c, float v) => Put(c, new PaddingBox(0, v, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float v) => Put(c, new PaddingBox(0, 0, 0, v));
    public static IContainer PaddingVertical(this IContainer c, float v) => Put(c, new PaddingBox(0, v, 0, v));
    public static IContainer PaddingHorizontal(this IContainer c, float v) => Put(c, new PaddingBox(v, 0, v, 0));
    public static IContainer Border(this IContainer c, float v) => Put(c, new BorderBox(v, v, v, v));
    public static IContainer BorderTop(this IContainer c, float v) => Put(c, new BorderBox(0, v, 0, 0));
    public static IContainer BorderBottom(this IContainer c, float v) => Put(c, new BorderBox(0, 0, 0, v));

    /// <summary>Colours the nearest border above in the chain.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (c is BorderBox b) b.Color = color;
        return c;
    }

    public static IContainer Background(this IContainer c, string color) => Put(c, new BackgroundBox(color));
    public static IContainer AlignLeft(this IContainer c) => Put(c, new AlignBox(0));
    public static IContainer AlignCenter(this IContainer c) => Put(c, new AlignBox(1));
    public static IContainer AlignRight(this IContainer c) => Put(c, new AlignBox(2));
    public static IContainer Width(this IContainer c, float v) => Put(c, new SizeBox(v, null, 0));
    public static IContainer Height(this IContainer c, float v) => Put(c, new SizeBox(null, v, 0));
    public static IContainer MinHeight(this IContainer c, float v) => Put(c, new SizeBox(null, null, v));
    public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) => Put(c, new StyleBox(style(new TextStyle())));
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler) => handler(Put(c, new ColumnDescriptor()));
    public static void Row(this IContainer c, Action<RowDescriptor> handler) => handler(Put(c, new RowDescriptor()));
    public static void Table(this IContainer c, Action<TableDescriptor> handler) => handler(Put(c, new TableDescriptor()));

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var block = Put(c, new TextDescriptor());
        return block.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler) => handler(Put(c, new TextDescriptor()));
    public static void Image(this IContainer c, byte[] png) => Put(c, new ImageBox(png));

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(Put(c, new LineBox(thickness)));
}

public sealed class LineDescriptor
{
    private readonly LineBox _line;
    internal LineDescriptor(Element line) => _line = (LineBox)line;
    public void LineColor(string color) => _line.Color = color;
}
