namespace QuameRa.App;

/// <summary>What a message is, which decides its icon: see <see cref="MessageWindow"/>.</summary>
public enum MessageKind
{
    /// <summary>A notice.</summary>
    Info,
    /// <summary>A question to answer.</summary>
    Question,
    /// <summary>A caution before something that can't be undone.</summary>
    Warning,
    /// <summary>Something went wrong.</summary>
    Problem,
}
