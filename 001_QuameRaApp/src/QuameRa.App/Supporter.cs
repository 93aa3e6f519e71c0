using System;
using System.Collections.Generic;
using QuameRa.Core.Supporter;

namespace QuameRa.App;

/// <summary>
/// Whether this copy is QuameRa Supporter, and what that unlocks.
///
/// Supporter changes how it looks - the badge under the logo and the accent colour.
///
/// A supporter is given a one-line code that they paste into Settings. The code is checked
/// against a public key that is compiled in, and codes listed in the shipped
/// withdrawn-codes.txt are turned down.
/// </summary>
public static class Supporter
{
    private static readonly string PublicKey =
        AppInfo.ReadResource("supporter-public.pem") ?? AppInfo.ReadResource("supporter-test-public.pem") ?? "";

    /// <summary>True until a real public key is compiled in.</summary>
    public static bool IsTestKey { get; } = AppInfo.ReadResource("supporter-public.pem") == null;

    /// <summary>Codes that have been withdrawn, one line each, read from the build data.</summary>
    private static readonly IReadOnlyList<string> Withdrawn =
        SupporterCode.ParseWithdrawnList(AppInfo.ReadResource("withdrawn-codes.txt") ?? "");

    public static SupporterLicense? License { get; private set; }
    public static CodeStatus CodeStatus { get; private set; } = CodeStatus.Empty;

    public static bool IsSupporter => License != null;
    public static string PlanName => IsSupporter ? "Supporter" : "Free";
    public static string HowUnlocked => License == null ? "None" : "Supporter code";
    public static string? SupporterName => string.IsNullOrWhiteSpace(License?.Name) ? null : License!.Name;

    public static string BadgeText => "Supporter";
    public static bool ShowBadge => IsSupporter && Settings.Current.ShowSupporterBadge;

    public static event Action? Changed;

    /// <summary>
    /// Re-reads the saved code. Called at startup and after a code is added or removed; whether
    /// it changes what looks different is ThemeManager's job.
    /// </summary>
    public static void Refresh()
    {
        (CodeStatus, License) = SupporterCode.Verify(Settings.Current.SupporterCode, PublicKey, Withdrawn);
        Changed?.Invoke();
    }

    /// <summary>Saves a code if it is genuine; returns what happened so the UI can say so.</summary>
    public static CodeStatus Apply(string code)
    {
        CodeStatus status = SupporterCode.Verify(code, PublicKey, Withdrawn).Item1;
        if (status == CodeStatus.Valid)
        {
            Settings.Current.SupporterCode = code.Trim();
            Settings.Current.Save();
            Refresh();
            ThemeManager.Apply();
        }
        return status;
    }

    public static void RemoveCode()
    {
        Settings.Current.SupporterCode = "";
        Settings.Current.Save();
        Refresh();
        ThemeManager.Apply();
    }
}
