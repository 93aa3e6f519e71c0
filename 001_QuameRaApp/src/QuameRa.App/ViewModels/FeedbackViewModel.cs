/*
 * Backs a feedback page: four send commands each build a contact link for one feedback kind from
 * the app's feedback settings and system details, then open it in the browser, and they are
 * enabled only while feedback is configured. The other members supply fixed page text, a
 * pre-release note, a copy-details action and a star link. Status reports the result of the last
 * successful send or copy.
 */
using QuameRa.Core.About;
using System.Windows.Input;

namespace QuameRa.App.ViewModels;

public sealed class FeedbackViewModel : ObservableObject {
    string _status = "";

    public FeedbackViewModel() {
        // The second lambda is the CanExecute check. It reads IsConfigured each time it is
        // queried, so all four send commands share one enable state.
        SendFeedbackCommand = new RelayCommand(
            () => { Send(FeedbackKind.Feedback); },
            () => IsConfigured);
        ReportBugCommand = new RelayCommand(
            () => { Send(FeedbackKind.Bug); },
            () => IsConfigured);
        RequestFeatureCommand = new RelayCommand(
            () => { Send(FeedbackKind.Idea); },
            () => IsConfigured);
        ReportSecurityCommand = new RelayCommand(
            () => { Send(FeedbackKind.Security); },
            () => IsConfigured);
        CopyDetailsCommand = new RelayCommand(() => {
            // Status changes only when the copy succeeds; on failure the helper's return value
            // leaves the previous status in place.
            if (ClipboardHelper.CopyOrExplain(Details)) {
                Status = "Details copied. Paste them into your message.";
            }
        });
        StarCommand = new RelayCommand(() => Shell.OpenUrl(AppInfo.ProjectUrl));
    }

    /// <summary>True when in-app feedback is configured.</summary>
    public bool IsConfigured => AppInfo.Feedback.IsConfigured;
    public bool IsNotConfigured => !IsConfigured;

    /// <summary>Tells the user which build they're using, when it's a pre-release.</summary>
    public string BuildNote => AppInfo.Channel switch {
        ReleaseChannel.Dev => "Internal Test Build",
        ReleaseChannel.Beta => "You're using QuameRa Beta. Your reports help shape the first full release.",
        _ => "",
    };
    /// <summary>
    /// BuildNote is empty for any channel other than Dev or Beta, so this is false for those
    /// builds.
    /// </summary>
    public bool HasBuildNote => BuildNote.Length > 0;

    public string Intro {
        get => "Tell us what's working, what isn't, and what you'd like next. Missing a feature you'd like? Let us know and we'll look into it.";
    }

    public string RateTitle {
        get => "Rate QuameRa";
    }

    public string RateText {
        get => AppInfo.RepositoryIsPublic
            ? "If QuameRa has earned it, please give it a star on GitHub."
            : "If QuameRa has earned it, you'll be able to give it a star on GitHub once its source code is public.";
    }

    /// <summary>
    /// This and RateText both follow RepositoryIsPublic, so the star button appears only when the
    /// text invites a star now.
    /// </summary>
    public bool ShowStar => AppInfo.RepositoryIsPublic;

    public string RateNote {
        get => "Before leaving a negative review, please contact us first so we can address any issues and meet your needs.";
    }

    /// <summary>The version and system details, ready to copy.</summary>
    public string Details {
        get => AppInfo.Details.ToString();
    }

    public string Status {
        get => _status;
        private set => Set(ref _status, value);
    }

    public ICommand SendFeedbackCommand { get; }
    public ICommand ReportBugCommand { get; }
    public ICommand RequestFeatureCommand { get; }
    public ICommand ReportSecurityCommand { get; }
    public ICommand CopyDetailsCommand { get; }
    public ICommand StarCommand { get; }

    /// <summary>
    /// Send is public and does not check IsConfigured itself. When Build returns null, nothing
    /// opens and Status keeps its old text. Only Bug reports add the hint to copy Details.
    /// </summary>
    public void Send(FeedbackKind kind) {
        string? link = FeedbackLinks.Build(kind, AppInfo.Feedback, AppInfo.Details);
        if (link is null) {
            return;
        }

        Shell.OpenUrl(link);
        Status = kind == FeedbackKind.Bug
            ? "The Contact Us form opened in your browser. Copy Details below and paste them into your message."
            : "The Contact Us form opened in your browser.";
    }
}
