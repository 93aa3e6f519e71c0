using System.Text.Json.Serialization;

namespace QuameRa.Core.Startup;

public sealed partial class StartupRecord
{
    /// <summary>True while the entry is gone (see <see cref="RemovedOn"/>).</summary>
    [JsonIgnore]
    public bool IsRemoved => RemovedOn is not null;
}
