using System.IO;
using System.Windows;
using Microsoft.Win32;
using QuameRa.Core.Startup;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>Asks for a program's file and a name for it.</summary>
public partial class AddStartupWindow : Window
{
    /// <summary>
    /// Remembers the last name filled in from a file, so a name the user typed differs from it and
    /// is never overwritten. It starts empty, so the first valid file fills an empty box.
    /// </summary>
    string _suggestedName = "";

    /// <summary>
    /// Private: the window is only made through Ask, which sets the owner.
    /// </summary>
    AddStartupWindow()
    {
        InitializeComponent();
        // All-users entries go to the machine Run key or the common Startup folder, so the switch
        // stays off for a standard account.
        if (!Elevation.IsAdministrator)
        {
            AllUsersSwitch.IsEnabled = false;
            AllUsersCaption.Text += " Needs administrator: use Restart as Administrator at the top.";
        }
        // The title bar can only be themed once the window has a handle, which SourceInitialized
        // guarantees.
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    /// <summary>The name of the startup program that was added.</summary>
    public string? Added { get; private set; }

    /// <returns>The added program's name, or null when cancelled.</returns>
    public static string? Ask()
    {
        var window = new AddStartupWindow { Owner = Application.Current.MainWindow };
        // ShowDialog returns a nullable bool; closing the window any other way than Add gives null
        // here.
        return window.ShowDialog() == true ? window.Added : null;
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        // DereferenceLinks is off, so picking a .lnk returns the shortcut itself and not its
        // target, and IsShortcut can see it.
        var dialog = new OpenFileDialog
        {
            Title = "Choose a Program or Shortcut",
            Filter = "Programs and shortcuts|*.exe;*.lnk;*.bat;*.cmd;*.com|All files|*.*",
            DereferenceLinks = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        if (dialog.ShowDialog(this) == true) FileBox.Text = dialog.FileName;
    }

    // Fill in the name from the file, and only offer moving the file for shortcuts.
    void FileBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Strips quotes from a pasted path, e.g. "C:\A B\x.exe" in quotes becomes C:\A B\x.exe.
        var file = FileBox.Text.Trim().Trim('"');
        // A relative path never counts, even one that would resolve against the current folder.
        var isFile = Path.IsPathFullyQualified(file) && File.Exists(file);

        AddButton.IsEnabled = isFile;
        MoveRow.Visibility = isFile && IsShortcut(file) ? Visibility.Visible : Visibility.Collapsed;

        // Only overwrite the name when it's empty or still our own suggestion.
        if (isFile && (NameBox.Text.Length == 0 || NameBox.Text == _suggestedName))
        {
            _suggestedName = Path.GetFileNameWithoutExtension(file);
            NameBox.Text = _suggestedName;
        }
    }

    // A program goes in the Run list; a shortcut is copied (or moved) into the Startup folder. Either
    // is put in the way a removed entry is put back, so it starts on.
    void Add_Click(object sender, RoutedEventArgs e)
    {
        var file = FileBox.Text.Trim().Trim('"');
        var name = NameBox.Text.Trim();
        // An empty name falls back to the file's name, e.g. tool.exe gives "tool".
        if (name.Length == 0) name = Path.GetFileNameWithoutExtension(file);
        bool allUsers = AllUsersSwitch.IsChecked == true, shortcut = IsShortcut(file);
        var entry = shortcut
            ? new StartupRecord { Name = name, FileName = name + ".lnk", ShortcutCopy = Path.GetFileName(file),
                                  Source = allUsers ? StartupSource.CommonStartupFolder : StartupSource.UserStartupFolder }
            : new StartupRecord { Name = name, Command = $"\"{file}\"",
                                  Source = allUsers ? StartupSource.MachineRunKey : StartupSource.UserRunKey };
        try
        {
            StartupManager.Restore(entry, Path.GetDirectoryName(file)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            Dialogs.Error($"'{name}' couldn't be added to startup:\n\n{ex.Message}");
            return;
        }
        // The original is deleted only after Restore succeeded, so a failed add never loses the
        // shortcut.
        if (shortcut && MoveSwitch.IsChecked == true)
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed delete doesn't undo the add; the window still logs it and closes as
                // added.
                Dialogs.Error($"'{name}' was added to startup, but the original shortcut couldn't be removed:\n\n{ex.Message}");
            }
        }
        ActivityLog.Write("Startup", $"Added '{name}' ({file}) to startup" + (allUsers ? " for all users" : ""));
        Added = name;
        DialogResult = true;
    }

    /// <summary>
    /// Case-insensitive, so ".LNK" counts too.
    /// </summary>
    static bool IsShortcut(string file) => Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase);
}
