/*
 * Turns a theme id into a colour set and pushes it into the running WPF app. Resolve picks one of
 * the fixed presets, or builds a custom spec from a hex colour inside the id. Apply then sets the
 * MaterialDesign base theme and primary colour, and writes named SolidColorBrush entries into
 * Application.Current.Resources. CustomId writes the "custom:#RRGGBB" form that ParseHex reads
 * back.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace DorneLor.Ui;

/// <summary>Theme presets: teal by default, plus sky / mint / custom / dark colour sets.</summary>
public static class AppTheme
{
    public sealed record Spec(
        string Id, string Name, bool Dark,
        Color Primary, Color Header, Color PageBg, bool Picker = false);

    /// <summary>
    /// Columns follow Spec's constructor order. All[0] is what Resolve returns for an id it cannot
    /// match, so reordering changes the default.
    /// </summary>
    public static readonly Spec[] All =
    [
        // id, name, dark, accent,          header,            page bg
        new("teal",  "Teal",       false, Rgb(0,   98,  90),  Rgb(0,   98,  90),  Rgb(238, 243, 244)),
        new("sky",   "Sky",        false, Rgb(96,  165, 250), Rgb(147, 197, 253), Rgb(239, 246, 255)),
        new("mint",  "Mint",       false, Rgb(110, 186, 175), Rgb(167, 214, 206), Rgb(240, 253, 250)),
        new("custom", "Custom",    false, Rgb(186, 164, 235), Rgb(216, 200, 245), Rgb(250, 245, 255), Picker: true),
        new("dark",  "Dark",       true,  Rgb(0,   150, 136), Rgb(18,  18,  18),  Rgb(18,  18,  18)),
    ];

    public static Spec Resolve(string? id)
    {
        // Ids starting with "custom" are handled before the alias table, so "custom:#..." keeps
        // its own colour instead of getting the fixed Custom preset.
        if (TryCustom(id, out var custom))
            return custom!;

        var key = (id ?? "").Trim().ToLowerInvariant();
        // The ids indigo, blue and purple resolve to sky, mint and custom. Null, blank or unknown
        // ids end up as All[0].
        key = key switch
        {
            "indigo" => "sky",
            "blue" => "mint",
            "purple" => "custom",
            _ => key,
        };
        return All.FirstOrDefault(x => string.Equals(x.Id, key, StringComparison.OrdinalIgnoreCase)) ?? All[0];
    }

    /// <summary>
    /// Each channel becomes two uppercase hex digits, e.g. Rgb(186,164,235) gives "custom:#BAA4EB",
    /// which ParseHex turns back into the same colour.
    /// </summary>
    public static string CustomId(Color color) => $"custom:#{color.R:X2}{color.G:X2}{color.B:X2}";

    public static void Apply(string? id)
    {
        var spec = Resolve(id);

        // Any exception from the MaterialDesign palette step is swallowed, so the brushes below
        // are still set.
        try
        {
            var helper = new PaletteHelper();
            var theme = helper.GetTheme();
            theme.SetBaseTheme(spec.Dark ? BaseTheme.Dark : BaseTheme.Light);
            theme.SetPrimaryColor(spec.Primary);
            helper.SetTheme(theme);
        }
        catch { }

        // Text colour follows luma: the sky header (147,197,253) gives about 0.74, above 0.62, so
        // it gets dark text; teal (0,98,90) gives about 0.27, so it gets white.
        var headerFg = Luma(spec.Header) > 0.62 ? Rgb(30, 41, 59) : Colors.White;
        var sidebarFg = Luma(spec.Primary) > 0.62 ? Rgb(30, 41, 59) : Colors.White;

        SetBrush("BrandBrush", spec.Primary);
        SetBrush("BrandSoftBrush", spec.Dark ? Rgb(32, 32, 32) : Mix(spec.Primary, Colors.White, 0.82));
        SetBrush("HeaderBrush", spec.Header);
        SetBrush("HeaderTextBrush", headerFg);
        SetBrush("PageBgBrush", spec.PageBg);
        SetBrush("SidebarBrush", spec.Dark ? Rgb(24, 24, 24) : spec.Primary);
        SetBrush("SidebarTextBrush", sidebarFg);
        SetBrush("SidebarActiveBgBrush", spec.Dark ? Rgb(45, 45, 45) : Colors.White);
        SetBrush("SidebarActiveFgBrush", spec.Dark ? spec.Primary : Rgb(192, 57, 43));
        SetBrush("TopOnBrush", (spec.Dark || Luma(spec.Header) < 0.5) ? Rgb(255, 225, 74) : Rgb(180, 83, 9));
    }

    private static bool TryCustom(string? id, out Spec? spec)
    {
        spec = null;
        if (string.IsNullOrWhiteSpace(id) || !id.StartsWith("custom", StringComparison.OrdinalIgnoreCase))
            return false;

        // An id with no readable hex still yields a custom spec with the fixed Custom accent.
        // Header and page background are the accent moved 28% and 88% toward white, e.g. a red of
        // 186 becomes 186 + 69×0.28 ≈ 205.
        var accent = ParseHex(id) ?? Rgb(186, 164, 235);
        spec = new Spec(
            CustomId(accent),
            "Custom",
            false,
            accent,
            Mix(accent, Colors.White, 0.28),
            Mix(accent, Colors.White, 0.88),
            Picker: true);
        return true;
    }

    private static Color? ParseHex(string id)
    {
        var hash = id.IndexOf('#');
        // Six characters must follow the first '#'; shorter input gives null rather than an
        // exception.
        if (hash < 0 || id.Length < hash + 7)
            return null;
        if (!int.TryParse(id[(hash + 1)..(hash + 7)], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            return null;
        return Color.FromRgb((byte)((rgb >> 16) & 255), (byte)((rgb >> 8) & 255), (byte)(rgb & 255));
    }

    private static void SetBrush(string key, Color color)
    {
        var app = Application.Current;
        if (app is null) return;
        app.Resources[key] = new SolidColorBrush(color);
    }

    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    private static double Luma(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;

    /// <summary>
    /// Blends each channel linearly: t = 0 returns a and t = 1 returns b. The byte cast drops any
    /// fraction.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t),
        (byte)(a.B + (b.B - a.B) * t));
}
