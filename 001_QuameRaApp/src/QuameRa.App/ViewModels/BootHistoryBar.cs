namespace QuameRa.App.ViewModels;

/// <summary>One bar on the boot-history chart.</summary>
public sealed record BootHistoryBar(string Label, string Value, double Height, string Tip);
