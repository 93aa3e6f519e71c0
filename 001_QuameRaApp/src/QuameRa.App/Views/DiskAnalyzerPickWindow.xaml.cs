using System.IO;
using System.Windows;
using Microsoft.Win32;
using QuameRa.App.ViewModels;
using QuameRa.Core.Util;

namespace QuameRa.App.Views;

/// <summary>Picks what the Disk Analyzer scans: one or more drives, or a folder.</summary>
public partial class DiskAnalyzerPickWindow : Window
{
    private readonly List<PickDrive> _drives = [];

    public DiskAnalyzerPickWindow(DiskTarget? current)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);

        // Compared case-insensitively, so roots from an earlier target match whatever their case.
        var chosen = current?.Roots.Select(r => r.Path).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        foreach (var d in DriveInfo.GetDrives())
        {
            // A drive can go away or refuse access while its label or sizes are read. It is then
            // left out of the list.
            try
            {
                // Only fixed, removable and network drives that are ready are offered.
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network)) continue;
                var name = $"{(d.VolumeLabel.Length > 0 ? d.VolumeLabel : "Local Disk")} ({d.Name.TrimEnd('\\')})";
                var detail = ByteSize.Format(d.TotalFreeSpace) + " free of " + ByteSize.Format(d.TotalSize);
                _drives.Add(new PickDrive(d.Name, name, detail) { IsChecked = chosen.Contains(d.Name) });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // When nothing from the earlier target is present, the first drive is ticked so Scan works
        // at once.
        if (!_drives.Any(d => d.IsChecked) && _drives.Count > 0)
            _drives[0].IsChecked = true;
        DriveList.ItemsSource = _drives;
    }

    /// <summary>What to scan, once Scan or a folder was chosen.</summary>
    public DiskTarget? Target { get; private set; }

    private void Scan_Click(object sender, RoutedEventArgs e)
    {
        var ticked = _drives.Where(d => d.IsChecked).ToList();
        // With nothing ticked the window stays open.
        if (ticked.Count == 0) return;
        Target = new DiskTarget(ticked.Select(d => (d.Root, (string?)d.Name)).ToList(),
            ticked.Count == 1 ? ticked[0].Name : ticked.Count == _drives.Count ? "all drives" : $"{ticked.Count} drives");
        DialogResult = true;
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose a Folder to Scan" };
        if (dialog.ShowDialog(this) != true) return;
        // A folder root has an empty name.
        Target = new DiskTarget([(dialog.FolderName, "")], dialog.FolderName);
        DialogResult = true;
    }

    /// <summary>One drive in the list.</summary>
    public sealed record PickDrive(string Root, string Name, string Detail)
    {
        public bool IsChecked { get; set; }
    }
}
