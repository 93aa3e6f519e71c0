/*
 * Holds bindable state for integrity checks: IntegrityCard tracks one check's progress and
 * outcome, and FileSystemRow stands for one drive in the file system check. Derived properties
 * such as Tone and HasSummary are re-raised only when their source value actually changes. A card
 * is driven by Start before a run and Finish after it.
 */
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class IntegrityCard : ObservableObject
{
    private IntegrityResult _result;
    private bool _isRunning;
    private double _percent;
    private bool _hasPercent;
    private string _summary = "";
    private string _lastRun = "";

    public IntegrityCard(string title, string description)
    {
        Title = title;
        Description = description;
    }

    public string Title { get; }
    public string Description { get; }

    public IntegrityResult Result
    {
        get => _result;
        set
        {
            // Set returns false for an unchanged value, so ResultName and Tone are re-raised only
            // on a real change.
            if (!Set(ref _result, value)) return;
            OnPropertyChanged(nameof(ResultName));
            OnPropertyChanged(nameof(Tone));
        }
    }

    public string ResultName => IntegrityResultText.Name(Result);
    public string Tone => IntegrityResultText.Tone(Result);

    public string Summary
    {
        get => _summary;
        set { if (Set(ref _summary, value)) OnPropertyChanged(nameof(HasSummary)); }
    }

    public bool HasSummary => _summary.Length > 0;

    public string LastRun
    {
        get => _lastRun;
        set { if (Set(ref _lastRun, value)) OnPropertyChanged(nameof(HasLastRun)); }
    }

    public bool HasLastRun => _lastRun.Length > 0;

    public bool IsRunning
    {
        get => _isRunning;
        set => Set(ref _isRunning, value);
    }

    public double Percent
    {
        get => _percent;
        set => Set(ref _percent, value);
    }

    public bool HasPercent
    {
        get => _hasPercent;
        set => Set(ref _hasPercent, value);
    }

    public void Start(string summary)
    {
        IsRunning = true;
        Percent = 0;
        // Progress shows as indeterminate until a caller sets HasPercent, and Percent is zeroed so
        // the last run's value doesn't linger.
        HasPercent = false;
        Summary = summary;
    }

    public void Finish(IntegrityResult result, string summary, string verb)
    {
        IsRunning = false;
        Result = result;
        Summary = summary;
        // The verb is followed by local time in the current culture's short general date/time
        // pattern.
        LastRun = $"{verb} {DateTime.Now:g}";
    }
}

/// <summary>
/// One drive in the file system check.
/// </summary>
public sealed class FileSystemRow : ObservableObject
{
    private bool _isChecked;
    private IntegrityResult _result;
    private string _status;

    public FileSystemRow(OptimizeDrive drive, bool windowsDrive)
    {
        Drive = drive;
        IsWindowsDrive = windowsDrive;
        CanCheck = IntegrityCheck.CanCheck(drive.Format);
        // Checkable drives start ticked except network drives, which start unticked but can still
        // be ticked.
        _isChecked = CanCheck && drive.Kind is not MediaKind.Network;
        // ReFS gets its own wording; any other uncheckable format reads "Not Supported".
        _status = CanCheck ? "Not Checked"
            : drive.Format.Equals("ReFS", StringComparison.OrdinalIgnoreCase) ? "Checks Itself (ReFS)"
            : "Not Supported";
    }

    public OptimizeDrive Drive { get; }
    public bool IsWindowsDrive { get; }
    public bool CanCheck { get; }
    public string Display => Drive.Display + (IsWindowsDrive ? "  (Windows)" : "");
    public string Size => ByteSize.Format(Drive.Size);

    public bool IsChecked
    {
        get => _isChecked;
        // Ticking an uncheckable drive stores false, so it can never be ticked.
        set => Set(ref _isChecked, value && CanCheck);
    }

    public IntegrityResult Result
    {
        get => _result;
        set { if (Set(ref _result, value)) OnPropertyChanged(nameof(Tone)); }
    }

    public string Tone => IntegrityResultText.Tone(Result);

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }
}
