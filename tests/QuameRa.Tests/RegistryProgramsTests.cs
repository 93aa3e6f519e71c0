/*
 * Checks the Registry and Programs pages' logic on built values: issue rows and .reg backup text,
 * a leftover search over a temp folder tree, repair commands, and a change history saved to and
 * loaded from disk. The constructor creates a unique temp folder that Dispose deletes; Program
 * builds an InstalledProgram whose Uninstall key location ends with its key name.
 */
using Microsoft.Win32;
using QuameRa.App.ViewModels;
using QuameRa.Core.Programs;
using QuameRa.Core.RegistryTools;

namespace QuameRa.Tests;

/// <summary>The Registry page's issue rows and fix backups, and the Programs page's leftovers, repair and history.</summary>
public sealed class RegistryProgramsTests : IDisposable
{
    /// <summary>
    /// The N-format GUID gives each test instance its own folder name.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "QuameRaTests-" + Guid.NewGuid().ToString("N"));

    public RegistryProgramsTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    private static InstalledProgram Program(string name, string key = "FooApp", bool msi = false, string modify = "", bool noModify = false) => new()
    {
        Name = name, Publisher = "Acme Inc.", Version = "2.1", KeyName = key, IsWindowsInstaller = msi, ModifyPath = modify, NoModify = noModify,
        Location = new RegistryLocation(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + key),
    };

    [Fact]
    public void Issue_row_names_the_key_as_regedit_shows_it_and_the_fix_backup_restores_that_key()
    {
        // A location in the 32-bit registry view, with a value name.
        var location = new RegistryLocation(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Foo\Fonts", "Gone");
        var row = new IssueItem(new RegistryIssue
        {
            Category = RegistryScanner.CatFonts, Description = "Font file is missing", Location = location, Data = @"C:\gone.ttf",
        });
        // The 32-bit view's path is shown under WOW6432Node, with the value name after " : ", and
        // the row details include the data.
        Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Foo\Fonts : Gone", row.Key);
        Assert.Contains(@"C:\gone.ttf", row.Details);

        // The fix's backup writes the value under the key as it shows in regedit, so importing it puts it back.
        var backup = new RegFileWriter();
        // The backup writes under DisplayKeyPath; the .reg text doubles the backslashes in the
        // data and ends lines with CRLF.
        backup.BeginKey(location.DisplayKeyPath);
        backup.WriteValue(location.ValueName!, RegistryValueKind.String, row.Data);
        Assert.Contains("[HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Foo\\Fonts]\r\n\"Gone\"=\"C:\\\\gone.ttf\"\r\n", backup.ToString());
    }

    [Fact]
    public void Leftovers_are_the_folders_and_shortcut_named_for_the_program_unless_another_program_has_that_name()
    {
        // Builds a data folder holding a folder named for the program, one nested under the
        // publisher's name and an unrelated one, plus a start menu with a matching shortcut.
        string data = Path.Combine(_dir, "ProgramData"), menu = Path.Combine(_dir, "Start Menu");
        Directory.CreateDirectory(Path.Combine(data, "FooApp"));
        Directory.CreateDirectory(Path.Combine(data, "Acme", "FooApp"));
        Directory.CreateDirectory(Path.Combine(data, "Other"));
        Directory.CreateDirectory(menu);
        File.WriteAllText(Path.Combine(menu, "FooApp.lnk"), "");
        var places = new LeftoverPlaces { AppFolders = [(data, "ProgramData")], StartMenus = [menu] };

        // The version in the display name doesn't stop FooApp folders from matching, and the
        // folder nested under the publisher's name is found; Other is not.
        List<Leftover> found = LeftoverFinder.FindFiles("FooApp 2.1", "Acme Inc.", "", places);

        Assert.Equal(
            [(LeftoverKind.Folder, Path.Combine(data, "Acme", "FooApp")), (LeftoverKind.Folder, Path.Combine(data, "FooApp")),
             (LeftoverKind.Shortcut, Path.Combine(menu, "FooApp.lnk"))],
            found.Select(f => (f.Kind, f.Path)));
        // When another program in OtherNames has the same name, nothing is offered.
        Assert.Empty(LeftoverFinder.FindFiles("FooApp 2.1", "Acme Inc.", "", places with { OtherNames = ["FooApp"] }));
    }

    [Fact]
    public void Repair_runs_msiexec_for_an_msi_product_else_the_change_command_unless_barred()
    {
        const string code = "{B2BD887F-AF40-4BAB-BF5B-668111F792A1}";
        // A Windows Installer product repairs through msiexec /fa with its key name, which here is
        // the product code; otherwise ModifyPath is split into the quoted executable and its
        // arguments.
        Assert.Equal(("msiexec.exe", "/fa " + code), Program("Foo", code, msi: true).RepairCommand());
        Assert.Equal((@"C:\Foo\setup.exe", "/modify"), Program("Foo", modify: @"""C:\Foo\setup.exe"" /modify").RepairCommand());
        // NoModify bars repair even when a modify command exists.
        Assert.False(Program("Foo", modify: @"C:\Foo\setup.exe", noModify: true).CanRepair);
    }

    [Fact]
    public void History_is_saved_and_read_back_with_what_can_be_restored()
    {
        var history = new ProgramHistory();
        history.Add(ProgramChange.Uninstalled, Program("FooApp"), "Removed by its own uninstaller", DateTime.Now, "before.reg");
        history.Add(ProgramChange.Renamed, Program("FooApp"), "Renamed to 'Foo'", DateTime.Now, "rename.reg");
        history.Add(ProgramChange.DeletedEntry, Program("BarApp"), "Removed from the programs list", DateTime.Now);
        history.Save(_dir);

        List<ProgramRecord> read = ProgramHistory.Load(_dir).Records;

        // Load returns the records in reverse order of adding, and What is display text:
        // DeletedEntry reads as "Entry Deleted".
        Assert.Equal(["Entry Deleted", "Renamed", "Uninstalled"], read.Select(r => r.What));
        // Only the rename is restorable, although the uninstall also has a backup file, so the
        // kind of change counts as well.
        Assert.Equal([false, true, false], read.Select(r => r.Restorable));
        Assert.Equal(("FooApp", "Acme Inc.", "2.1", "rename.reg"), (read[1].Program, read[1].Publisher, read[1].Version, read[1].RegistryBackup));
    }
}
