namespace QuameRa.Core.Updates;

/// <summary>
/// What the update manifest publishes for one release: its version, where its installer is, and the
/// installer's SHA-256, which the download must match before it runs.
/// </summary>
/// <param name="Version">The release's version.</param>
/// <param name="MsiUrl">The https address of the release's .msi.</param>
/// <param name="Sha256">The installer's SHA-256, as 64 hex characters.</param>
public sealed record UpdateInfo(Version Version, string MsiUrl, string Sha256);
