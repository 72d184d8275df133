namespace Almetia.Launcher.Core;

/// <summary>
/// Thrown by <see cref="Updater"/> when an update fails. Carries the
/// <see cref="Failure">failure kind</see> alongside <see cref="Exception.Message"/> so a host
/// can report it distinctly without pattern-matching on exception types.
/// </summary>
public sealed class UpdateException : Exception
{
    /// <summary>Creates an update exception with its failure kind, message, and optional cause.</summary>
    public UpdateException(UpdateFailure failure, string message, Exception? inner = null)
        : base(message, inner)
    {
        // The kind is fixed here and cannot change later, so a host reads the same value whether
        // or not a cause was given.
        Failure = failure;
    }

    /// <summary>What kind of failure this is.</summary>
    public UpdateFailure Failure { get; }
}
