/*
 * Tests the client installer against a local static server, in the order the installer is used:
 * FetchAsync reads the signed client.txt, CheckSpace or NeededSpace sizes the disk need,
 * DownloadAsync writes a .part file, Verify hashes it and Extract unpacks it. PublishClient lays
 * out the zip, client.txt and client.sig and returns the zip bytes, so each test can compare the
 * downloaded part byte for byte. The failure test republishes with one field wrong at a time and
 * checks which InstallFailure the thrown InstallException carries.
 */
using System.IO.Compression;
using Almetia.Launcher.Core;
using Ralnoria.Patching;
using static Almetia.Tests.Helpers;

namespace Almetia.Tests;

public class ClientInstallerTests
{
    /// <summary>client.zip with its files under Game/, and client/client.txt and client.sig naming it.</summary>
    private static byte[] PublishClient(Server server, string? sha = null, long installed = 1000, string zipName = "client.zip", string? key = null,
        params string[] names)
    {
        // The archive is built in its own temp folder, then read back and copied to the server as
        // client.zip, whatever zipName says.
        string zip = Path.Combine(TempDir(), "client.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (string name in names.Length > 0 ? names : ["Game/Game_Data/a.bin", "Game/run.sh"])
                using (var stream = archive.CreateEntry(name).Open())
                    stream.Write(Bytes(50_000, name.Length));
        byte[] bytes = File.ReadAllBytes(zip);
        Write(server.Folder, "client.zip", bytes);
        // size and sha256 always describe client.zip, so sha lets a test publish a wrong hash with
        // the right size, and zipName points the url at another file while size and hash still
        // match client.zip.
        byte[] text = PatchSignature.Utf8NoBom(
            $"ALMETIA-CLIENT 1\nurl\t{server.Url}{zipName}\nsize\t{bytes.Length}\nsha256\t{sha ?? Sha(bytes)}\ninstalled\t{installed}\n");
        Write(server.Folder, "client/client.txt", text);
        // The signature covers the exact client.txt bytes; with key null it uses the shared Key,
        // whose public half every installer here trusts.
        Write(server.Folder, "client/client.sig", PatchSignature.Utf8NoBom(PatchSignature.Sign(text, key ?? Key)));
        return bytes;
    }

    [Fact]
    public async Task InstallsTheClientWithItsTopFolderDropped()
    {
        await using var server = await Server.StartAsync();
        byte[] zip = PublishClient(server);
        string folder = TempDir();
        var installer = new ClientInstaller(new HttpClient(), server.Url, PublicKey);
        var reports = new Reports<InstallProgress>();

        var package = await installer.FetchAsync(CancellationToken.None);
        // Space is checked before any byte is downloaded.
        ClientInstaller.CheckSpace(package, folder);
        string part = await installer.DownloadAsync(package, folder, reports, CancellationToken.None);
        Assert.Equal(zip, File.ReadAllBytes(part));
        // The last report is a Downloading whose Done equals the whole zip length.
        Assert.Equal(zip.Length, Assert.IsType<InstallProgress.Downloading>(reports.All[^1]).Done);
        ClientInstaller.Verify(package, part, reports);
        ClientInstaller.Extract(part, folder, reports, CancellationToken.None);

        // The Game/ prefix is dropped, so Game/Game_Data/a.bin lands at folder/Game_Data/a.bin.
        Assert.Equal(Bytes(50_000, "Game/Game_Data/a.bin".Length), File.ReadAllBytes(Path.Combine(folder, "Game_Data", "a.bin")));
        Assert.True(File.Exists(Path.Combine(folder, "run.sh")));
        // Extracting(2, 2) means two entries done out of two.
        Assert.Equal(new InstallProgress.Extracting(2, 2), reports.All[^1]);
        Assert.Contains(new InstallProgress.Verifying(), reports.All);
        // After a successful extraction the part file is gone.
        Assert.False(File.Exists(part));
        // No partial file existed, so no resume was tried and ServerResumes stays null.
        Assert.Null(installer.ServerResumes);
    }

    [Fact]
    public async Task HalfAnArchiveIsResumed()
    {
        await using var server = await Server.StartAsync();
        byte[] zip = PublishClient(server);
        string folder = TempDir();
        // Half the zip is placed where DownloadAsync looks for an earlier part.
        Write(folder, ".almetia/client.zip.part", zip[..(zip.Length / 2)]);
        var installer = new ClientInstaller(new HttpClient(), server.Url, PublicKey);
        var package = await installer.FetchAsync(CancellationToken.None);
        // Space needed is the remaining download plus the installed size: for a zip of L bytes
        // with L/2 already present (integer division) it is L - L/2 + 1000.
        Assert.Equal(package.ZipSize - zip.Length / 2 + 1000, ClientInstaller.NeededSpace(package, folder));

        string part = await installer.DownloadAsync(package, folder, null, CancellationToken.None);

        // True shows the server answered the range request, so only the second half was fetched.
        Assert.True(installer.ServerResumes);
        Assert.Equal(zip, File.ReadAllBytes(part));
    }

    [Fact]
    public async Task FailuresAreSorted()
    {
        await using var server = await Server.StartAsync();
        string folder = TempDir();
        var installer = new ClientInstaller(new HttpClient(), server.Url, PublicKey);

        // The published sha256 can't match the zip, so the download succeeds and only Verify
        // fails.
        PublishClient(server, sha: new string('0', 64));
        var package = await installer.FetchAsync(CancellationToken.None);
        string part = await installer.DownloadAsync(package, folder, null, CancellationToken.None);
        Assert.Equal(InstallFailure.Damaged, Assert.Throws<InstallException>(() => ClientInstaller.Verify(package, part, null)).Failure);
        // A part that fails the hash is deleted, so the next try starts from zero.
        Assert.False(File.Exists(part));

        // Signed with a fresh key the installer doesn't know, the package is refused at fetch
        // time, before any download.
        PublishClient(server, key: NewPrivateKey());
        Assert.Equal(InstallFailure.Signature, (await Assert.ThrowsAsync<InstallException>(() => installer.FetchAsync(CancellationToken.None))).Failure);

        // The url leads to an HTML page while size and hash still describe client.zip; the
        // expected failure is Quota, not Damaged or Network.
        Write(server.Folder, "quota.html", "<html>Sorry, the download quota for this file is exceeded.</html>"u8.ToArray());
        PublishClient(server, zipName: "quota.html");
        package = await installer.FetchAsync(CancellationToken.None);
        Assert.Equal(InstallFailure.Quota, (await Assert.ThrowsAsync<InstallException>(() => installer.DownloadAsync(package, folder, null, CancellationToken.None))).Failure);

        // A url naming a file the server doesn't have is reported as Network.
        PublishClient(server, zipName: "missing.zip");
        package = await installer.FetchAsync(CancellationToken.None);
        Assert.Equal(InstallFailure.Network, (await Assert.ThrowsAsync<InstallException>(() => installer.DownloadAsync(package, folder, null, CancellationToken.None))).Failure);

        // An installed size no disk holds makes CheckSpace throw Space; half of long.MaxValue
        // still leaves room to add the zip size within a long.
        PublishClient(server, installed: long.MaxValue / 2);
        package = await installer.FetchAsync(CancellationToken.None);
        Assert.Equal(InstallFailure.Space, Assert.Throws<InstallException>(() => ClientInstaller.CheckSpace(package, folder)).Failure);
    }

    [Fact]
    public async Task ArchiveWithAPathNotAllowedUnpacksNothing()
    {
        await using var server = await Server.StartAsync();
        // Game/a.txt is a valid entry and Game/CON.txt is not, since CON is a reserved device
        // name.
        PublishClient(server, names: ["Game/a.txt", "Game/CON.txt"]);
        string folder = TempDir();
        var installer = new ClientInstaller(new HttpClient(), server.Url, PublicKey);
        var package = await installer.FetchAsync(CancellationToken.None);
        string part = await installer.DownloadAsync(package, folder, null, CancellationToken.None);

        // The whole archive is refused as Disk: a.txt, listed before CON.txt, is not written, so
        // names are checked before anything is unpacked.
        Assert.Equal(InstallFailure.Disk, Assert.Throws<InstallException>(() => ClientInstaller.Extract(part, folder, null, CancellationToken.None)).Failure);
        Assert.False(File.Exists(Path.Combine(folder, "a.txt")));
        // Unlike a successful extraction, a refused one keeps the part file.
        Assert.True(File.Exists(part));
    }
}
