namespace Ralnoria.Patching;

/// <summary>Cosa scaricare e cosa togliere perché la cartella del gioco corrisponda a un manifest.</summary>
public sealed class PatchPlan
{
    private PatchPlan(List<PatchEntry> download, List<string> remove)
    {
        Download = download;
        Remove = remove;
    }

    /// <summary>Le righe del manifest da scaricare, nell'ordine del manifest.</summary>
    public IReadOnlyList<PatchEntry> Download { get; }

    public long DownloadSize => Download.Sum(e => e.Size);

    /// <summary>I percorsi relativi da cancellare.</summary>
    public IReadOnlyList<string> Remove { get; }

    /// <summary>Dove il server degli aggiornamenti tiene i byte di un file, relativo al suo indirizzo.</summary>
    public static string ObjectPath(string sha256) => $"objects/{sha256[..2]}/{sha256}";

    /// <summary>
    /// Confronta il gioco con il manifest. hashFile riceve il percorso completo di un file e ne dà
    /// lo SHA-256 in esadecimale: è l'unico modo in cui qui si calcolano hash.
    /// </summary>
    public static PatchPlan Compute(string gameRoot, PatchManifest target, PatchManifest? installed, bool fullCheck, Func<string, string> hashFile)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Record equality: path, size and SHA-256 all the same.
        var recorded = installed is null ? [] : installed.Files.ToHashSet();
        var download = new List<PatchEntry>();
        foreach (var entry in target.Files)
        {
            var file = new FileInfo(PatchPaths.Resolve(gameRoot, entry.Path));
            // A missing file or one of another size is fetched without hashing it.
            if (!file.Exists || file.Length != entry.Size)
                download.Add(entry);
            else if ((fullCheck || !recorded.Contains(entry)) &&
                     !string.Equals(hashFile(file.FullName), entry.Sha256, StringComparison.Ordinal))
                download.Add(entry);
        }

        // Only files that the installed manifest lists are ever removed.
        var kept = new HashSet<string>(target.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var remove = installed?.Files.Select(f => f.Path)
            .Where(p => !kept.Contains(p) && File.Exists(PatchPaths.Resolve(gameRoot, p)))
            .ToList() ?? [];
        return new PatchPlan(download, remove);
    }
}
