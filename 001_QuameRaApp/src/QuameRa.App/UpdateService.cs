using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QuameRa.Core.About;
using QuameRa.Core.Updates;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// Checks, downloads and installs updates. The download is hash-checked against
/// what the manifest publishes before anything runs.
/// </summary>
public static class UpdateService
{
    /// <summary>Sent to the new copy after an install, so it can say it was updated.</summary>
    public const string UpdatedArg = "--updated";

    // One client for everything: connections are pooled across checks and downloads.
    // AllowAutoRedirect is off.
    private static readonly HttpClient Http = CreateClient();

    private static string? _pendingMsi;   // a verified installer on disk, ready to run
    private static string? _pendingSha;   // its expected hash, re-checked before it runs
    /// <summary>
    /// Set only while an automatic check runs, so a second trigger during the await returns at once
    /// instead of checking twice.
    /// </summary>
    private static bool _autoChecking;

    private static HttpClient CreateClient()
    {
        // With redirects off, a 3xx answer counts as not successful: the check reports the site
        // unreachable and the download throws with the status code.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        // The CDN on the other end checks the sender; an unnamed program gets an 'Access denied'.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("QuameRa/" + AppInfo.Version.ToString(3));
        return client;
    }

    /// <summary>The version that will install on exit, null when none is waiting.</summary>
    public static string? PendingVersion { get; private set; }

