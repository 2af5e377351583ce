// Stand-in for the WPF-UI library's controls (Wpf.Ui.Controls): a Button with Appearance and a
// SymbolIcon that draws its symbol from the Segoe MDL2 Assets font Windows ships.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Secondary,
    Primary,
    Success,
    Caution,
    Danger
}

public enum WindowBackdropType
{
    Mica
}

public enum SymbolRegular
{
    ArrowSync24,
    CheckmarkCircle24,
    ChevronDown24,
    DismissCircle24,
    ErrorCircle24,
    Globe24,
    PlugDisconnected24,
    Prohibited24,
    Warning24,
    WeatherMoon24
}

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, OnAppearanceChanged));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (Button)d;
        // These are fixed colours, unlike WPF-UI's theme-driven button styles.
        Color? color = (ControlAppearance)e.NewValue switch
        {
            ControlAppearance.Primary => Color.FromRgb(0x00, 0x67, 0xC0),
            ControlAppearance.Success => Color.FromRgb(0x0F, 0x7B, 0x0F),
            ControlAppearance.Caution => Color.FromRgb(0x9D, 0x5D, 0x00),
            ControlAppearance.Danger => Color.FromRgb(0xC4, 0x2B, 0x1C),
            _ => null
        };

        if (color is null)
        {
            button.ClearValue(BackgroundProperty);
            button.ClearValue(ForegroundProperty);
            return;
        }

        button.Background = new SolidColorBrush(color.Value);
        button.Foreground = Brushes.White;
    }
}

public class SymbolIcon : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Warning24, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

    public SymbolIcon()
    {
        // This uses Segoe MDL2 Assets, not the Fluent icon font WPF-UI bundles. Symbols not listed
        // in Glyph, Warning24 included, share the default glyph.
        FontFamily = new FontFamily("Segoe MDL2 Assets");
        VerticalAlignment = VerticalAlignment.Center;
        Text = Glyph(Symbol);
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private static string Glyph(SymbolRegular symbol) => symbol switch
    {
        SymbolRegular.ArrowSync24 => "\uE895",
        SymbolRegular.CheckmarkCircle24 => "\uEC61",
        SymbolRegular.ChevronDown24 => "\uE70D",
        SymbolRegular.DismissCircle24 => "\uEB90",
        SymbolRegular.ErrorCircle24 => "\uE783",
        SymbolRegular.Globe24 => "\uE774",
        SymbolRegular.PlugDisconnected24 => "\uE8CD",
        SymbolRegular.Prohibited24 => "\uE733",
        SymbolRegular.WeatherMoon24 => "\uE708",
        _ => "\uE7BA"
    };
}
