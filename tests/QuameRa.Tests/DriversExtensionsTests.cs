/*
 * Tests the driver and browser extension readers on fixed text and temp folders. DriverCleaner
 * maps hardware ids and provider names to a vendor. With the package InfReader parses, it decides
 * whether a driver is a candidate and whether it starts ticked. BrowserExtensions reads extensions
 * from two profile layouts. ExtensionControl builds the policy key, the blocklist and the removal
 * marks that turn extensions off or remove them.
 */
using QuameRa.Core.Tools;

namespace QuameRa.Tests;

/// <summary>The Driver Cleaner's vendors, packages and INF reading; the browser extensions read from profiles and the policy lists that turn them off.</summary>
public class DriversExtensionsTests
{
    private static string TempFolder() => Directory.CreateTempSubdirectory("quamera-").FullName;

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Only provider, class GUID and description matter in these tests; every other field is empty.
    /// </summary>
    private static DriverPackage Package(string provider, string classGuid, string description) =>
        new("oem1.inf", provider, "", classGuid, "", "", description, []);

    [Fact]
    public void Vendor_comes_from_the_pci_vendor_id_or_the_provider()
    {
        // The vendor comes from the VEN_ code whether the id starts with PCI or HDAUDIO; an id
        // with no VEN_ code gives none.
        Assert.Equal(DriverVendor.Nvidia, DriverCleaner.VendorFromHardwareId(@"PCI\VEN_10DE&DEV_2684&SUBSYS_16F310DE"));
        Assert.Equal(DriverVendor.Realtek, DriverCleaner.VendorFromHardwareId(@"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897"));
        Assert.Null(DriverCleaner.VendorFromHardwareId(@"ROOT\BasicDisplay"));
        Assert.Equal(DriverVendor.Amd, DriverCleaner.VendorFromProvider("Advanced Micro Devices, Inc."));
        // A provider text that begins with a vendor's name maps to that vendor despite the words
        // after it, and an unknown provider gives null.
        Assert.Equal(DriverVendor.Nvidia, DriverCleaner.VendorFromProvider("NVIDIA Intel compatible"));
        Assert.Null(DriverCleaner.VendorFromProvider("Microsoft"));
    }

    [Fact]
    public void An_inf_with_decorated_strings_and_models_is_a_ticked_candidate_for_its_vendor_only()
    {
        const string inf = """
            [Version]
            Class=Display
            ClassGuid={4D36E968-E325-11CE-BFC1-08002BE10318}
            Provider=%NVIDIA%
            DriverVer=01/02/2026,31.0.15.1

            [Manufacturer]
            %NVIDIA%=Section, NTamd64.10.0

            [Section.NTamd64.10.0]
            %Rtx%=Install, PCI\VEN_10DE&DEV_2684
            %Quadro%=Install, PCI\VEN_10DE&DEV_1234
            %Missing%=Install, PCI\VEN_10DE&DEV_9999

            [Strings.0409]
            NVIDIA="NVIDIA"
            Rtx="NVIDIA GeForce RTX ""4090""; Founders"
            Quadro="NVIDIA RTX A4000"
            """;

        // The %...% provider resolves through the locale-suffixed [Strings.0409]. The NTamd64.10.0
        // decoration on the manufacturer line picks the [Section.NTamd64.10.0] models.
        var package = InfReader.Parse("oem7.inf", inf);

        Assert.Equal(("oem7.inf", "NVIDIA", "Display", DriverCleaner.DisplayClass), (package.PublishedName, package.Provider, package.ClassName, package.ClassGuid));
        Assert.Equal(("01/02/2026", "31.0.15.1"), (package.Date, package.Version));
        // Doubled quotes become one and a ; inside quotes stays part of the text. A model whose
        // %Missing% string is undefined is left out, and the first device becomes the description.
        Assert.Equal(["NVIDIA GeForce RTX \"4090\"; Founders", "NVIDIA RTX A4000"], package.Devices);
        Assert.Equal("NVIDIA GeForce RTX \"4090\"; Founders", package.Description);
        // The package is a candidate and starts ticked for the vendor its ids name, and is neither
        // for another vendor.
        Assert.True(DriverCleaner.IsCandidate(package, DriverVendor.Nvidia));
        Assert.True(DriverCleaner.TickedByDefault(package, DriverVendor.Nvidia));
        Assert.False(DriverCleaner.IsCandidate(package, DriverVendor.Amd));
        Assert.False(DriverCleaner.TickedByDefault(package, DriverVendor.Amd));
    }

