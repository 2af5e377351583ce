// Stand-in for the WPF-UI library's theme manager (Wpf.Ui.Appearance): it keeps the theme it was
// given; the launcher's own theme dictionaries do the colouring.
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark
}

public static class ApplicationThemeManager
{
    public static ApplicationTheme CurrentTheme { get; private set; } = ApplicationTheme.Light;

    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop, bool updateAccent)
    {
        CurrentTheme = theme;
    }
}
