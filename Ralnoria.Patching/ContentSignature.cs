/*
 * Parses the content.list of a Content folder, checks it against the files on disk and signs or
 * verifies it. content.list names bundles inside the folder, each followed by one block line per
 * block, then files outside it. Parse enforces the canonical text form and returns only names and
 * sizes; the hashes are checked for format but never compared with file contents here. CheckFolder
 * compares existence and exact size and reports every mismatch in one exception. SignFolder checks
 * the folder before signing and writing content.sig. VerifyBuild finds the single content.list of
 * a build and verifies its content.sig before running CheckFolder.
 */
using System.Globalization;
using System.Text;

namespace Ralnoria.Patching;

/// <summary>
/// Firma e controllo di Content/.
///
/// content.list elenca i bundle della cartella (dimensione, SHA-256, hash delle sorgenti, nonce
/// e lo SHA-256 di ogni blocco) e poi i file fuori dalla cartella (dimensione e SHA-256).
/// content.sig è la firma di content.list.
/// </summary>
public static class ContentSignature
{
    public const string FolderName = "Content";
    public const string ListFileName = "content.list";
    public const string SignatureFileName = "content.sig";
    public const string IndexFileName = "content.index";
    /// <summary>
    /// Must equal the first line of content.list exactly.
    /// </summary>
    public const string Header = "almetia-content 2";

    /// <summary>Dimensione dei blocchi in cui è diviso ogni bundle: content.list ha una riga
    /// block per ogni blocco.</summary>
    public const int BlockSize = 262144;

    /// <summary>
    /// ReadList checks this 64 MiB limit against the file length before reading any bytes.
    /// </summary>
    public const int MaxListBytes = 64 * 1024 * 1024;
    private const int MaxNameLength = 128;

    /// <summary>
    /// Firma content.list, che sta nella cartella con i file. La firma è scritta prima in un
    /// file temporaneo e poi spostata al suo posto.
    /// </summary>
    public static ContentListSummary SignFolder(string contentDir, string privatePem)
    {
        ArgumentNullException.ThrowIfNull(contentDir);
        string dir = Path.GetFullPath(contentDir);
        if (!Directory.Exists(dir))
            throw new DirectoryNotFoundException("cartella del contenuto non trovata: " + dir);

        // ReadList throws PatchFormatException when the list is missing or over MaxListBytes.
        byte[] list = ReadList(Path.Combine(dir, ListFileName));
        // The folder is checked before signing, so a list that does not match the folder is never
        // signed.
        ContentListSummary summary = CheckFolder(list, dir);
        string signature = PatchSignature.Sign(list, privatePem);
        // Checks the new signature with the public key derived from the same private key, and
        // throws instead of writing a content.sig that would not verify.
        if (!PatchSignature.Verify(list, signature, PatchSignature.PublicFromPrivate(privatePem)))
            throw new InvalidOperationException("la firma appena fatta di content.list non si verifica");

        string sigPath = Path.Combine(dir, SignatureFileName);
        // The signature goes to a .tmp file first, so a failed write leaves content.sig untouched;
        // the move then replaces any existing content.sig.
        File.WriteAllBytes(sigPath + ".tmp", PatchSignature.Utf8NoBom(signature));
        File.Move(sigPath + ".tmp", sigPath, overwrite: true);
        return summary;
    }

