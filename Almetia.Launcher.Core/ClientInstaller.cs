using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Ralnoria.Patching;

namespace Almetia.Launcher.Core;

/// <summary>
/// Goes for the game client beside the launcher. It fetches the signed <c>client/client.txt</c> and its
/// signature from the update server and downloads the <c>client.zip</c> the package names. It verifies
/// the archive against the signed SHA-256 and unpacks it, reporting progress per file. The archive is
/// kept until the unpacking ended. A partial file is resumed with an HTTP range request when the server
/// serves one.
/// </summary>
public sealed class ClientInstaller
{
    private readonly HttpClient _http;
    private readonly string _updateBaseUrl;
    private readonly string _publicKeyPem;

    public ClientInstaller(HttpClient http, string updateBaseUrl, string publicKeyPem)
    {
        _http = http;
        _updateBaseUrl = updateBaseUrl;
        _publicKeyPem = publicKeyPem;
    }

    /// <summary>Name of the archive kept beside the launcher.</summary>
    public const string DownloadName = "client.zip";

    /// <summary>Largest page kept to look for a quota message.</summary>
    private const int MaxPageBytes = 262_144;

    /// <summary>
    /// Download speed ceiling per second, 0 for none. Read while the download runs, so a change reaches
    /// it at once.
    /// </summary>
    public long BytesPerSecondLimit { get; set; }

    /// <summary>
    /// Whether the server honoured the last resumed download, null as long as nothing was resumed yet.
    /// A server that ignores the range answers code 200 and resends the whole file; the download then
    /// starts over.
    /// </summary>
    public bool? ServerResumes { get; private set; }

    /// <summary>The signed client package on the update server.</summary>
    private const string PackageFile = "client/client.txt";

    /// <summary>Signature of <c>client.txt</c> on the update server.</summary>
    private const string PackageSignatureFile = "client/client.sig";

    /// <summary>Folder beside the launcher that holds the partial archive.</summary>
    public static string StatePath(string folder) => Path.Combine(folder, Updater.StateFolder);

    /// <summary>The partial archive being downloaded.</summary>
    public static string PartPath(string folder) => Path.Combine(StatePath(folder), DownloadName + ".part");

    /// <summary>
    /// Fetches the server's signed client package and verifies its signature.
    /// </summary>
    public async Task<ClientPackage> FetchAsync(CancellationToken ct)
    {
        // Both files are read whole before the size is checked, so these ceilings only bound what
        // is accepted: 8 KiB for the package and 1 KiB for the signature.
        var data = await GetSmallAsync(PackageFile, 8 * 1024, ct).ConfigureAwait(false);
        var signature = Encoding.ASCII.GetString(await GetSmallAsync(PackageSignatureFile, 1024, ct).ConfigureAwait(false));
        try
        {
            return ClientPackage.ReadVerified(data, signature, _publicKeyPem);
        }
        catch (PatchFormatException ex)
        {
            // A package or signature that cannot be parsed or verified is reported as a signature
            // failure.
            throw new InstallException(InstallFailure.Signature, ex.Message, ex);
        }
    }

    /// <summary>
    /// The bytes the install still needs beside the game folder: the part of the archive not on disk
    /// yet and the unpacked size.
    /// </summary>
    public static long NeededSpace(ClientPackage package, string folder)
    {
        ArgumentNullException.ThrowIfNull(package);
        var part = PartPath(folder);
        // The part file is counted as at most the whole archive. With ZipSize 1000, a 400-byte
        // part and InstalledSize 3000, this needs 600 + 3000 = 3600 bytes.
        var alreadyDownloaded = File.Exists(part) ? Math.Min(new FileInfo(part).Length, package.ZipSize) : 0L;
        return package.ZipSize - alreadyDownloaded + package.InstalledSize;
    }

    /// <summary>Free bytes on the disk holding the folder.</summary>
    public static long FreeSpace(string folder)
        => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;

    /// <summary>
    /// Stops the install when it would not fit beside the game folder.
    /// </summary>
    public static void CheckSpace(ClientPackage package, string folder)
    {
        var needed = NeededSpace(package, folder);
        var free = FreeSpace(folder);
        if (free < needed)
            throw new InstallException(InstallFailure.Space, $"{needed} bytes needed, {free} free");
    }

    /// <summary>
    /// Gets the archive, resuming a partial one, and leaves it beside the game folder until it is
    /// unpacked. The announced and the received size are checked against the signed size.
    /// </summary>
    public async Task<string> DownloadAsync(ClientPackage package, string folder,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(package);
        try { Directory.CreateDirectory(StatePath(folder)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InstallException(InstallFailure.Disk, ex.Message, ex);
        }

        var part = PartPath(folder);
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // A part file longer than the signed size cannot be a prefix of the archive, so the
        // download starts from zero.
        if (have > package.ZipSize) { File.Delete(part); have = 0; }
        // A part file of exactly the signed size sends no request; the length check below and the
        // later hash check still apply to it.
        if (have < package.ZipSize)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, package.ZipUrl);
            // This is an open-ended range from the first missing byte to the end of the file.
            if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw new InstallException(InstallFailure.Network, "download server not reachable", ex);
            }

