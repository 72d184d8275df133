// The publisher's side of Ralnoria.Patching: signs the game's Content folder, then publishes the game
// folder to the update server's folder as a signed manifest, its objects and a signed client package.
using System.IO.Compression;
using Ralnoria.Patching;

if (args.Length != 6)
{
    Console.Error.WriteLine("usage: Patching <gameDir> <serverDir> <private.pem> <version> <build> <baseUrl>");
    return 2;
}
string game = Path.GetFullPath(args[0]), server = Path.GetFullPath(args[1]);
string privatePem = File.ReadAllText(args[2]);
string publicPem = PatchSignature.PublicFromPrivate(privatePem);
string baseUrl = args[5].TrimEnd('/');

foreach (string data in Directory.EnumerateDirectories(game, "*_Data"))
{
    string content = Path.Combine(data, ContentSignature.FolderName), list = Path.Combine(content, ContentSignature.ListFileName);
    if (!File.Exists(list)) continue;
    // A signature that still verifies is kept, so publishing again doesn't make every launcher fetch a new one.
    string sig = Path.Combine(content, ContentSignature.SignatureFileName);
    if (!File.Exists(sig) || !PatchSignature.Verify(File.ReadAllBytes(list), File.ReadAllText(sig), publicPem))
        Console.WriteLine($"signed {content}: {ContentSignature.SignFolder(content, privatePem)}");
}
// VerifyBuild finds the one content.list among all the *_Data folders itself, so it runs once.
if (ContentSignature.VerifyBuild(game, publicPem) is { } checks)
    Console.WriteLine($"build checks: {checks}");

var entries = new List<PatchEntry>();
foreach (string file in Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories))
{
    var entry = new PatchEntry(Path.GetRelativePath(game, file).Replace('\\', '/'), new FileInfo(file).Length, PatchSignature.HashFile(file));
    entries.Add(entry);
    string target = Path.Combine(server, PatchPlan.ObjectPath(entry.Sha256));
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    File.Copy(file, target, overwrite: true);
}
var manifest = new PatchManifest(Version.Parse(args[3]), uint.Parse(args[4]), DateTimeOffset.UtcNow, entries);
byte[] text = manifest.Format();
File.WriteAllBytes(Path.Combine(server, "manifest.txt"), text);
File.WriteAllBytes(Path.Combine(server, "manifest.sig"), PatchSignature.Utf8NoBom(PatchSignature.Sign(text, privatePem)));
Console.WriteLine($"manifest {manifest.Version} build {manifest.Build}: {manifest.Files.Count} files, {manifest.TotalSize} bytes");

// The client package: the game folder under its own top folder, which the launcher drops.
string zip = Path.Combine(server, "client.zip");
File.Delete(zip);
ZipFile.CreateFromDirectory(game, zip, CompressionLevel.Optimal, includeBaseDirectory: true);
long zipSize = new FileInfo(zip).Length;
byte[] client = PatchSignature.Utf8NoBom(
    $"{ClientPackage.Header}\nurl\t{baseUrl}/client.zip\nsize\t{zipSize}\nsha256\t{PatchSignature.HashFile(zip)}\ninstalled\t{manifest.TotalSize}\n");
Directory.CreateDirectory(Path.Combine(server, "client"));
File.WriteAllBytes(Path.Combine(server, "client", "client.txt"), client);
File.WriteAllBytes(Path.Combine(server, "client", "client.sig"), PatchSignature.Utf8NoBom(PatchSignature.Sign(client, privatePem)));
Console.WriteLine($"client.zip: {zipSize} bytes");

string publicPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[2]))!, "public.pem");
File.WriteAllText(publicPath, publicPem);
Console.WriteLine("public key: " + publicPath);
return 0;
