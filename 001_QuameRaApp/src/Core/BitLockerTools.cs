using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace QuameRa.Core;

// Suspends BitLocker protection around a firmware update, which can otherwise bring up
// the BitLocker recovery prompt on the next restart.
public static class BitLockerTools
{
    /// <summary>
    /// Win32_EncryptableVolume is only found in this namespace, not in the default root\CIMV2.
    /// </summary>
    private const string Scope = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
    /// <summary>
    /// KeyProtectorType value that selects numerical-password (recovery password) protectors in
    /// Win32_EncryptableVolume.
    /// </summary>
    private const uint NumericalPassword = 3;

    public const string AccountKeysUrl = "https://aka.ms/myrecoverykey";

    // The drive Windows lives on, which is the one whose key protectors a firmware update
    // can strand. Falls back to C: when the system folder gives no root.
    public static string WindowsDrive =>
        Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? "C:";

    // Every exception here means the same thing: BitLocker is not reachable, not available
    // or not allowed, and the caller then goes on without it.
    private static bool Expected(Exception e) => e is ManagementException or COMException
        or UnauthorizedAccessException or SecurityException or PlatformNotSupportedException
        or TypeInitializationException;

    // Null when BitLocker is not available at all, which is the quiet common case: no error,
    // no question, just nothing to do.
    private static ManagementObject? Volume()
    {
        // Bounds the wait on a slow or stuck WMI service. A timeout comes back as a
        // ManagementException, which Expected treats as BitLocker not reachable.
        var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(15) };
        using var searcher = new ManagementObjectSearcher(
            new ManagementScope(Scope),
            new ObjectQuery("SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '" + WindowsDrive + "'"),
            options);
        // Only the first match is used, since one drive letter names one volume. The object
        // outlives the searcher, so the caller disposes it.
        foreach (ManagementObject volume in searcher.Get()) return volume;
        return null;
    }

    // DisableCount is the number of restarts that pass before BitLocker puts protection back,
    // so an update that reboots the machine itself is covered too. Clamped to 1-15.
    //
    // False when nothing was disabled, either because BitLocker was not there to change or
    // because the call itself failed.
    public static bool Suspend(int restarts)
    {
        try
        {
            using var volume = Volume();
            if (volume is null) return false;
            using var parameters = volume.GetMethodParameters("DisableKeyProtectors");
            // WMI takes 0-15, and 0 would suspend until someone resumes by hand. The lower bound
            // of 1 means protection always comes back by itself. Suspend(0) and Suspend(-3) both
            // give one restart, and Suspend(20) gives 15.
            parameters["DisableCount"] = (uint)Math.Clamp(restarts, 1, 15);
            using var result = volume.InvokeMethod("DisableKeyProtectors", parameters, null);
            // Only a ReturnValue of 0 is success. Any other result code becomes false.
            return Convert.ToUInt32(result["ReturnValue"]) == 0;
        }
        catch (Exception e) when (Expected(e) || e is InvalidCastException) { return false; }
    }

    public static bool Resume()
    {
        try
        {
            using var volume = Volume();
            if (volume is null) return false;
            // Puts protection back now rather than waiting for the restart count to run out.
            using var result = volume.InvokeMethod("EnableKeyProtectors", null, null);
            return Convert.ToUInt32(result["ReturnValue"]) == 0;
        }
        catch (Exception e) when (Expected(e) || e is InvalidCastException) { return false; }
    }

    // Where BitLocker stands on the Windows drive: a drive still converting counts as that, a
    // fully encrypted one as On or Suspended by its protection. Unknown when BitLocker is not
    // there or could not be asked.
    public static BitLockerState State()
    {
        try
        {
            using var volume = Volume();
            if (volume is null) return BitLockerState.Unknown;
            using var conversion = volume.InvokeMethod("GetConversionStatus", null, null);
            // A failed query is Unknown, never Off.
            if (Convert.ToUInt32(conversion["ReturnValue"]) != 0) return BitLockerState.Unknown;
            // 0 fully decrypted, 1 fully encrypted, 2/3 encrypting/decrypting, 4/5 the same but
            // paused. Status 1, and any value not listed, falls through to the protection check.
            switch (Convert.ToUInt32(conversion["ConversionStatus"]))
            {
                case 0: return BitLockerState.Off;
                case 2 or 4: return BitLockerState.Encrypting;   // underway or paused
                case 3 or 5: return BitLockerState.Decrypting;
            }
            using var protection = volume.InvokeMethod("GetProtectionStatus", null, null);
            if (Convert.ToUInt32(protection["ReturnValue"]) != 0) return BitLockerState.Unknown;
            // Only status 1 counts as On. Every other value is reported as Suspended.
            return Convert.ToUInt32(protection["ProtectionStatus"]) == 1 ? BitLockerState.On : BitLockerState.Suspended;
        }
        catch (Exception e) when (Expected(e) || e is InvalidCastException) { return BitLockerState.Unknown; }
    }

    // How much of an encrypt or decrypt run is done, in percent; null when none is underway.
    // Windows counts the encrypted share, so a decrypt run is done by the rest.
    public static int? Percent()
    {
        try
        {
            using var volume = Volume();
            if (volume is null) return null;
            using var result = volume.InvokeMethod("GetConversionStatus", null, null);
            if (Convert.ToUInt32(result["ReturnValue"]) != 0) return null;
            // Decrypting at EncryptionPercentage 30 reports 70, meaning 70% of the decrypt is
            // done.
            var encrypted = Convert.ToInt32(result["EncryptionPercentage"]);
            return Convert.ToUInt32(result["ConversionStatus"]) switch
            {
                2 or 4 => encrypted,
                3 or 5 => 100 - encrypted,
                _ => null,
            };
        }
        catch (Exception e) when (Expected(e) || e is InvalidCastException) { return null; }
    }

    // The numerical-password protectors' IDs with their recovery passwords, so they can be
    // shown beside a pointer at the account rather than lost with the machine.
    public static List<(string Id, string Password)> RecoveryKeys()
    {
        var found = new List<(string Id, string Password)>();
        try
        {
            using var volume = Volume();
            if (volume is null) return found;
            using var parameters = volume.GetMethodParameters("GetKeyProtectors");
            parameters["KeyProtectorType"] = NumericalPassword;
            using var result = volume.InvokeMethod("GetKeyProtectors", parameters, null);
            // No protectors of this type, or no ID array at all, gives an empty list.
            if (result["VolumeKeyProtectorID"] is not string[] ids) return found;
            foreach (var id in ids)
            {
                using var passwordParameters = volume.GetMethodParameters("GetKeyProtectorNumericalPassword");
                passwordParameters["VolumeKeyProtectorID"] = id;
                using var passwordResult = volume.InvokeMethod(
                    "GetKeyProtectorNumericalPassword", passwordParameters, null);
                // A protector whose password cannot be read is skipped, and the rest are still
                // collected.
                if (Convert.ToUInt32(passwordResult["ReturnValue"]) != 0) continue;
                if (passwordResult["NumericalPassword"] is string key && key.Length > 0)
                    found.Add((id, key));
            }
        }
        catch (Exception e) when (Expected(e) || e is InvalidCastException) { }
        // If an exception stops the loop part way, the keys found before it are still returned.
        return found;
    }

    private static bool IsHomeEdition
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                // Home editions report EditionID values beginning with "Core", so variants of Home
                // match too.
                return key?.GetValue("EditionID") is string edition
                    && edition.StartsWith("Core", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
            {
                // When the edition cannot be read, it is taken as not Home, and the Control Panel
                // page is tried.
                return false;
            }
        }
    }

    // Opens BitLocker's own page, which is where the recovery key comes from. Home falls back
    // to the device-encryption page, which is what that edition has instead.
    public static bool OpenWindowsPage()
    {
        try
        {
            ProcessStartInfo page;
            if (!IsHomeEdition)
            {
                // Full path into the system folder, so no PATH lookup decides which control.exe
                // runs.
                page = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "control.exe"),
                    "/name Microsoft.BitLockerDriveEncryption");
                page.UseShellExecute = true;
            }
            else
            {
                // Only the shell resolves an ms-settings: URI, hence UseShellExecute.
                page = new ProcessStartInfo("ms-settings:deviceencryption");
                page.UseShellExecute = true;
            }
            // True means the launch was handed off, not that the page opened.
            Process.Start(page);
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { return false; }
    }
}
