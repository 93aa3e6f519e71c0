using System;

namespace QuameRa.Core.Tools;

/// <summary>
/// Point-in-Time Recovery settings.
/// </summary>
/// <param name="Enabled">Whether PitR runs on this device.</param>
/// <param name="FrequencyMinutes">How often a snapshot is taken, in minutes.</param>
/// <param name="RetentionMinutes">How long recovery data is kept once taken, in minutes.</param>
/// <param name="MaxSpaceMb">Maximum storage space available to PitR, in MB.</param>
/// <param name="SetByOrganization">True when organization policy set these values.</param>
public sealed record PitrSettings(bool Enabled, int FrequencyMinutes,
    int RetentionMinutes, int MaxSpaceMb, bool SetByOrganization);

/// <summary>
/// One restore point.
/// </summary>
public sealed record PitrSnapshot(Guid Id, DateTime? Created, DateTime? KeptUntil);
