using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuameRa.Core.Tools;

// Reading and switching off the extensions Chromium keeps from one install to the next.
public sealed record BrowserExtension(
    string Browser, string Profile, string Id, string Name,
    string Version, bool? Enabled, string Folder,
    string? IconFile = null, string? IconEntry = null);
