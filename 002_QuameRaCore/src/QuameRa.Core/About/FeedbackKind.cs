namespace QuameRa.Core.About;

/// <summary>
/// The kinds of feedback message someone can send.
/// </summary>
public enum FeedbackKind
{
    /// <summary>General feedback.</summary>
    Feedback = 0,
    /// <summary>A bug report.</summary>
    Bug = 1,
    /// <summary>A feature request.</summary>
    Idea = 2,
    /// <summary>A security report.</summary>
    Security = 3,
}
