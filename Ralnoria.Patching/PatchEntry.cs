namespace Ralnoria.Patching;

/// <summary>Un file del patch: percorso relativo a _Data (con / come separatore), dimensione e SHA-256 in esadecimale.</summary>
public sealed record PatchEntry(string Path, long Size, string Sha256);
