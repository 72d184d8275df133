namespace Ralnoria.Patching;

/// <summary>Manifest malformato o firma non valida: non applicare mai un file del genere.</summary>
public sealed class PatchFormatException : Exception
{
    /// <summary>
    /// This carries only a message; any underlying cause, such as a decoding error, is not kept.
    /// </summary>
    public PatchFormatException(string message) : base(message) { }
}
