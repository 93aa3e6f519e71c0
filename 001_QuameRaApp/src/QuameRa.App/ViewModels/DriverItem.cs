/*
 * Builds the display rows for a driver scan. DriverItem holds one driver entry with a checkable
 * state that raises change notifications through Set, plus optional package, folder or registry
 * key references set at init. AdapterItem formats a graphics adapter into a name and a detail line
 * and builds a command that opens the vendor's driver download page.
 */
using System;
using System.Linq;
using System.Windows.Input;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Tools;

namespace QuameRa.App.ViewModels;

/// <summary>One driver entry in the Drivers scan.</summary>
public sealed class DriverItem : ObservableObject
{
    private bool _isChecked;

    public DriverItem(string kind, string name, string driverClass, string version,
                      string location, bool inUse, bool isChecked)
    {
        Kind = kind;
        Name = name;
        DriverClass = driverClass;
        Version = version;
        Location = location;
        // The flag becomes column text: "Yes" when in use, empty otherwise.
        InUse = inUse ? "Yes" : "";
        _isChecked = isChecked;
    }

    public string Kind { get; }

    public string Name { get; }

    public string DriverClass { get; }

    public string Version { get; }

    public string Location { get; }

    public string InUse { get; }

    public DriverPackage? Package { get; init; }

    public string? Folder { get; init; }

    public RegistryLocation? Key { get; init; }

    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked, value);
    }
}

/// <summary>A graphics adapter in the Drivers scan.</summary>
public sealed class AdapterItem
{
    public AdapterItem(GraphicsAdapter adapter)
    {
        Name = adapter.Name;
        Vendor = adapter.Vendor;
        // Empty parts are dropped before joining, so a missing version leaves no stray separator;
        // provider "P" and date "D" give "P  ·  D".
        Detail = string.Join("  ·  ", new[]
        {
            adapter.Provider,
            adapter.DriverVersion.Length > 0 ? $"Driver {adapter.DriverVersion}" : "",
            adapter.DriverDate,
        }.Where(s => s.Length > 0));
        // The can-execute check repeats the null test in the action, so the command reports itself
        // unavailable when the adapter has no vendor.
        GetDriverCommand = new RelayCommand(
            () =>
            {
                if (Vendor is { } vendor)
                {
                    Shell.OpenUrl(DriverCleaner.DownloadUrl(vendor));
                }
            },
            () => Vendor is not null);
    }

    public string Name { get; }
    public string Detail { get; }
    public DriverVendor? Vendor { get; }

    /// <summary>The button label.</summary>
    public string GetDriverText =>
        Vendor is { } vendor
            ? $"Get the Latest {DriverCleaner.Name(vendor)} Driver"
            : "";

    public ICommand GetDriverCommand { get; }
}
