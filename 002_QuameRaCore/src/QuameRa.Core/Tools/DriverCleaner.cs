/*
 * Sorts driver packages by vendor and decides which belong to a vendor's graphics stack or, for
 * Realtek, its audio stack. A package is a candidate when its Provider text names the vendor and
 * its class GUID is in that vendor's class set. A graphics vendor's candidate in the display class
 * is ticked by default outright; any other candidate is ticked only when its device names and
 * description hit the vendor's include words and miss its exclude words. The same vendor value
 * also selects a display name, a download page and fixed lists of leftover folders and registry
 * keys.
 */
using System.Text.RegularExpressions;

namespace QuameRa.Core.Tools;

public static class DriverCleaner
{
    public const string DisplayClass = "{4d36e968-e325-11ce-bfc1-08002be10318}";
    public const string MediaClass = "{4d36e96c-e325-11ce-bfc1-08002be10318}";
    public const string SoftwareComponentClass = "{5c4c3332-344d-483c-8739-259e934c9cc8}";
    public const string ExtensionClass = "{e2f84ce7-8efa-411c-aa69-97454ca4cb57}";
    public const string AudioProcessingObjectClass = "{5989fce8-9cd0-467d-8a6a-5419e31529d4}";

    /// <summary>
    /// Looked up case-insensitively, so the casing of a package's ClassGuid does not matter.
    /// </summary>
    private static readonly HashSet<string> GraphicsClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        DisplayClass,
        MediaClass,
        SoftwareComponentClass,
        ExtensionClass,
    };

    /// <summary>
    /// Shares the media, software component and extension classes with the graphics set, but has
    /// the audio processing object class instead of display.
    /// </summary>
    private static readonly HashSet<string> AudioClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        MediaClass,
        SoftwareComponentClass,
        ExtensionClass,
        AudioProcessingObjectClass,
    };

    /// <summary>
    /// Each vendor has an include pattern and an exclude pattern, and TickedByDefault needs the
    /// first to match and the second not to. Nvidia's exclude pattern can never match once wrapped
    /// in word boundaries, so Nvidia results rest on the include pattern alone.
    /// </summary>
    private static readonly Dictionary<DriverVendor, (Regex on, Regex off)> Words = new()
    {
        [DriverVendor.Amd] = (
            Rx("radeon|graphics|display|high definition audio|hdmi|amd software|firepro"),
            Rx("chipset|psp|gpio|smbus|i2c|pci|sfh|sensor|streaming audio|ryzen|usb|sata|raid|power plan|uart")),
        [DriverVendor.Intel] = (
            Rx("graphics|display audio|iris|arc|uhd|igcc|media sdk|video"),
            Rx("management engine|chipset|serial io|smart sound|sst|bluetooth|wireless|wi-fi|rapid storage|thunderbolt|dynamic tuning|gna|npu|ethernet|sound wire|soundwire")),
        [DriverVendor.Nvidia] = (Rx("."), Rx("$^")),    // GeForce, RTX A, quadro etc is all display
        [DriverVendor.Realtek] = (
            Rx("audio|sound|hd audio|speaker|codec"),
            Rx("card reader|ethernet|lan|wireless|bluetooth|usb|network|camera")),
    };

    /// <summary>
    /// Word boundaries keep matches to whole words: 'arc' matches Arc but not 'search', and 'pci'
    /// does not match inside 'pcie'.
    /// </summary>
    private static Regex Rx(string words) =>
        new(@"\b(" + words + @")\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Any value other than Amd, Intel or Nvidia falls to the Realtek arm, here and in the other
    /// vendor switches.
    /// </summary>
    public static string Name(DriverVendor vendor) => vendor switch
    {
        DriverVendor.Amd => "AMD",
        DriverVendor.Intel => "Intel",
        DriverVendor.Nvidia => "NVIDIA",
        _ => "Realtek",
    };

    /// <summary>
    /// This choice selects AudioClasses over GraphicsClasses and turns off the display-class
    /// shortcut in TickedByDefault.
    /// </summary>
    public static bool IsAudio(DriverVendor vendor) => vendor == DriverVendor.Realtek;

    public static string DownloadUrl(DriverVendor vendor) => vendor switch
    {
        DriverVendor.Amd => "https://www.amd.com/en/support/download/drivers.html",
        DriverVendor.Intel => "https://www.intel.com/content/www/us/en/support/detect.html",
        DriverVendor.Nvidia => "https://www.nvidia.com/en-us/drivers/",
        _ => "https://www.realtek.com/Download/List?cate_id=593",
    };

    /// <summary>
    /// Which vendor a device's hardware id belongs to, from its PCI vendor id - the id never says the device is
    /// display rather than chipset, only the class decides that.
    /// </summary>
    public static DriverVendor? VendorFromHardwareId(string hardwareId)
    {
        // Takes the first VEN_ followed by four hex digits in any case. For example,
        // 'PCI\VEN_10de&DEV_...' yields '10de', which is upper-cased to '10DE' and mapped to
        // Nvidia. Null input is treated as empty and gives null.
        Match match = Regex.Match(hardwareId ?? "", @"VEN_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value.ToUpperInvariant() switch
        {
            "1002" or "1022" => DriverVendor.Amd,
            "8086" => DriverVendor.Intel,
            "10DE" => DriverVendor.Nvidia,
            "10EC" => DriverVendor.Realtek,
            _ => null,
        };
    }

    /// <summary>Which vendor a package's Provider names - NVIDIA is checked before the others.</summary>
    public static DriverVendor? VendorFromProvider(string provider)
    {
        string text = provider ?? "";
        // The first hit wins, so a Provider naming both NVIDIA and Intel gives Nvidia. Each name
        // must be a whole word, so 'ATI' does not match inside 'Corporation'.
        if (Regex.IsMatch(text, @"\bNVIDIA\b", RegexOptions.IgnoreCase))
        {
            return DriverVendor.Nvidia;
        }
        if (Regex.IsMatch(text, @"\b(AMD|ATI|Advanced Micro Devices)\b", RegexOptions.IgnoreCase))
        {
            return DriverVendor.Amd;
        }
        if (Regex.IsMatch(text, @"\bIntel\b", RegexOptions.IgnoreCase))
        {
            return DriverVendor.Intel;
        }
        if (Regex.IsMatch(text, @"\bRealtek\b", RegexOptions.IgnoreCase))
        {
            return DriverVendor.Realtek;
        }
        return null;
    }

    /// <summary>
    /// Both checks must pass. An Intel-provided package in the media class is a candidate for
    /// Intel, but one in the audio processing object class is not, because that class is only in
    /// AudioClasses.
    /// </summary>
    public static bool IsCandidate(DriverPackage package, DriverVendor vendor) =>
        VendorFromProvider(package.Provider) == vendor
        && (IsAudio(vendor) ? AudioClasses : GraphicsClasses).Contains(package.ClassGuid);

    public static bool TickedByDefault(DriverPackage package, DriverVendor vendor)
    {
        if (!IsCandidate(package, vendor))
        {
            return false;
        }
        if (!IsAudio(vendor) && string.Equals(package.ClassGuid, DisplayClass, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Device names and description are joined into one text before matching. For AMD, a text
        // naming both 'graphics' and 'chipset' hits both patterns and stays unticked.
        string text = string.Join(" ", package.Devices.Append(package.Description));
        (Regex on, Regex off) = Words[vendor];
        return on.IsMatch(text) && !off.IsMatch(text);
    }

    /// <summary>
    /// Each entry pairs a named root location with a path under it, and the list is fixed per
    /// vendor.
    /// </summary>
    public static IReadOnlyList<DriverLeftover> Folders(DriverVendor vendor) => vendor switch
    {
        DriverVendor.Amd => new[]
        {
            new DriverLeftover("LocalApplicationData", @"AMD\DxCache"),
            new DriverLeftover("LocalApplicationData", @"AMD\DxcCache"),
            new DriverLeftover("LocalApplicationData", @"AMD\GLCache"),
            new DriverLeftover("LocalApplicationData", @"AMD\VkCache"),
            new DriverLeftover("LocalApplicationData", "RadeonInstaller"),
            new DriverLeftover("ProgramFiles", @"AMD\CNext"),
            new DriverLeftover("ProgramFiles", @"ATI Technologies"),
            new DriverLeftover("SystemDrive", "AMD"),
        },
        DriverVendor.Intel => new[]
        {
            new DriverLeftover("LocalApplicationData", @"Intel\ShaderCache"),
            new DriverLeftover("LocalLow", @"Intel\ShaderCache"),
        },
        DriverVendor.Nvidia => new[]
        {
            new DriverLeftover("CommonApplicationData", "NVIDIA"),
            new DriverLeftover("CommonApplicationData", "NVIDIA Corporation"),
            new DriverLeftover("LocalApplicationData", "NVIDIA"),
            new DriverLeftover("LocalApplicationData", "NVIDIA Corporation"),
            new DriverLeftover("LocalLow", "NVIDIA"),
            new DriverLeftover("ProgramFiles", "NVIDIA Corporation"),
            new DriverLeftover("ProgramFilesX86", "NVIDIA Corporation"),
            new DriverLeftover("SystemDrive", "NVIDIA"),
        },
        _ => new[]
        {
            new DriverLeftover("ProgramFiles", @"Realtek\Audio"),
            new DriverLeftover("ProgramFilesX86", @"Realtek\Audio"),
        },
    };

    /// <summary>
    /// Uses the same pair shape, with HKCU or HKLM as the root and a subkey path under it.
    /// </summary>
    public static IReadOnlyList<DriverLeftover> RegistryKeys(DriverVendor vendor) => vendor switch
    {
        DriverVendor.Amd => new[]
        {
            new DriverLeftover("HKCU", @"SOFTWARE\AMD\CN"),
            new DriverLeftover("HKCU", @"SOFTWARE\ATI"),
            new DriverLeftover("HKLM", @"SOFTWARE\AMD\CN"),
            new DriverLeftover("HKLM", @"SOFTWARE\ATI Technologies"),
        },
        DriverVendor.Intel => new[]
        {
            new DriverLeftover("HKCU", @"SOFTWARE\Intel\Display"),
            new DriverLeftover("HKLM", @"SOFTWARE\Intel\Display"),
            new DriverLeftover("HKLM", @"SOFTWARE\Intel\GMM"),
            new DriverLeftover("HKLM", @"SOFTWARE\Intel\IGFX"),
            new DriverLeftover("HKLM", @"SOFTWARE\Intel\KMD"),
        },
        DriverVendor.Nvidia => new[]
        {
            new DriverLeftover("HKCU", @"SOFTWARE\NVIDIA Corporation"),
            new DriverLeftover("HKLM", @"SOFTWARE\NVIDIA Corporation"),
        },
        _ => new[]
        {
            new DriverLeftover("HKCU", @"SOFTWARE\Realtek\Audio"),
            new DriverLeftover("HKLM", @"SOFTWARE\Realtek\Audio"),
        },
    };
}
