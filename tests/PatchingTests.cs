/*
 * Unit tests for the patching library: signing and checking a build's content list, the manifest
 * text format, signatures, the path rules, the client package text, ClientZip.TopFolder and
 * PatchPlan. Most cases check that only the exact canonical text is read and every variant is
 * refused with PatchFormatException.
 */
using System.Text;
using Ralnoria.Patching;
using static Almetia.Tests.Helpers;

namespace Almetia.Tests;

public class ContentSignatureTests
{
    /// <summary>
    /// Fixed lowercase hex of 64 and 32 characters, used where a list field needs a hash of that
    /// length.
    /// </summary>
    private static readonly string Hex64 = new('a', 64), Hex32 = new('b', 32);

    /// <summary>A build folder: Game_Data/Content with content.index and a.bundle, and Managed/game.dll beside Content.</summary>
    private static (string Build, string Content) MakeBuild(bool listMissingBundle = false)
    {
        string build = TempDir();
        string content = Path.Combine(build, "Game_Data", "Content");
        byte[] index = Bytes(100, 1), bundle = Bytes(300_000, 2), dll = Bytes(50, 3);
        Write(content, "content.index", index);
        Write(content, "a.bundle", bundle);
        Write(build, "Game_Data/Managed/game.dll", dll);
        // With block-size 262144, the 100-byte content.index needs one block line and the
        // 300000-byte a.bundle needs two, since 300000 is more than 262144 but no more than twice
        // it.
        var list = new StringBuilder("almetia-content 2\nblock-size 262144\n");
        list.Append($"bundle content.index 100 {Sha(index)} {Hex64} {Hex32}\nblock {Sha(index)}\n");
        list.Append($"bundle a.bundle 300000 {Sha(bundle)} {Hex64} {Hex32}\nblock {Hex64}\nblock {Hex64}\n");
        if (listMissingBundle)
            list.Append($"bundle b.bundle 10 {Hex64} {Hex64} {Hex32}\nblock {Hex64}\n");
        // File paths are relative to Game_Data, the Content folder's parent, so this names
        // Game_Data/Managed/game.dll.
        list.Append($"file Managed/game.dll 50 {Sha(dll)}\n");
        Write(content, "content.list", Encoding.UTF8.GetBytes(list.ToString()));
        return (build, content);
    }

    [Fact]
    public void SignedFolderVerifiesUntilTheListChanges()
    {
        var (build, content) = MakeBuild();
        string key = NewPrivateKey();

        var signed = ContentSignature.SignFolder(content, key);
        // The summary counts 2 bundles of 100 + 300000 = 300100 bytes and 1 file of 50 bytes.
        Assert.Equal(new ContentListSummary(2, 300_100, 1, 50), signed);
        Assert.True(File.Exists(Path.Combine(content, "content.sig")));
        // VerifyBuild starts from the build root and finds content.list and content.sig under
        // Game_Data/Content.
        Assert.Equal(signed, ContentSignature.VerifyBuild(build, PatchSignature.PublicFromPrivate(key)));

        Assert.Throws<PatchFormatException>(() => ContentSignature.VerifyBuild(build, PatchSignature.PublicFromPrivate(NewPrivateKey())));
        string listPath = Path.Combine(content, "content.list");
        byte[] list = File.ReadAllBytes(listPath);
        // Flipping one bit in the list's last line is enough to break the signature.
        list[^2] ^= 1;
        File.WriteAllBytes(listPath, list);
        Assert.Throws<PatchFormatException>(() => ContentSignature.VerifyBuild(build, PatchSignature.PublicFromPrivate(key)));
    }

    [Fact]
    public void ListNotMatchingTheFolderIsNeverSigned_AndBuildWithoutListGivesNull()
    {
        var (build, content) = MakeBuild(listMissingBundle: true);
        var error = Assert.Throws<PatchFormatException>(() => ContentSignature.SignFolder(content, NewPrivateKey()));
        // Signing fails on the missing bundle, with the message in the code's own language, before
        // content.sig is written.
        Assert.Contains("b.bundle: manca", error.Message);
        Assert.False(File.Exists(Path.Combine(content, "content.sig")));

        // A bundle in the folder that the list doesn't name, and a file of another size.
        var (_, other) = MakeBuild();
        Write(other, "extra.bundle", [1]);
        // From Content, ../Managed/game.dll reaches the listed file and replaces its 50 bytes with
        // 1.
        Write(other, "../Managed/game.dll", [1]);
        error = Assert.Throws<PatchFormatException>(() => ContentSignature.CheckFolder(File.ReadAllBytes(Path.Combine(other, "content.list")), other));
        Assert.Contains("extra.bundle", error.Message);
        Assert.Contains("Managed/game.dll: è di 1 byte", error.Message);

        Directory.Delete(content, true);
        // With no Content folder the result is null, not an exception, even with an unknown key.
        Assert.Null(ContentSignature.VerifyBuild(build, PatchSignature.PublicFromPrivate(NewPrivateKey())));
    }

