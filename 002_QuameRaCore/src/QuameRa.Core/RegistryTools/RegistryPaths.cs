namespace QuameRa.Core.RegistryTools;

/// <summary>
/// Registry value -> path resolution and containment checks for the
/// registry cleaner's known-locations checks.
/// </summary>
public static class RegistryPaths
{
    /// <summary>
    /// A Fonts value's target as a full path, resolved against the Windows
    /// fonts folder when it is a bare name. Empty string when the data
    /// contains a comma or is any other relative path.
    /// </summary>
    public static string FontFile(string? data, string fontsFolder)
    {
        if (string.IsNullOrWhiteSpace(data))
            return "";
        // Whitespace is trimmed before quotes, so '  "arial.ttf" ' becomes arial.ttf.
        string path = data.Trim().Trim('"');
        if (path.Contains(','))
            return "";
        if (Path.IsPathFullyQualified(path))
            return path; // already absolute
        // A bare name → the Windows fonts folder; a relative path is not resolved.
        return path.IndexOfAny(['\\', '/']) < 0 ? Path.Combine(fontsFolder, path) : "";
    }

    /// <summary>
    /// A TypeLib value's target: a trailing all-digit path component is
    /// stripped once.
    /// </summary>
    public static string TypeLibFile(string? data)
    {
        if (string.IsNullOrWhiteSpace(data))
            return "";
        string path = data.Trim().Trim('"');
        int slash = path.LastIndexOf('\\');
        // Example: C:\x\lib.tlb\1 becomes C:\x\lib.tlb, and lib\2\1 becomes only lib\2. A trailing
        // backslash, or one at the very start, strips nothing.
        if (slash > 0 && slash < path.Length - 1
            && path[(slash + 1)..].All(char.IsDigit))
        {
            path = path[..slash];
        }
        return path;
    }

    /// <summary>
    /// A Help value "name.chm" in its folder.
    /// </summary>
    public static string HelpFile(string? name, string? folder)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(folder))
            return "";
        if (name.IndexOfAny(['\\', '/']) >= 0)
            return ""; // relative sub-path - no fixed base folder
        string baseFolder = folder.Trim().Trim('"');
        if (!Path.IsPathFullyQualified(baseFolder))
            return "";
        // Only whitespace is trimmed from the name; quotes around it stay.
        return Path.Combine(baseFolder, name.Trim());
    }

    /// <summary>
    /// True when <paramref name="path"/> is in <paramref name="folder"/> or a
    /// subfolder of it. Environment variables in the path are expanded first.
    /// The comparison is case-insensitive.
    /// </summary>
    public static bool IsInFolder(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder))
            return false;
        string expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        // The added separator keeps C:\App from matching C:\AppData\x. A path equal to the folder
        // itself returns false, and the folder is not expanded.
        string withSeparator = folder.TrimEnd('\\') + '\\';
        return expanded.StartsWith(withSeparator, StringComparison.OrdinalIgnoreCase);
    }
}
