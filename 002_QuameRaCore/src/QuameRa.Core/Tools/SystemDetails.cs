using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace QuameRa.Core.Tools;

/// <summary>
/// What Windows tells about the machine through WMI: a query's rows as column/value
/// dictionaries, and the readers that take a text, a number or a health status out of a row.
/// </summary>
public static partial class SystemDetails
{
    /// <summary>
    /// The rows a WQL query returns in a WMI namespace (root\cimv2, root\wmi,
    /// root\Microsoft\Windows\Storage), each column by name. Empty when the namespace or class
    /// isn't there on this Windows, or the query is refused.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static List<Dictionary<string, object?>> Query(string wql, string scope)
    {
        var rows = new List<Dictionary<string, object?>>();
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                {
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var property in item.Properties)
                        row[property.Name] = property.Value;
                    rows.Add(row);
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Not shared on this machine: no rows.
        }
        return rows;
    }

    /// <summary>A column as text, numbers written invariantly; null where the row has no value.</summary>
    public static string? Text(Dictionary<string, object?> row, string name) => row.GetValueOrDefault(name) switch
    {
        null => null,
        IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
        var value => value.ToString(),
    };

    /// <summary>A column as a number; null where it is missing or isn't one.</summary>
    public static long? Number(Dictionary<string, object?> row, string name) => DriveHealthCheck.Field(row, name);

    /// <summary>The name of a drive's health status (0 Healthy, 1 Warning, 2 Unhealthy); null for any other.</summary>
    public static string? Health(long? status) =>
        status is >= 0 and <= 2 ? DriveHealthCheck.HealthName(status) : null;

    /// <summary>A text trimmed of the padding drives and firmware pad their fields with; null when nothing is left.</summary>
    public static string? Clean(string? text)
    {
        var trimmed = text?.Trim().Trim('\0').Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