            using (response)
            {
                await RefuseWebPageAsync(response, ct).ConfigureAwait(false);
                // Code 206 counts as a resume only when a range was asked for. Any other success
                // means the whole file is coming, so the part file is rewritten from zero.
                var resumed = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                // This is left untouched when no range was sent, so it keeps describing the last
                // real resume attempt.
                if (have > 0) ServerResumes = resumed;
                if (!resumed) have = 0;
                // A 206 answer's Content-Length covers only the remaining bytes, so the full size
                // comes from Content-Range. When neither is announced the check is skipped, and
                // CopyAsync's ceiling plus the final length check still hold.
                var total = resumed ? response.Content.Headers.ContentRange?.Length : response.Content.Headers.ContentLength;
                if (total is { } announced && announced != package.ZipSize)
                    throw new InstallException(InstallFailure.InvalidLink,
                        $"the server sends {announced} bytes, the signed client file says {package.ZipSize}");
                try
                {
                    await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    // Create truncates any old part file when the server restarted the file;
                    // Append continues it only on a real resume.
                    await using var output = new FileStream(part,
                        have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024,
                        useAsync: true);
                    await CopyAsync(input, output, have, package.ZipSize, progress, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException or HttpIOException)
                {
                    throw new InstallException(InstallFailure.Network, "the connection was lost", ex);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new InstallException(InstallFailure.Disk, ex.Message, ex);
                }
            }
        }

