/*
 * End-to-end tests of Updater against the local server and Helpers.Publish: a first install, an
 * update that fetches one changed object and removes a dropped file, a resumed partial download,
 * and the failure classes. RunAsync checks, downloads and installs, and records the installed
 * manifest under .almetia; CheckAsync only reports whether a download is needed; LoadInstalled
 * reads back the recorded manifest. The bool passed to both picks the full check, which hashes
 * files, over the quick one.
 */
using System.Net;
using Almetia.Launcher.Core;
using Ralnoria.Patching;
using static Almetia.Tests.Helpers;

namespace Almetia.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Sizes 100000 + 10 + 3 give the 100013 bytes the first run downloads.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Version1 = new()
    {
        ["Game_Data/a.bin"] = Bytes(100_000, 1),
        ["Game_Data/b.txt"] = Bytes(10, 2),
        ["readme.txt"] = Bytes(3, 3),
    };

    [Fact]
    public async Task RunIntoAnEmptyFolderInstallsEverything_ThenNothingIsLeftToDo()
    {
        await using var server = await Server.StartAsync();
        var manifest = Publish(server.Folder, Key, 1, Version1);
        string game = TempDir();
        var updater = new Updater(new HttpClient(), game, server.Url, PublicKey);
        var reports = new Reports<UpdateProgress>();

        var installed = await updater.RunAsync(false, reports, CancellationToken.None);

        Assert.Equal(manifest.Files, installed.Files);
        foreach (var (path, bytes) in Version1)
            Assert.Equal(bytes, File.ReadAllBytes(PatchPaths.Resolve(game, path)));
        // Reports come in order: Connecting first, Checking later, then a last Downloading just
        // before Ready.
        Assert.IsType<UpdateProgress.Connecting>(reports.All[0]);
        Assert.Contains(reports.All, r => r is UpdateProgress.Checking);
        var last = Assert.IsType<UpdateProgress.Downloading>(reports.All[^2]);
        // Done equals Total, 100013 bytes across 3 files.
        Assert.Equal((100_013L, 100_013L, 3), (last.Done, last.Total, last.FileCount));
        Assert.Equal(new UpdateProgress.Ready(new Version(1, 0), 3), reports.All[^1]);
        Assert.True(File.Exists(Path.Combine(game, ".almetia", "installato.txt")));
        // The recorded manifest is byte-identical to the published one.
        Assert.Equal(manifest.Format(), updater.LoadInstalled()!.Format());
        Assert.False((await updater.CheckAsync(false, null, CancellationToken.None)).NeedsDownload);
    }

    [Fact]
    public async Task NewManifestFetchesTheChangedFileAndRemovesTheDroppedOne()
    {
        await using var server = await Server.StartAsync();
        Publish(server.Folder, Key, 1, Version1);
        string game = TempDir();
        var handler = new RecordingHandler();
        var updater = new Updater(new HttpClient(handler), game, server.Url, PublicKey);
        await updater.RunAsync(false, null, CancellationToken.None);
        // A user file that no manifest lists must survive the update.
        Write(game, "saves/mine.txt", [1, 2]);

        byte[] changed = Bytes(10, 7);
        Publish(server.Folder, Key, 2, new Dictionary<string, byte[]>
        {
            ["Game_Data/a.bin"] = Version1["Game_Data/a.bin"], ["Game_Data/b.txt"] = changed,
        });
        // Cleared so only the second run's requests are compared.
        handler.Requests.Clear();
        await updater.RunAsync(false, null, CancellationToken.None);

        // Only the manifest, its signature and the changed object are fetched; a.bin keeps its
        // hash and is not downloaded again.
        Assert.Equal(["/manifest.txt", "/manifest.sig", "/" + PatchPlan.ObjectPath(Sha(changed))], handler.Requests.Select(r => r.Path));
        Assert.Equal(changed, File.ReadAllBytes(Path.Combine(game, "Game_Data", "b.txt")));
        Assert.False(File.Exists(Path.Combine(game, "readme.txt")));
        Assert.True(File.Exists(Path.Combine(game, "saves", "mine.txt")));
        Assert.Equal(2u, updater.LoadInstalled()!.Build);

        // Same size, other bytes: only the full check sees it.
        Write(game, "Game_Data/a.bin", Bytes(100_000, 5));
        // Same size, so the quick check, trusting the installed manifest, reports nothing to do.
        Assert.False((await updater.CheckAsync(false, null, CancellationToken.None)).NeedsDownload);
        await updater.RunAsync(true, null, CancellationToken.None);
        Assert.Equal(Version1["Game_Data/a.bin"], File.ReadAllBytes(Path.Combine(game, "Game_Data", "a.bin")));
    }

    [Fact]
    public async Task PartOfAnInterruptedDownloadIsResumedWithARange()
    {
        await using var server = await Server.StartAsync();
        Publish(server.Folder, Key, 1, Version1);
        string game = TempDir();
        byte[] big = Version1["Game_Data/a.bin"];
        // A partial download is kept under its object hash inside .almetia/scaricamenti.
        Write(game, $".almetia/scaricamenti/{Sha(big)}.part", big[..40_000]);
        var handler = new RecordingHandler();

        await new Updater(new HttpClient(handler), game, server.Url, PublicKey).RunAsync(false, null, CancellationToken.None);

        var request = Assert.Single(handler.Requests, r => r.Path.EndsWith(Sha(big)));
        // The resumed request asks from byte 40000 and gets 206 Partial Content.
        Assert.Equal(40_000, request.Range!.Ranges.Single().From);
        Assert.Equal(HttpStatusCode.PartialContent, request.Status);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(game, "Game_Data", "a.bin")));
    }

    [Fact]
    public async Task FailuresAreSortedAndLeaveTheGameFolderAlone()
    {
        await using var server = await Server.StartAsync();
        string game = TempDir();

        // Signed with an unknown key: Signature, and the game folder stays empty, since nothing is
        // written before the manifest verifies.
        Publish(server.Folder, NewPrivateKey(), 1, Version1);
        var error = await Assert.ThrowsAsync<UpdateException>(() => new Updater(new HttpClient(), game, server.Url, PublicKey).RunAsync(false, null, CancellationToken.None));
        Assert.Equal(UpdateFailure.Signature, error.Failure);
        Assert.Empty(Directory.EnumerateFileSystemEntries(game));

        // A correctly signed manifest listing .almetia/installato.txt, which PatchPaths allows, is
        // still refused, and the failure is reported as Signature.
        Publish(server.Folder, Key, 1, new Dictionary<string, byte[]> { [".almetia/installato.txt"] = [1] });
        error = await Assert.ThrowsAsync<UpdateException>(() => new Updater(new HttpClient(), game, server.Url, PublicKey).CheckAsync(false, null, CancellationToken.None));
        Assert.Equal(UpdateFailure.Signature, error.Failure);

        // Nothing listens at ClosedUrl, so the failure is Network.
        error = await Assert.ThrowsAsync<UpdateException>(() => new Updater(new HttpClient(), game, ClosedUrl(), PublicKey).RunAsync(false, null, CancellationToken.None));
        Assert.Equal(UpdateFailure.Network, error.Failure);

        // An object on the server whose bytes don't match the manifest is refused and its .part dropped.
        var manifest = Publish(server.Folder, Key, 1, Version1);
        string sha = Sha(Version1["readme.txt"]);
        // The server object for readme.txt gets three other bytes, the same size, so only the hash
        // can catch it.
        Write(server.Folder, PatchPlan.ObjectPath(sha), [9, 9, 9]);
        error = await Assert.ThrowsAsync<UpdateException>(() => new Updater(new HttpClient(), game, server.Url, PublicKey).RunAsync(false, null, CancellationToken.None));
        // The bad object is reported as Network, its .part is deleted, and no installed record is
        // written.
        Assert.Equal(UpdateFailure.Network, error.Failure);
        Assert.False(File.Exists(Path.Combine(game, ".almetia", "scaricamenti", sha + ".part")));
        Assert.False(File.Exists(Path.Combine(game, ".almetia", "installato.txt")));
    }
}
