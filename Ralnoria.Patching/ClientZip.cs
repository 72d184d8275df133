namespace Ralnoria.Patching;

/// <summary>L'archivio del client del gioco.</summary>
public static class ClientZip
{
    /// <summary>
    /// La prima cartella con cui cominciano tutti i percorsi, con la '/' finale, oppure "" quando
    /// non ne hanno una in comune, un percorso sta in cima o non ci sono percorsi.
    /// </summary>
    public static string TopFolder(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        string? top = null;
        foreach (string path in paths)
        {
            int slash = path.IndexOf('/');
            if (slash <= 0)
                return "";
            string folder = path[..(slash + 1)];
            if (top is null)
                top = folder;
            else if (!string.Equals(top, folder, StringComparison.Ordinal))
                return "";
        }
        return top ?? "";
    }
}