    /// <summary>
    /// Refused in order: a BOM, CRLF line ends, a bundle with too few block lines, a 1-byte bundle
    /// with two blocks, a wrongly cased content.index, a size with a leading zero, a first bundle
    /// other than content.index, a bundle after a file line, and a file path with "..".
    /// </summary>
    [Theory]
    [InlineData("\uFEFFalmetia-content 2\n")]
    [InlineData("almetia-content 2\r\nblock-size 262144\r\n")]
    [InlineData("almetia-content 2\nblock-size 262144\nbundle content.index 100 {h} {h} {n}\n")]
    [InlineData("almetia-content 2\nblock-size 262144\nbundle content.index 1 {h} {h} {n}\nblock {h}\nblock {h}\n")]
    [InlineData("almetia-content 2\nblock-size 262144\nbundle Content.Index 0 {h} {h} {n}\n")]
    [InlineData("almetia-content 2\nblock-size 262144\nbundle content.index 05 {h} {h} {n}\nblock {h}\n")]
    [InlineData("almetia-content 2\nblock-size 262144\nbundle a.bundle 0 {h} {h} {n}\n")]
    [InlineData("almetia-content 2\nblock-size 262144\nbundle content.index 0 {h} {h} {n}\nfile x 0 {h}\nbundle a.bundle 0 {h} {h} {n}\n")]
    [InlineData("almetia-content 2\nblock-size 262144\nbundle content.index 0 {h} {h} {n}\nfile ../x 0 {h}\n")]
    public void MalformedListsAreRefused(string list)
    {
        // The placeholders are filled in and each list is checked against an empty folder.
        byte[] bytes = Encoding.UTF8.GetBytes(list.Replace("{h}", Hex64).Replace("{n}", Hex32));
        Assert.Throws<PatchFormatException>(() => ContentSignature.CheckFolder(bytes, TempDir()));
    }
}

public class PatchManifestTests
{
    /// <summary>
    /// Entries are given out of order, and the created time has an offset of one hour.
    /// </summary>
    private static PatchManifest Sample() => new(new Version(1, 2), 7, new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1)),
        [new PatchEntry("b/z.dat", 3, new string('c', 64)), new PatchEntry("a.txt", 0, new string('d', 64))]);

    [Fact]
    public void FormatReadsBackThroughParse()
    {
        // Format sorts files by path and writes created in UTC, so 03:04:05 at +01:00 becomes
        // 02:04:05Z.
        byte[] text = Sample().Format();
        Assert.Equal(
            "ALMETIA-MANIFEST 2\nversion\t1.2\nbuild\t7\ncreated\t2026-01-02T02:04:05Z\n" +
            $"file\t{new string('d', 64)}\t0\ta.txt\nfile\t{new string('c', 64)}\t3\tb/z.dat\n",
            Encoding.UTF8.GetString(text));
        var parsed = PatchManifest.Parse(text);
        Assert.Equal(Sample().Files, parsed.Files);
        // TotalSize adds the file sizes: 3 + 0 = 3.
        Assert.Equal((new Version(1, 2), 7u, 3L), (parsed.Version, parsed.Build, parsed.TotalSize));
    }

    [Fact]
    public void OnlyTheCanonicalTextIsRead()
    {
        string text = Encoding.UTF8.GetString(Sample().Format());
        // Each variant is refused: CRLF, a build with a leading zero, no final newline, paths out
        // of order once a.txt becomes c.txt, build 0, and header version 1; text[18..] cuts the 18
        // characters of "ALMETIA-MANIFEST 2".
        foreach (string bad in new[]
                 {
                     text.Replace("\n", "\r\n"), text.Replace("build\t7", "build\t07"), text.TrimEnd('\n'),
                     text.Replace("a.txt", "c.txt"), text.Replace("build\t7", "build\t0"), "ALMETIA-MANIFEST 1" + text[18..],
                 })
            Assert.Throws<PatchFormatException>(() => PatchManifest.Parse(Encoding.UTF8.GetBytes(bad)));
    }

    [Fact]
    public void ConstructorRefusesBadEntries()
    {
        string hash = new('e', 64);
        // Paths differing only in case count as duplicates, and "..", uppercase hashes and
        // negative sizes are refused by the constructor.
        Assert.Throws<PatchFormatException>(() => new PatchManifest(new Version(1, 0), 1, DateTimeOffset.UtcNow, [new("A.txt", 1, hash), new("a.txt", 1, hash)]));
        Assert.Throws<PatchFormatException>(() => new PatchManifest(new Version(1, 0), 1, DateTimeOffset.UtcNow, [new("../a.txt", 1, hash)]));
        Assert.Throws<PatchFormatException>(() => new PatchManifest(new Version(1, 0), 1, DateTimeOffset.UtcNow, [new("a.txt", 1, hash.ToUpperInvariant())]));
        Assert.Throws<PatchFormatException>(() => new PatchManifest(new Version(1, 0), 1, DateTimeOffset.UtcNow, [new("a.txt", -1, hash)]));
    }
}

