using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace QuameRa.App;

/// <summary>
/// QuameRa's icon in the notification area while it runs: a click brings the window back, its menu
/// has "Open QuameRa" and "Exit". With the settings on, minimizing or closing the window only hides
/// it here. The icon is Windows' plain program icon until QuameRa has one of its own.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const int WmApp = 0x8000, Callback = WmApp + 1;
    private const int WmLButtonUp = 0x0202, WmLButtonDblClk = 0x0203, WmRButtonUp = 0x0205, WmContextMenu = 0x007B;
    private const int NimAdd = 0, NimDelete = 2, NifMessage = 1, NifIcon = 2, NifTip = 4;
    private static readonly IntPtr IdiApplication = new(32512);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public IntPtr Window;
        public int Id, Flags, CallbackMessage;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public int State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public int TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public int InfoFlags;
        public Guid Item;
        public IntPtr BalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    private readonly MainWindow _window;
    private readonly HwndSource _messages;
    private readonly int _taskbarCreated;
    private bool _exiting, _disposed;

    public TrayIcon(MainWindow window)
    {
        _window = window;
        // A hidden window of its own receives the icon's clicks, and Explorer's word that the taskbar came back.
        _messages = new HwndSource(new HwndSourceParameters(AppInfo.Name + " Tray") { Width = 0, Height = 0, WindowStyle = 0 });
        _messages.AddHook(OnMessage);
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        Add();

        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Minimized && Settings.Current.MinimizeToTray) window.Hide();
        };
        window.Closing += OnClosing;
    }

    private NotifyIconData Data() => new()
    {
        Size = Marshal.SizeOf<NotifyIconData>(),
        Window = _messages.Handle,
        Id = 1,
        Flags = NifMessage | NifIcon | NifTip,
        CallbackMessage = Callback,
        Icon = LoadIcon(IntPtr.Zero, IdiApplication),
        Tip = AppInfo.Name,
        Info = "",
        InfoTitle = "",
    };

    private void Add()
    {
        var data = Data();
        Shell_NotifyIcon(NimAdd, ref data);
    }

    // Close to the tray: hidden, still running. Exit from the tray menu, or Windows closing the app, really closes.
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (e.Cancel || _exiting || !Settings.Current.CloseToTray || Application.Current.Dispatcher.HasShutdownStarted) return;
        e.Cancel = true;
        _window.Hide();
    }

    private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == _taskbarCreated) Add();   // Explorer restarted and forgot the icon
        if (msg != Callback) return IntPtr.Zero;

        switch ((int)lParam & 0xFFFF)
        {
            case WmLButtonUp or WmLButtonDblClk: Restore(); break;
            case WmRButtonUp or WmContextMenu: ShowMenu(); break;
        }
        handled = true;
        return IntPtr.Zero;
    }

    private void ShowMenu()
    {
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
        var open = new MenuItem { Header = "Open " + AppInfo.Name, FontWeight = FontWeights.SemiBold };
        open.Click += (_, _) => Restore();
        var exit = new MenuItem { Header = "Exit" };
        exit.Click += (_, _) => Exit();
        menu.Items.Add(open);
        menu.Items.Add(new Separator());
        menu.Items.Add(exit);
        // Without the foreground the menu wouldn't close when clicking elsewhere.
        SetForegroundWindow(_messages.Handle);
        menu.IsOpen = true;
    }

    private void Exit()
    {
        if (!MainWindow.ConfirmExit("Exit")) return;
        _exiting = true;
        _window.Close();
    }

    /// <summary>Brings the window back from the tray or the taskbar, in front.</summary>
    public void Restore()
    {
        if (!_window.IsVisible) _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Topmost = true;
        _window.Topmost = false;
        _window.Activate();
    }

    /// <summary>Takes the icon out of the notification area.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var data = Data();
        Shell_NotifyIcon(NimDelete, ref data);
        _messages.Dispose();
    }
}
