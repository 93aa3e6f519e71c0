namespace QuameRa.App;

/// <summary>Light or dark, or whichever Windows uses for apps.</summary>
public enum AppTheme
{
    /// <summary>Match Device: follows Windows' app mode.</summary>
    System,
    Light,
    Dark,
}
