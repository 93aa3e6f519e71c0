using QuameRa.Core.RegistryTools;
using QuameRa.Core.Util;

namespace QuameRa.Core.Programs;

/// <summary>
/// One program as an installer registered it in the Windows uninstall registry.
/// Holds what that subkey declared, so a row in the UI can be traced back to the registry key it came from (<see cref="Location"/>).
/// </summary>
public sealed class InstalledProgram
{
    /// <summary>The name displayed in Programs and Features.</summary>
    public required string Name { get; init; }

    public string Publisher { get; init; } = "";

    public string Version { get; init; } = "";

    /// <summary>When it was installed. <see langword="null"/> when unknown.</summary>
    public DateTime? InstallDate { get; init; }

    /// <summary>
    /// The size of the install, in bytes. Like <see cref="InstallDate"/> it is the value the installer recorded, not a measurement of the disk.
    /// </summary>
    public long SizeBytes { get; init; }

    /// <summary>The uninstall command line as recorded, environment variables unexpanded (expand with <c>ExpandEnvironmentVariables</c> before use).</summary>
    public string UninstallString { get; init; } = "";

    /// <summary>The uninstall command for a silent run, or an empty string when the installer did not supply one.</summary>
    public string QuietUninstallString { get; init; } = "";

    /// <summary>The repair / change command, or an empty string when there is none.</summary>
    public string ModifyPath { get; init; } = "";

    /// <summary>The installation folder the installer declared, with environment variables unexpanded.</summary>
    public string InstallLocation { get; init; } = "";

    /// <summary>The path of the program's recorded icon (<c>DisplayIcon</c>), which can be an <c>exe,index</c> reference; empty when absent.</summary>
    public string DisplayIcon { get; init; } = "";

    /// <summary>Where the uninstall subkey was found.</summary>
    public required RegistryLocation Location { get; init; }

    /// <summary>Whether this program was installed by Windows Installer (an MSI package).</summary>
    public bool IsWindowsInstaller { get; init; }

    /// <summary>The entry's <c>NoRepair</c> flag: when set the installer is telling Programs and Features it cannot be repaired.</summary>
    public bool NoRepair { get; init; }

    /// <summary>The entry's <c>NoModify</c> flag: when set the installer does not offer Change / repair from Programs and Features.</summary>
    public bool NoModify { get; init; }

    /// <summary>Whether the entry was registered for the current user only.</summary>
    public bool PerUser { get; init; }

    /// <summary>Whether the entry was found in the 32-bit registry view.</summary>
    public bool Is32Bit { get; init; }

    /// <summary>
    /// The folder the uninstall program lives in. For an MSI there is no program on disk, so nothing; likewise when the command
    /// does not name a fully qualified program path.
    /// </summary>
    public string UninstallerFolder
    {
        get
        {
            if (IsWindowsInstaller)
            {
                return "";
            }

            string exe = CommandLine.CheckablePath(System.Environment.ExpandEnvironmentVariables(UninstallString));
            // A bare or relative program name such as uninst.exe gives an empty string rather than
            // a folder resolved against the current directory. GetDirectoryName returns null for a
            // root, which is also mapped to empty.
            return exe.Length == 0 || !Path.IsPathFullyQualified(exe) ? "" : Path.GetDirectoryName(exe) ?? "";
        }
    }

    /// <summary>Whether there is an uninstall command at all.</summary>
    public bool CanUninstall => !string.IsNullOrWhiteSpace(UninstallString);

    /// <summary>
    /// Whether the uninstall subkey's name is an MSI product code — the only form that <c>msiexec /fa &lt;code&gt;</c> will repair from.
    /// This is stricter than <see cref="IsWindowsInstaller"/>.
    /// </summary>
    public bool IsProductCode => Guid.TryParse(KeyName, out _) && KeyName.StartsWith('{');

    /// <summary>
    /// The command that repairs the program: an MSI product repairs every file with <c>msiexec /fa</c>; anything else
    /// runs the change / repair command the installer recorded. <see langword="null"/> when neither is offered.
    /// </summary>
    public (string File, string Arguments)? RepairCommand()
    {
        // The msiexec repair comes first. NoRepair only rules out this branch, so an MSI entry
        // with NoRepair can still fall through to its recorded ModifyPath.
        if (IsWindowsInstaller && IsProductCode && !NoRepair)
        {
            // KeyName is passed exactly as stored, braces included, because IsProductCode demanded
            // the braced form.
            return ("msiexec.exe", "/fa " + KeyName);
        }

        // NoModify suppresses the recorded command even when ModifyPath is present. The command is
        // expanded before being split into file and arguments.
        return !NoModify && !string.IsNullOrWhiteSpace(ModifyPath)
            ? CommandLine.Split(Environment.ExpandEnvironmentVariables(ModifyPath))
            : null;
    }

    /// <summary>Whether <see cref="RepairCommand"/> offers a repair at all.</summary>
    public bool CanRepair => RepairCommand() is not null;

    /// <summary>The name of the uninstall subkey.</summary>
    public string KeyName { get; init; } = "";
}
