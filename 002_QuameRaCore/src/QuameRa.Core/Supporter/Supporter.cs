namespace QuameRa.Core.Supporter;

/// <summary>An unlocked supporter license.</summary>
public sealed record SupporterLicense(string Id, string Name, DateOnly Issued);