public class PatchSignatureTests
{
    [Fact]
    public void SignedManifestReadsBackOnlyWithItsKey()
    {
        string key = NewPrivateKey();
        byte[] manifest = new PatchManifest(new Version(2, 0), 3, DateTimeOffset.UtcNow, [new("a.txt", 1, new string('f', 64))]).Format();
        string signature = PatchSignature.Sign(manifest, key);

        // A signature followed by CRLF is still accepted, and the verified manifest's build reads
        // back as 3.
        Assert.Equal(3u, PatchSignature.ReadVerified(manifest, signature + "\r\n", PatchSignature.PublicFromPrivate(key)).Build);
        Assert.Throws<PatchFormatException>(() => PatchSignature.ReadVerified(manifest, signature, PatchSignature.PublicFromPrivate(NewPrivateKey())));
        // Text that is not Base64, or is too short to be a signature, makes Verify return false
        // rather than throw.
        Assert.False(PatchSignature.Verify(manifest, "not base64!", PatchSignature.PublicFromPrivate(key)));
        Assert.False(PatchSignature.Verify(manifest, "AAAA", PatchSignature.PublicFromPrivate(key)));
        manifest[^2] ^= 1;
        // One flipped bit in the manifest bytes breaks the signature.
        Assert.False(PatchSignature.Verify(manifest, signature, PatchSignature.PublicFromPrivate(key)));
    }

    [Fact]
    public void HashFileIsLowercaseHexSha256()
    {
        string path = Write(TempDir(), "f.bin", Bytes(1000, 9));
        Assert.Equal(Sha(Bytes(1000, 9)), PatchSignature.HashFile(path));
    }
}

public class PatchPathsTests
{
    [Theory]
    [InlineData("content.index")]
    [InlineData("a.bundle")]
    [InlineData("Game_Data/Managed/x y.dll")]
    [InlineData(".almetia/x")]
    [InlineData("CONSOLE.txt")]
    public void Valid(string path) => Assert.True(PatchPaths.IsValid(path));

    /// <summary>
    /// Refused: empty, absolute, backslash, drive colon, control character, wildcard, empty
    /// segment, dot segment, parent segment, trailing dot, trailing space, and reserved device
    /// names in any case and with any extension.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/a")]
    [InlineData("a\\b")]
    [InlineData("c:a")]
    [InlineData("a\tb")]
    [InlineData("a?")]
    [InlineData("a//b")]
    [InlineData("./a")]
    [InlineData("a/../b")]
    [InlineData("a/b.")]
    [InlineData("a /b")]
    [InlineData("nul")]
    [InlineData("x/Com1.txt")]
    [InlineData("LPT9.a.b")]
    public void Invalid(string path)
    {
        Assert.False(PatchPaths.IsValid(path));
        // Resolve throws for the same paths IsValid refuses.
        Assert.Throws<PatchFormatException>(() => PatchPaths.Resolve("/tmp", path));
    }

    [Fact]
    public void ResolveGivesTheSystemPathUnderRoot()
    {
        string root = TempDir();
        // Resolve turns "/" into the system separator under root.
        Assert.Equal(Path.Combine(root, "a", "b.txt"), PatchPaths.Resolve(root, "a/b.txt"));
    }
}

public class ClientFormatTests
{
    /// <summary>
    /// The top folder is given, with its slash, only when every path sits inside that same first
    /// folder; a path at the root, two different folders or no paths give "".
    /// </summary>
    [Theory]
    [InlineData(new[] { "Game/a.txt", "Game/Data/b.bin" }, "Game/")]
    [InlineData(new[] { "Game/a.txt", "Other/b.bin" }, "")]
    [InlineData(new[] { "Game/a.txt", "b.bin" }, "")]
    [InlineData(new string[0], "")]
    public void TopFolder(string[] paths, string expected) => Assert.Equal(expected, ClientZip.TopFolder(paths));

    private static readonly string Hash = new('a', 64);
    /// <summary>
    /// The canonical client.txt; each argument lets one field be made wrong.
    /// </summary>
    private static string Text(string url = "http://127.0.0.1:1/client.zip", string size = "10", string installed = "20") =>
        $"ALMETIA-CLIENT 1\nurl\t{url}\nsize\t{size}\nsha256\t{Hash}\ninstalled\t{installed}\n";

