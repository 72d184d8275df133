using System.Security.Cryptography;
using System.Text;

namespace Ralnoria.Patching;

/// <summary>
/// Firme ECDSA P-256 su SHA-256, in Base64, con chiavi in PEM; hash SHA-256 dei file in
/// esadecimale minuscolo.
/// </summary>
public static class PatchSignature
{
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    public static string Sign(byte[] data, string privatePem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privatePem);
        return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256));
    }

    /// <summary>Vero se la firma è di questi byte con questa chiave; il testo che non è Base64 dà falso.</summary>
    public static bool Verify(byte[] data, string signature, string publicPem)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(signature.Trim()); }
        catch (FormatException) { return false; }
        using var key = ECDsa.Create();
        key.ImportFromPem(publicPem);
        return key.VerifyData(data, raw, HashAlgorithmName.SHA256);
    }

    public static string PublicFromPrivate(string privatePem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privatePem);
        return key.ExportSubjectPublicKeyInfoPem();
    }

    public static byte[] Utf8NoBom(string text) => new UTF8Encoding(false).GetBytes(text);

    /// <summary>Il manifest, solo se la firma si verifica con la chiave di pubblicazione.</summary>
    public static PatchManifest ReadVerified(byte[] manifest, string signature, string publicPem)
    {
        if (!Verify(manifest, signature, publicPem))
            throw new PatchFormatException("la firma del manifest non si verifica con la chiave di pubblicazione: il manifest è cambiato dopo la firma o è stato firmato con un'altra chiave");
        return PatchManifest.Parse(manifest);
    }
}
