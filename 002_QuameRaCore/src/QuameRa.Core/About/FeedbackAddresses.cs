namespace QuameRa.Core.About;

/// <summary>
/// The few addresses worth writing to, carried by the build rather than read from the
/// machine: the file headers name one, so an address known only to whoever ran
/// <c>setup.ps1</c> on the last build would be wrong on every other. An empty channel
/// address falls back to <see cref="Default"/>, so a build can route every kind of
/// message to one inbox, or split several of them apart later without telling a person
/// a second address changed.
/// </summary>
public sealed record FeedbackAddresses(
    string Default,
    string Feedback = "",
    string Bug = "",
    string Idea = "",
    string Security = "")
{
    public string For(FeedbackKind kind)
    {
        // Any kind not listed, including one added later, is routed to the security address.
        var channel = kind switch
        {
            FeedbackKind.Feedback => Feedback,
            FeedbackKind.Bug => Bug,
            FeedbackKind.Idea => Idea,
            _ => Security,
        };

        // A whitespace-only address counts as empty and falls back to Default.
        return string.IsNullOrWhiteSpace(channel) ? Default : channel;
    }

    /// <summary>
    /// Only Default is checked, since every kind falls back to it.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Default);

    /// <summary>
    /// A security finding should not leave a person's machine in the clear. A dedicated
    /// security channel, or a default that is an e-mail address rather than a public
    /// issue tracker, answers that.
    /// </summary>
    public bool HasPrivateSecurityAddress =>
        !string.IsNullOrWhiteSpace(Security)
        || Default.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
}
