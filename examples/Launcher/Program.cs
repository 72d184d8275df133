// The launcher's side of Almetia.Launcher.Core: installs the game client where the game folder is
// empty, updates it, and prints the game's command line for one primary 1920 × 1080 monitor.
using Almetia.Launcher.Core;

if (args.Length is < 3 or > 4 || (args.Length == 4 && args[3] != "--full"))
{
    Console.Error.WriteLine("usage: Launcher <updateUrl> <gameDir> <public.pem> [--full]");
    return 2;
}
string url = args[0], game = Path.GetFullPath(args[1]);
string publicPem = File.ReadAllText(args[2]);
using var http = new HttpClient();
var progress = new Printer();

try
{
    // Only the launcher's own .almetia folder (a partial download) counts as empty.
    if (!Directory.Exists(game) || Directory.EnumerateFileSystemEntries(game).All(e => Path.GetFileName(e) == Updater.StateFolder))
    {
        var installer = new ClientInstaller(http, url, publicPem);
        var package = await installer.FetchAsync(CancellationToken.None);
        Console.WriteLine($"client {package.ZipUrl}: {package.ZipSize} bytes, {package.InstalledSize} installed");
        ClientInstaller.CheckSpace(package, game);
        string zip = await installer.DownloadAsync(package, game, progress, CancellationToken.None);
        ClientInstaller.Verify(package, zip, progress);
        ClientInstaller.Extract(zip, game, progress, CancellationToken.None);
    }
    var manifest = await new Updater(http, game, url, publicPem).RunAsync(args.Length == 4, progress, CancellationToken.None);
    Console.WriteLine($"game {manifest.Version} build {manifest.Build} is up to date");
}
catch (InstallException ex)
{
    Console.Error.WriteLine($"install failed ({ex.Failure}): {ex.Message}");
    return 1;
}
catch (UpdateException ex)
{
    Console.Error.WriteLine($"update failed ({ex.Failure}): {ex.Message}");
    return 1;
}

DisplayResolution fullHd = new(1920, 1080);
IReadOnlyList<MonitorInfo> monitors = [new MonitorInfo("Monitor 1", true, fullHd, [fullHd])];
Console.WriteLine("command line: " + string.Join(' ', GameDisplay.Arguments(GameDisplay.Effective(null, monitors), monitors.Count)));
return 0;

/// <summary>Prints each report as it comes, on the reporting thread.</summary>
internal sealed class Printer : IProgress<UpdateProgress>, IProgress<InstallProgress>
{
    public void Report(UpdateProgress value) => Console.WriteLine(value);
    public void Report(InstallProgress value) => Console.WriteLine(value);
}
