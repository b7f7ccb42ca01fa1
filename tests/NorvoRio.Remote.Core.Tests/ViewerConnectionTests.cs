/*
 * Drives the viewer's connection end to end over a loopback TCP pair, against a test host built
 * from the same TLS, mux, auth and video parts. Each test calls StartAsync, which starts the
 * host's TLS accept and the viewer's ConnectAsync side by side. Most tests then run
 * Host.AuthenticateAsync so that the viewer's connect task can finish. The host routes incoming
 * auth messages, frame acks and all other channels into separate queues, which the tests read.
 * Hosts and viewers are gathered in a list and disposed after each test, and waits are bounded by
 * Loopback.Wait.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Core.Viewing;
using Channel = NorvoRio.Remote.Core.Transport.Channel;

namespace NorvoRio.Remote.Core.Tests;

public sealed class ViewerConnectionTests : IAsyncDisposable
{
    /// <summary>
    /// The host uses this as its SRP password; the full-session test types "abcd-2345" against it
    /// and expects success, so typed input is normalized before the proof.
    /// </summary>
    private const string Password = "ABCD2345";
    /// <summary>
    /// Signs every ticket and is also the key the host verifies with; being static, it is shared by
    /// all tests in the class.
    /// </summary>
    private static readonly ECDsa ServerKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// By default the viewer pins this certificate's hash, so a host presenting any other
    /// certificate is refused.
    /// </summary>
    private static readonly X509Certificate2 HostIdentity = SecureChannel.CreateIdentity("host");
    /// <summary>
    /// Its hash is written into each ticket, and the host compares that with the certificate it saw
    /// during the TLS handshake.
    /// </summary>
    private static readonly X509Certificate2 ViewerIdentity = SecureChannel.CreateIdentity("viewer");
    /// <summary>
    /// Cancels after Loopback.Wait, so a stuck handshake or auth read fails the test instead of
    /// hanging it.
    /// </summary>
    private readonly CancellationTokenSource _deadline = new(Loopback.Wait);
    /// <summary>
    /// Filled by StartAsync and by tests that keep a viewer; DisposeAsync closes each entry in the
    /// order it was added.
    /// </summary>
    private readonly List<IAsyncDisposable> _open = [];

    public async ValueTask DisposeAsync()
    {
        foreach (var d in _open) await d.DisposeAsync();
    }

    /// <summary>
    /// Builds a freshly signed ticket on each call; the new nonce keeps the shared replay cache
    /// from refusing it, and expiry is five minutes after issue.
    /// </summary>
    private static string Ticket() => new SessionTicket
    {
        SessionId = "s-1", DeviceId = "d-1", TechnicianId = "t-1", TechnicianName = "Ana", OrganizationName = "Org",
        Mode = "ticket", Permissions = [Permissions.View, Permissions.Control],
        ViewerCertHash = SessionTicket.B64(SecureChannel.Hash(ViewerIdentity)),
        IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds(),
        Nonce = Guid.NewGuid().ToString("N"),
    }.Sign(ServerKey);

    /// <summary>
    /// The host's end, joined from the library's parts as the host agent joins them. With a null
    /// password it plays an impostor that knows only the ticket and says Ok without proof.
    /// </summary>
    private sealed class Host : IAsyncDisposable
    {
        /// <summary>
        /// Static, so a nonce used in one test stays used in all of them; Ticket's fresh nonce lets
        /// every test pass TryUse.
        /// </summary>
        private static readonly ReplayCache Replay = new();
        private readonly SecureSession _tls;
        private readonly string? _password;
        public readonly MuxConnection Mux;
        public readonly VideoSender Video;
        /// <summary>
        /// AuthenticateAsync reads these in arrival order, first the hello and then the SRP
        /// response.
        /// </summary>
        public readonly System.Threading.Channels.Channel<AuthMessage> Auth = System.Threading.Channels.Channel.CreateUnbounded<AuthMessage>();
        /// <summary>
        /// Holds each message that is neither auth nor ack, as its channel and a byte array, for
        /// NextAsync to read.
        /// </summary>
        public readonly System.Threading.Channels.Channel<(Channel, byte[])> Received = System.Threading.Channels.Channel.CreateUnbounded<(Channel, byte[])>();
        /// <summary>
        /// Completes with the first acknowledged frame id; TrySetResult ignores later acks.
        /// </summary>
        public readonly TaskCompletionSource<uint> Acked = new();

        private Host(SecureSession tls, string? password)
        {
            (_tls, _password) = (tls, password);
            Mux = new MuxConnection(tls.Stream, "host");
            Video = new VideoSender(Mux);
            // The handler is set before Start, so every message the mux reads goes through it.
            Mux.OnMessage = (ch, _, data) =>
            {
                if (ch == Channel.Auth) Auth.Writer.TryWrite(Wire.Deserialize<AuthMessage>(data.Span)!);
                else if (ch == Channel.Ack)
                {
                    // Each ack updates the video sender's timing first and then completes Acked.
                    var (id, recvUs) = FrameAck.Read(data.Span);
                    Video.OnAck(id, recvUs);
                    Acked.TrySetResult(id);
                }
                else Received.Writer.TryWrite((ch, data.ToArray()));
                return ValueTask.CompletedTask;
            };
            Mux.Start();
        }

        public static async Task<Host> AcceptAsync(Stream network, string? password, CancellationToken ct) =>
            new(await SecureChannel.ServerAsync(network, HostIdentity, ct), password);

        public async Task AuthenticateAsync(CancellationToken ct)
        {
            // The first auth message must be the hello; its ticket must verify without error, name
            // this TLS peer's certificate, and carry a nonce not seen before.
            var hello = Assert.IsType<AuthHello>(await Auth.Reader.ReadAsync(ct));
            var ticket = SessionTicket.Verify(hello.Ticket, ServerKey, DateTimeOffset.UtcNow, out var error);
            Assert.Null(error);
            Assert.Equal(SessionTicket.B64(_tls.RemoteCertHash), ticket!.ViewerCertHash);
            Assert.True(Replay.TryUse(ticket.Nonce, ticket.ExpiresAt));
            // Without a password round these random bytes stay as the confirmation, so an impostor
            // host answers Ok with a value that proves nothing, which the viewer must reject.
            byte[]? confirm = RandomNumberGenerator.GetBytes(32);
            if (hello.UsePassword && _password is not null)
            {
                // The SRP exchange is bound to this TLS session from the host's side, so the
                // viewer's proof has to be made over the same channel.
                var srp = new SrpAuth.Server(_password, _tls.ChannelBinding(weAreViewer: false));
                var (salt, b) = srp.Start();
                await Mux.SendAuth(new SrpChallenge(salt, b));
                var response = Assert.IsType<SrpResponse>(await Auth.Reader.ReadAsync(ct));
                // Returns null when the viewer's proof fails; otherwise it returns the host's own
                // confirmation, which is sent back in AuthResult.
                confirm = srp.Finish(response.A, response.Confirm);
                if (confirm is null)
                {
                    // The 30-second retry delay is what the wrong-password case expects to find on
                    // the viewer's exception.
                    await Mux.SendAuth(new AuthResult(false, "Fjalëkalimi është i gabuar.", null, null, RetryAfterSeconds: 30));
                    return;
                }
            }
            await Mux.SendAuth(new AuthResult(true, "", confirm, ticket.Permissions));
            // HostInfo follows the Ok; the full-session test waits for viewer.Host and checks its
            // host name.
            await Mux.SendControl(new HostInfo("pc-1", "Windows 11", [new MonitorDescriptor(0, "M1", 0, 0, 1280, 720, true)],
                0, ticket.Permissions, "h264", false, true, "both"));
        }

        public async Task<(Channel Channel, byte[] Data)> NextAsync() =>
            await Received.Reader.ReadAsync().AsTask().WaitAsync(Loopback.Wait);

        public ValueTask DisposeAsync() => Mux.DisposeAsync();
    }

    /// <summary>Runs the viewer's ConnectAsync against a host on a loopback pair.</summary>
    private async Task<(Host Host, Task<ViewerConnection> Viewer)> StartAsync(string typed, string? hostPassword, byte[]? pin = null)
    {
        // Both ends are started before either is awaited, since each handshake needs the other
        // side running.
        var (viewerSide, hostSide) = await Loopback.TcpPairAsync();
        var hostTask = Host.AcceptAsync(hostSide, hostPassword, _deadline.Token);
        var viewer = ViewerConnection.ConnectAsync(viewerSide, ViewerIdentity, Ticket(), typed,
            pin ?? SecureChannel.Hash(HostIdentity), _deadline.Token);
        // Only the host is awaited here; the viewer's task completes after authentication, which
        // the caller drives.
        var host = await hostTask;
        _open.Add(host);
        return (host, viewer);
    }

    [Fact]
    public async Task WholeSession_FromConnectToEnd()
    {
        var (host, connecting) = await StartAsync("abcd-2345", Password);
        await host.AuthenticateAsync(_deadline.Token);
        var viewer = await connecting;
        var frames = new TaskCompletionSource<VideoReassembler.CompleteFrame>();
        // The kept frame holds its own array from ToArray, not the memory passed to the callback.
        viewer.OnFrame = f => frames.TrySetResult(f with { Data = f.Data.ToArray() });

        Assert.Equal([Permissions.View, Permissions.Control], viewer.Permissions);
        await Loopback.UntilAsync(() => viewer.Host is not null);
        Assert.Equal("pc-1", viewer.Host!.HostName);
        // 50,000 bytes, where byte i is i mod 256.
        var picture = Enumerable.Range(0, 50_000).Select(i => (byte)i).ToArray();
        await host.Video.SendAsync(picture, keyFrame: true, 1280, 720, FrameAck.NowUs());
        var frame = await frames.Task.WaitAsync(Loopback.Wait);
        Assert.Equal(picture, frame.Data.ToArray());
        // The viewer acknowledges the frame it delivered, so the acked id equals the delivered
        // frame's id.
        Assert.Equal(frame.FrameId, await host.Acked.Task.WaitAsync(Loopback.Wait));
        Assert.True(viewer.SendInput([4, 1, 0]));
        var (channel, input) = await host.NextAsync();
        // SendInput passes the three bytes to the input channel unchanged.
        Assert.Equal((Channel.Input, "4,1,0"), (channel, string.Join(",", input)));
        // Disposing the viewer sends a SessionEnd on the control channel, which the host reads
        // next.
        await viewer.DisposeAsync();
        (channel, var end) = await host.NextAsync();
        Assert.Equal(Channel.Control, channel);
        Assert.IsType<SessionEnd>(Wire.Deserialize<ControlMessage>(end));
    }

    [Fact]
    public async Task WrongPin_IsRefusedBeforeAnyAuthMessage()
    {
        // A random pin does not match HostIdentity's hash, so the viewer must refuse the host
        // during the handshake.
        var (host, connecting) = await StartAsync(Password, Password, pin: RandomNumberGenerator.GetBytes(32));

        await Assert.ThrowsAsync<ViewerAuthException>(() => connecting);

        // The host's mux finishes because the viewer dropped the connection, and the auth queue is
        // empty because no hello was ever sent.
        await host.Mux.Completion.WaitAsync(Loopback.Wait);
        Assert.False(host.Auth.Reader.TryRead(out _));
    }

    [Theory]
    [InlineData("ABCD2346", Password, 30)]   // wrong password: the host refuses with a delay
    [InlineData(Password, null, 0)]          // a host that knows only the ticket says Ok without proof
    public async Task RefusedOrUnprovenAuth_GivesViewerAuthException(string typed, string? hostPassword, int retryAfter)
    {
        var (host, connecting) = await StartAsync(typed, hostPassword);
        _ = host.AuthenticateAsync(_deadline.Token);   // the viewer may close before the host's HostInfo goes out

        var ex = await Assert.ThrowsAsync<ViewerAuthException>(() => connecting);

        // The refusal carries 30; the impostor's Ok carries no delay, which is read as 0.
        Assert.Equal(retryAfter, ex.RetryAfterSeconds);
    }

    [Fact]
    public async Task ThrowingDataChannelHandler_IsReported_AndTheSessionGoesOn()
    {
        var (host, connecting) = await StartAsync(Password, Password);
        await host.AuthenticateAsync(_deadline.Token);
        var viewer = await connecting;
        _open.Add(viewer);
        var error = new TaskCompletionSource<string>();
        var notice = new TaskCompletionSource<ControlMessage>();
        // Throws for every data-channel message to show that the error reaches OnDataChannelError
        // and not the reader loop.
        viewer.OnDataChannel = (_, _, _) => throw new InvalidOperationException("clipboard busy");
        viewer.OnDataChannelError = e => error.TrySetResult(e);
        viewer.OnControl = m => { if (m is HostNotice) notice.TrySetResult(m); };

        // The clipboard message goes out before the notice; if the throw stopped the reader, the
        // notice would never arrive and the mux would not stay open.
        await host.Mux.SendAsync(Channel.Clipboard, 1, "text"u8);
        await host.Mux.SendControl(new HostNotice("hello", "Tekniku është lidhur."));

        Assert.Contains("clipboard busy", await error.Task.WaitAsync(Loopback.Wait));
        Assert.Equal(new HostNotice("hello", "Tekniku është lidhur."), await notice.Task.WaitAsync(Loopback.Wait));
        Assert.True(viewer.Mux.IsOpen);
    }

    [Fact]
    public async Task WaitingFileHandler_DoesNotHoldTheReader_AndGetsChunksInOrder()
    {
        var (host, connecting) = await StartAsync(Password, Password);
        await host.AuthenticateAsync(_deadline.Token);
        var viewer = await connecting;
        _open.Add(viewer);
        var userAnswered = new TaskCompletionSource();
        var chunks = new List<string>();
        var bothChunks = new TaskCompletionSource();
        viewer.OnControl = m => { if (m is HostNotice) userAnswered.TrySetResult(); };
        // The notice is sent after both chunks, so if the reader waited on this handler it could
        // never read the notice, and the test would hang.
        viewer.OnDataChannel = async (_, _, data) =>
        {
            await userAnswered.Task;   // the transfer waits on the user, who answers after the notice
            chunks.Add(System.Text.Encoding.ASCII.GetString(data.Span));
            if (chunks.Count == 2) bothChunks.TrySetResult();
        };

        await host.Mux.SendAsync(Channel.File, 1, "chunk-1"u8);
        await host.Mux.SendAsync(Channel.File, 1, "chunk-2"u8);
        await host.Mux.SendControl(new HostNotice("hello", "Tekniku është lidhur."));

        await bothChunks.Task.WaitAsync(Loopback.Wait);
        // Chunks queued while the handler waits still arrive in the order they were sent.
        Assert.Equal(["chunk-1", "chunk-2"], chunks);
    }
}
