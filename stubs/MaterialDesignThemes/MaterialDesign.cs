// Stand-in for the MaterialDesignThemes WPF library, which no registry here serves. It holds only
// what DorneLor uses: the Card control, the HintAssist.Hint attached property, and PaletteHelper /
// Theme / BaseTheme, which put the light or dark base and the primary colour into the
// application's resources.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

/// <summary>A raised panel: white, rounded, with a soft shadow.</summary>
public class Card : ContentControl
{
    public Card()
    {
        Background = Brushes.White;
        Padding = new Thickness(8);
        Template = Build();
    }

    private static ControlTemplate Build()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(Background)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding(nameof(Padding)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetValue(UIElement.EffectProperty, new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.25 });
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return new ControlTemplate(typeof(Card)) { VisualTree = border };
    }
}

/// <summary>Placeholder text for a field; shown as its tooltip when no template draws it.</summary>
public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null, (d, e) =>
        {
            if (d is FrameworkElement fe) fe.ToolTip = e.NewValue;
        }));

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);

    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);
}

public enum BaseTheme { Light, Dark }

public class Theme
{
    public BaseTheme Base { get; private set; }
    public Color Primary { get; private set; } = Color.FromRgb(0x0F, 0x76, 0x6E);

    public void SetBaseTheme(BaseTheme baseTheme) => Base = baseTheme;

    public void SetPrimaryColor(Color color) => Primary = color;
}

/// <summary>Reads and writes the theme as brushes in Application.Current.Resources.</summary>
public class PaletteHelper
{
    private static Theme _current = new();

    public Theme GetTheme() => _current;

    public void SetTheme(Theme theme)
    {
        _current = theme;
        var resources = Application.Current?.Resources;
        if (resources is null) return;
        var dark = theme.Base == BaseTheme.Dark;
        resources["PrimaryHueMidBrush"] = new SolidColorBrush(theme.Primary);
        resources["MaterialDesignPaper"] = new SolidColorBrush(dark ? Color.FromRgb(0x30, 0x30, 0x30) : Colors.White);
        resources["MaterialDesignBody"] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x21, 0x21, 0x21));
    }
}
