namespace Almetia.Launcher.Core;

/// <summary>
/// A progress report from <see cref="ClientInstaller"/>.
/// </summary>
public abstract record InstallProgress
{
    /// <summary>Downloading the client archive.</summary>
    /// <param name="Done">Archive bytes on disk so far, resumed ones included.</param>
    /// <param name="Total">Signed size of the archive.</param>
    /// <param name="BytesPerSecond">Transfer rate of this session.</param>
    public sealed record Downloading(long Done, long Total, double BytesPerSecond) : InstallProgress;

    /// <summary>Checking the archive against its signed SHA-256.</summary>
    public sealed record Verifying : InstallProgress;

    /// <summary>Unpacking the archive.</summary>
    /// <param name="Done">Files unpacked so far.</param>
    /// <param name="Total">Files in the archive.</param>
    public sealed record Extracting(int Done, int Total) : InstallProgress;
}
