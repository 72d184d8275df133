/*
 * Shared test fixtures: one signing key pair for the run, fresh temp folders, file writing and
 * hashing, repeatable byte patterns, a publisher that writes a signed manifest and its object
 * files, and a local HTTP server. Two small types record what happens: RecordingHandler logs each
 * HTTP request with its range and status, and Reports keeps every progress report in order.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Ralnoria.Patching;

namespace Almetia.Tests;

internal static class Helpers
{
    /// <summary>The publishing key pair the launcher tests share.</summary>
    public static readonly string Key = NewPrivateKey();
    public static readonly string PublicKey = PatchSignature.PublicFromPrivate(Key);

    /// <summary>
    /// A new P-256 key as PKCS#8 PEM text, the form PatchSignature.Sign and PublicFromPrivate take
    /// here.
    /// </summary>
    public static string NewPrivateKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return key.ExportPkcs8PrivateKeyPem();
    }

    public static string TempDir()
    {
        // A GUID without hyphens gives each call its own folder; nothing here deletes it.
        string dir = Path.Combine(Path.GetTempPath(), "almetia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Write(string root, string relative, byte[] bytes)
    {
        string path = Path.Combine(root, relative);
        // Parent folders are made first, so relative paths like "client/client.txt" work in one
        // call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Lowercase hex, the only form the manifest and client formats accept.
    /// </summary>
    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Byte i is i*31 + seed cut to 8 bits, so seed 2 gives 2, 33, 64, ...; different seeds give
    /// different contents of the same length.
    /// </summary>
    public static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 31 + seed)).ToArray();

    /// <summary>The publisher's part: manifest.txt, manifest.sig and each file's bytes at its ObjectPath.</summary>
    public static PatchManifest Publish(string serverDir, string privatePem, uint build, IReadOnlyDictionary<string, byte[]> files)
    {
        // Entries carry each file's length and lowercase SHA-256, so the manifest matches the
        // bytes written next.
        var manifest = new PatchManifest(new Version(1, 0), build, DateTimeOffset.UtcNow,
            files.Select(f => new PatchEntry(f.Key, f.Value.Length, Sha(f.Value))));
        // Objects are stored by hash, so files with identical bytes share one object path.
        foreach (var bytes in files.Values)
            Write(serverDir, PatchPlan.ObjectPath(Sha(bytes)), bytes);
        byte[] text = manifest.Format();
        File.WriteAllBytes(Path.Combine(serverDir, "manifest.txt"), text);
        // The signature is written with a trailing newline, which ReadVerified accepts.
        File.WriteAllText(Path.Combine(serverDir, "manifest.sig"), PatchSignature.Sign(text, privatePem) + "\n");
        return manifest;
    }

    /// <summary>An address on 127.0.0.1 where nothing listens.</summary>
    public static string ClosedUrl()
    {
        // Port 0 makes the system pick a free port; the listener is stopped at once, so nothing
        // listens at the returned address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }
}

/// <summary>The stand-in update server on a free port of 127.0.0.1, serving a new folder.</summary>
internal sealed class Server : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Server(string folder, WebApplication app, string url)
    {
        Folder = folder;
        _app = app;
        Url = url;
    }

    public string Folder { get; }
    public string Url { get; }

    public static async Task<Server> StartAsync()
    {
        string folder = Helpers.TempDir();
        // Port 0 lets the host pick a free port, and the real address is read from app.Urls after
        // StartAsync.
        var app = StaticFolderServer.Create(folder, ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        // A trailing slash is added so file names can be appended straight to Url.
        return new Server(folder, app, app.Urls.First() + "/");
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

/// <summary>Records the range asked for and the status answered for each request.</summary>
internal sealed class RecordingHandler() : DelegatingHandler(new HttpClientHandler())
{
    public List<(string Path, RangeHeaderValue? Range, HttpStatusCode Status)> Requests { get; } = [];

    /// <summary>
    /// The entry is added only after the inner handler answers, so a request that throws is not
    /// recorded.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct);
        Requests.Add((request.RequestUri!.AbsolutePath, request.Headers.Range, response.StatusCode));
        return response;
    }
}

/// <summary>Keeps every report, in order, on the reporting thread.</summary>
internal sealed class Reports<T> : IProgress<T>
{
    public List<T> All { get; } = [];
    /// <summary>
    /// The lock guards the list against reports coming from other threads; tests read All after the
    /// awaited call ends.
    /// </summary>
    public void Report(T value) { lock (All) All.Add(value); }
}
