using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace NorvoRio.Remote.Core.Security;

/// <summary>
/// Manifesti i përditësimit, i nënshkruar me ECDSA P-256 mbi një formë kanonike.
/// </summary>
public sealed record UpdateManifest(
    string Product,
    string Version,
    long Size,
    string Sha256,      // hash-i i skedarit në hex
    string File,        // shtegu relativ i skedarit
    string Signature);  // Base64 e nënshkrimit mbi formën kanonike

public static class UpdateSignature
{
    /// <summary>Çelësi publik — i fiksuar në kod.</summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEoLpEUlPmGzDw/wcKvrNuVCOk2LKS\n" +
        "0MBsjug4i9orsTPWRbcpbaLB86nH8T+738xNkc4DZER9hRpVKkRWuPVpKg==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Formati kanonik: një rresht me fushat të ndara me '|'. Asnjë normalizim JSON.</summary>
    private static byte[] Canonical(UpdateManifest m) =>
        Encoding.UTF8.GetBytes($"PDR-UPDATE|1|{m.Product}|{m.Version}|{m.Size}|{m.Sha256.ToLowerInvariant()}|{m.File}");

    /// <summary>
    /// The signature is computed over the canonical line, not the Signature field, so signing a
    /// manifest that already has one gives the same input.
    /// </summary>
    public static UpdateManifest Sign(UpdateManifest m, ECDsa privateKey) =>
        m with { Signature = Convert.ToBase64String(
            privateKey.SignData(Canonical(m), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) };

    /// <summary>Verifikon nënshkrimin e formës kanonike me çelësin publik.</summary>
    public static bool Verify(UpdateManifest m, string publicKeyPem = PublicKeyPem)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(Canonical(m), Convert.FromBase64String(m.Signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }
}
