namespace QuameRa.Core.Util;

/// <summary>A page the --page switch opens: the key it is written with and the page's title.</summary>
public sealed record CliPage(string Key, string Title);
