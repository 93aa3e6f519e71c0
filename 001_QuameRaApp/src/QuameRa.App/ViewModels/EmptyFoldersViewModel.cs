using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;
using Microsoft.VisualBasic.FileIO;

namespace QuameRa.App.ViewModels;

/// <summary>
/// One empty folder, ticked for removal unless you un-tick it.
/// </summary>
public sealed class EmptyFolderItem : ObservableObject
{
    private bool _isChecked = true;

    public EmptyFolderItem(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}

/// <summary>
/// Finds folders with nothing in them, in any number of places, and moves the
/// ones you keep ticked to the Recycle Bin.
///
/// If a place is inside another that is also searched it is only looked at
/// once, so nothing is counted, or removed, twice.
/// </summary>
public sealed class EmptyFoldersViewModel : ObservableObject
{
    private CancellationTokenSource? _cts;
    private bool _isBusy;
    private string _summary =
        "Finds folders with nothing in them. Windows, program folders and AppData are never " +
        "searched, because programs can need their empty folders, and your Desktop, Documents "+
        "and other Windows folders are never removed.";

    public EmptyFoldersViewModel()
    {
        // Your documents by default.
        Places = new SearchPlaces([Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)]);
        // The Search button depends on whether any place is ticked, so WPF is asked to check every
        // command again whenever the places change.
        Places.Changed += CommandManager.InvalidateRequerySuggested;

        BrowseCommand = new RelayCommand(Browse, () => !IsBusy);
        SearchCommand = new RelayCommand(SearchAsync, () => !IsBusy && Places.AnyTicked);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        SelectAllCommand = new RelayCommand(() => { foreach (var f in Found) f.IsChecked = true; }, () => Found.Count > 0);
        ClearCommand = new RelayCommand(() => { foreach (var f in Found) f.IsChecked = false; }, () => Found.Count > 0);
        RemoveCommand = new RelayCommand(RemoveAsync,
            () => !IsBusy && Found.Any(f => f.IsChecked));
        ShowCommand = new RelayCommand<EmptyFolderItem>(f => Elevation.OpenFolder(f.Path));
    }

    public ICommand BrowseCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ShowCommand { get; }

    /// <summary>The places to search: your documents by default, and any others added.</summary>
    public SearchPlaces Places { get; }

    public ObservableCollection<EmptyFolderItem> Found { get; } = new();

    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    // ----- Where Windows, your programs and your files live -----

