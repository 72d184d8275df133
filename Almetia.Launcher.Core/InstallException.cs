namespace Almetia.Launcher.Core;

/// <summary>
/// Thrown by <see cref="ClientInstaller"/> when installing the game client fails. Carries the
/// <see cref="Failure">failure kind</see> alongside <see cref="Exception.Message"/> so a host
/// can report it distinctly without pattern-matching on exception types.
/// </summary>
public sealed class InstallException : Exception
{
    /// <summary>Creates an install exception with its failure kind, message, and optional cause.</summary>
    public InstallException(InstallFailure failure, string message, Exception? inner = null)
        : base(message, inner)
    {
        Failure = failure;
    }

    /// <summary>What kind of failure this is.</summary>
    public InstallFailure Failure { get; }
}
