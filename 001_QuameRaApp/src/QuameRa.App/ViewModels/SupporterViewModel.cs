/*
 * Shows the supporter state from Supporter and lets the user apply or remove a supporter code; the
 * badge setting is saved straight to Settings. Whenever Supporter raises Changed, every property
 * is announced again so that all bindings re-read the current state.
 */
using System.ComponentModel;
using System.Windows.Input;
using QuameRa.Core.Supporter;

namespace QuameRa.App.ViewModels;

/// <summary>The Supporter tab: shows the supporter state and lets a supporter code be applied or removed.</summary>
public sealed class SupporterViewModel : ObservableObject
{
    private string _code = "";
    private string _status = "";

    public SupporterViewModel()
    {
        KoFiCommand = new RelayCommand(() => Shell.OpenUrl("https://support.example/brinetec"));
        // Apply stays disabled until the code box holds something other than whitespace.
        ApplyCodeCommand = new RelayCommand(ApplyCode, () => !string.IsNullOrWhiteSpace(Code));
        // Remove is offered only while a license is present.
        RemoveCodeCommand = new RelayCommand(RemoveCode, () => Supporter.License is not null);

        // The view model subscribes once here and never unsubscribes.
        Supporter.Changed += Refresh;
    }

    public bool IsSupporter => Supporter.IsSupporter;
    public bool IsFree => !Supporter.IsSupporter;
    public string PlanName => Supporter.PlanName;
    /// <summary>
    /// If no supporter name is available, a general thank-you is shown.
    /// </summary>
    public string Thanks => Supporter.SupporterName is { } name
        ? $"Thank you, {name}!"
        : "Thank you for supporting QuameRa!";
    public bool HasCode => Supporter.License is not null;
    public bool IsTestKey => Supporter.IsTestKey;

    public bool ShowBadge
    {
        get => Settings.Current.ShowSupporterBadge;
        set
        {
            Settings.Current.ShowSupporterBadge = value;
            // The setting is saved before Supporter is asked to refresh.
            Settings.Current.Save();
            Supporter.Refresh();
        }
    }

    public string Code
    {
        get => _code;
        set => Set(ref _code, value);
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public ICommand KoFiCommand { get; }
    public ICommand ApplyCodeCommand { get; }
    public ICommand RemoveCodeCommand { get; }

    private void ApplyCode()
    {
        CodeStatus status = Supporter.Apply(Code);
        Status = SupporterCode.Describe(status);
        // Only a valid code clears the box; any other status keeps the text so it can be
        // corrected.
        if (status == CodeStatus.Valid) Code = "";
    }

    private void RemoveCode()
    {
        // Cancelling leaves both the code and the status message unchanged.
        if (!Dialogs.Confirm("Remove your supporter code from this PC? You can enter it again at any time."))
        {
            return;
        }

        Supporter.RemoveCode();
        Status = "Your supporter code was removed from this PC.";
    }

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    private void Refresh() => OnPropertyChanged(string.Empty);
}
