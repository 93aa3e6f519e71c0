namespace QuameRa.Core.About;

/// <summary>
/// A report a person has written, before it is handed anywhere. Turning one into a
/// mail composer link or a pre-filled GitHub issue is deliberately elsewhere — those
/// hand-offs differ by platform and by which addresses the build names, while this is
/// identical everywhere, and that is what makes it testable without a window.
/// </summary>
public sealed record FeedbackForm(
    FeedbackKind Kind,
    string Name,
    string ReplyTo,
    string Subject,
    string Message);