    private static ClientPackage Read(string text, string key) =>
        ClientPackage.ReadVerified(Encoding.UTF8.GetBytes(text), PatchSignature.Sign(Encoding.UTF8.GetBytes(text), key), PatchSignature.PublicFromPrivate(key));

    [Fact]
    public void PackageReadsOnlyTheCanonicalSignedText()
    {
        string key = NewPrivateKey();
        var package = Read(Text(), key);
        // The fields read back as a Uri, the zip size, the hash and the installed size.
        Assert.Equal((new Uri("http://127.0.0.1:1/client.zip"), 10L, Hash, 20L), (package.ZipUrl, package.ZipSize, package.Sha256, package.InstalledSize));

        byte[] data = Encoding.UTF8.GetBytes(Text());
        Assert.Throws<PatchFormatException>(() => ClientPackage.ReadVerified(data, PatchSignature.Sign(data, NewPrivateKey()), PatchSignature.PublicFromPrivate(key)));
        // Refused: CRLF, a non-http scheme, a relative url, a size with a leading zero, a negative
        // installed size, an uppercase hash, an unknown extra field, no final newline, a BOM and a
        // renamed key.
        foreach (string bad in new[]
                 {
                     Text().Replace("\n", "\r\n"), Text(url: "ftp://h/client.zip"), Text(url: "client.zip"), Text(size: "010"),
                     Text(installed: "-1"), Text().Replace(Hash, Hash.ToUpperInvariant()), Text() + "extra\tx\n", Text().TrimEnd('\n'),
                     "\uFEFF" + Text(), Text().Replace("size\t", "sizes\t"),
                 })
            Assert.Throws<PatchFormatException>(() => Read(bad, key));
    }
}

public class PatchPlanTests
{
    private static readonly byte[] A = Bytes(10, 1), B = Bytes(20, 2), C = Bytes(30, 3);

    private static PatchManifest Manifest(params (string Path, byte[] Bytes)[] files) =>
        new(new Version(1, 0), 1, DateTimeOffset.UtcNow, files.Select(f => new PatchEntry(f.Path, f.Bytes.Length, Sha(f.Bytes))));

    [Fact]
    public void QuickCheckTrustsTheInstalledManifest_FullCheckHashesEverything()
    {
        string game = TempDir();
        Write(game, "a", A);
        Write(game, "b", Bytes(20, 9));   // B's size, other bytes
        Write(game, "c", Bytes(5, 3));    // not C's size
        var target = Manifest(("a", A), ("b", B), ("c", C), ("d", A));
        var hashed = new List<string>();
        // Records each file name hashed, to show which files the plan actually reads.
        string Hash(string path) { hashed.Add(Path.GetFileName(path)); return PatchSignature.HashFile(path); }

        // With no installed manifest, a and b have the right size and are hashed, and b fails; c
        // has the wrong size and is queued without hashing; d is missing.
        var plan = PatchPlan.Compute(game, target, null, false, Hash);
        Assert.Equal(["b", "c", "d"], plan.Download.Select(e => e.Path));
        // 20 + 30 + 10 bytes for b, c and d.
        Assert.Equal(60, plan.DownloadSize);
        Assert.Equal(["a", "b"], hashed);

        hashed.Clear();
        // With the installed manifest equal to the target, the quick check trusts right-sized
        // files without hashing, so b's changed bytes go unseen.
        plan = PatchPlan.Compute(game, target, target, false, Hash);
        Assert.Equal(["c", "d"], plan.Download.Select(e => e.Path));
        Assert.Empty(hashed);

        // The full check hashes right-sized files again, even with an installed manifest.
        plan = PatchPlan.Compute(game, target, target, true, Hash);
        Assert.Equal(["b", "c", "d"], plan.Download.Select(e => e.Path));
        Assert.Equal(["a", "b"], hashed);
        // Objects live under objects/, then the hash's first two characters, then the whole hash.
        Assert.Equal("objects/ab/ab" + new string('0', 62), PatchPlan.ObjectPath("ab" + new string('0', 62)));
    }

    [Fact]
    public void RemovesOnlyWhatTheInstalledManifestListedAndTheTargetDropped()
    {
        string game = TempDir();
        foreach (string name in new[] { "keep", "Old", "Case", "mine" })
            Write(game, name, A);
        // Old was installed and dropped, so it goes; gone-before is no longer on disk; Case
        // matches the target's case regardless of letter case; mine was never listed.
        var installed = Manifest(("keep", A), ("Old", A), ("gone-before", A), ("Case", A));
        var target = Manifest(("keep", A), ("case", A));
        var plan = PatchPlan.Compute(game, target, installed, false, PatchSignature.HashFile);
        Assert.Equal(["Old"], plan.Remove);
    }
}