    /// <summary>
    /// Folders that are never searched. A folder here can be empty on purpose
    /// or still be in use.
    /// </summary>
    private static IEnumerable<string> ProtectedFolders()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // AppData has to go by name: SpecialFolder has no "Local Low" entry.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData");
        yield return AppContext.BaseDirectory;
        yield return Settings.Data.Root;
        yield return DataFolders.Installed(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)).Root;
        yield return Path.GetTempPath();
    }

    /// <summary>
    /// Folders that may be empty on purpose and are never removed: Desktop,
    /// Downloads and the other folders Windows makes for you.
    /// </summary>
    private static IEnumerable<string> KeptFolders()
    {
        // The shell folders. Known folders can be moved, so ask Windows
        // rather than assuming they are under the user's profile.
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.MyMusic,
            Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyVideos,
            Environment.SpecialFolder.Favorites,
            Environment.SpecialFolder.Templates,
            Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.CommonDocuments,
        })
            yield return Environment.GetFolderPath(folder);

        // The folders Windows creates on each user's account, under the
        // profile's parent, so other people's too.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // With no profile there is nothing to look under, so only the shell folders above are
        // kept.
        if (string.IsNullOrEmpty(profile))
            yield break;

        var roots = new List<string> { profile };
        try
        {
            var parent = Path.GetDirectoryName(profile);
            // A profile at a drive's root has no parent, so only the profile itself is used.
            if (parent != null) roots.AddRange(Directory.EnumerateDirectories(parent));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // The profile is listed once by itself and again among its parent's folders, so repeats
        // are dropped. Windows paths ignore case, so "C:\Users\Ann" and "C:\Users\ann" count as
        // one.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var name in new[]
            {
                "Desktop", "Documents", "Downloads", "Music", "Pictures", "Videos",
                "Favorites", "Contacts", "Links", "Saved Games", "Searches", "3D Objects", "OneDrive", "Libraries",
                "AccountPictures",
                "Pictures\\Screenshots", "Pictures\\Camera Roll", "Pictures\\Saved Pictures"
            })
                yield return Path.Combine(root, name);
    }

    private void Browse()
    {
        var picker = new OpenFolderDialog { Title = "Choose a Folder to Search" };
        if (picker.ShowDialog() == true)
            Places.AddFolder(picker.FolderName);
    }

    private async Task SearchAsync()
    {
        // Every ticked place is checked before anything starts: one that must
        // not be searched stops the search, and the summary says why.
        var roots = Places.Ticked;
        foreach (var root in roots)
        {
            var why = EmptyFolderFinder.WhyNotAllowed(root, ProtectedFolders(), true);
            if (why != null)
            {
                // This returns before IsBusy is set, so there is nothing to undo.
                Summary = root + ": " + why;
                return;
            }
        }

        IsBusy = true;

        // Says what is running outside this window, too.
        using var task = BackgroundTasks.Start(this, "Searching for Empty Folders");

        Found.Clear();
        _cts = new CancellationTokenSource();

        Summary = roots.Count == 1 ? $"Searching {roots[0]}…" : $"Searching {roots.Count} places…";
        try
        {
            // These are built once, before the search, rather than walked again for every place.
            var guarded = ProtectedFolders().ToList();
            var kept    = KeptFolders().ToList();

            var token   = _cts.Token;

            // A place inside another ticked place is skipped: the outer one
            // already looks inside it.
            var found = await Task.Run(() =>
            {
                // Paths that differ only in case are kept once, even when two places overlap. The
                // list also comes out sorted.
                var all = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var root in roots.Where(Directory.Exists))
                {
                    // A place is never treated as outer to an identical copy of itself, so both
                    // copies are searched. The set above still keeps each path only once.
                    if (roots.Any(outer => outer != root && PathSafety.IsInside(root, outer)))
                        continue;

                    foreach (var path in EmptyFolderFinder.Find(root, guarded, kept, token))
                        all.Add(path);
                }

                return all.ToList();
            });

            // After the await this runs on the window's thread again, which the bound list needs.
            foreach (var path in found)
                Found.Add(new EmptyFolderItem(path));

            var across = roots.Count == 1 ? "" : $" in {roots.Count} places";

            Summary = found.Count == 0
                ? "No empty folders found" + across + "."
                : $"Found {found.Count:N0} empty folder(s){across}. Untick any you want to keep.";
        }
        catch (OperationCanceledException)
        {
            Summary = "Search cancelled.";
        }
        finally
        {
            // Runs on cancel and on any other failure too, so the buttons always come back.
            IsBusy = false;
        }
    }

    private async Task RemoveAsync()
    {
        // Each folder is looked at again below: something could have been
        // added to it since it was found.
        var chosen = Found.Where(f => f.IsChecked).ToList();

        // If you say no, the folders are left alone and IsBusy is never set.
        if (!Dialogs.Confirm($"Move {chosen.Count} empty folder(s) to the Recycle Bin?"))
            return;

        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Moving Folders to the Recycle Bin");

        var moved = 0;
        var skipped = 0;
        // Built again for every removal rather than reused from the search.
        var guarded = ProtectedFolders().ToList();
        var kept = KeptFolders().ToList();

        try
        {
            await Task.Run(() =>
            {
                foreach (var folder in chosen)
                {
                    // Shows how many folders are already done, so three folders show 0/3, 1/3 and
                    // 2/3.
                    task.Step(moved + skipped, chosen.Count);
                    // A folder counts as skipped if it has filled up or is now protected or kept.
                    // It is not removed.
                    if (!EmptyFolderFinder.IsStillEmpty(folder.Path, guarded, kept))
                    {
                        skipped++;
                        continue;
                    }

                    try
                    {
                        // If you cancel an error dialog here, an OperationCanceledException is
                        // thrown. It is caught below and counted as a skip, and the other folders
                        // are still tried.
                        FileSystem.DeleteDirectory(folder.Path,
                            UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                        moved++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
                    {
                        skipped++;
                    }
                }
            });

            // Only the folders that are gone leave the list.
            foreach (var folder in chosen.Where(f => !Directory.Exists(f.Path)))
                Found.Remove(folder);

            Summary = $"Moved {moved} folder(s) to the Recycle Bin." +
                (skipped > 0 ? $" {skipped} were skipped (no longer empty, or in use)." : "");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
