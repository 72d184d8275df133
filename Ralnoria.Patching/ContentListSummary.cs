namespace Ralnoria.Patching;

/// <summary>Conteggi di una verifica di content.list.</summary>
public sealed record ContentListSummary(int Bundles, long BundleBytes, int Files, long FileBytes);
