using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using QuameRa.Core.Tools;
using ActivityLog = QuameRa.Core.Util.ActivityLog;

namespace QuameRa.App.ViewModels;

/// <summary>
/// The Browser Extensions page: the extensions and themes of every browser profile, each one
/// turned off or on through its browser's policy, or removed. What was removed is kept in the
/// settings until it has gone, so its removal mark can then be taken back.
/// </summary>
public sealed class ExtensionsViewModel : ObservableObject, ILoadOnFirstVisit
{
    /// <summary>
    /// Every row found by the last refresh. Items holds only the ones the filter lets through.
    /// </summary>
    private List<ExtensionRow> _all = [];
    private bool _loaded;

    public ObservableCollection<ExtensionRow> Items { get; } = [];

    /// <summary>The rows selected in the list, which the right-click menu acts on.</summary>
    public IReadOnlyList<ExtensionRow> Highlighted { get; set; } = [];

    private string _filter = "";
    /// <summary>Shows only the rows whose name, browser, profile or ID holds this text.</summary>
    public string Filter
    {
        get => _filter;
        set { if (Set(ref _filter, value)) ApplyFilter(); }
    }

    private string _summary = "";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    public ICommand RefreshCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ManageCommand { get; }

    public ExtensionsViewModel()
    {
        RefreshCommand = new RelayCommand(RefreshAsync, () => !IsBusy);
        RemoveCommand = new RelayCommand(() => Remove(Highlighted.ToList()),
            () => !IsBusy && Highlighted.Any(r => !r.Removing && ExtensionControl.CanRemove(r.Extension)));
        ManageCommand = new RelayCommand<ExtensionRow>(OpenManagePage);
    }

