using System.Runtime.Versioning;

namespace QuameRa.Core.Cleaning;

/// <summary>
/// Analyse/vidage du bac à recyclage, borné par un âge minimal optionnel (p.ex. "les éléments
/// supprimés depuis plus d'un an uniquement"). Sans borne, le vidage est tout-ou-rien ; avec
/// borne, seuls les éléments retenus sont supprimés, un par un (RecycleBinItems.Delete).
/// </summary>
[SupportedOSPlatform("windows")]
public static class RecycleBinCleaner
{
    public static RecycleBinAnalysis Analyze(TimeSpan? minAge, DateTime? nowUtc = null)
    {
        if (minAge is null)
        {
            // Sans borne d'âge : le décompte rapide SHQueryRecycleBin suffit (pas d'énumération).
            var (bytes, items) = RecycleBin.Query();
            return new RecycleBinAnalysis(bytes, items, null);
        }

        var now = nowUtc ?? DateTime.UtcNow;
        var cutoff = now - minAge.Value;
        var retained = RecycleBinItems.ReadCurrentUser().Where(i => i.DeletedUtc <= cutoff).ToList();
        return new RecycleBinAnalysis(retained.Sum(i => i.Size), retained.Count, retained);
    }

    /// <summary>
    /// Vide l'analyse. Sans borne (OnlyThese = null) : vidage tout-ou-rien du bac. Avec borne :
    /// suppression élément par élément des seuls éléments retenus ; chaque suppression ratée
    /// compte comme un échec.
    /// </summary>
    public static (long BytesFreed, int Failed) Clean(RecycleBinAnalysis analysis)
    {
        if (analysis.OnlyThese is null)
        {
            // Tout-ou-rien : en cas d'échec, tous les éléments comptent comme échoués.
            return RecycleBin.Empty() ? (analysis.Bytes, 0) : (0, (int)analysis.Items);
        }
        long freed = 0;
        int failed = 0;
        foreach (var item in analysis.OnlyThese)
        {
            if (RecycleBinItems.Delete(item)) freed += item.Size;
            else failed++;
        }
        return (freed, failed);
    }
}
