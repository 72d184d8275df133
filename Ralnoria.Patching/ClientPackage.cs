using System.Globalization;
using System.Text;

namespace Ralnoria.Patching;

/// <summary>
/// Il pacchetto del client firmato, client/client.txt sul server degli aggiornamenti.
///
/// Formato (UTF-8 senza BOM, LF dopo ogni riga, tab tra nome e valore), esattamente queste righe
/// in quest'ordine: l'intestazione, url, size, sha256 e installed.
/// </summary>
public sealed class ClientPackage
{
    public const string Header = "ALMETIA-CLIENT 1";

    private ClientPackage(Uri zipUrl, long zipSize, string sha256, long installedSize)
    {
        ZipUrl = zipUrl;
        ZipSize = zipSize;
        Sha256 = sha256;
        InstalledSize = installedSize;
    }

    /// <summary>Indirizzo assoluto http o https di client.zip.</summary>
    public Uri ZipUrl { get; }

    /// <summary>Byte di client.zip.</summary>
    public long ZipSize { get; }

    /// <summary>SHA-256 di client.zip in esadecimale minuscolo.</summary>
    public string Sha256 { get; }

    /// <summary>Byte che il client occupa una volta estratto.</summary>
    public long InstalledSize { get; }

    /// <summary>Controlla la firma sui byte esatti, poi legge il pacchetto.</summary>
    public static ClientPackage ReadVerified(byte[] data, string signature, string publicPem)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (!PatchSignature.Verify(data, signature, publicPem))
            throw new PatchFormatException("la firma di client.txt non si verifica con la chiave di pubblicazione");

        string text;
        try { text = new UTF8Encoding(false, true).GetString(data); }
        catch (DecoderFallbackException) { throw new PatchFormatException("client.txt non in UTF-8"); }
        // A BOM decodes to U+FEFF and fails the header check.
        if (!text.EndsWith('\n'))
            throw new PatchFormatException("client.txt troncato (manca l'ultima riga)");
        string[] lines = text[..^1].Split('\n');
        if (lines.Length != 5 || lines[0] != Header)
            throw new PatchFormatException("client.txt: servono l'intestazione '" + Header + "' e le righe url, size, sha256, installed");

        string url = Field(lines[1], "url");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var zipUrl) || zipUrl.Scheme is not ("http" or "https"))
            throw new PatchFormatException("client.txt: indirizzo '" + url + "' non valido (serve http o https)");
        long zipSize = Size(Field(lines[2], "size"));
        string sha256 = Field(lines[3], "sha256");
        if (!PatchManifest.IsSha256(sha256))
            throw new PatchFormatException("client.txt: hash non valido");
        long installedSize = Size(Field(lines[4], "installed"));
        return new ClientPackage(zipUrl, zipSize, sha256, installedSize);
    }

    private static string Field(string line, string name)
    {
        // The name must match exactly, and the value takes no further tab.
        string[] parts = line.Split('\t');
        if (parts.Length != 2 || parts[0] != name)
            throw new PatchFormatException($"client.txt: manca il campo '{name}'");
        return parts[1];
    }

    /// <summary>Solo cifre, senza zeri davanti (la forma canonica: "0" sì, "05" no).</summary>
    private static long Size(string text)
    {
        if (text.Length == 0 || (text.Length > 1 && text[0] == '0') ||
            !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long size))
            throw new PatchFormatException("client.txt: dimensione '" + text + "' non valida");
        return size;
    }
}