    public void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before the refresh starts, so a second visit during the first load doesn't start
        // another one.
        _loaded = true;
        RefreshCommand.Execute(null);
    }

    /// <summary>How an extension QuameRa removed is kept in the settings.</summary>
    private static string Key(BrowserExtension e) => e.Browser + "|" + e.Id;

    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // Entries are "browser|id". Split with a count of 2 leaves any further '|' inside the
            // id, and an entry with no '|' is dropped.
            var removedByUs = Settings.Current.RemovedExtensions
                .Select(entry => entry.Split('|', 2)).Where(parts => parts.Length == 2)
                .Select(parts => (Browser: parts[0], Id: parts[1])).ToList();
            var (found, rows) = await Task.Run(() =>
            {
                var found = BrowserExtensions.FindAll(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                ExtensionControl.Tidy(removedByUs, found);
                // The policy turns an extension off in every profile, though the profile only notes it when the browser starts.
                var blocked = found.Select(e => e.Browser).Distinct().ToDictionary(b => b, ExtensionControl.Blocked);
                var rows = found
                    .OrderBy(e => e.Browser).ThenBy(e => e.Profile).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(e => new ExtensionRow(blocked[e.Browser].Contains(e.Id) ? e with { Enabled = false } : e,
                        removedByUs.Contains((e.Browser, e.Id)) && IsRemoving(e)))
                    .ToList();
                return (found, rows);
            });

            // Once an extension has gone, the browser has done its part.
            var settings = Settings.Current;
            var kept = settings.RemovedExtensions.Where(entry => found.Any(e => Key(e) == entry)).ToList();
            // Settings are written only when an entry was dropped, so a refresh that changes
            // nothing writes nothing.
            if (kept.Count != settings.RemovedExtensions.Count)
            {
                settings.RemovedExtensions = kept;
                settings.Save();
            }

            // The toggle handler is attached here on the UI thread, after the rows were built in
            // the background.
            foreach (var row in rows) row.Toggle = SetOn;
            _all = rows;
            ApplyFilter();
            LoadIcons(rows);
            // A row whose browser program isn't known passes "" as its path.
            FileIcons.LoadInto(rows, r => BrowserProgram(r.Extension) ?? "", (r, icon) => r.BrowserIcon = icon);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>True while a removed extension is still there: marked for its browser, or its add-on file gone.</summary>
    private static bool IsRemoving(BrowserExtension e) => ExtensionControl.PolicyKey(e.Browser) is not null
        ? ExtensionControl.RemovalPending(e.Browser, e.Id)
        : ExtensionControl.AddonFile(e) is null;

    private void ApplyFilter()
    {
        var text = Filter.Trim();
        Items.Clear();
        // A filter of only spaces trims to empty and shows every row.
        foreach (var row in _all.Where(r => text.Length == 0
                     || new[] { r.Name, r.Browser, r.Profile, r.Extension.Id }.Any(f => f.Contains(text, StringComparison.CurrentCultureIgnoreCase))))
            Items.Add(row);

        var browsers = _all.Select(r => r.Browser).Distinct().Count();
        // The shown count is added only when the filter hides some rows.
        Summary = _all.Count == 0 ? "No browser extensions were found."
            : $"{TargetRun.Plural(_all.Count, "extension")} in {TargetRun.Plural(browsers, "browser")}"
              + (Items.Count < _all.Count ? $", {Items.Count} shown" : "")
              + ". A browser applies what's turned off or removed here when it next starts.";
    }

    /// <summary>The row's toggle: turns the extension off or back on through its browser's policy.</summary>
    private void SetOn(ExtensionRow row, bool on)
    {
        var e = row.Extension;
        // The policy can only take back what it turned off; an extension turned off in the browser stays off.
        var problem = on && !ExtensionControl.Blocked(e.Browser).Contains(e.Id)
            ? $"{e.Name} was turned off in {e.Browser} itself. Turn it back on there, at {row.ManageAt}."
            : ExtensionControl.SetOn(e, on);
        if (problem is null)
            ActivityLog.Write("Browser Extensions", $"Turned {(on ? "on" : "off")} {e.Name} in {e.Browser}");

        // Read again, which also puts the toggle back when nothing changed.
        RefreshCommand.Execute(null);
        // NeedsAdmin is found by comparing with the constant. It offers a restart instead of
        // showing the text.
        if (problem == ExtensionControl.NeedsAdmin) Elevation.OfferRestart(problem);
        else if (problem is not null) Dialogs.Info(problem, "Browser Extensions");
    }

    private void Remove(List<ExtensionRow> rows)
    {
        // Checked again because the selection may hold rows already being removed or ones that
        // can't be removed. This is the same rule as the command's CanExecute.
        rows = rows.Where(r => !r.Removing && ExtensionControl.CanRemove(r.Extension)).ToList();
        if (rows.Count == 0) return;
        if (!Dialogs.Warn($"Remove {(rows.Count == 1 ? rows[0].Name : TargetRun.Plural(rows.Count, "extension"))}?", "Remove Extensions",
                "Chrome, Edge and Brave remove an extension when they next start, and won't let it be installed again until it has gone."
                + " Firefox add-ons are deleted at once: close Firefox first."))
            return;

        var settings = Settings.Current;
        var failures = new List<string>();
        var needsAdmin = false;
        foreach (var row in rows)
        {
            var problem = ExtensionControl.Remove(row.Extension);
            if (problem is null)
            {
                ActivityLog.Write("Browser Extensions", $"Removed {row.Name} from {row.Browser} ({row.Profile})");
                // The key has no profile in it. Removing one extension from two profiles therefore
                // keeps a single entry.
                if (!settings.RemovedExtensions.Contains(Key(row.Extension))) settings.RemovedExtensions.Add(Key(row.Extension));
            }
            else if (problem == ExtensionControl.NeedsAdmin) needsAdmin = true;
            else failures.Add($"{row.Name} ({row.Browser}): {problem}");
        }
        // Saved once after the loop, even when every removal failed.
        settings.Save();
        RefreshCommand.Execute(null);

        if (failures.Count > 0)
            Dialogs.Error($"{TargetRun.Plural(failures.Count, "extension")} couldn't be removed:\n\n" + string.Join("\n", failures));
        if (needsAdmin) Elevation.OfferRestart(ExtensionControl.NeedsAdmin);
    }

    /// <summary>
    /// Opens the browser on its own extensions page. Windows can't open those addresses by
    /// themselves, so the browser is started with one; failing that it is copied to paste.
    /// </summary>
    private static void OpenManagePage(ExtensionRow row)
    {
        // A row with no manage address does nothing.
        if (row.ManageAt.Length == 0) return;
        try
        {
            // Throwing here sends an unknown program into the same clipboard fallback as a failed
            // start.
            var program = BrowserProgram(row.Extension) ?? throw new Win32Exception();
            Process.Start(new ProcessStartInfo(program, row.ManageAt) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            if (ClipboardHelper.CopyOrExplain(row.ManageAt))
                Dialogs.Info($"{row.Browser} couldn't be started. {row.ManageAt} was copied: paste it into its address bar.", "Browser Extensions");
        }
    }

    /// <summary>
    /// The browser's program: in a Chromium install's Application folder beside its user data, or
    /// where Windows' App Paths say. Null when neither knows it.
    /// </summary>
    private static string? BrowserProgram(BrowserExtension e)
    {
        if (ExtensionControl.ProcessName(e.Browser) is not { } name) return null;
        if (!ExtensionControl.IsFirefoxFamily(e.Browser))
        {
            // The extension is in <install>\User Data\<profile>\Extensions\<id>\<version>.
            var beside = Path.GetFullPath(Path.Combine(e.Folder, "..", "..", "..", "..", "..", "Application", name + ".exe"));
            // The five ".." steps climb from the version folder to the install folder. A profile
            // kept outside that layout fails File.Exists and falls through to App Paths.
            if (File.Exists(beside)) return beside;
        }
        // The current user's hive comes first, so a per-user install is found before a
        // machine-wide one.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            // A key that can't be read moves on to the next hive.
            try
            {
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name + ".exe");
                // The App Paths default value may be quoted. The quotes are trimmed for both the
                // check and the result.
                if (key?.GetValue("") is string path && File.Exists(path.Trim('"'))) return path.Trim('"');
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return null;
    }

    /// <summary>Reads each extension's own icon in the background and hands it to its row.</summary>
    private static void LoadIcons(IReadOnlyList<ExtensionRow> rows)
    {
        // Taken here so the background loop can hand each icon back on the UI thread.
        var ui = Application.Current.Dispatcher;
        _ = Task.Run(() =>
        {
            foreach (var row in rows)
            {
                // An extension with no icon bytes, or with bytes that won't decode, keeps no icon,
                // and the loop goes on.
                if (BrowserExtensions.ReadIcon(row.Extension) is not { } bytes) continue;
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream inside EndInit. Freeze then lets an image made
                    // on a worker thread be used by the UI.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the width is given, so the height keeps the icon's aspect ratio.
                    image.DecodePixelWidth = 32;
                    image.StreamSource = new MemoryStream(bytes);
                    image.EndInit();
                    image.Freeze();
                    ui.BeginInvoke(() => row.Icon = image);
                }
                catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException or IOException) { }
            }
        });
    }
}
