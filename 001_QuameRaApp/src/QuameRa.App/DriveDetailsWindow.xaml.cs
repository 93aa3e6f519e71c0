/*
 * Once the window has loaded, it reads one disk's details on a worker thread with Task.Run. It
 * then puts the report text in Details and enables Copy. If the read fails with an I/O, access or
 * invalid-operation error, the message is shown in place of the report.
 */
using System.IO;
using System.Windows;
using QuameRa.Core.Tools;

namespace QuameRa.App;

/// <summary>Everything Windows and the drive itself say about one disk, as the Drive Details report.</summary>
public partial class DriveDetailsWindow : Window
{
    private DriveDetailsWindow(WipeDisk disk)
    {
        InitializeComponent();
        Title = "Drive Details: " + disk.Name;
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        Loaded += async (_, _) =>
        {
            try
            {
                // Read here, on the UI thread, and passed into DriveDetails.Read as a plain flag.
                var administrator = Elevation.IsAdministrator;
                Details.Text = await Task.Run(() =>
                {
                    var info = DriveDetails.Read(disk, administrator);
                    return DriveDetails.Text(info, DriveDetails.Sections(info));
                });
                CopyButton.IsEnabled = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // On this path CopyButton is not enabled by this code.
                Details.Text = "The drive's details couldn't be read: " + ex.Message;
            }
        };
    }

    /// <summary>Opens the details of <paramref name="disk"/> beside the main window.</summary>
    public static void Show(WipeDisk disk) =>
        new DriveDetailsWindow(disk) { Owner = Application.Current.MainWindow }.Show();

    private void Copy_Click(object sender, RoutedEventArgs e) => ClipboardHelper.CopyOrExplain(Details.Text);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