    /// <summary>
    /// Verifica content.list (firma e contenuto della cartella) nella cartella di build.
    /// Dove non c'è content.list torna null.
    /// </summary>
    public static ContentListSummary? VerifyBuild(string buildDir, string publicPem)
    {
        ArgumentNullException.ThrowIfNull(buildDir);
        ArgumentNullException.ThrowIfNull(publicPem);

        // Looks only at direct subfolders of the build whose names end in "_Data", and in each
        // only at Content/content.list.
        var lists = Directory
            .EnumerateDirectories(Path.GetFullPath(buildDir), "*_Data")
            .Select(d => Path.Combine(d, FolderName, ListFileName))
            .Where(File.Exists)
            .ToList();
        // Null means the build has no content list, as opposed to the exceptions thrown when a
        // list exists but fails.
        if (lists.Count == 0)
            return null;
        if (lists.Count > 1)
            throw new PatchFormatException($"nella build ci sono {lists.Count} {ListFileName}: ne serve uno solo");

        string contentDir = Path.GetDirectoryName(lists[0])!;
        byte[] list = ReadList(lists[0]);
        string sigPath = Path.Combine(contentDir, SignatureFileName);
        if (!File.Exists(sigPath))
            throw new PatchFormatException(sigPath + " non trovato: la build ha " + ListFileName + " ma non la sua firma (rifai la build: la firma la scrive il comando 'contenuto')");
        // The size is checked before the file is read as text.
        if (new FileInfo(sigPath).Length > 1024)
            throw new PatchFormatException(SignatureFileName + " troppo grande: non è una firma");
        // The signature is verified before CheckFolder, so the folder is only compared with a list
        // that verified.
        if (!PatchSignature.Verify(list, File.ReadAllText(sigPath), publicPem))
            throw new PatchFormatException(SignatureFileName + " non si verifica con la chiave di pubblicazione: " + ListFileName + " è cambiato dopo la firma o è stato firmato con un'altra chiave");

        return CheckFolder(list, contentDir);
    }