    [Fact]
    public void Only_the_makers_driver_parts_are_ticked_and_only_its_device_classes_are_candidates()
    {
        var chipset = Package("AMD", DriverCleaner.SoftwareComponentClass, "AMD Chipset PSP");
        var radeonAudio = Package("Advanced Micro Devices", DriverCleaner.MediaClass, "AMD High Definition Audio Device");
        var amdUsb = Package("AMD", "{36fc9e60-c465-11cf-8056-444553540000}", "AMD USB 3.10 eXtensible Host Controller");
        var realtekAudio = Package("Realtek", DriverCleaner.MediaClass, "Realtek High Definition Audio");
        var realtekApo = Package("Realtek", DriverCleaner.AudioProcessingObjectClass, "Realtek Audio Effects Component");
        var realtekReader = Package("Realtek Semiconductor Corp.", DriverCleaner.SoftwareComponentClass, "Realtek USB Card Reader");

        // For these packages the device class and the vendor decide. Software components are
        // candidates but start unticked, and media-class audio starts ticked. The USB controller
        // class is no candidate, and an audio processing object is a candidate only for its own
        // vendor.
        Assert.True(DriverCleaner.IsCandidate(chipset, DriverVendor.Amd));
        Assert.False(DriverCleaner.TickedByDefault(chipset, DriverVendor.Amd));
        Assert.True(DriverCleaner.TickedByDefault(radeonAudio, DriverVendor.Amd));
        Assert.False(DriverCleaner.IsCandidate(amdUsb, DriverVendor.Amd));
        Assert.True(DriverCleaner.TickedByDefault(realtekAudio, DriverVendor.Realtek));
        Assert.True(DriverCleaner.IsCandidate(realtekApo, DriverVendor.Realtek));
        Assert.False(DriverCleaner.IsCandidate(realtekApo, DriverVendor.Amd));
        Assert.True(DriverCleaner.IsCandidate(realtekReader, DriverVendor.Realtek));
        Assert.False(DriverCleaner.TickedByDefault(realtekReader, DriverVendor.Realtek));
    }

    [Fact]
    public void Chromium_profile_extensions_are_read_with_their_name_state_and_icon()
    {
        var userData = TempFolder();
        var profile = Path.Combine(userData, "Default");
        var extensions = Path.Combine(profile, "Extensions");
        // abcdef has two version folders, and the test expects the 1.2_0 one to be read.
        Write(Path.Combine(extensions, "abcdef", "1.0_0", "manifest.json"), """{"name":"Old","version":"1.0"}""");
        var folder = Path.Combine(extensions, "abcdef", "1.2_0");
        // The __MSG_n__ name is looked up in _locales/en/messages.json, where the key is N, so the
        // lookup ignores case.
        Write(Path.Combine(folder, "manifest.json"),
            """{"name":"__MSG_n__","version":"1.2","icons":{"16":"i16.png","48":"/img/i48.png"}}""");
        Write(Path.Combine(folder, "_locales", "en", "messages.json"), """{"N":{"message":"My Ext"}}""");
        Write(Path.Combine(extensions, "ghijkl", "2_0", "manifest.json"), """{"name":"Dark","version":"2","theme":{}}""");
        // A Temp folder under Extensions and the System Profile folder are not read as extensions.
        Write(Path.Combine(extensions, "Temp", "x", "manifest.json"), """{"name":"Unpacking"}""");
        // A disable_reasons entry in Preferences marks abcdef as disabled.
        Write(Path.Combine(profile, "Preferences"), """{"extensions":{"settings":{"abcdef":{"disable_reasons":[1]}}}}""");
        Write(Path.Combine(profile, "Secure Preferences"), """{"extensions":{"settings":{"abcdef":{},"ghijkl":{}}}}""");
        Write(Path.Combine(userData, "System Profile", "Extensions", "zz", "1_0", "manifest.json"), """{"name":"Hidden"}""");

        var found = BrowserExtensions.ReadChromium("Brave", userData).OrderBy(e => e.Id).ToList();

        Assert.Equal(2, found.Count);
        var ext = found[0];
        Assert.Equal(("Brave", "Default profile", "abcdef", "My Ext", "1.2", false),
            (ext.Browser, ext.Profile, ext.Id, ext.Name, ext.Version, ext.Enabled));
        // The 48 icon is picked over the 16 one; its leading slash is dropped and its path is
        // joined to the version folder.
        Assert.Equal(Path.Combine(folder, "img", "i48.png"), ext.IconFile);
        // A manifest with a theme key gets (theme) after its name.
        Assert.Equal(("Dark (theme)", true), (found[1].Name, found[1].Enabled));
    }

