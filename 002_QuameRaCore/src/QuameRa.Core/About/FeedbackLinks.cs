namespace QuameRa.Core.About;

/// <summary>
/// How someone can send QuameRa feedback: builds the link for each kind of message.
/// </summary>
/// <remarks>
/// A kind with no address gets no link (<see langword="null"/>). An address must be a <c>mailto:</c> link, which opens a draft the person still reviews and sends, or an <c>https:</c> page; anything else is rejected. Kept apart from the display code so the subject and body can be checked without putting up the page.
/// </remarks>
public static class FeedbackLinks
{
    /// <summary>
    /// The most characters a mail link may run to.
    /// </summary>
    public const int MaxMailtoLength = 2000;

    /// <summary>
    /// The subject line for a kind of feedback, with <paramref name="shortName"/> filled in: '[Bug Report] QuameRa ', '[Feature Request] QuameRa ', '[Security] QuameRa ', and '[Feedback] QuameRa ' otherwise — the tag tells which kind of message each one is, the trailing space a spot for the person's own summary.
    /// </summary>
    public static string Subject(FeedbackKind kind, string shortName)
        => kind switch
        {
            FeedbackKind.Bug => "[Bug Report] " + shortName + " ",
            FeedbackKind.Idea => "[Feature Request] " + shortName + " ",
            FeedbackKind.Security => "[Security] " + shortName + " ",
            _ => "[Feedback] " + shortName + " ",
        };

    /// <summary>
    /// The body a kind starts with before the person writes a word: a bug report asks what they were doing, what they expected, what happened and how to repeat it, followed by the version and system details; a security report asks for the steps and the impact; an idea asks what they'd like and why. A kind with no body text returns the empty string.
    /// </summary>
    public static string Body(FeedbackKind kind, ReportDetails details)
    {
        var b = new System.Text.StringBuilder();
        // Kinds without a case here, including plain Feedback, fall through and yield "", which
        // Build reads as "no body".
        switch (kind)
        {
            case FeedbackKind.Bug:
                b.Append("What I was doing:\n\n\nWhat I expected:\n\n\nWhat happened:\n\n\nSteps to repeat:\n1. \n2. \n\n");
                b.Append("Details:\n").Append(details).Append('\n');
                break;
            case FeedbackKind.Idea:
                b.Append("What I'd like ").Append(ShortName(details)).Append(" to do:\n\n\nWhy it would help:\n\n");
                break;
            case FeedbackKind.Security:
                b.Append("Steps to reproduce the problem:\n1. \n2. \n\n");
                // Unlike a bug report, the security body does not append the version and system
                // details.
                b.Append("What someone could do with it:\n\n\n(Please don't include passwords or other personal data.)\n");
                break;
        }
        return b.ToString();
    }

