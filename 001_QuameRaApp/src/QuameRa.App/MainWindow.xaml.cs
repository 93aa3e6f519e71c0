/*
 * Runs the main window: it wires the view model to the sidebar layout, does one-time startup work
 * after the first render, asks before closing while background tasks run, and handles pinning,
 * moving, hiding and drag-reordering of sidebar pages. The constructor creates MainViewModel as
 * DataContext and reacts to its property changes. ContentRendered shows notices, the welcome or
 * what's-new window and the donation prompt, then checks for updates now and every five minutes. A
 * drag is a chain of handlers: a press records a candidate page, movement past the system
 * threshold captures the mouse and hooks window-level handlers, moves reorder live, release pins
 * or unpins, and EndDrag unhooks everything. The static _closingConfirmed flag is shared by every
 * instance and lets other code mark an exit as already agreed.
 */
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using QuameRa.App.ViewModels;
using QuameRa.Core.About;
using QuameRa.Core.Startup;
using QuameRa.Core.Util;
using QuameRa.App.Views;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace QuameRa.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Guards the ContentRendered block so its startup work and the update timer run a single time
    /// even if the event is raised again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Static, so it is shared by every window: when true, OnClosing closes without asking.
    /// ConfirmExit and SkipExitQuestion set it, and ExitCancelled clears it.
    /// </summary>
    static bool _closingConfirmed;

    // The collapsed icon column looks odd under ~84px.
    private const double CollapsedSidebarWidth = 84;

    public MainWindow()
    {
        InitializeComponent();
        LogoDance.Attach(Logo);
        DataContext = _vm = new MainViewModel();
        // Lays out the sidebar once from the current settings before subscribing, because later
        // calls come only from property changes.
        ApplySidebar();
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.SidebarCollapsed) or nameof(MainViewModel.SidebarLocked))
                ApplySidebar();
            // The card animates only when a corner task appears, not when it goes away.
            if (e.PropertyName == nameof(MainViewModel.HasCornerTask) && _vm.HasCornerTask)
                SlideInTaskCard();
        };
        SourceInitialized += (_, _) =>
        {
            ThemeManager.ApplyTitleBar(this);
            // The drop target is looked up on each drop, so it follows whichever page is current
            // at that moment.
            ElevatedFileDrop.Attach(this, () => _vm.CurrentContent as IFileDropTarget);
        };
        PreviewKeyDown += FindShortcut;
        ContentRendered += async (_, _) =>
        {
            if (_started) return;
            _started = true;
            LogSlowStart();
            if (BringToFront) ComeForward();
            // Once, before the first update check is drawn over it.
            if (BetaNoticeWindow.ShouldShow) BetaNoticeWindow.ShowFor(this);

            // After a first launch or an update, before the donation nag.
            Window? whatsNew = ShowWhatsNewIfUpdated();
            // The donation prompt waits for the what's-new window to close, so the two never open
            // on top of each other.
            if (whatsNew == null) ShowDonationPrompt();
            else whatsNew.Closed += (_, _) => ShowDonationPrompt();

            NewStartupWatch.Start();

            // The first check is awaited, so the five-minute timer exists only after it finishes;
            // each tick checks again with atStartup false and stays running for the life of the
            // window.
            await UpdateService.AutoCheckAsync(s => _vm.Notice = s, atStartup: true);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            timer.Tick += async (_, _) => await UpdateService.AutoCheckAsync(s => _vm.Notice = s, atStartup: false);
            timer.Start();
        };
    }

    // A small slide while it fades, drawn from below — where the drawer opens.
    void SlideInTaskCard()
    {
        // With motion turned off the card appears at once, without the fade or slide.
        if (!Motion.Instance.Enabled) return;
        var time = TimeSpan.FromMilliseconds(220);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        TaskCard.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, time) { EasingFunction = ease });
        // Runs alongside the fade over the same 220 ms, moving the card's Y offset from 14 to 0 so
        // it rises into place.
        TaskCard.RenderTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(14, 0, time) { EasingFunction = ease });
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // No question is asked when another handler has already cancelled, when the app is
        // shutting down, or when the exit was already confirmed. Otherwise, declining the prompt
        // keeps the window open.
        if (e.Cancel || Application.Current.Dispatcher.HasShutdownStarted || _closingConfirmed) return;
        if (!BackgroundTasks.ConfirmStop("Close")) e.Cancel = true;
    }

    /// <summary>
    /// Clears the flag so the next close asks again.
    /// </summary>
    public static void ExitCancelled() => _closingConfirmed = false;

    // The drawer's own Close — its confirm question was the ask.
    public static void SkipExitQuestion() => _closingConfirmed = true;

    // true = go ahead.
    public static bool ConfirmExit(string action = "Close")
    {
        // When the user declines, this returns false and leaves the flag as it was.
        if (!BackgroundTasks.ConfirmStop(action)) return false;
        _closingConfirmed = true;
        return true;
    }

    // "Open QuameRa" brings the window forward; double-launch too.
    public bool BringToFront { get; init; }

    void ComeForward()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        // Turning Topmost on and then off raises the window above the others without leaving it
        // pinned on top.
        Topmost = true; Topmost = false;
        Activate();
    }

    static void LogSlowStart()
    {
        try
        {
            // Measures the time from process start to the first render. Only five seconds or more
            // is logged, with one decimal in invariant culture, so 6.27 becomes "6.3". Errors from
            // reading the start time are swallowed so logging cannot break startup.
            double seconds = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
            if (seconds >= 5)
                ActivityLog.Write("Start",
                    $"The window took {seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} seconds to appear.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
    }

    private void Logo_Click(object sender, RoutedEventArgs e) => LogoDance.Play(Logo);

    void FindShortcut(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+F is ignored.
        if (e.Key != Key.F || Keyboard.Modifiers != ModifierKeys.Control)
            return;
        var search = SearchBox.FirstShownIn(Pages);
        // With no visible search box, the key stays unhandled and passes on.
        if (search == null) return;
        search.FocusBox();
        e.Handled = true;
    }

    // ── Sidebar ─────────────────────────────────────────────────────────

    void ApplySidebar()
    {
        var s = Settings.Current;
        // The sidebar is adjustable only when it is expanded, unlocked and allowed by settings. A
        // collapsed sidebar uses 84, an adjustable one uses the saved width, and any other uses
        // the default. The min and max limits apply only when adjustable, so 84 is never clamped,
        // and the drag edge is hidden otherwise.
        bool adjustable = !s.SidebarCollapsed && !s.SidebarLocked && s.SidebarAdjustable;
        double width = s.SidebarCollapsed ? CollapsedSidebarWidth
            : adjustable ? s.SidebarWidth : Settings.DefaultSidebarWidth;
        SidebarColumn.MinWidth = adjustable ? Settings.MinSidebarWidth : 0;
        SidebarColumn.MaxWidth = adjustable ? Settings.MaxSidebarWidth : double.PositiveInfinity;
        SidebarColumn.Width = new GridLength(width);
        SidebarEdge.Visibility = adjustable ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SidebarEdge_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Stores the width the splitter left, clamped to the allowed range and rounded, so 231.6
        // is saved as 232.
        Settings.Current.SidebarWidth = (int)Math.Round(
            Math.Clamp(SidebarColumn.ActualWidth, Settings.MinSidebarWidth, Settings.MaxSidebarWidth));
        Settings.Current.Save();
    }

    static NavPage? PageOf(object sender) => (sender as FrameworkElement)?.DataContext as NavPage;

    void Nav_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Pages that cannot be pinned are left unhandled and get no menu of their own.
        if (PageOf(sender) is not { CanPin: true } page || sender is not FrameworkElement target) return;
        e.Handled = true;

        var menu = new ContextMenu { PlacementTarget = target };
        if (page.IsFavorite)
        {
            menu.Items.Add(MenuEntry("Unpin from Favorites", "\uE77A", true,
                () => _vm.Unpin(page, -1), null));
            menu.Items.Add(new Separator());
            // In A-to-Z order the tip explains why moving is unavailable; ShowOnDisabled in
            // MenuEntry lets the tip appear on the disabled items.
            string? sortedTip = _vm.FavoritesAToZ
                ? "Favorites are shown A to Z. Choose Default Order in Settings › General to move them."
                : null;
            menu.Items.Add(MenuEntry("Move Up", "\uE74A", _vm.CanMoveFavorite(page, -1), () => Move(page, -1), sortedTip));
            menu.Items.Add(MenuEntry("Move Down", "\uE74B", _vm.CanMoveFavorite(page, 1), () => Move(page, 1), sortedTip));
        }
        else
        {
            menu.Items.Add(MenuEntry("Pin to Favorites", "\uE718", true,
                () => _vm.Pin(page, -1), null));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuEntry("Move Up", "\uE74A", _vm.CanMoveTool(page, -1), () => Move(page, -1)));
            menu.Items.Add(MenuEntry("Move Down", "\uE74B", _vm.CanMoveTool(page, 1), () => Move(page, 1)));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Hide from Sidebar", "\uED1A", true,
            () => _vm.Hide(page), null));
        menu.IsOpen = true;
    }

    void Move(NavPage page, int by)
    {
        // The target slot is the current index plus by, and the CanMove checks decide whether the
        // entry is enabled at all.
        if (page.IsFavorite) _vm.MoveFavorite(page, _vm.FavoritePages.IndexOf(page) + by);
        else _vm.MoveTool(page, _vm.ToolPages.IndexOf(page) + by);
    }

    MenuItem MenuEntry(string header, string glyph, bool enabled, Action click,
                       string? tip = null)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Icon = new TextBlock { Text = glyph, Style = (Style)FindResource("Icon"), FontSize = 14 };
        if (tip != null)
        {
            item.ToolTip = tip;
            ToolTipService.SetShowOnDisabled(item, true);
        }
        item.Click += (_, _) => click();
        return item;
    }

    // ── Drag-and-drop reordering ────────────────────────────────────────

    Point _dragStart;
    /// <summary>
    /// _pressed is the pinnable page under the last press and can become a drag; _dragging is the
    /// page being dragged, and is null between drags.
    /// </summary>
    NavPage? _pressed, _dragging;

    void Nav_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press on a page that cannot be pinned clears the candidate, so it can never start a
        // drag.
        _pressed = PageOf(sender) is { CanPin: true } p ? p : null;
        _dragStart = e.GetPosition(this);
    }

    void Nav_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A drag starts only while the left button is held and the pointer has passed the system
        // drag distance on at least one axis.
        if (_pressed == null || _dragging != null || e.LeftButton != MouseButtonState.Pressed) return;
        var d = e.GetPosition(this) - _dragStart;
        if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        _dragging = _pressed;
        _pressed = null;
        _dragging.IsDragging = true;
        Mouse.OverrideCursor = Cursors.SizeAll;
        // The handlers are attached to the window and the mouse is captured, so moves and release
        // still arrive once the pointer leaves the item; EndDrag removes all three.
        PreviewMouseMove += Drag_Move;
        PreviewMouseLeftButtonUp += Drag_Up;
        CaptureMouse();
        LostMouseCapture += Drag_Lost;
        e.Handled = true;
    }

    static bool IsOver(FrameworkElement zone) => zone.IsVisible &&
        new Rect(0, 0, zone.ActualWidth, zone.ActualHeight).Contains(Mouse.GetPosition(zone));

    // Slot the pointer is over: before the first item in top half, after
    // the last in bottom half.
    static int IndexAt(ItemsControl list, int count)
    {
        // Returns the first visible container whose middle lies below the pointer. With the
        // pointer in the lower half of item 1, item 1 is passed over and item 2 is returned,
        // giving slot 2; containers not generated are skipped, and past them all the result is
        // count.
        for (int i = 0; i < count; i++)
            if (list.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement fe && fe.IsVisible &&
                Mouse.GetPosition(fe).Y < fe.ActualHeight / 2)
                return i;
        return count;
    }

    void ShowDropZone(Panel? zone)
    {
        var tint = (Brush)FindResource("AccentTint");
        // At most one zone is tinted, and null clears both.
        FavoritesZone.Background = zone == FavoritesZone ? tint : Brushes.Transparent;
        ToolsDropArea.Background = zone == ToolsDropArea ? tint : Brushes.Transparent;
    }

    void Drag_Move(object sender, MouseEventArgs e)
    {
        if (_dragging is not { } page) return;
        e.Handled = true;

        if (IsOver(FavoritesZone))
        {
            ShowDropZone(page.IsFavorite ? null : FavoritesZone);
            // Reordering within Favorites happens live, and only for a favorite while A-to-Z
            // sorting is off; a tool only sees the highlight here.
            if (!page.IsFavorite || _vm.FavoritesAToZ) return;
            int to = IndexAt(FavoritesList, _vm.FavoritePages.Count);
            int from = _vm.FavoritePages.IndexOf(page);
            // Taking the page out of its old slot shifts later slots down by one. For example,
            // from 1 with the pointer at slot 4, it moves to 3.
            _vm.MoveFavorite(page, from < to ? to - 1 : to);
        }
        else if (IsOver(ToolsZone))
        {
            ShowDropZone(page.IsFavorite ? ToolsDropArea : null);
            ScrollNearEdge();
            // Reordering within Tools also happens live, but only while the tools list is shown.
            if (page.IsFavorite || !_vm.ToolsVisible) return;
            int to = IndexAt(ToolsList, _vm.ToolPages.Count);
            int from = _vm.ToolPages.IndexOf(page);
            _vm.MoveTool(page, from < to ? to - 1 : to);
        }
        else
        {
            ShowDropZone(null);
        }
    }

    void ScrollNearEdge()
    {
        var y = Mouse.GetPosition(ToolsZone).Y;
        // Within 28 px of the top or bottom edge, each mouse move scrolls the list by 12 px.
        if (y < 28)
            ToolsZone.ScrollToVerticalOffset(ToolsZone.VerticalOffset - 12);
        else if (y > ToolsZone.ActualHeight - 28)
            ToolsZone.ScrollToVerticalOffset(ToolsZone.VerticalOffset + 12);
    }

    void Drag_Up(object sender, MouseButtonEventArgs e)
    {
        if (_dragging is not { } page) return;
        e.Handled = true;

        // Only crossing between the lists happens on release, since moves within a list were
        // already applied. Unpinning into a hidden tools list passes -1 instead of a slot.
        if (!page.IsFavorite && IsOver(FavoritesZone))
            _vm.Pin(page, IndexAt(FavoritesList, _vm.FavoritePages.Count));
        else if (page.IsFavorite && IsOver(ToolsZone))
            _vm.Unpin(page, _vm.ToolsVisible ? IndexAt(ToolsList, _vm.ToolPages.Count) : -1);

        EndDrag();
    }

    void Drag_Lost(object sender, MouseEventArgs e)
    {
        // Capture loss also bubbles up from child elements; only the window's own loss ends the
        // drag.
        if (e.OriginalSource == this) EndDrag();
    }

    void EndDrag()
    {
        // Does nothing when no drag is running. The handlers are removed before capture is
        // released, so the resulting LostMouseCapture does not come back here.
        if (_dragging is not { } page) return;
        _dragging = null;
        page.IsDragging = false;
        PreviewMouseMove -= Drag_Move;
        PreviewMouseLeftButtonUp -= Drag_Up;
        LostMouseCapture -= Drag_Lost;
        if (IsMouseCaptured) ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
        ShowDropZone(null);
    }

    /// <summary>Startup flags from a second launch.</summary>
    public void HandleArgs(IEnumerable<string> args)
    {
        // The "--page=" prefix is seven characters long, so "--page=settings" navigates to
        // "settings". Cleaning runs on the thread pool so the window is not blocked, and any other
        // argument is ignored.
        foreach (var a in args)
            if (a.StartsWith("--page=", StringComparison.OrdinalIgnoreCase))
                _vm.Navigate(a[7..]);
            else if (a.Equals("/autoclean", StringComparison.OrdinalIgnoreCase))
                Task.Run(AutoClean.Run);
            else if (a.StartsWith(ScheduledCleaning.Arg, StringComparison.OrdinalIgnoreCase))
            {
                string id = a[ScheduledCleaning.Arg.Length..];
                Task.Run(() => ScheduledCleaning.Run(id));
            }
    }

    private void DismissNotice_Click(object sender, RoutedEventArgs e) => _vm.Notice = "";
    private void DismissDonation_Click(object sender, RoutedEventArgs e) => _vm.ShowDonationBanner = false;
    private void Donate_Click(object sender, RoutedEventArgs e) => Donation.OpenKoFi();

    public void ShowFullChangelog()
    {
        _vm.ShowChangelog();
        Activate();
    }

    public void RefreshStartup() => _vm.Startup.RefreshCommand.Execute(null);

    public void OpenSettings(string key)
    {
        _vm.Navigate(key);
        Activate();
    }

    private void ShowDonationPrompt()
    {
        // This can also run later, from the what's-new window's Closed event, so it checks that
        // this window is still loaded and visible.
        if (Donation.ShouldPrompt && IsLoaded && IsVisible)
            DonationWindow.ShowFor(this);
    }

    /// <summary>
    /// Shows the welcome window on first launch, or the changes since the
    /// last seen version after an update when that is turned on.
    /// </summary>
    /// <returns>The window shown, if any.</returns>
    private Window? ShowWhatsNewIfUpdated()
    {
        Window? shown = null;
        var s = Settings.Current;
        Version current = AppInfo.Version;
        // A missing or unparseable stored version counts as a first launch and shows the welcome
        // window.
        Version? seen = Version.TryParse(s.LastSeenVersion, out var stored) ? Changelog.Normalize(stored) : null;

        if (seen == null)
            shown = WelcomeWindow.ShowFor(this);
        else if (seen < current && s.ShowWhatsNewAfterUpdate)
        {
            var unseen = Changelog.Since(AppInfo.Releases, seen, current);
            // What's new appears only for an older stored version, when the option is on and at
            // least one release lies between the two versions.
            if (unseen.Count > 0) shown = WhatsNewWindow.ShowFor(unseen, seen);
        }

        // The stored version is rewritten whenever it differs, including a downgrade, and is
        // always stored with three parts, such as "1.4.2".
        if (seen == null || seen != current)
        {
            s.LastSeenVersion = current.ToString(3);
            s.Save();
        }
        return shown;
    }
}
