using System.Windows;

namespace QuameRa.App;

/// <summary>
/// Applies the Text Size setting: every window's font size is the system's message font size
/// times the percent, and the text inside it inherits that.
/// </summary>
public static class TextScale
{
    /// <summary>Scales each window as it loads, from now on.</summary>
    public static void Register() =>
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Scale((Window)sender)));

    /// <summary>Scales the open windows again after the setting changed.</summary>
    public static void Refresh()
    {
        if (Application.Current == null) return;
        foreach (Window w in Application.Current.Windows) Scale(w);
    }

    private static void Scale(Window w) =>
        w.FontSize = SystemFonts.MessageFontSize * Settings.Current.TextSize / 100.0;
}
