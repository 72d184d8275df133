using Ralnoria.Patching;

namespace Almetia.Launcher.Core;

/// <summary>
/// The outcome of a signature and version check against the patch server, paired with the work
/// needed to bring the installed client up to date.
/// </summary>
/// <param name="Target">The manifest describing the version the server advertised.</param>
/// <param name="Plan">The diff between the installed client and <paramref name="Target"/>.</param>
/// <param name="ManifestBytes">
/// The exact manifest bytes the signature was verified over.
/// </param>
/// <param name="Signature">The raw <c>manifest.sig</c> text.</param>
public sealed record UpdateCheck(
    PatchManifest Target,
    PatchPlan Plan,
    byte[] ManifestBytes,
    string Signature)
{
    /// <summary>
    /// Whether downloading is required. When <c>false</c> the installed client is already at
    /// the advertised version; when <c>true</c> there is content to fetch and/or stale files to remove.
    /// </summary>
    public bool NeedsDownload => Plan.Download.Count > 0 || Plan.Remove.Count > 0;
}
