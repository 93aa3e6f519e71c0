using System.Windows;
using System.Windows.Controls;

namespace QuameRa.App;

/// <summary>
/// The app's message box, in the app's look: an icon for the <see cref="MessageKind"/>, a heading,
/// the message, an optional caution line and a row of buttons. <see cref="Dialogs"/> is how pages
/// reach it.
/// </summary>
public partial class MessageWindow : Window
{
    private int _pressed;

    private MessageWindow(MessageKind kind, string heading, string message, string? caution,
        string[] buttons, int defaultButton, int cancelButton)
    {
        InitializeComponent();
        Title = heading;
        Heading.Text = heading;
        Message.Text = message;
        Glyph.Text = kind switch
        {
            MessageKind.Question => "\uE9CE",
            MessageKind.Warning => "\uE7BA",
            MessageKind.Problem => "\uEA39",
            _ => "\uE946",
        };
        if (caution is null) Caution.Visibility = Visibility.Collapsed;
        else Caution.Text = caution;

        // Closing the window any other way (its X, Alt+F4) counts as the cancel button.
        _pressed = cancelButton;
        for (int i = 0; i < buttons.Length; i++)
        {
            // A copy per pass: the handlers all share one loop variable, so without it every
            // button would report buttons.Length.
            int index = i;
            var button = new Button
            {
                Content = buttons[i],
                MinWidth = 90,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == defaultButton,
                IsCancel = i == cancelButton,
            };
            if (i == defaultButton) button.SetResourceReference(StyleProperty, "AccentButton");
            button.Click += (_, _) =>
            {
                _pressed = index;
                Close();
            };
            Buttons.Children.Add(button);
        }
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        Loaded += (_, _) =>
        {
            // An out-of-range default (say -1) just leaves focus where it falls rather than
            // throwing.
            if (defaultButton >= 0 && defaultButton < Buttons.Children.Count)
                Buttons.Children[defaultButton].Focus();
        };
    }

    /// <summary>
    /// Shows the message over the active window and waits. Returns the index in
    /// <paramref name="buttons"/> of the button pressed, or <paramref name="cancelButton"/> when
    /// the window was closed without one.
    /// </summary>
    public static int Show(MessageKind kind, string heading, string message, string? caution,
        string[] buttons, int defaultButton, int cancelButton)
    {
        var window = new MessageWindow(kind, heading, message, caution, buttons, defaultButton, cancelButton);
        var app = Application.Current;
        // The active window first, then the main window. Either may be missing, or hidden.
        var owner = app?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app?.MainWindow;
        // A new window can itself become MainWindow when none was set, and a window can't own
        // itself.
        if (owner is { IsVisible: true } && owner != window) window.Owner = owner;
        else
        {
            // With no visible owner, it is centred on the screen and given a taskbar button so it
            // can be found.
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ShowInTaskbar = true;
        }
        window.ShowDialog();
        return window._pressed;
    }
}
