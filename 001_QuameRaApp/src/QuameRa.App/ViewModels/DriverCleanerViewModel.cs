/*
 * Backs a driver removal page. It reads driver packages, adapters and in-use packages off the UI
 * thread, keeps them as snapshots, and builds a sorted checklist of packages, leftover folders and
 * registry keys for one vendor. The vendor is picked from the detected adapters until the user
 * picks one, and after that a refresh keeps the user's choice. Each long-running handler sets
 * IsBusy and clears it in a finally, and most commands check IsBusy before they can run. It also
 * tracks BitLocker on the Windows drive, polling while a conversion runs, and offers suspend,
 * resume, showing the recovery key, and a restart into Safe Mode that can first create a restore
 * point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using QuameRa.Core;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;
using ActivityLog = QuameRa.Core.Util.ActivityLog;

namespace QuameRa.App.ViewModels;

/// <summary>
/// The Driver Cleaner. Finds a maker's driver packages and the leftovers they put down, and
/// removes them, best in Safe Mode, where nothing has the driver loaded.
/// </summary>
public sealed partial class DriverCleanerViewModel : ObservableObject, ILoadOnFirstVisit {
    /// <summary>
    /// Fill rebuilds this list. Each row is subscribed to ItemChanged while it is in the list, so
    /// ticking a row updates AllChecked.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DriverItem> Items { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<AdapterItem> Adapters { get; } = [];
    /// <summary>
    /// Filled once in the constructor and sorted there. Later code changes only each entry's
    /// IsSelected flag, never the list itself.
    /// </summary>
    public List<Choice<DriverVendor>> Vendors { get; } = [];
    /// <summary>
    /// Holds one adapter per detected vendor, used for download links. Adapters with no vendor are
    /// left out.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<AdapterItem> DriverLinks { get; } = [];
    /// <summary>
    /// This is computed, so RefreshAsync raises its change by hand after it refills Adapters.
    /// </summary>
    public bool HasAdapters => Adapters.Count > 0;
    /// <summary>
    /// Read once when the view model is built and never re-read.
    /// </summary>
    public bool IsSafeMode { get; } = DriverTools.IsSafeMode;

    /// <summary>False on a Store copy: Windows won't start the Store app in Safe Mode.</summary>
    public bool CanUseSafeMode { get; } = InstallKinds.CanOpenInSafeMode(Integration.Kind);

    public ICommand RefreshCommand { get; }
    public ICommand CleanCommand { get; }
    public ICommand SafeModeCommand { get; }
    public ICommand GetDriverCommand { get; }
    public ICommand BitLockerPageCommand { get; }
    public ICommand ResumeBitLockerCommand { get; }
    public ICommand ShowRecoveryKeyCommand { get; }
    public ICommand SuspendBitLockerCommand { get; }

    private BitLockerState _bitLocker;
    /// <summary>
    /// Drives can be encrypted: Windows may then ask for the 48-digit recovery key at start-up,
    /// even in Safe Mode. Suspending keeps the drive encrypted and only skips the key for its
    /// next two restarts.
    /// </summary>
    public BitLockerState BitLocker {
        get => _bitLocker;
        private set {
            // Every property computed from the state is raised here, because none of them has its
            // own backing field.
            Set(ref _bitLocker, value);
            OnPropertyChanged(nameof(HasBitLocker));
            OnPropertyChanged(nameof(BitLockerTitle));
            OnPropertyChanged(nameof(BitLockerText));
            OnPropertyChanged(nameof(IsBitLockerOn));
            OnPropertyChanged(nameof(IsBitLockerSuspended));
            // Runs on every assignment while the state is Encrypting or Decrypting.
            // WatchConversion's _watching guard keeps repeated assignments from starting a second
            // polling loop.
            if (IsBitLockerConverting) {
                WatchConversion();
            }
        }
    }

    private int? _bitLockerPercent;
    /// <summary>How far an encrypt or decrypt run has got, while one is underway.</summary>
    public int? BitLockerPercent {
        get => _bitLockerPercent;
        private set {
            // The title and text embed the percentage, so they are raised again whenever it
            // changes.
            Set(ref _bitLockerPercent, value);
            OnPropertyChanged(nameof(BitLockerTitle));
            OnPropertyChanged(nameof(BitLockerText));
        }
    }

    /// <summary>
    /// Unknown is false here. RefreshAsync sets Unknown when the process isn't running as
    /// administrator.
    /// </summary>
    public bool HasBitLocker => BitLocker is BitLockerState.On or BitLockerState.Suspended
        or BitLockerState.Encrypting or BitLockerState.Decrypting;
    public bool IsBitLockerOn => BitLocker == BitLockerState.On;
    public bool IsBitLockerSuspended => BitLocker == BitLockerState.Suspended;
    private bool IsBitLockerConverting => BitLocker is BitLockerState.Encrypting or BitLockerState.Decrypting;

    /// <summary>
    /// For example, 42 gives " (42%)" and null gives an empty string.
    /// </summary>
    private string PercentText => BitLockerPercent is { } percent ? $" ({percent}%)" : "";

    /// <summary>
    /// Any state not listed, Unknown included, falls through to the "On" title.
    /// </summary>
    public string BitLockerTitle => BitLocker switch {
        BitLockerState.Suspended => "BitLocker Is Suspended",
        BitLockerState.Encrypting => "BitLocker Is Encrypting" + PercentText,
        BitLockerState.Decrypting => "BitLocker Is Turning Off" + PercentText,
        _ => "BitLocker Is On",
    };
    /// <summary>
    /// This uses the same fallback as the title: any state that isn't Suspended, Encrypting or
    /// Decrypting gets the encrypted-drive advice.
    /// </summary>
    public string BitLockerText => BitLocker switch {
        BitLockerState.Suspended => "Drive " + BitLockerTools.WindowsDrive
            + " is still encrypted, but Windows starts without asking for the recovery key until its restarts run out."
            + " Then protection turns back on by itself.",
        BitLockerState.Encrypting => "Windows is encrypting drive " + BitLockerTools.WindowsDrive + " in the background"
            + (BitLockerPercent is { } percent ? $" ({percent}% done)" : "")
            + ", and protection turns on when it finishes. You can keep using the PC. "
            + "Save the recovery key now, and wait until encrypting finishes before you restart in Safe Mode.",
        BitLockerState.Decrypting => "Windows is decrypting drive " + BitLockerTools.WindowsDrive
            + " because BitLocker is being turned off"
            + (BitLockerPercent is { } percent ? $" ({percent}% done)" : "")
            + ". You can keep using the PC. Wait until it finishes before you restart in Safe Mode.",
        _ => "Drive " + BitLockerTools.WindowsDrive + " is encrypted. Driver changes and Safe Mode can make Windows ask for the"
            + " 48-digit recovery key at start-up. Save the key first. Suspend keeps the drive encrypted and only skips the key"
            + " for the next two restarts (Safe Mode and back), then turns itself back on. Turning BitLocker off decrypts the"
            + " whole drive, takes a long time and isn't needed for drivers.",
    };

    /// <summary>
    /// While a drive is encrypting or decrypting, checks on it every fifteen seconds so the page
    /// can say when it's done.
    /// </summary>
    private async void WatchConversion() {
        // The BitLocker setter calls this on every assignment during a conversion, including the
        // one inside this loop. Returning here keeps a single loop running.
        if (_watching) {
            return;
        }
        _watching = true;
        try {
            // The percentage is read once before the first wait, so progress shows without a
            // fifteen-second delay.
            BitLockerPercent = await Task.Run(BitLockerTools.Percent);
            while (IsBitLockerConverting) {
                await Task.Delay(TimeSpan.FromSeconds(15));
                // State and percentage are read together on the thread pool so the UI thread isn't
                // blocked while it waits.
                var (state, percent) = await Task.Run(() => (BitLockerTools.State(), BitLockerTools.Percent()));
                BitLockerPercent = percent;
                // An Unknown reading is ignored, so one failed read neither ends the loop nor
                // changes the shown state.
                if (state != BitLockerState.Unknown) {
                    // This is set before BitLocker changes. While still converting, it stays true,
                    // so the setter's call to WatchConversion returns at once. For example,
                    // Encrypting to On sets it to false, the setter doesn't start a watcher, and
                    // the while condition then ends the loop.
                    _watching = state is BitLockerState.Encrypting or BitLockerState.Decrypting;
                    BitLocker = state;
                }
            }
        }
        finally {
            // Reset here so a later conversion can start a new loop, even if a read throws.
            _watching = false;
        }
    }

    private bool _watching;

    public string SafeModeTitle => IsSafeMode ? "Running in Safe Mode" : "Safe Mode";
    /// <summary>
    /// Three texts: one for inside Safe Mode, one for outside it where the install kind can open
    /// there, and one for install kinds that can't.
    /// </summary>
    public string SafeModeText => IsSafeMode
        ? "Windows is in Safe Mode, so no driver is loaded and everything can be removed. Restarting from here starts Windows"
          + " normally again."
        : CanUseSafeMode
            ? "For the cleanest removal, restart in Safe Mode. QuameRa opens on this page there. Download the new driver"
              + " first: Safe Mode has no internet."
            : "Windows doesn't start Microsoft Store apps in Safe Mode, so this copy of QuameRa removes drivers in a"
              + " normal start. The MSI or portable version from the website can also restart into Safe Mode and finish there.";
    public string SafeModeButton => IsSafeMode ? "Restart Normally" : "Restart in Safe Mode";

    /// <summary>
    /// Stays Amd until a refresh detects a vendor or the user picks one.
    /// </summary>
    private DriverVendor _vendor = DriverVendor.Amd;
    public DriverVendor Vendor {
        get => _vendor;
        private set {
            // GetDriverText also depends on Vendor. Fill raises it, and both RefreshAsync and
            // PickVendor call Fill after changing Vendor.
            Set(ref _vendor, value);
            OnPropertyChanged(nameof(VendorName));
        }
    }
    public string VendorName => DriverCleaner.Name(Vendor);
    public string GetDriverText => "Get the Latest " + VendorName + " Driver";

    private bool _backUpPackages = true;
    public bool BackUpPackages {
        get => _backUpPackages;
        set => Set(ref _backUpPackages, value);
    }

    /// <summary>
    /// SafeModeAsync reads this before scheduling Safe Mode and only then tries to create a restore
    /// point.
    /// </summary>
    private bool _createRestorePoint = true;
    public bool CreateRestorePoint {
        get => _createRestorePoint;
        set => Set(ref _createRestorePoint, value);
    }

    /// <summary>
    /// Whether Windows Update is allowed to install drivers. Needs administrator rights to change.
    /// </summary>
    public bool WindowsUpdateDrivers {
        // There is no backing field; each read asks the system for the current setting.
        get => DriverTools.WindowsUpdateInstallsDrivers;
        set {
            // Writing back the same value does nothing, so a binding that echoes the current state
            // causes no elevation prompt.
            if (value == DriverTools.WindowsUpdateInstallsDrivers) {
                return;
            }
            // Without administrator rights it only offers a restart, and the setting stays as it
            // was.
            if (!Elevation.IsAdministrator) {
                Elevation.OfferRestart("Changing this needs administrator rights.");
            }
            else if (DriverTools.SetWindowsUpdateInstallsDrivers(value)) {
                ActivityLog.Write("Driver Cleaner", value
                    ? "Windows Update may install drivers again"
                    : "Windows Update driver installs turned off");
            }
            // Raised on every path, failures included, so a bound toggle re-reads the real setting
            // and returns to it when nothing changed.
            OnPropertyChanged(nameof(WindowsUpdateDrivers));
        }
    }

    private bool _isBusy;
    public bool IsBusy {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    private string _status = "";
    public string Status {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>
    /// Snapshots from the last refresh. Fill filters them by vendor without re-reading the drivers.
    /// _inUse matches published names case-insensitively.
    /// </summary>
    private List<DriverPackage> _packages = [];
    private HashSet<string> _inUse = new(StringComparer.OrdinalIgnoreCase);
    private bool _justCleaned;
    public bool JustCleaned {
        get => _justCleaned;
        private set => Set(ref _justCleaned, value);
    }
    /// <summary>
    /// _loaded makes EnsureLoaded run once. _vendorPicked stops a refresh from replacing a vendor
    /// the user chose.
    /// </summary>
    private bool _loaded;
    private bool _vendorPicked;

    /// <summary>
    /// Has three states: false when the list is empty or nothing is ticked, true when everything is
    /// ticked, null when mixed. For example, 2 of 3 ticked gives null. The setter ticks every row
    /// only for true, so both false and null untick them all.
    /// </summary>
    public bool? AllChecked {
        get {
            if (Items.Count == 0 || Items.All(i => !i.IsChecked)) {
                return false;
            }
            return Items.All(i => i.IsChecked) ? true : null;
        }
        set {
            foreach (var item in Items) {
                item.IsChecked = value == true;
            }
            OnPropertyChanged(nameof(AllChecked));
        }
    }

    public DriverCleanerViewModel() {
        // Cleaning needs at least one ticked row as well as not being busy.
        RefreshCommand = new RelayCommand(RefreshAsync, () => !IsBusy);
        CleanCommand = new RelayCommand(CleanAsync, () => !IsBusy && Items.Any(i => i.IsChecked));
        SafeModeCommand = new RelayCommand(SafeModeAsync, () => !IsBusy);
        // Vendor is read when the command runs, so the link follows the current pick.
        GetDriverCommand = new RelayCommand(() => Shell.OpenUrl(DriverCleaner.DownloadUrl(Vendor)));
        BitLockerPageCommand = new RelayCommand(OpenBitLockerPage);
        ResumeBitLockerCommand = new RelayCommand(ResumeBitLockerAsync, () => !IsBusy && BitLocker == BitLockerState.Suspended);
        ShowRecoveryKeyCommand = new RelayCommand(ShowRecoveryKeyAsync, () => !IsBusy);
        SuspendBitLockerCommand = new RelayCommand(SuspendBitLockerAsync, () => !IsBusy && BitLocker == BitLockerState.On);

        // Sorted case-insensitively by DriverCleaner.Name. Realtek is shown as "Realtek Audio" but
        // takes its sort position from the plain name. Every choice starts unselected;
        // RefreshAsync marks the current one.
        foreach (var vendor in Enum.GetValues<DriverVendor>().OrderBy(DriverCleaner.Name, StringComparer.OrdinalIgnoreCase)) {
            Vendors.Add(new Choice<DriverVendor>(vendor == DriverVendor.Realtek ? "Realtek Audio" : DriverCleaner.Name(vendor),
                vendor, false, PickVendor));
        }
    }

    public void EnsureLoaded() {
        if (_loaded) {
            return;
        }
        _loaded = true;
        // Runs the refresh through the command rather than awaiting RefreshAsync here.
        RefreshCommand.Execute(null);
    }

    private async Task RefreshAsync() {
        // Setting this disables every command whose CanExecute checks IsBusy.
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Reading Drivers");
        Status = "Reading drivers…";

        try {
            // The three reads run in one background task and come back as a tuple.
            var (packages, adapters, inUse) = await Task.Run(() => (DriverTools.ListPackages(), DriverTools.ListAdapters(), DriverTools.PackagesInUse()));
            // BitLocker is only queried as administrator; otherwise it is Unknown. Assigning it
            // starts the conversion watcher if a conversion is underway.
            BitLocker = Elevation.IsAdministrator ? await Task.Run(BitLockerTools.State) : BitLockerState.Unknown;

            // If a read above throws, these assignments are skipped, the previous lists stay, and
            // the finally still clears IsBusy.
            _packages = packages;
            _inUse = inUse;
            Adapters.Clear();
            foreach (var adapter in adapters) {
                Adapters.Add(new AdapterItem(adapter));
            }
            DriverLinks.Clear();
            // DistinctBy keeps the first adapter per vendor in Adapters order, then the links are
            // sorted by their text. For example, two AMD adapters give one link.
            foreach (var adapter in Adapters.Where(a => a.Vendor is not null).DistinctBy(a => a.Vendor)
                                            .OrderBy(a => a.GetDriverText, StringComparer.OrdinalIgnoreCase)) {
                DriverLinks.Add(adapter);
            }
            OnPropertyChanged(nameof(HasAdapters));
            if (!_vendorPicked) {
                var detected = adapters.Select(a => a.Vendor).OfType<DriverVendor>().ToList();
                if (detected.Count > 0) {
                    // The first detected vendor other than Realtek is preferred. For example,
                    // [Realtek, Nvidia] picks Nvidia, and [Realtek] alone falls back to Realtek.
                    Vendor = detected.FirstOrDefault(v => v != DriverVendor.Realtek, detected[0]);
                }
            }
            // Selection flags are synced on every refresh, even when the vendor didn't change.
            foreach (var choice in Vendors) {
                choice.IsSelected = choice.Value == Vendor;
            }
            Fill();
        }
        finally {
            IsBusy = false;
        }
    }

    private void PickVendor(DriverVendor vendor) {
        // Set before the early return, so even re-picking the current vendor stops auto-detection
        // from changing it later.
        _vendorPicked = true;
        // The rebuild is skipped only when the vendor is unchanged and rows exist. An empty list
        // is rebuilt.
        if (vendor == Vendor && Items.Count > 0) {
            return;
        }
        Vendor = vendor;
        Fill();
    }

    private void Fill() {
        // Old rows are unsubscribed so discarded items stop raising AllChecked.
        foreach (var item in Items) {
            item.PropertyChanged -= ItemChanged;
        }
        Items.Clear();

        var rows = new List<DriverItem>();
        foreach (var package in _packages.Where(p => DriverCleaner.IsCandidate(p, Vendor))) {
            // A package row's location is its published name. The in-use flag comes from the
            // _inUse snapshot and the default tick from TickedByDefault.
            rows.Add(new DriverItem("Driver Package", package.Description, ClassLabel(package), package.Version,
                package.PublishedName, _inUse.Contains(package.PublishedName),
                DriverCleaner.TickedByDefault(package, Vendor)) { Package = package });
        }
        foreach (var leftover in DriverCleaner.Folders(Vendor)) {
            var path = DriverTools.FolderPath(leftover);
            // A folder is listed only when its path resolves and exists. Folders start ticked and
            // are never marked in use.
            if (path is not null && Directory.Exists(path)) {
                rows.Add(new DriverItem("Folder", Path.GetFileName(path), "", "", path, false, true) { Folder = path });
            }
        }
        foreach (var leftover in DriverCleaner.RegistryKeys(Vendor)) {
            foreach (var key in DriverTools.ExistingKeys(leftover)) {
                // The name is the relative path after its first backslash. For example,
                // "Software\Vendor\App" shows as "Vendor\App". With no backslash, IndexOf gives
                // -1, so the slice starts at 0 and keeps the whole string.
                rows.Add(new DriverItem("Registry Key", leftover.Relative[(leftover.Relative.IndexOf('\\') + 1)..], "", "",
                    key.DisplayKeyPath, false, true) { Key = key });
            }
        }

        // Rows are grouped by kind text, then sorted by name and location ignoring case. Each row
        // is subscribed before it is added.
        foreach (var row in rows
                     .OrderBy(r => r.Kind).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(r => r.Location, StringComparer.OrdinalIgnoreCase)) {
            row.PropertyChanged += ItemChanged;
            Items.Add(row);
        }

        // Raised once after the refill, because Clear and Add don't pass through ItemChanged.
        OnPropertyChanged(nameof(AllChecked));
        OnPropertyChanged(nameof(GetDriverText));

        // Rows that carry a Package are counted as packages; every other row counts as a leftover.
        var packageCount = Items.Count(i => i.Package is not null);
        Status = Items.Count == 0
            ? "Nothing from " + VendorName + " was found. There's nothing to clean."
            : $"{TargetRun.Plural(packageCount, "driver package")} and {TargetRun.Plural(Items.Count - packageCount, "leftover")} from {VendorName}. "
              + "Ticked items belong to the driver; unticked ones are other parts from the same maker for you to decide.";
    }

    private void ItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Only tick changes affect AllChecked.
        if (e.PropertyName == nameof(DriverItem.IsChecked)) {
            OnPropertyChanged(nameof(AllChecked));
        }
    }

    /// <summary>
    /// Five class GUIDs get fixed labels, and any other falls back to ClassName. The string switch
    /// matches exactly, so a GUID in different letter case would fall back too.
    /// </summary>
    private static string ClassLabel(DriverPackage package) => package.ClassGuid switch {
        "{4d36e968-e325-11ce-bfc1-08002be10318}" => "Display",
        "{4d36e96c-e325-11ce-bfc1-08002be10318}" => "Sound",
        "{5c4c3332-344d-483c-8739-259e934c9cc8}" => "Software Component",
        "{e2f84ce7-8efa-411c-aa69-97454ca4cb57}" => "Extension",
        "{5989fce8-9cd0-467d-8a6a-5419e31529d4}" => "Audio Effects",
        _ => package.ClassName,
    };

    private async Task SafeModeAsync() {
        // Inside Safe Mode the button means "restart normally". If the process isn't administrator
        // or the restart call fails, the System Configuration steps are shown instead.
        if (IsSafeMode) {
            if (!Dialogs.Confirm("Restart Windows normally now? Save anything you have open first.", "Restart Normally")) {
                return;
            }
            if (Elevation.IsAdministrator && DriverTools.Restart(false, false)) {
                return;
            }
            ShowNormalStartSteps();
            return;
        }
        // For an install kind that can't open in Safe Mode, the page's explanation is shown and
        // nothing is scheduled.
        if (!CanUseSafeMode) {
            Dialogs.Info(SafeModeText);
            return;
        }
        if (!Elevation.IsAdministrator) {
            Elevation.OfferRestart("Switching Safe Mode needs administrator rights.");
            return;
        }

        // The state is re-read here because it can change after the last refresh. On and
        // converting states get their own dialogs; any other state gets a plain confirmation.
        BitLocker = await Task.Run(BitLockerTools.State);
        if (BitLocker == BitLockerState.On) {
            var choice = Dialogs.Choose(MessageKind.Warning, "BitLocker Is On",
                "Drive " + BitLockerTools.WindowsDrive + " is encrypted with BitLocker. Starting in Safe Mode can make Windows ask for"
                + " the 48-digit recovery key.\n\nSuspend and Restart keeps the drive encrypted and skips the key for the next two"
                + " restarts (into Safe Mode and back), then BitLocker turns itself back on.",
                "Save your work and close other programs first. Safe Mode has no internet, so download the new driver before you"
                + " restart. No saved recovery key yet? Click Cancel, then Show Recovery Key on this page.",
                ["Cancel", "Restart Without Suspending", "Suspend and Restart"],
                2, 0);
            // Button 0 is Cancel, 1 restarts without suspending, 2 suspends first. Cancelling, or
            // a failed suspend the user won't continue past, stops here; choice 1 goes ahead.
            if (choice == 0 || (choice == 2 && !await SuspendAsync())) {
                return;
            }
        }
        else if (IsBitLockerConverting) {
            // Choosing Wait (index 0) ends here; Restart Anyway continues.
            var work = BitLocker == BitLockerState.Encrypting ? "encrypting" : "decrypting";
            if (Dialogs.Choose(MessageKind.Warning, "BitLocker Is Busy",
                    $"Windows is still {work} drive {BitLockerTools.WindowsDrive}{PercentText}. It carries on after a restart, but it's"
                    + " safer to wait until it finishes before you restart in Safe Mode.",
                    "No saved recovery key yet? Click Wait, then Show Recovery Key on this page.", ["Wait", "Restart Anyway"], 0, 0) == 0) {
                return;
            }
        }
        else if (!Dialogs.Warn("Restart in Safe Mode now? QuameRa opens on the Driver Cleaner there so you can remove the "
                     + VendorName + " driver.", "Restart in Safe Mode",
                     "Save your work and close other programs first. Safe Mode has no internet, so download the new driver before you restart.")) {
            return;
        }

        // IsBusy is set only after the dialogs, so cancelling never disables the page.
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Preparing Safe Mode");
        try {
            // MakeRestorePointAsync returns false only when creation failed and the user declined
            // to continue.
            if (CreateRestorePoint && !await MakeRestorePointAsync()) {
                return;
            }
            // Safe Mode is scheduled before the restart. If the restart call then fails, Safe Mode
            // stays scheduled for the next start, and the message below says so.
            if (!DriverTools.ScheduleSafeMode()) {
                Dialogs.Error("Windows could not be set to start in Safe Mode.");
                return;
            }
            ActivityLog.Write("Driver Cleaner", "Restarting in Safe Mode");
            if (!DriverTools.Restart(false, false)) {
                Dialogs.Info("Windows is set to start in Safe Mode, but it didn't restart. Restart it from the Start menu.", "Restart in Safe Mode");
            }
        }
        finally {
            IsBusy = false;
        }
    }

    /// <summary>Suspends BitLocker before the Safe Mode restart. False when it failed and the restart shouldn't go ahead.</summary>
    private async Task<bool> SuspendAsync() {
        // Two restarts cover going into Safe Mode and coming back.
        if (await Task.Run(() => BitLockerTools.Suspend(2))) {
            ActivityLog.Write("Driver Cleaner", "Suspended BitLocker on " + BitLockerTools.WindowsDrive + " for two restarts");
            BitLocker = BitLockerState.Suspended;
            return true;
        }
        // On failure, the user's answer decides: true lets the Safe Mode restart go ahead
        // unsuspended.
        return Dialogs.Warn("Windows didn't suspend BitLocker. Continue anyway? Windows may ask for the recovery key when it starts.",
            "BitLocker Is On", "Have the recovery key ready before you restart.");
    }

    /// <summary>
    /// Suspends protection without leaving the page, for the same two restarts.
    /// </summary>
    private async Task SuspendBitLockerAsync() {
        // Confirmation comes before IsBusy is set, so declining leaves the page untouched.
        if (!Dialogs.Confirm("Suspend BitLocker on drive " + BitLockerTools.WindowsDrive
                + " for the next two restarts? The drive stays encrypted, and protection turns back on by itself after that.",
                "Suspend BitLocker")) {
            return;
        }
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Suspending BitLocker");
        try {
            if (await Task.Run(() => BitLockerTools.Suspend(2))) {
                ActivityLog.Write("Driver Cleaner", "Suspended BitLocker on " + BitLockerTools.WindowsDrive + " for two restarts");
                BitLocker = BitLockerState.Suspended;
            }
            else {
                // The shown state is left as it was when suspending fails.
                Dialogs.Error("Windows didn't suspend BitLocker. Try Open BitLocker Settings and Suspend Protection there.");
            }
        }
        finally {
            IsBusy = false;
        }
    }

    /// <summary>
    /// There is no confirmation; CanExecute already requires the Suspended state.
    /// </summary>
    private async Task ResumeBitLockerAsync() {
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Resuming BitLocker");
        try {
            if (await Task.Run(() => BitLockerTools.Resume())) {
                ActivityLog.Write("Driver Cleaner", "Resumed BitLocker on " + BitLockerTools.WindowsDrive);
                BitLocker = BitLockerState.On;
            }
            else {
                Dialogs.Error("Windows didn't resume BitLocker. Try Open BitLocker Settings and Resume Protection there.");
            }
        }
        finally {
            IsBusy = false;
        }
    }

    private static void OpenBitLockerPage() {
        if (!BitLockerTools.OpenWindowsPage()) {
            Dialogs.Error("Windows' BitLocker page couldn't be opened. Search the Start menu for Manage BitLocker.");
        }
    }

    /// <summary>Reads the key, if the drive lets it be read. Reading it doesn't suspend anything.</summary>
    private async Task ShowRecoveryKeyAsync() {
        // Reading keys needs administrator rights; otherwise it only offers a restart.
        if (!Elevation.IsAdministrator) {
            Elevation.OfferRestart("Showing the recovery key needs administrator rights. Open BitLocker Settings shows it too.");
            return;
        }
        var keys = await Task.Run(() => BitLockerTools.RecoveryKeys());
        if (keys.Count == 0) {
            // Button 1 opens the account keys page, 2 opens Windows' BitLocker page, and Close
            // does nothing more.
            var answer = Dialogs.Choose(MessageKind.Info, "BitLocker Recovery Key",
                "QuameRa couldn't read a recovery key for this drive. Windows' BitLocker page can back one up, or you can find"
                + " keys saved to your Microsoft account online.",
                null, ["Close", "Microsoft Account Keys", "Open BitLocker Settings"], 2, 0);
            if (answer == 1) {
                Shell.OpenUrl(BitLockerTools.AccountKeysUrl);
            }
            else if (answer == 2) {
                OpenBitLockerPage();
            }
            return;
        }

        // The text is built once. Each key is its ID without braces plus its password, with a
        // blank line between keys.
        var text = string.Join("\n\n", keys.Select(k =>
            "Key ID: " + k.Id.Trim('{', '}') + "\nRecovery key: " + k.Password));
        // The dialog is shown again after a copy or a cancelled or failed save. Only Close or a
        // successful save ends the loop.
        while (true) {
            var choice = Dialogs.Choose(MessageKind.Info, "BitLocker Recovery Key",
                $"Drive {BitLockerTools.WindowsDrive}\n\n{text}\n\nWrite it down, or save it to a USB drive. If Windows asks for it at start-up, "
                + "match the first characters of the Key ID on that screen.",
                "Keep it away from this PC: a key saved only on this drive can't help when the drive is locked.",
                ["Close", "Copy", "Save to File"], 0, 0);
            switch (choice) {
                case 0:
                    return;
                case 1:
                    if (ClipboardHelper.CopyOrExplain(text)) {
                        Dialogs.Info("The recovery key was copied. Paste it somewhere safe, then clear the clipboard.", "BitLocker Recovery Key");
                    }
                    break;
                default:
                    // With several keys, the file name uses the first key's ID, but the file holds
                    // all of them.
                    if (SaveRecoveryKey(keys[0].Id, text)) {
                        return;
                    }
                    break;
            }
        }
    }

    /// <param name="id">Used to suggest a file name.</param>
    private static bool SaveRecoveryKey(string id, string text) {
        // For example, an ID "{ABCD1234-5678-…}" suggests "BitLocker Recovery Key ABCD1234.txt".
        var dialog = new Microsoft.Win32.SaveFileDialog {
            Title = "Save the Recovery Key (a USB Drive Is Best)",
            FileName = "BitLocker Recovery Key " + id.Trim('{', '}').Split('-')[0] + ".txt",
            Filter = "Text Files (*.txt)|*.txt",
        };
        // ShowDialog returns a nullable bool; anything but true counts as cancelled, and the key
        // dialog reappears.
        if (dialog.ShowDialog() != true) {
            return false;
        }

        // A key saved on the drive it unlocks can't be read when it's needed, so this warns
        // rather than blocks.
        if (string.Equals(Path.GetPathRoot(dialog.FileName)?.TrimEnd('\\'), BitLockerTools.WindowsDrive, StringComparison.OrdinalIgnoreCase)
            && !Dialogs.Warn("This saves the key on the drive it unlocks, so it won't be there when you need it. Save it here anyway?",
                "Save the Recovery Key", "A USB drive, a printout or your Microsoft account is safer.")) {
            // Declining the warning returns false, so the caller reopens the key dialog.
            return false;
        }
        try {
            // The header names the drive and the machine. Newlines become CRLF so the file reads
            // with Windows line endings.
            File.WriteAllText(dialog.FileName, $"BitLocker recovery key for drive {BitLockerTools.WindowsDrive} on {Environment.MachineName}\r\n\r\n"
                + text.Replace("\n", "\r\n") + "\r\n");
            Dialogs.Info("The recovery key was saved to " + dialog.FileName + ".", "BitLocker Recovery Key");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Only I/O and access errors are caught here; other exceptions pass to the caller.
            Dialogs.Error("The recovery key couldn't be saved: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns true on success, or when creation failed but the user chose to continue.
    /// </summary>
    private async Task<bool> MakeRestorePointAsync() {
        Status = "Creating a restore point. This can take a minute…";
        string? failure;
        try {
            // A result of 0 counts as success; any other value is reported as the error number.
            // The description carries the local date and time in general format.
            var result = await Task.Run(() => RestorePoints.Create($"QuameRa Driver Cleaner {DateTime.Now:g}"));
            if (result == 0) {
                return true;
            }
            failure = $"Windows could not create a restore point (error {result}). System Protection may be off.";
        }
        catch (Exception ex) {
            // Any exception from creation is turned into a message the user can answer, instead of
            // ending the Safe Mode flow.
            failure = "Windows could not create a restore point: " + ex.Message;
        }

        // The failure shows both in Status and in the dialog asking whether to go on.
        Status = failure;
        return Dialogs.Warn(failure + "\n\nContinue without one?", "No Restore Point");
    }

    /// <summary>True for audio cards, so the restart advice can name the right thing to swap.</summary>
    private bool IsAudio => DriverCleaner.IsAudio(Vendor);

    private void AskToRestart(List<string> failed) {
        // At most eight failed items are listed. The advice names a sound card or a graphics card
        // depending on the vendor.
        var message = (failed.Count > 0 ? "Some items couldn't be removed:\n" + string.Join("\n", failed.Take(8)) + "\n\n" : "")
                      + "Restart Windows to finish. If you're changing the " + (IsAudio ? "sound card" : "graphics card")
                      + ", shut down instead and swap it now.\n\n"
                      + $"After Windows starts, install the newest driver: Get the Latest {VendorName} Driver on this page opens {VendorName}'s download page.";
        // Button 0 is Later, 1 Shut Down, 2 Restart. Restart's first argument is true only for
        // Shut Down.
        var choice = Dialogs.Choose(MessageKind.Question, "Finish Cleaning", message, null, ["Later", "Shut Down", "Restart"], 2, 0);
        if (choice == 0) {
            // Choosing Later inside Safe Mode tries to clear the Safe Mode boot setting so the
            // next start is normal. If that fails, the manual steps are shown.
            if (IsSafeMode && !DriverTools.ClearSafeMode()) {
                ShowNormalStartSteps();
            }
            return;
        }
        // If the restart or shutdown call fails, Safe Mode shows the manual steps and a normal
        // start shows an error.
        if (!DriverTools.Restart(choice == 1, false)) {
            if (IsSafeMode) {
                ShowNormalStartSteps();
            }
            else {
                Dialogs.Error("Windows didn't " + (choice == 1 ? "shut down" : "restart") + ". Use the Start menu instead.");
            }
        }
    }

    /// <summary>
    /// Safe Mode couldn't be cleared, so the next start would come back in Safe Mode. Says how to
    /// switch it back in System Configuration, and offers to open it.
    /// </summary>
    private static void ShowNormalStartSteps() {
        // Logged before the dialog opens, so the log records it whichever button is chosen.
        ActivityLog.Write("Driver Cleaner", "Couldn't clear Safe Mode; showed the System Configuration steps");
        var choice = Dialogs.Choose(MessageKind.Warning, "Restart Normally",
            "QuameRa couldn't set Windows to start normally, so it would come back in Safe Mode. Switch it back in System"
            + " Configuration instead:\n\n1. Press the Windows key + R, type msconfig and press Enter (or click Open System"
            + " Configuration below).\n2. Go to the Boot tab.\n3. Under Boot options, untick Safe boot.\n4. Click OK, then click Restart.",
            "If Windows asks for permission, click Yes. Save anything you have open before you click Restart.",
            ["Close", "Open System Configuration"], 1, 0);
        // Only "Open System Configuration" (index 1) tries to launch it; if that fails, the typed
        // msconfig route is given.
        if (choice == 1 && !DriverTools.OpenSystemConfiguration()) {
            Dialogs.Error("System Configuration couldn't be opened. Press the Windows key + R, type msconfig and press Enter.");
        }
    }
}
