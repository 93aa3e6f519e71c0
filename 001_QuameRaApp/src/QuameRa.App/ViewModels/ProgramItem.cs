using System.Windows.Media;
using QuameRa.Core.Programs;

namespace QuameRa.App.ViewModels;

public sealed class ProgramItem : ObservableObject
{
    public ProgramItem(InstalledProgram p) => Program = p;

    public InstalledProgram Program { get; }
    public string Name => Program.Name;
    public string Publisher => Program.Publisher;
    public string Version => Program.Version;
    public DateTime? InstallDate => Program.InstallDate;
    public long SizeBytes => Program.SizeBytes;
    /// <summary>
    /// Zero or negative sizes show blank instead of a formatted zero.
    /// </summary>
    public string Size => Program.SizeBytes > 0 ? Core.Util.ByteSize.Format(Program.SizeBytes) : "";

    // Where it was installed: for one person, or for every profile on the PC.
    public string Scope => Program.PerUser ? "You" : "All Users";

    // Everything known about the program, one line per field.
    public string Details => Core.Util.DetailText.Lines(
        ("Name", Name), ("Publisher", Publisher), ("Version", Version),
        ("Installed", InstallDate?.ToString("d") ?? ""), ("Size", Size), ("For", Scope),
        ("Install Folder", Program.InstallLocation), ("Uninstall Command", Program.UninstallString),
        ("Product Code", ProductCode), ("Registry Key", Program.Location.ToString()));

    // The Windows Installer product code, when the uninstall key is named by one.
    public string ProductCode => Program.IsProductCode ? Program.KeyName.ToUpperInvariant() : "";
    /// <summary>
    /// True only when the key name is a product code.
    /// </summary>
    public bool HasProductCode => ProductCode.Length > 0;
    /// <summary>
    /// Empty unless the entry is a Windows Installer one named by a product code; /x uninstalls it
    /// and /qn runs with no UI.
    /// </summary>
    public string MsiUninstallCommand => Program.IsWindowsInstaller && Program.IsProductCode
        ? "msiexec /x " + ProductCode + " /qn"
        : "";

    private bool _isChecked;
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }

    private ImageSource? _icon;
    public ImageSource? Icon
    {
        get => _icon;
        // NoIcon depends on the field, so it is raised only when Set reports a change.
        set { if (Set(ref _icon, value)) OnPropertyChanged(nameof(NoIcon)); }
    }
    public bool NoIcon => _icon == null;
}
