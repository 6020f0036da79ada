namespace DiskAnalyzer.Viruses.Xvs;

/// <summary>The outcome of checking xvs.library's signature.</summary>
public sealed record SignatureCheck(SignatureStatus Status);

/// <summary>
/// Checks the detached signature file beside xvs.library: the library's name with ".sig" (binary
/// OpenPGP) or ".asc" (armoured) added. The program holds no key of the author's, so it can never
/// call a signature Valid: a signature packet it can read is from a key it does not know.
/// </summary>
public static class XvsSignature
{
    /// <summary>The sidecar names looked for, in order.</summary>
    public static readonly string[] Extensions = [".sig", ".asc"];

    /// <summary>Never throws: a sidecar that cannot be read is Unreadable.</summary>
    public static SignatureCheck Verify(string libraryPath)
    {
        string? sidecar = Extensions.Select(e => libraryPath + e).FirstOrDefault(File.Exists);
        if (sidecar == null) return new(SignatureStatus.NoSignature);
        try
        {
            byte[] data = File.ReadAllBytes(sidecar);
            return new(IsSignaturePacket(data) ? SignatureStatus.UnknownKey : SignatureStatus.Unreadable);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(SignatureStatus.Unreadable);
        }
    }

    /// <summary>An armoured signature, or a binary packet whose tag is 2 (Signature) in the old or new header format.</summary>
    static bool IsSignaturePacket(byte[] data)
    {
        if (System.Text.Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 64)).TrimStart()
                .StartsWith("-----BEGIN PGP SIGNATURE-----", StringComparison.Ordinal))
            return true;
        if (data.Length < 2 || (data[0] & 0x80) == 0) return false;
        int tag = (data[0] & 0x40) != 0 ? data[0] & 0x3F : (data[0] >> 2) & 0x0F;
        return tag == 2;
    }
}
