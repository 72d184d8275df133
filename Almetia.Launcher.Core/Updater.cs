/*
 * Updates a game folder to a signed manifest fetched from a base URL, in two phases. CheckAsync
 * downloads manifest.txt and manifest.sig, verifies them against a PEM public key, rejects entries
 * inside the launcher state folder, and hands a hashing callback to PatchPlan.Compute to work out
 * what differs from disk. ApplyAsync then downloads each planned object by its SHA-256 into a
 * resumable .part file, deletes the files marked for removal, and only afterwards records the
 * manifest and signature as installed. All HTTP goes through Send, which turns transport failures
 * and non-success statuses into UpdateException with UpdateFailure.Network, and LoadInstalled
 * reads the recorded state back, treating a missing, unreadable or badly signed copy as no
 * install.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Ralnoria.Patching;

namespace Almetia.Launcher.Core;

/// <summary>Cause per cui un aggiornamento non va a buon fine, come per l'installazione.</summary>
public enum UpdateFailure
{
    Signature,
    /// <summary>
    /// Also raised for oversized responses and for downloads whose size or hash does not match, not
    /// only for an unreachable server.
    /// </summary>
    Network,
    Disk,
}

/// <summary>Aggiorna il gioco all'ultimo manifest firmato pubblicato sul server degli aggiornamenti.</summary>
public sealed class Updater
{
    private readonly HttpClient _http;
    private readonly string _gameRoot;
    private readonly string _updateBaseUrl;
    private readonly string _publicKeyPem;

    /// <summary>
    /// Manifest entries under this folder are refused in CheckAsync, so a patch cannot overwrite
    /// the launcher's own state.
    /// </summary>
    public const string StateFolder = ".almetia";
    private const string InstalledManifest = "installato.txt";
    private const string InstalledSignature = "installato.sig";

    public Updater(HttpClient http, string gameRoot, string updateBaseUrl, string publicKeyPem)
    {
        _http = http;
        _gameRoot = gameRoot;
        _updateBaseUrl = updateBaseUrl;
        _publicKeyPem = publicKeyPem;
    }

    public string StatePath => Path.Combine(_gameRoot, StateFolder);

    /// <summary>Limite del download, in byte al secondo; 0 o meno vuol dire nessun limite.</summary>
    public long BytesPerSecondLimit { get; set; }

    /// <summary>
    /// Controlla il gioco e lo aggiorna all'ultimo manifest firmato. Restituisce il manifest installato.
    /// </summary>
    public async Task<PatchManifest> RunAsync(bool fullCheck, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // CheckAsync writes nothing to the game, so every change on disk happens inside
        // ApplyAsync.
        var check = await CheckAsync(fullCheck, progress, ct).ConfigureAwait(false);
        return await ApplyAsync(check, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Fase del controllo: scarica e controlla la firma del manifest e calcola cosa manca al gioco
    /// rispetto a esso, senza scrivere nulla sul gioco.
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(bool fullCheck, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new UpdateProgress.Connecting());
        // The signature is capped at 1024 bytes and decoded as ASCII text before verification.
        byte[] manifestBytes = await GetBytesAsync("manifest.txt", PatchManifest.MaxManifestBytes, ct).ConfigureAwait(false);
        string signature = Encoding.ASCII.GetString(
            await GetBytesAsync("manifest.sig", 1024, ct).ConfigureAwait(false));

        PatchManifest target;
        // A verification failure becomes a Signature failure, so a tampered manifest is never used
        // to plan anything.
        try { target = PatchSignature.ReadVerified(manifestBytes, signature, _publicKeyPem); }
        catch (PatchFormatException ex) { throw new UpdateException(UpdateFailure.Signature, ex.Message, ex); }

        // Un manifest, anche con firma valida, non può toccare la cartella di stato del launcher.
        if (target.Files.Any(f => f.Path.StartsWith($"{StateFolder}/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(f.Path, StateFolder, StringComparison.OrdinalIgnoreCase)))
            throw new UpdateException(UpdateFailure.Signature, "il manifest contiene file riservati al launcher", null);

        // May be null; it is passed to Compute together with fullCheck.
        var installed = LoadInstalled();
        try
        {
            int total = target.Files.Count, done = 0;
            var since = Stopwatch.StartNew();
            progress?.Report(new UpdateProgress.Checking(0, total, ""));
            var plan = PatchPlan.Compute(_gameRoot, target, installed, fullCheck, path =>
            {
                // Compute is synchronous and takes no token, so cancellation is checked here,
                // before each file is hashed.
                ct.ThrowIfCancellationRequested();
                string hash = PatchSignature.HashFile(path);
                // Throttles reports to every 25th file, the last file, or after 250 ms since the
                // last report; with 60 fast files, reports come at 25, 50 and 60.
                if (++done % 25 == 0 || done == total || since.ElapsedMilliseconds >= 250)
                {
                    since.Restart();
                    // The path is made relative to the game root, with forward slashes whatever
                    // the OS separator.
                    progress?.Report(new UpdateProgress.Checking(done, total, Path.GetRelativePath(_gameRoot, path).Replace('\\', '/')));
                }
                return hash;
            });
            // The verified bytes and signature are kept, so ApplyAsync records exactly the copy
            // that was checked.
            return new UpdateCheck(target, plan, manifestBytes, signature);
        }
        catch (IOException ex) { throw new UpdateException(UpdateFailure.Disk, ex.Message, ex); }
    }

    public async Task<PatchManifest> ApplyAsync(UpdateCheck check, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(check);
        var target = check.Target;
        var plan = check.Plan;

        try
        {
            // The download folder must exist before any .part file is opened in it.
            Directory.CreateDirectory(Path.Combine(StatePath, "scaricamenti"));
            // All counts are in bytes. done includes resumed bytes and goes back down when a
            // resume is thrown away; fetched counts only the bytes received in this session.
            long done = 0, fetched = 0, total = plan.DownloadSize;
            var watch = Stopwatch.StartNew();
            for (int i = 0; i < plan.Download.Count; i++)
            {
                var entry = plan.Download[i];
                // index copies i because the lambda captures a variable, and a for loop's i is one
                // variable shared by every iteration.
                int index = i;
                await DownloadAsync(entry, (bytes, received) =>
                {
                    done += bytes;
                    fetched += received;
                    // Rate is the bytes fetched this session over elapsed time, floored at 0.2 s;
                    // 1 MB after 0.05 s reports 5 MB/s rather than 20.
                    double seconds = Math.Max(0.2, watch.Elapsed.TotalSeconds);
                    progress?.Report(new UpdateProgress.Downloading(done, total, index + 1, plan.Download.Count, entry.Path, fetched / seconds));
                }, ct).ConfigureAwait(false);
            }

            // Removal runs only after every download has succeeded, so a failed download leaves
            // these files untouched.
            foreach (var path in plan.Remove)
                File.Delete(PatchPaths.Resolve(_gameRoot, path));

            // Solo adesso il gioco corrisponde al patch e solo adesso il nuovo manifest va scritto
            // al posto del vecchio.
            File.WriteAllBytes(Path.Combine(StatePath, InstalledManifest), check.ManifestBytes);
            // If anything above throws, these writes are skipped and the old installed manifest
            // stays in place.
            File.WriteAllText(Path.Combine(StatePath, InstalledSignature), check.Signature);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // UpdateException thrown by the downloads is not caught here and keeps its own cause.
            throw new UpdateException(UpdateFailure.Disk, ex.Message, ex);
        }

        // Ready is reported only once the installed state has been written.
        progress?.Report(new UpdateProgress.Ready(target.Version, target.Files.Count));
        return target;
    }

    /// <summary>Manifest installato, se presente e con firma valida.</summary>
    public PatchManifest? LoadInstalled()
    {
        try
        {
            string manifest = Path.Combine(StatePath, InstalledManifest);
            string signature = Path.Combine(StatePath, InstalledSignature);
            // Both files are required; if either is missing, the result is null.
            return File.Exists(manifest) && File.Exists(signature)
                ? PatchSignature.ReadVerified(File.ReadAllBytes(manifest), File.ReadAllText(signature), _publicKeyPem)
                : null;
        }
        catch (Exception ex) when (ex is PatchFormatException or IOException) { return null; }
    }

    private async Task DownloadAsync(PatchEntry entry, Action<long, long> advanced, CancellationToken ct)
    {
        // Resolve maps the manifest path into the game root.
        string final = PatchPaths.Resolve(_gameRoot, entry.Path);
        // The .part file is named by content hash, so a later session finds and resumes it
        // whatever the entry's path.
        string part = Path.Combine(StatePath, "scaricamenti", entry.Sha256 + ".part");
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A partial file longer than the expected size cannot be a prefix of the object, so it is
        // discarded.
        if (have > entry.Size) { File.Delete(part); have = 0; }
        // Resumed bytes count towards progress from the start, but not towards the rate.
        if (have > 0) advanced(have, 0);

        // When the .part is already complete, no request is sent and the file goes straight to
        // verification.
        if (have < entry.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Url(PatchPlan.ObjectPath(entry.Sha256)));
            // Open-ended range from the current length; with 4000 of 10000 bytes on disk, the
            // request asks for bytes=4000-.
            if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
            using var response = await Send(request, ct).ConfigureAwait(false);

            // Un server che ignora Range risponde 200 con l'intero oggetto: si riparte da zero
            // invece di appendere tutto a metà di un file sbagliato.
            if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent)
            {
                // Takes back the resumed bytes already counted, so progress restarts from zero
                // along with the file.
                advanced(-have, 0);
                have = 0;
            }

            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Append continues a resume; Create truncates any stale partial file.
            await using var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            var buffer = new byte[64 * 1024];

            var limiter = Stopwatch.StartNew();
            long sinceTick = 0;
            for (int read; (read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0;)
            {
                // Guards the size before writing, so the .part never grows past the manifest size.
                if (have + read > entry.Size)
                    throw new UpdateException(UpdateFailure.Network, $"{entry.Path}: il server ha mandato più byte del previsto", null);
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                have += read;
                advanced(read, read);

                sinceTick += read;
                if (BytesPerSecondLimit is { } limit and > 0)
                {
                    // Bytes sent so far, converted to the milliseconds they should take, minus the
                    // time actually spent; at 1,000,000 B/s, 500,000 bytes after 200 ms give a 300
                    // ms wait.
                    long wait = sinceTick * 1000 / limit - limiter.ElapsedMilliseconds;
                    if (wait > 0) await Task.Delay(TimeSpan.FromMilliseconds(wait), ct).ConfigureAwait(false);
                    // The window restarts every 2 s, so earlier slack or delay does not carry over
                    // indefinitely.
                    if (limiter.ElapsedMilliseconds > 2000) { limiter.Restart(); sinceTick = 0; }
                }
            }
        }

        // Il .part è ripreso tra una sessione e l'altra: prima di crederlo va ricontrollato.
        if (new FileInfo(part).Length != entry.Size || !string.Equals(PatchSignature.HashFile(part), entry.Sha256, StringComparison.Ordinal))
        {
            // The bad partial file is deleted, so the next attempt starts over instead of resuming
            // corrupt data.
            File.Delete(part);
            throw new UpdateException(UpdateFailure.Network, $"{entry.Path}: il file scaricato non corrisponde al manifest (riprova)", null);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        // overwrite replaces the game file already at that path.
        File.Move(part, final, overwrite: true);
    }

    private async Task<byte[]> GetBytesAsync(string relative, int max, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url(relative));
        // no-cache asks intermediaries for a fresh manifest and signature instead of a cached one.
        request.Headers.CacheControl = new() { NoCache = true };
        using var response = await Send(request, ct).ConfigureAwait(false);
        // The header check rejects an oversized body before reading it; the check after reading
        // covers a missing or wrong Content-Length.
        if (response.Content.Headers.ContentLength > max)
            throw new UpdateException(UpdateFailure.Network, $"{relative}: troppo grande", null);
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (bytes.Length > max)
            throw new UpdateException(UpdateFailure.Network, $"{relative}: troppo grande", null);
        return bytes;
    }

    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        // ResponseHeadersRead returns once the headers arrive, so object bodies are streamed to
        // disk instead of buffered.
        try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw new UpdateException(UpdateFailure.Network, "server degli aggiornamenti non raggiungibile", ex); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { throw new UpdateException(UpdateFailure.Network, "il server degli aggiornamenti non ha risposto in tempo", ex); }

        // The response is disposed before throwing, since the caller never receives it; the status
        // code stays readable afterwards.
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new UpdateException(UpdateFailure.Network, $"il server degli aggiornamenti ha risposto {(int)response.StatusCode}", null);
        }
        return response;
    }

    /// <summary>
    /// A trailing slash is added so the relative path is appended; without it, ".../patch" plus
    /// "manifest.txt" would resolve to ".../manifest.txt".
    /// </summary>
    private Uri Url(string relative) => new(new Uri(_updateBaseUrl.EndsWith('/') ? _updateBaseUrl : _updateBaseUrl + "/"), relative);
}
