namespace Almetia.Launcher.Core;

/// <summary>
/// A progress report from <see cref="Updater.ApplyAsync"/>.
/// </summary>
public abstract record UpdateProgress
{
    /// <summary>Contacting the patch server.</summary>
    public sealed record Connecting : UpdateProgress;

    /// <summary>Reading and verifying the patch manifest, then computing the diff against what is installed.</summary>
    /// <param name="Done">Manifest entries verified so far.</param>
    /// <param name="Total">Total manifest entries.</param>
    /// <param name="File">Normalised relative path most recently verified.</param>
    public sealed record Checking(int Done, int Total, string File) : UpdateProgress;

    /// <summary>Downloading changed and new files.</summary>
    /// <param name="Done">Content bytes received so far across the whole patch.</param>
    /// <param name="Total">Total content bytes to download across the whole patch.</param>
    /// <param name="FileIndex">1-based index of the file currently downloading.</param>
    /// <param name="FileCount">Total files to download in this update.</param>
    /// <param name="File">Normalised relative path of the file currently downloading.</param>
    /// <param name="BytesPerSecond">Transfer rate.</param>
    public sealed record Downloading(long Done, long Total, int FileIndex, int FileCount, string File, double BytesPerSecond) : UpdateProgress;

    /// <summary>Update complete; the client is current.</summary>
    /// <param name="Version">The version now installed.</param>
    /// <param name="Files">Number of files the client tree holds.</param>
    public sealed record Ready(Version Version, int Files) : UpdateProgress;
}