    [Fact]
    public void Firefox_profile_lists_its_own_add_ons_and_a_packed_one_can_be_removed()
    {
        var profiles = TempFolder();
        // The profile name is the folder name after its first dot.
        var profile = Path.Combine(profiles, "x1y2.default-release");
        Write(Path.Combine(profile, "extensions.json"), """
            {"addons":[
              {"id":"blocker@example.org","type":"extension","location":"app-profile","version":"3.1","active":false,
               "defaultLocale":{"name":"Blocker"},"path":"C:\\p\\extensions\\blocker@example.org.xpi","icons":{"32":"icon.png"}},
              {"id":"formautofill@mozilla.org","type":"extension","location":"app-system-defaults","defaultLocale":{"name":"Form Autofill"}},
              {"id":"dict@example.org","type":"dictionary","location":"app-profile"}
            ]}
            """);
        Write(Path.Combine(profile, "extensions", "blocker@example.org.xpi"), "zip");

        // Only the app-profile extension comes back; the system-default add-on and the dictionary
        // are left out.
        var ext = Assert.Single(BrowserExtensions.ReadFirefox(profiles, "Ablaze Floorp"));

        // The name comes from defaultLocale, active false means disabled, and the icon entry is
        // the value under icons.
        Assert.Equal(("Ablaze Floorp", "default-release", "Blocker", "3.1", false, "icon.png"),
            (ext.Browser, ext.Profile, ext.Name, ext.Version, ext.Enabled, ext.IconEntry));
        Assert.False(ExtensionControl.CanTurnOff(ext));
        Assert.True(ExtensionControl.CanRemove(ext));
        // The add-on file is looked up by id under this profile's extensions folder, not at the
        // path given in the JSON.
        Assert.Equal(Path.Combine(profile, "extensions", "blocker@example.org.xpi"), ExtensionControl.AddonFile(ext));
        // This add-on cannot be turned off, and WhyNot points to the browser's add-ons page
        // instead.
        Assert.Contains("about:addons", ExtensionControl.WhyNot(ext));
    }

    [Fact]
    public void Policy_key_blocklist_and_removal_marks()
    {
        Assert.Equal(@"Software\Policies\BraveSoftware\Brave", ExtensionControl.PolicyKey("Brave"));
        Assert.Null(ExtensionControl.PolicyKey("Vivaldi"));
        // The test expects an extension with an empty id to be one that cannot be turned off.
        Assert.False(ExtensionControl.CanTurnOff(new BrowserExtension("Google Chrome", "Default profile", "", "X", "1", true, "f")));

        // Ids differing only in case are different extensions.
        Assert.Equal(["a", "B", "b"], ExtensionControl.WithBlocked(["a", "b", "B", " ", "a"], "b", true));
        // Adding b drops the blank and the repeated a and keeps b and B apart, giving a, B, b;
        // removing b leaves a and B.
        Assert.Equal(["a", "B"], ExtensionControl.WithBlocked(["a", "b", "B"], "b", false));

        // Marking adds an installation_mode of removed for the id and keeps the other entries as
        // they are.
        var marked = ExtensionControl.WithRemoved("""{"other":{"installation_mode":"blocked"}}""", "abc", true);
        Assert.True(ExtensionControl.IsMarkedRemoved(marked, "abc"));
        Assert.False(ExtensionControl.IsMarkedRemoved(marked, "other"));
        // Unmarking deletes an entry left empty, which gives back the original text.
        Assert.Equal("""{"other":{"installation_mode":"blocked"}}""", ExtensionControl.WithRemoved(marked, "abc", false));
        // An entry with other settings keeps them; only installation_mode is removed.
        Assert.Equal("""{"abc":{"toolbar_pin":"force_pinned"}}""",
            ExtensionControl.WithRemoved("""{"abc":{"installation_mode":"removed","toolbar_pin":"force_pinned"}}""", "abc", false));
        // Text that is not JSON ends as null once marked and then unmarked, and is not seen as
        // marked.
        Assert.Null(ExtensionControl.WithRemoved(ExtensionControl.WithRemoved("not json", "abc", true), "abc", false));
        Assert.False(ExtensionControl.IsMarkedRemoved("not json", "abc"));
    }
}
