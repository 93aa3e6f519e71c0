/*
 * Wraps a BootItem for a WPF list, turning its raw timings, byte counts and impact level into
 * display text, with empty strings where a value is absent so those cells stay blank. Icon and
 * Note are the only settable state, and setting Icon also notifies NoIcon.
 */
using System.Windows.Media;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>One boot timeline row for the list.</summary>
public sealed class BootItemViewModel : ObservableObject
{
    private ImageSource? _icon;
    private string _note = "";

    public BootItemViewModel(BootItem item) => Item = item;

    public BootItem Item { get; }
    public string Name => Item.Name;
    public string Kind => Item.Kind;
    /// <summary>
    /// BootImpact.None becomes an empty string so no impact label shows.
    /// </summary>
    public string Impact => Item.Impact == BootImpact.None ? "" : Item.Impact.ToString();
    public BootImpact ImpactLevel => Item.Impact;
    public bool IsStartupEntry => Item.StartupName.Length > 0;
    /// <summary>
    /// A null StartedAfterSignIn means no start time; zero or less reads "At Sign-In", and a
    /// startup entry with no start reads "Not Running".
    /// </summary>
    public string Started => Item.StartedAfterSignIn is { } after
        ? after <= 0 ? "At Sign-In" : BootTimer.Format(TimeSpan.FromSeconds(after)) + " after sign-in"
        : IsStartupEntry ? "Not Running" : "";
    public string Processor => Item.CpuMs > 0 ? BootTimer.Format(TimeSpan.FromMilliseconds(Item.CpuMs)) : "";
    public string Disk => Item.DiskBytes > 0 ? ByteSize.Format(Item.DiskBytes) : "";
    public string Delay => Item.DelayMs > 0 ? BootTimer.Format(TimeSpan.FromMilliseconds(Item.DelayMs)) : "";
    public string Details => DetailText.Lines(
        ("Name", Name), ("Kind", Kind), ("Program", Item.Path), ("Startup Entry", Item.StartupName),
        ("Started", Started), ("Processor Time", Processor), ("Disk Read and Written", Disk),
        ("Windows Measured a Delay Of", Delay), ("Impact", Impact));
    public ImageSource? Icon
    {
        get => _icon;
        // NoIcon is computed from _icon, so its change is raised here, only when Set reports a
        // change.
        set { if (Set(ref _icon, value)) OnPropertyChanged(nameof(NoIcon)); }
    }
    public bool NoIcon => _icon is null;
    public string Note { get => _note; set => Set(ref _note, value); }
}