    /// <summary>Asks the website for this session's update information.</summary>
    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.GetAsync(UpdateManifest.Url(AppInfo.Channel), ct);
            // Tested before the success check, because a 404 would otherwise be reported as an
            // unreachable site.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                // A channel with no release yet is a fact, not an error: remember the check.
                MarkChecked();
                return new UpdateCheckResult(false, null,
                    $"No {AppInfo.Channel} updates have been published yet.");
            }

            // A captive portal, a corporate proxy or a wrong URL still yields *an* answer.
            if (!resp.IsSuccessStatusCode ||
                resp.Content.Headers.ContentType?.MediaType != "application/json")
                return new UpdateCheckResult(false, null,
                    "Could not reach the QuameRa website to check for updates. "
                    + "The website didn't answer with update information. Please try again later.");

            var json = await resp.Content.ReadAsStringAsync(ct);
            var info = UpdateManifest.Parse(json, AppInfo.Channel);
            // Recorded only once a JSON body arrived, so unreachable sites are not throttled and
            // get retried; an unusable manifest still counts as checked.
            MarkChecked();

            if (info == null)
                return new UpdateCheckResult(false, null,
                    "The website's update information couldn't be used, so nothing was downloaded.");

            var named = ReleaseChannels.VersionName(info.Version, AppInfo.Channel, AppInfo.TargetStable);
            return UpdateManifest.IsNewer(info, AppInfo.Version)
                ? new UpdateCheckResult(true, info, $"{AppInfo.Name} {named} is available. You have {AppInfo.VersionName}.")
                : new UpdateCheckResult(false, info, $"You have the latest version ({AppInfo.VersionName}).");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Timeouts and cancellation through ct also arrive here as TaskCanceledException.
            return new UpdateCheckResult(false, null,
                "Could not reach the QuameRa website to check for updates. " + e.Message);
        }
    }

    private static void MarkChecked()
    {
        Settings.Current.LastUpdateCheckUtc = DateTime.UtcNow;
        Settings.Current.Save();
    }

    /// <summary>
    /// Downloads the installer to a temp file, verifies its hash, and keeps it
    /// ready to run on exit. Throws <see cref="InvalidOperationException"/> on any problem.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, CancellationToken ct = default)
    {
        if (!Integration.IsInstalled)
            throw new InvalidOperationException(
                "This is the portable version. Download the new ZIP from the website.");

        var dir = Path.Combine(Path.GetTempPath(), AppInfo.Id + "-Update");
        Directory.CreateDirectory(dir);
        // Named by version, so downloading the same version again overwrites the earlier file
        // (FileMode.Create).
        var file = Path.Combine(dir, AppInfo.Id + "-" + info.Version.ToString(3) + ".msi");

        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
        // installer in memory.
        using (var resp = await Http.GetAsync(info.MsiUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"The website didn't send the installer ({(int)resp.StatusCode}). Please try again later.");
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            // FileShare.None keeps other handles off the file while it is being written.
            await using var dst = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
            await src.CopyToAsync(dst, ct);
        }

        // The hash decides: a file that doesn't match is deleted, never run.
        if (!HashMatches(file, info.Sha256))
        {
            File.Delete(file);
            throw new InvalidOperationException(
                "The downloaded installer did not match its published checksum and was deleted.");
        }

        ActivityLog.Write("Updates", "Downloaded and verified QuameRa " + info.Version.ToString(3));
        // Pending state is set only after the hash matched; a failed download leaves any earlier
        // pending install untouched.
        _pendingMsi = file;
        _pendingSha = info.Sha256;
        PendingVersion = info.Version.ToString(3);
        return file;
    }

    /// <summary>
    /// Runs the waiting installer once the app has closed. The launch waits for msiexec,
    /// then starts the new copy only if the install succeeded, and that copy names the
    /// finished version.
    /// </summary>
    public static void InstallPendingOnExit()
    {
        if (_pendingMsi == null || _pendingSha == null) return;
        if (!File.Exists(_pendingMsi)) return;

        var source = _pendingMsi;
        // Cleared before anything else, so a second call cannot launch the installer again.
        _pendingMsi = null;

        // Re-verify at the LAST moment: whatever sat in the temp folder since the
        // download must be byte-for-byte what was verified, or it is not installed.
        // The file never leaves the per-user temp folder.
        var staged = Path.Combine(Path.GetDirectoryName(source)!, Path.GetRandomFileName() + ".msi");
        try
        {
            // overwrite is false, so an existing file at the random name throws instead of being
            // used; the hash is then checked on this copy, which is what msiexec receives.
            File.Copy(source, staged, overwrite: false);
            if (!HashMatches(staged, _pendingSha))
            {
                File.Delete(staged);
                return;
            }

            ActivityLog.Write("Updates", "Installing the update " + Path.GetFileName(source));
            // Fallback when the process path is unknown.
            var me = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "QuameRa.exe");

            // The chain is built so the fresh copy starts ONLY when the install finished.
            //   1. msiexec installs silently (/passive shows a bar; /qn would be invisible);
            //      cmd /wait returns with its exit code.
            //   2. The copy starts only when the code is zero. On failure or cancel nothing
            //      starts, leaving the version that was already there.
            //   3. The window closes, leaving room for the installer to replace the files.
            // The fresh copy starts only when the install succeeded, and it names the finished version.
            Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                $"/d /s /c \"start \"\" /wait msiexec.exe /i \"{staged}\" /passive /norestart " +
                $"& if not errorlevel 1 start \"\" \"{me}\" {UpdatedArg}\"")
            { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Can't run the update, so the version that is here stays, which always works.
        }
    }

    /// <summary>Closes the app so the waiting installer can run.</summary>
    public static void InstallPendingNow() => Application.Current.Shutdown();

    /// <summary>The startup check for automatic updates. Throttled; never shows a window.</summary>
    public static async Task AutoCheckAsync(Action<string> notify, bool atStartup)
    {
        var s = Settings.Current;
        if (!s.AutoUpdate || !Integration.IsInstalled || PendingVersion != null || _autoChecking) return;
        if (!UpdateSchedule.IsDue(s.UpdateInterval, s.LastUpdateCheckUtc, DateTime.UtcNow, atStartup)) return;

        // The finally block resets the flag even when the check throws, so later checks are not
        // blocked for good.
        _autoChecking = true;
        try { await AutoCheckNowAsync(notify); }
        finally { _autoChecking = false; }
    }

    private static async Task AutoCheckNowAsync(Action<string> notify)
    {
        var result = await CheckAsync();
        // Failed checks are dropped silently here; only a real update reaches notify.
        if (!result.Available || result.Info == null) return;

        if (!Settings.Current.AutoInstall)
        {
            notify(result.Message + " Install it from Settings > Updates or About > Check for Updates.");
            return;
        }

        try
        {
            // No cancellation token is passed, so this download stops only on an error or the
            // client's timeout.
            await DownloadAsync(result.Info);
            notify($"{AppInfo.Name} {PendingVersion} has been downloaded and will install when you close " +
                   "QuameRa, which then opens again.");
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException or IOException
                                  or TaskCanceledException or UnauthorizedAccessException)
        {
            notify($"{AppInfo.Name} {result.Info.Version.ToString(3)} is available, but it could not be " +
                   $"downloaded: {e.Message}");
        }
    }

    // ----- pure helpers -----

    private static bool HashMatches(string file, string expectedHex)
    {
        using var fs = File.OpenRead(file);
        return HashMatches(fs, expectedHex);
    }

    /// <summary>Whether the stream's SHA-256 equals the expected 64-character hex hash.</summary>
    private static bool HashMatches(Stream stream, string expectedHex)
    {
        // Rewound first, so the stream must be seekable; the FileStream from File.OpenRead is.
        stream.Position = 0;
        var hash = Convert.ToHexString(SHA256.HashData(stream));  // one call hashes a stream
        // ToHexString gives uppercase, so the comparison ignores case: a manifest value of "ab12…"
        // matches "AB12…". A null expected value or one of the wrong length never matches.
        return string.Equals(hash, expectedHex, StringComparison.OrdinalIgnoreCase);
    }
}