    /// <summary>Controlla che ciò che content.list elenca sia nella cartella (dimensioni esatte, niente altri
    /// bundle), per i bundle e per i file.</summary>
    public static ContentListSummary CheckFolder(byte[] list, string contentDir)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(contentDir);
        string dir = Path.GetFullPath(contentDir);
        // la cartella sopra Content/, a cui sono relativi i percorsi delle righe file
        string game = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))
                      ?? throw new PatchFormatException("la cartella del contenuto non ha una cartella sopra: " + dir);
        var (bundles, files) = Parse(list);

        // Mismatches are collected instead of thrown at once, so a single exception reports all of
        // them.
        var problems = new List<string>();
        long bytesInside = 0, bytesOutside = 0;

        // Bundle names are bare names inside Content; file lines hold paths resolved against the
        // folder above it.
        foreach (var (name, size) in bundles)
        {
            bytesInside += size;
            CheckFile(Path.Combine(dir, name), name, size, problems);
        }
        foreach (var (relative, size) in files)
        {
            bytesOutside += size;
            CheckFile(PatchPaths.Resolve(game, relative), relative, size, problems);
        }

        // i bundle nella cartella che content.list non elenca
        var listed = new HashSet<string>(bundles.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        // Ordinal ordering keeps the extra-bundle messages in a stable order.
        foreach (string bundle in Directory.EnumerateFiles(dir, "*.bundle").Select(Path.GetFileName).Order(StringComparer.Ordinal))
        {
            if (!listed.Contains(bundle))
                problems.Add(bundle + ": nella cartella ma non in " + ListFileName);
        }

        const int MaxProblemsShown = 20;
        if (problems.Count > 0)
        {
            string shown = string.Join("\n", problems.Take(MaxProblemsShown).Select(p => "  " + p));
            // With 25 problems the message shows the first 20, then "… e altri 5".
            string more = problems.Count > MaxProblemsShown ? $"\n  … e altri {problems.Count - MaxProblemsShown}" : "";
            throw new PatchFormatException(
                $"{ListFileName} non corrisponde alla cartella {dir} ({problems.Count} problemi):\n" + shown + more);
        }
        // The byte totals come from the sizes in the list; when no exception is thrown, they equal
        // the sizes on disk.
        return new ContentListSummary(bundles.Count, bytesInside, files.Count, bytesOutside);
    }

    private static void CheckFile(string fullPath, string shown, long size, List<string> problems)
    {
        // Only existence and length are compared; the file's content is not read.
        var info = new FileInfo(fullPath);
        if (!info.Exists)
            problems.Add(shown + ": manca");
        else if (info.Length != size)
            problems.Add($"{shown}: è di {info.Length:N0} byte, {ListFileName} dice {size:N0}");
    }

    private static byte[] ReadList(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new PatchFormatException(path + " non trovato");
        if (info.Length > MaxListBytes)
            throw new PatchFormatException($"{ListFileName} troppo grande ({info.Length:N0} byte)");
        return File.ReadAllBytes(path);
    }

    /// <summary>Forma canonica del file: LF, una riga per oggetto.</summary>
    internal static (List<(string Name, long Size)> Bundles, List<(string Path, long Size)> Files) Parse(byte[] list)
    {
        // A UTF-8 BOM gets its own error message.
        if (list.Length >= 3 && list[0] == 0xEF && list[1] == 0xBB && list[2] == 0xBF)
            throw new PatchFormatException(ListFileName + ": c'è il BOM UTF-8");
        string text;
        // With throwOnInvalidBytes set, invalid bytes raise DecoderFallbackException, which is an
        // ArgumentException.
        try { text = new UTF8Encoding(false, true).GetString(list); }
        catch (ArgumentException) { throw new PatchFormatException(ListFileName + ": non è UTF-8 valido"); }
        if (text.Contains('\r', StringComparison.Ordinal))
            throw new PatchFormatException(ListFileName + ": fine riga '\\r\\n' (serve solo '\\n')");
        if (!text.EndsWith('\n'))
            throw new PatchFormatException(ListFileName + ": l'ultima riga non finisce con '\\n'");

        // Dropping the final '\n' before splitting avoids an empty last line. An empty line in the
        // middle still reaches the default case as an unknown line. Split always returns at least
        // one element, so lines[0] exists; an input of just "\n" gives [""] and fails the header
        // check.
        string[] lines = text[..^1].Split('\n');
        if (lines[0] != Header)
            throw new PatchFormatException($"{ListFileName}: intestazione '{Shorten(lines[0])}', serve '{Header}'");
        if (lines.Length < 2 || lines[1] != "block-size " + BlockSize)
            throw new PatchFormatException($"{ListFileName} riga 2: serve 'block-size {BlockSize}'");

        var bundles = new List<(string, long)>();
        var files = new List<(string, long)>();
        // Case-insensitive sets, so "A.bundle" and "a.bundle" count as a repeat.
        var bundleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // dopo una riga bundle le righe block elencano i blocchi, nell'ordine, fino alla
        // dimensione indicata; le righe file vengono solo dopo tutti i bundle
        long blocksToRead = 0;

        for (int i = 2; i < lines.Length; i++)
        {
            int lineNumber = i + 1;
            // Splitting on single spaces means a double space yields an empty field, which then
            // fails the field count or a validity check.
            string[] fields = lines[i].Split(' ');
            // While blocks are pending, only block lines are accepted; their hashes are checked
            // for format only.
            if (blocksToRead > 0)
            {
                if (fields.Length != 2 || fields[0] != "block" || !IsHex(fields[1], 64))
                    throw Bad(lineNumber, "serve 'block <sha256>'");
                blocksToRead--;
                continue;
            }
            switch (fields[0])
            {
                // hash delle sorgenti (64 esa) e nonce di cifratura (16 byte)
                case "bundle":
                    // Once any file line has been seen, a further bundle line is rejected.
                    if (files.Count > 0) throw Bad(lineNumber, "riga bundle dopo le righe file (prima tutti i bundle, poi i file)");
                    if (fields.Length != 6) throw Bad(lineNumber, "serve 'bundle <nome> <dimensione> <sha256> <hash delle sorgenti> <nonce>'");
                    if (!IsBundleName(fields[1]) || !PatchPaths.IsValid(fields[1]))
                        throw Bad(lineNumber, "nome di bundle non ammesso '" + Shorten(fields[1]) + "' (solo a-z 0-9 . _ -)");
                    // IsBundleName already admits only lowercase, so this case-sensitive match
                    // covers every spelling that can reach it.
                    if (fields[1] is ListFileName or SignatureFileName)
                        throw Bad(lineNumber, fields[1] + " non può essere un bundle");
                    if (!bundleNames.Add(fields[1])) throw Bad(lineNumber, "bundle ripetuto " + fields[1]);
                    long bundleSize = Size(fields[2], lineNumber);
                    if (!IsHex(fields[3], 64)) throw Bad(lineNumber, "sha256 non valido");
                    if (!IsHex(fields[4], 64)) throw Bad(lineNumber, "hash delle sorgenti non valido (servono 64 cifre esadecimali)");
                    if (!IsHex(fields[5], 32)) throw Bad(lineNumber, "nonce non valido (servono 32 cifre esadecimali)");
                    bundles.Add((fields[1], bundleSize));
                    // numero di blocchi, arrotondato per eccesso
                    blocksToRead = (bundleSize + BlockSize - 1) / BlockSize;
                    break;
                case "file":
                    if (fields.Length != 4) throw Bad(lineNumber, "serve 'file <percorso> <dimensione> <sha256>'");
                    if (!PatchPaths.IsValid(fields[1]))
                        throw Bad(lineNumber, "percorso non ammesso '" + Shorten(fields[1]) + "' (relativo a Almetia_Data, con '/', senza '..')");
                    // Content/content.list and Content/content.sig are rejected in any letter
                    // case.
                    if (string.Equals(fields[1], FolderName + "/" + ListFileName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(fields[1], FolderName + "/" + SignatureFileName, StringComparison.OrdinalIgnoreCase))
                        throw Bad(lineNumber, fields[1] + " non può essere elencato in sé stesso");
                    if (!filePaths.Add(fields[1])) throw Bad(lineNumber, "file ripetuto " + fields[1]);
                    long fileSize = Size(fields[2], lineNumber);
                    if (!IsHex(fields[3], 64)) throw Bad(lineNumber, "sha256 non valido");
                    files.Add((fields[1], fileSize));
                    break;
                // A block line can only reach this switch when no blocks are pending, so it is one
                // more than the bundle size allows.
                case "block":
                    throw Bad(lineNumber, "riga block in più (il numero di blocchi non corrisponde alla dimensione del bundle)");
                default:
                    throw Bad(lineNumber, "riga sconosciuta '" + Shorten(lines[i]) + "'");
            }
        }
        // The list ended before all block lines of the last bundle were read.
        if (blocksToRead > 0)
            throw new PatchFormatException($"{ListFileName}: mancano {blocksToRead} righe block dell'ultimo bundle");
        // content.index must be one of the bundles.
        if (!bundleNames.Contains(IndexFileName))
            throw new PatchFormatException($"{ListFileName}: manca la riga bundle di {IndexFileName}");
        return (bundles, files);
    }

    /// <summary>
    /// The 15-digit limit caps the value at 999,999,999,999,999, so long.Parse cannot overflow; "0"
    /// is the only size allowed to start with zero.
    /// </summary>
    private static long Size(string text, int line)
    {
        // la forma canonica: niente segni né spazi (long.Parse accetterebbe " 05")
        if (text.Length == 0 || text.Length > 15 ||
            !text.All(char.IsAsciiDigit) || (text.Length > 1 && text[0] == '0'))
            throw Bad(line, "dimensione non valida '" + Shorten(text) + "'");
        return long.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Names up to 128 characters of lowercase letters, digits, '.', '_' or '-', and not starting
    /// with '.'.
    /// </summary>
    private static bool IsBundleName(string name) =>
        name.Length is > 0 and <= MaxNameLength && name[0] != '.' &&
        name.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '_' or '-');

    /// <summary>
    /// Only lowercase hex passes: "ab" does, "AB" does not.
    /// </summary>
    private static bool IsHex(string text, int length) =>
        text.Length == length && text.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Keeps at most 60 characters of a bad value in messages, adding "…" when it cuts.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 60 ? text : text[..60] + "…";

    private static PatchFormatException Bad(int line, string what) =>
        new($"{ListFileName} riga {line}: {what}");
}
