/*
 * A manifest signed with a test ECDSA key must verify against that key's public PEM. A changed
 * field, a missing PEM or a malformed signature must give false rather than throw.
 */
using System.Security.Cryptography;
using NorvoRio.Remote.Core.Security;

namespace NorvoRio.Remote.Core.Tests;

public class UpdateSignatureTests
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string Pem = Key.ExportSubjectPublicKeyInfoPem();
    private static readonly UpdateManifest Signed = UpdateSignature.Sign(
        new UpdateManifest("viewer", "1.4.0", 1234, "ABCDEF01", "viewer-1.4.0.zip", ""), Key);

    [Fact]
    public void SignedManifest_VerifiesAgainstItsKey()
    {
        Assert.True(UpdateSignature.Verify(Signed, Pem));
        // The canonical form lowercases the file hash.
        Assert.True(UpdateSignature.Verify(Signed with { Sha256 = "abcdef01" }, Pem));
    }

    [Fact]
    public void ChangedOrMisplacedManifest_FailsWithoutThrowing()
    {
        Assert.False(UpdateSignature.Verify(Signed with { Version = "1.4.1" }, Pem));
        // The overload without a PEM does not accept a manifest signed by this test key.
        Assert.False(UpdateSignature.Verify(Signed));
        Assert.False(UpdateSignature.Verify(Signed with { Signature = "not base64!" }, Pem));
    }
}
