using System.Windows.Input;
using QuameRa.Core.About;

namespace QuameRa.App.ViewModels;

/// <summary>
/// The About page: the name and version (with its channel), the changelog (this line's releases, or every change
/// since the start with the test builds' too), the credits, and the update check, which is the one in
/// Settings › Updates.
/// </summary>
public sealed class AboutViewModel : ObservableObject
{
    private bool _showChangelog;
    private bool _showHistory;

    public AboutViewModel(SettingsViewModel owner)
    {
        Owner = owner;
        HomepageCommand = new RelayCommand(() => Shell.OpenUrl(AppInfo.HomepageUrl));
        ProjectCommand = new RelayCommand(() => Shell.OpenUrl(AppInfo.ProjectUrl));
        OpenUrlCommand = new RelayCommand<string>(Shell.OpenUrl);
    }

    /// <summary>The settings page, whose update check, copyright and license lines About shows too.</summary>
    public SettingsViewModel Owner { get; }

    public string Name => AppInfo.Name;
    public string Slogan => AppInfo.Slogan;
    public string VersionText => "Version " + AppInfo.VersionName;

    /// <summary>This line's releases, newest first.</summary>
    public IReadOnlyList<ChangelogRelease> Releases => AppInfo.Releases;

    /// <summary>Every change since the start, test builds' included, newest first.</summary>
    public IReadOnlyList<ChangelogRelease> History => AppInfo.History;

    public IReadOnlyList<Credit> Credits => global::QuameRa.App.Credits.All;

    /// <summary>Whether the changelog is open.</summary>
    public bool ShowChangelog { get => _showChangelog; set => Set(ref _showChangelog, value); }

    /// <summary>Whether every change since the start is open.</summary>
    public bool ShowHistory { get => _showHistory; set => Set(ref _showHistory, value); }

    public ICommand HomepageCommand { get; }
    public ICommand ProjectCommand { get; }

    /// <summary>Opens a credit's link.</summary>
    public ICommand OpenUrlCommand { get; }
}