        // A stream that ends early without an error leaves a short file. It stays on disk so the
        // next run can resume it.
        if (new FileInfo(part).Length != package.ZipSize)
            throw new InstallException(InstallFailure.Network, "the download stopped before the end");
        return part;
    }

    /// <summary>
    /// Checks the downloaded archive against the SHA-256 the client package was signed with; a file that
    /// does not match is removed so the next download starts over with a whole one.
    /// </summary>
    public static void Verify(ClientPackage package, string zipPath, IProgress<InstallProgress>? progress)
    {
        ArgumentNullException.ThrowIfNull(package);
        progress?.Report(new InstallProgress.Verifying());
        // The comparison is ordinal, so letter case in the hash text must match exactly.
        if (string.Equals(PatchSignature.HashFile(zipPath), package.Sha256, StringComparison.Ordinal)) return;
        File.Delete(zipPath);
        throw new InstallException(InstallFailure.Damaged,
            "the downloaded client does not match the signed SHA-256");
    }

    /// <summary>
    /// Unpacks the archive beside the game folder, over what is there, and deletes it afterwards. The
    /// topmost folder of the archive is dropped. Cancelling stops between two files; what is unpacked
    /// stays and the next install overwrites it.
    /// </summary>
    public static void Extract(string zipPath, string folder, IProgress<InstallProgress>? progress,
        CancellationToken ct)
    {
        try
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Entries ending in a slash are folders and are skipped; target folders are
                // created from the file paths instead. Backslashes are normalised first so
                // archives written on Windows behave the same.
                var files = archive.Entries.Where(e => !e.FullName.Replace('\\', '/').EndsWith('/')).ToList();
                var top = CommonTopFolder(files.Select(e => e.FullName.Replace('\\', '/')));
                var planned = new List<(ZipArchiveEntry Entry, string Target)>(files.Count);
                // Every path is checked before anything is written, so a single bad entry stops
                // the install with nothing unpacked.
                foreach (var entry in files)
                {
                    // The slice assumes the top folder is a prefix of every normalised name.
                    var relative = entry.FullName.Replace('\\', '/')[top.Length..];
                    if (!PatchPaths.IsValid(relative))
                        throw new InstallException(InstallFailure.Disk, "the zip holds a path that is not allowed: " + entry.FullName);
                    // The launcher's own folder, .almetia, never comes with a signed client package.
                    if (relative.StartsWith(Updater.StateFolder + "/", StringComparison.OrdinalIgnoreCase))
                        throw new InstallException(InstallFailure.Disk, "the zip holds files of the launcher's folder: " + entry.FullName);
                    planned.Add((entry, PatchPaths.Resolve(folder, relative)));
                }
                for (var done = 0; done < planned.Count; done++)
                {
                    // Cancellation is checked only between files, so a file is never left half
                    // written by it.
                    ct.ThrowIfCancellationRequested();
                    Directory.CreateDirectory(Path.GetDirectoryName(planned[done].Target)!);
                    planned[done].Entry.ExtractToFile(planned[done].Target, overwrite: true);
                    progress?.Report(new InstallProgress.Extracting(done + 1, planned.Count));
                }
            }

            // The archive is deleted only after its using block has closed it. Any failure above
            // leaves it on disk.
            File.Delete(zipPath);
        }
        catch (InvalidDataException ex)
        {
            throw new InstallException(InstallFailure.Damaged, "the zip cannot be read", ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InstallException(InstallFailure.Disk, ex.Message, ex);
        }
    }

    /// <summary>
    /// The topmost folder the entries of the archive share, as the patching library finds it.
    /// </summary>
    internal static string CommonTopFolder(IEnumerable<string> paths)
        => ClientZip.TopFolder(paths);

    /// <summary>
    /// Cloud storage may serve a warning page at its link instead of the file, for big files or when
    /// the link has hit its quota, often under HTTP 200. A text answer or a failed status is refused,
    /// a quota page or HTTP 429 as a quota failure.
    /// </summary>
    private static async Task RefuseWebPageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var html = response.Content.Headers.ContentType?.MediaType is { } type
            && type.StartsWith("text/", StringComparison.OrdinalIgnoreCase);
        // The body is read only for failures or text answers, so a real archive is never buffered
        // here.
        if (response.IsSuccessStatusCode && !html) return;
        string page = "";
        try
        {
            // The whole body is read, but at most MaxPageBytes (256 KiB) of it are decoded for the
            // quota search.
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            page = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, MaxPageBytes));
        }
        catch (HttpRequestException) { }
        if (response.StatusCode == HttpStatusCode.TooManyRequests || IsQuotaPage(page))
            throw new InstallException(InstallFailure.Quota, "Google Drive: too many downloads of the file");
        throw new InstallException(InstallFailure.Network,
            $"the link answered {(int)response.StatusCode}{(html ? " with a web page" : "")}".TrimEnd());
    }

    /// <summary>
    /// Whether a page of Google Drive is the quota message: too many downloads, not the warning page
    /// that only asks to pass.
    /// </summary>
    internal static bool IsQuotaPage(string page)
        => page.Contains("Too many users have viewed or downloaded this file recently", StringComparison.OrdinalIgnoreCase)
           || page.Contains("Quota exceeded", StringComparison.OrdinalIgnoreCase)
           || page.Contains("download quota", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the response into the archive, from <paramref name="have"/> bytes already on disk,
    /// holding the speed cap and reporting from a quarter second to the next.
    /// </summary>
    private async Task CopyAsync(Stream input, Stream output, long have, long size,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var watch = Stopwatch.StartNew();
        var start = have;
        var limiter = Stopwatch.StartNew();
        long sinceTick = 0;
        long lastReport = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            have += read;
            // This check runs before the write, so the part file never grows past the signed size.
            if (have > size)
                throw new InstallException(InstallFailure.InvalidLink, "the server sends more bytes than the signed size");
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            sinceTick += read;
            // A report goes out at most every 250 ms, and always on the last byte so progress
            // reaches the full size.
            if (watch.ElapsedMilliseconds - lastReport >= 250 || have == size)
            {
                lastReport = watch.ElapsedMilliseconds;
                // The speed counts only this session's bytes. It divides by at least 0.2 s so the
                // first reads do not show a huge rate.
                progress?.Report(new InstallProgress.Downloading(have, size, (have - start) / Math.Max(0.2, watch.Elapsed.TotalSeconds)));
            }
            var cap = BytesPerSecondLimit;
            if (cap > 0)
            {
                // This is how far ahead of the cap the download is. At a cap of 1,000,000 B/s,
                // 500,000 bytes should take 500 ms; if 200 ms have passed, the wait is 300 ms.
                var owed = sinceTick * 1000 / cap - limiter.ElapsedMilliseconds;
                if (owed > 0) await Task.Delay(TimeSpan.FromMilliseconds(owed), ct).ConfigureAwait(false);
                // Restarting the window every 2 s keeps a slow stretch from allowing a later
                // burst, and lets a changed cap take over cleanly.
                if (limiter.ElapsedMilliseconds > 2_000) { limiter.Restart(); sinceTick = 0; }
            }
        }
    }

    /// <summary>Reads a small file from the update server, under a byte ceiling.</summary>
    private async Task<byte[]> GetSmallAsync(string relative, int max, CancellationToken ct)
    {
        // Without the trailing slash, URI resolution would replace the base's last segment instead
        // of appending to it.
        var url = new Uri(new Uri(_updateBaseUrl.EndsWith('/') ? _updateBaseUrl : _updateBaseUrl + "/"), relative);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // no-cache asks caches on the way to revalidate, so a changed package or signature is not
        // served stale.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        try
        {
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InstallException(InstallFailure.Network,
                    $"{relative}: the update server answered {(int)response.StatusCode}");
            var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (data.Length > max) throw new InstallException(InstallFailure.Network, relative + ": too large");
            return data;
        }
        catch (HttpRequestException ex)
        {
            throw new InstallException(InstallFailure.Network, "update server not reachable", ex);
        }
    }
}
