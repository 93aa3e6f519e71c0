using System.Windows;

namespace QuameRa.App;

/// <summary>Asks for one line of text, such as a program's new name.</summary>
public partial class TextPrompt : Window
{
    private TextPrompt(string title, string message, string initial)
    {
        InitializeComponent();

        Title = title;
        Message.Text = message;
        Answer.Text = initial;
        Loaded += (_, _) => { Answer.Focus(); Answer.SelectAll(); };
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    /// <summary>The text typed, or null when the user cancelled.</summary>
    public static string? Ask(string title, string message, string initial)
    {
        var prompt = new TextPrompt(title, message, initial) { Owner = Application.Current.MainWindow };
        return prompt.ShowDialog() == true ? prompt.Answer.Text : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
