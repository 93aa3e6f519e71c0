using QuameRa.Core.Util;

namespace QuameRa.Core.Cleaning;

/// <summary>Un fichier trouvé : chemin absolu + taille en octets.</summary>
public sealed record FoundFile(string Path, long Size);

/// <summary>Résultat d'une analyse : fichiers repérés + dossiers vidés devenus candidats à la suppression.</summary>
public sealed class AnalysisResult
{
    public List<FoundFile> Files { get; } = new();

    /// <summary>Dossiers que le nettoyage supprimera s'ils sont toujours vides.</summary>
    public List<string> CandidateDirectories { get; } = new();

    /// <summary>Taille totale des fichiers repérés (hors dossiers).</summary>
    public long TotalBytes => Files.Sum(f => f.Size);
}

/// <summary>Résultat d'un nettoyage effectif.</summary>
public sealed record CleanResult(int FilesDeleted, long BytesFreed, int FilesFailed, int DirectoriesRemoved);

/// <summary>
/// Analyse + suppression de fichiers d'après des <see cref="CleanRule"/>. Tolérant aux fichiers
/// verrouillés (on les saute, ils ne comptent pas comme s'ils étaient libérés).
/// </summary>
public static class FileCleaner
{
    public static AnalysisResult Analyze(IEnumerable<CleanRule> rules, CancellationToken ct = default,
        DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var result = new AnalysisResult();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rule in rules)
        {
            ct.ThrowIfCancellationRequested();
            // Garde-fou : une règle dont le dossier n'est pas une racine de nettoyage sûre est ignorée.
            if (!PathSafety.IsSafeCleanRoot(rule.Directory, rule.Recursive, rule.Pattern, rule.Filter is not null)) continue;
            if (!Directory.Exists(rule.Directory)) continue;

            var opts = new EnumerationOptions
            {
                RecurseSubdirectories = rule.Recursive,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                ReturnSpecialDirectories = false,
            };

            IEnumerable<string> paths;
            try { paths = Directory.EnumerateFiles(rule.Directory, rule.Pattern, opts); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            foreach (var path in SafeEnumerate(paths))
            {
                ct.ThrowIfCancellationRequested();
                // Un filtre qui jette préserve le fichier (voir Picked) ; le scan continue sur les autres.
                if (rule.Filter is not null && !Picked(rule.Filter, path)) continue;
                try
                {
                    var fi = new FileInfo(path);
                    if (rule.MinAge is { } age)
                    {
                        var lastWrite = fi.LastWriteTimeUtc > fi.CreationTimeUtc ? fi.LastWriteTimeUtc : fi.CreationTimeUtc;
                        if (now - lastWrite < age) continue;
                    }
                    if (seen.Add(path)) result.Files.Add(new FoundFile(path, fi.Length));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            // Dossiers vidés : candidats les plus profonds d'abord (on vide de l'intérieur vers
            // l'extérieur pour qu'un parent devienne vide à son tour).
            if (rule.Recursive && rule.RemoveEmptySubdirectories)
            {
                try
                {
                    var dirs = Directory.EnumerateDirectories(rule.Directory, "*", opts)
                        .OrderByDescending(d => d.Length);
                    foreach (var dir in SafeEnumerate(dirs))
                    {
                        // Un dossier trop récent est exclu dès l'analyse.
                        if (rule.MinAge is { } age && now - SafeCreationTime(dir) < age) continue;
                        // Candidat uniquement : la suppression effective (dossier toujours vide)
                        // est vérifiée à nouveau par Clean().
                        if (seen.Add(dir)) result.CandidateDirectories.Add(dir);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        // Tri final : plus profond d'abord, pour la suppression en ordre voulu.
        result.CandidateDirectories.Sort((a, b) => b.Length.CompareTo(a.Length));
        return result;
    }

    public static CleanResult Clean(AnalysisResult analysis, CancellationToken ct = default)
    {
        int deleted = 0, failed = 0, dirs = 0;
        long freed = 0;

        foreach (var f in analysis.Files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var fi = new FileInfo(f.Path);
                if (!fi.Exists) continue;
                if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue; // jamais suivre un lien
                if (fi.IsReadOnly) fi.IsReadOnly = false;
                long size = fi.Length;
                fi.Delete();
                deleted++;
                freed += size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
            }
        }

        foreach (var dir in analysis.CandidateDirectories)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var di = new DirectoryInfo(dir);
                if (!di.Exists || di.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                // Rejoue "dossier toujours vide" : entre l'analyse et le nettoyage, un processus
                // a pu écrire ici. On ne supprime que s'il l'est encore.
                if (di.EnumerateFileSystemInfos().Any()) continue;
                di.Delete();
                dirs++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return new CleanResult(deleted, freed, failed, dirs);
    }

    // Un filtre qui jette (chemin invalide, erreur d'accès, COMException…) ne retient pas le
    // fichier : il est préservé (false).
    private static bool Picked(Func<string, bool> filter, string path)
    {
        try { return filter(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Runtime.InteropServices.COMException or InvalidCastException)
        { return false; }
    }

    // Un dossier dont la date de création est illisible est tenu pour TRÈS RÉCENT : un MinAge
    // posé l'exclut alors.
    private static DateTime SafeCreationTime(string dir)
    {
        try { return Directory.GetCreationTimeUtc(dir); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return DateTime.MaxValue; }
    }

    // Itère une énumération en absorbant les erreurs d'accès (sous-dossier protégé mid-scan).
    private static IEnumerable<string> SafeEnumerate(IEnumerable<string> source)
    {
        using var e = source.GetEnumerator();
        while (true)
        {
            string path;
            try { if (!e.MoveNext()) break; path = e.Current; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { break; }
            yield return path;
        }
    }
}
