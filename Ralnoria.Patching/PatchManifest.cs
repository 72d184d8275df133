/*
 * Builds, writes and parses a patch manifest: a header, version, build and created lines, then
 * tab-separated file lines sorted by path. All content rules sit in the constructor. It sorts the
 * files ordinally, caps their count, validates paths, rejects case-insensitive repeats, limits
 * sizes and requires lowercase SHA-256. Parse decodes the text, reads the fields and builds the
 * manifest through the constructor. It then requires Format() of the result to reproduce the input
 * bytes exactly, so any input not in canonical form is rejected.
 */
using System.Globalization;
using System.Text;

namespace Ralnoria.Patching;

/// <summary>
/// Manifest del patch: versione, numero di build, data di creazione e una riga per ogni file
/// con dimensione e SHA-256.
///
/// Formato (UTF-8, LF): prima riga l'intestazione, poi version, build, created e le righe file
/// in ordine di percorso, perché il manifest resti riproducibile e confrontabile.
/// </summary>
public sealed class PatchManifest
{
    public const string Header = "ALMETIA-MANIFEST 2";
    public const int MaxFiles = 200_000;
    /// <summary>
    /// Each file may be at most 8 GiB, inclusive.
    /// </summary>
    public const long MaxFileSize = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Parse checks this limit on the raw byte length before decoding.
    /// </summary>
    public const int MaxManifestBytes = 64 * 1024 * 1024;

    public Version Version { get; }

    /// <summary>Numero della build (mai 0).</summary>
    public uint Build { get; }

    public DateTimeOffset CreatedUtc { get; }

    /// <summary>I file del patch, in ordine di percorso.</summary>
    public IReadOnlyList<PatchEntry> Files { get; }

    public PatchManifest(Version version, uint build, DateTimeOffset createdUtc, IEnumerable<PatchEntry> files)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(files);
        if (build == 0)
            throw new PatchFormatException("numero di build mancante (0)");
        Version = version;
        Build = build;
        // Stored in UTC, so the literal 'Z' that Format writes holds.
        CreatedUtc = createdUtc.ToUniversalTime();

        // Ordinal order puts uppercase before lowercase, so "B.txt" comes before "a.txt".
        var list = files.OrderBy(f => f.Path, StringComparer.Ordinal).ToList();
        if (list.Count > MaxFiles)
            throw new PatchFormatException($"troppi file ({list.Count}, massimo {MaxFiles})");

        // Case-insensitive, so "a.txt" and "A.TXT" are repeats even though the ordinal sort keeps
        // them apart.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in list)
        {
            PatchPaths.Validate(entry.Path);
            if (!seen.Add(entry.Path))
                throw new PatchFormatException("percorso ripetuto: " + entry.Path);
            if (entry.Size < 0 || entry.Size > MaxFileSize)
                throw new PatchFormatException($"{entry.Path}: dimensione {entry.Size} non valida");
            if (!IsSha256(entry.Sha256))
                throw new PatchFormatException(entry.Path + ": hash non valido");
        }
        Files = list;
    }

    /// <summary>
    /// Computed on every call; at most 200,000 × 8 GiB ≈ 1.7×10^15, well within long.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);

    /// <summary>Forma canonica: UTF-8 senza BOM, LF, file in ordine di percorso.</summary>
    public byte[] Format()
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append('\n');
        sb.Append("version\t").Append(Version).Append('\n');
        sb.Append("build\t").Append(Build.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // Only whole seconds are written; a sub-second part of CreatedUtc is dropped from the
        // output.
        sb.Append("created\t").Append(CreatedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append('\n');
        foreach (var f in Files)
            sb.Append("file\t")
              .Append(f.Sha256).Append('\t')
              .Append(f.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(f.Path).Append('\n');
        return new UTF8Encoding(false).GetBytes(sb.ToString());
    }

    public static PatchManifest Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Size is checked before decoding.
        if (data.Length > MaxManifestBytes)
            throw new PatchFormatException("manifest troppo grande");
        string text;
        try { text = new UTF8Encoding(false, true).GetString(data); }
        catch (DecoderFallbackException) { throw new PatchFormatException("manifest non in UTF-8"); }

        // l'ultima riga deve finire con '\n'
        if (!text.EndsWith('\n'))
            throw new PatchFormatException("manifest troncato (manca l'ultima riga)");
        // A text with fewer than four lines lacks version, build or created and is rejected.
        string[] lines = text[..^1].Split('\n');
        if (lines.Length < 4 || lines[0] != Header)
            throw new PatchFormatException("intestazione mancante: non è un manifest Almetia");

        string versionText = Field(lines[1], "version");
        if (!Version.TryParse(versionText, out var version) || version.Major < 0)
            throw new PatchFormatException("versione '" + versionText + "' non valida");

        string buildText = Field(lines[2], "build");
        // NumberStyles.None rejects signs and spaces; leading zeros parse here but fail the
        // canonical check, since Format writes the number without them.
        if (!uint.TryParse(buildText, NumberStyles.None, CultureInfo.InvariantCulture, out uint build) || build == 0)
            throw new PatchFormatException("numero di build '" + buildText + "' non valido");

        string createdText = Field(lines[3], "created");
        // The 'Z' is a literal in the pattern, so these flags are what mark the parsed value as
        // UTC.
        if (!DateTimeOffset.TryParseExact(createdText, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var created))
            throw new PatchFormatException("data '" + createdText + "' non valida");

        var files = new List<PatchEntry>(lines.Length - 4);
        for (int i = 4; i < lines.Length; i++)
        {
            // Fields are hash, size, path in that order; a tab inside a path gives more than four
            // fields and is rejected.
            string[] f = lines[i].Split('\t');
            if (f.Length != 4 || f[0] != "file")
                throw new PatchFormatException($"riga {i + 1} non valida");
            if (!long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out long size))
                throw new PatchFormatException($"riga {i + 1}: dimensione non valida");
            files.Add(new PatchEntry(f[3], size, f[1]));
        }

        // The constructor sorts and validates. Lines out of order therefore pass it, but Format
        // then writes them sorted, so the bytes differ and the comparison below rejects the input.
        var manifest = new PatchManifest(version, build, created, files);

        // forma canonica: il testo riletto coincide con quello riscritto
        if (!manifest.Format().AsSpan().SequenceEqual(data))
            throw new PatchFormatException("manifest non in forma canonica (ordine o formato dei campi)");

        return manifest;
    }

    private static string Field(string line, string name)
    {
        // Splits at the first tab only; the name must match exactly, and the rest of the line is
        // returned as it stands.
        int tab = line.IndexOf('\t', StringComparison.Ordinal);
        if (tab < 0 || line[..tab] != name)
            throw new PatchFormatException($"manca il campo '{name}'");
        return line[(tab + 1)..];
    }

    /// <summary>
    /// Lowercase hex only, as Format writes it.
    /// </summary>
    internal static bool IsSha256(string s) =>
        s.Length == 64 && s.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
