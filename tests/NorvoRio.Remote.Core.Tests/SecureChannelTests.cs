/*
 * A host and a viewer finish a mutual TLS handshake over loopback. Each side's RemoteCertHash must
 * equal the other's LocalCertHash, and the two ChannelBinding results must match. A host identity
 * saved as PFX and reloaded must keep the hash the viewer saw.
 */
using System.Security.Cryptography.X509Certificates;
using NorvoRio.Remote.Core.Security;

namespace NorvoRio.Remote.Core.Tests;

public class SecureChannelTests
{
    [Fact]
    public async Task MutualHandshake_PinsEachOthersHash_AndBothEndsDeriveOneBinding()
    {
        var hostPfx = SecureChannel.CreateIdentityPfx("host");
        using var hostIdentity = X509CertificateLoader.LoadPkcs12(hostPfx, null);
        using var viewerIdentity = SecureChannel.CreateIdentity("viewer");
        var (viewerSide, hostSide) = await Loopback.TcpPairAsync();
        using var deadline = new CancellationTokenSource(Loopback.Wait);

        // The server side is started without awaiting because both handshakes must run at the same
        // time.
        var hostTask = SecureChannel.ServerAsync(hostSide, hostIdentity, deadline.Token);
        var viewer = await SecureChannel.ClientAsync(viewerSide, viewerIdentity, deadline.Token);
        var host = await hostTask;

        Assert.Equal(host.LocalCertHash, viewer.RemoteCertHash);
        Assert.Equal(viewer.LocalCertHash, host.RemoteCertHash);
        Assert.NotEqual(viewer.LocalCertHash, host.LocalCertHash);
        // The viewer passes weAreViewer: true and the host false, yet both must derive the same
        // bytes.
        Assert.Equal(viewer.ChannelBinding(weAreViewer: true), host.ChannelBinding(weAreViewer: false));
        // The identity persisted as PFX is the one its peer sees and pins.
        using var reloaded = X509CertificateLoader.LoadPkcs12(hostPfx, null);
        Assert.Equal(SecureChannel.Hash(reloaded), viewer.RemoteCertHash);

        await viewer.Stream.DisposeAsync();
        await host.Stream.DisposeAsync();
    }
}