    /// <summary>
    /// Builds the link for <paramref name="kind"/>: a <c>mailto:</c> address gets the subject and the kind's canned body (<see cref="Body">Body</see>), an <c>https:</c> address gets the topic and version. Returns <see langword="null"/> if there's no address; any other scheme throws.
    /// </summary>
    public static string? Build(FeedbackKind kind, FeedbackAddresses addresses, ReportDetails details)
    {
        // A blank or whitespace-only address trims to nothing and means "no link for this kind",
        // so the caller gets null rather than an error.
        var target = addresses.For(kind).Trim();
        if (target.Length == 0) return null;
        if (target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            // An address may already carry its own query (say a cc field); a second '?' would
            // break the link, so the subject is then joined with '&'.
            var sep = target.Contains('?') ? '&' : '?';
            // Escaping turns the spaces and brackets of "[Bug Report] QuameRa " into %20 and
            // %5B/%5D, so the subject survives as one parameter.
            var link = $"{target}{sep}subject={Uri.EscapeDataString(Subject(kind, ShortName(details)))}";
            var body = Body(kind, details);
            // Plain feedback has no canned body, so its link stops after the subject instead of
            // carrying an empty "&body=".
            return body.Length == 0 ? link : link + "&body=" + Uri.EscapeDataString(body);
        }
        if (target.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
        {
            var sep = target.Contains('?') ? '&' : '?';
            return $"{target}{sep}topic={Uri.EscapeDataString(TopicName(kind))}&version={Uri.EscapeDataString(details.VersionName)}";
        }
        // Any other scheme throws instead of returning null, so a misconfigured address shows up
        // at once rather than looking like "no address".
        throw new ArgumentException("Feedback addresses must start with mailto: or https: (" + target + ").");
    }

    /// <summary>
    /// The body for a drafted message from the Feedback tab's panel: the message, then (after a blank line and a '---' break) who it's from (Name, and a reply address if given) and the version and system details. <paramref name="details"/> is <see langword="null"/> when no details are wanted; the '---' break is left out when there is nothing to add after the message.
    /// </summary>
    public static string FormBody(FeedbackForm form, ReportDetails? details)
    {
        // Windows line breaks are folded to '\n' so the message matches the '\n' separators added
        // below.
        var b = new System.Text.StringBuilder(form.Message.Trim().Replace("\r\n", "\n"));
        var name = form.Name.Trim();
        var replyTo = form.ReplyTo.Trim();
        var added = name == "" ? replyTo : replyTo == "" ? name : name + " <" + replyTo + ">";
        // The '---' break only goes in when a From line or details will follow it.
        if (added.Length > 0 || details != null) b.Append("\n\n---");
        if (added.Length > 0) b.Append("\nFrom: ").Append(added);
        if (details != null) b.Append("\n").Append(details);
        // The body always ends with one newline, even for an empty message.
        return b.Append('\n').ToString();
    }

    /// <summary>
    /// The subject for a drafted message: <see cref="Subject">Subject</see>'s kind tag and short name, then the person's subject line if there is one: '[Bug Report] QuameRa - Won't start'.
    /// </summary>
    public static string FormSubject(FeedbackForm form, ReportDetails details)
        => string.IsNullOrWhiteSpace(form.Subject)
            ? Subject(form.Kind, ShortName(details)).TrimEnd()
            : Subject(form.Kind, ShortName(details)) + "- " + form.Subject.Trim();

    /// <summary>
    /// Builds the <c>mailto:</c> link for a drafted message from the Feedback tab's panel: the kind picks the address, the subject is <see cref="FormSubject">FormSubject</see>, and the body is <see cref="FormBody">FormBody</see>, with the version and system details only when <paramref name="includeDetails"/> is set. Returns <see langword="null"/> when the address isn't a mail link.
    /// </summary>
    public static string? BuildFromForm(FeedbackForm form, FeedbackAddresses addresses, ReportDetails details, bool includeDetails)
    {
        var target = addresses.For(form.Kind).Trim();
        // Web-page and empty addresses both give null here; the form only drafts mail.
        if (!target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return null;
        var sep = target.Contains('?') ? '&' : '?';
        return target + sep + "subject=" + Uri.EscapeDataString(FormSubject(form, details))
            + "&body=" + Uri.EscapeDataString(FormBody(form, includeDetails ? details : null));
    }

    /// <summary>
    /// The address a <c>mailto:</c> link opens the draft to: the scheme and anything after the address (the subject and body) taken off, so a send button can name the address without showing the whole link.
    /// </summary>
    public static string EmailAddress(string mailto)
    {
        var rest = mailto.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? mailto[7..] : mailto;
        var query = rest.IndexOf('?');
        return query < 0 ? rest : rest[..query];
    }

    /// <summary>
    /// The topic tag a feedback web page gets for each kind of message.
    /// </summary>
    /// <param name="kind">The kind of message.</param>
    /// <returns>The tag.</returns>
    public static string TopicName(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Bug => "Bug Report",
        FeedbackKind.Idea => "Feature Request",
        FeedbackKind.Security => "Security",
        _ => "General Feedback",
    };

    /// <summary>
    /// The lowercase word for a kind of feedback.
    /// </summary>
    public static string TypeName(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Bug => "bug",
        FeedbackKind.Idea => "idea",
        FeedbackKind.Security => "security",
        _ => "feedback",
    };

    /// <summary>
    /// <paramref name="d"/>'s product name without a ' Dev' or ' Beta' ending.
    /// </summary>
    private static string ShortName(ReportDetails d)
    {
        // Only one ending is removed, and the match is case-sensitive: "QuameRa Dev" becomes
        // "QuameRa", but "QuameRa dev" stays as it is.
        foreach (var tag in new[] { " Dev", " Beta" })
            if (d.AppName.EndsWith(tag, StringComparison.Ordinal)) return d.AppName[..^tag.Length];
        return d.AppName;
    }
}
