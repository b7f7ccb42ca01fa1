using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Core.Transport;
using Channel = NorvoRio.Remote.Core.Transport.Channel;

namespace NorvoRio.Remote.Core.Viewing;

/// <summary>Authentication was rejected. <see cref="RetryAfterSeconds"/> &gt; 0 means
/// the host is rate-limiting and the caller should honour the delay rather than
/// blindly retrying.</summary>
public sealed class ViewerAuthException(string message, int retryAfterSeconds = 0) : Exception(message)
{
    public int RetryAfterSeconds { get; } = retryAfterSeconds;
}

/// <summary>Client end of an established session.</summary>
public sealed class ViewerConnection : IAsyncDisposable
{
    /// <summary>
    /// Connects over an already-established transport, verifies the hosting device's
    /// certificate when one is known, and authenticates. Direct and relayed
    /// connections run the same handshake here, which is what makes the relay a pure
    /// transport: nothing that follows is aware of it.
    /// </summary>
    /// <param name="expectedHostCertHash">
    /// SHA-256 of the host certificate the caller expects. Null only for the
    /// deliberate not-enrolled direct path.
    /// </param>
    public static async Task<ViewerConnection> ConnectAsync(
        Stream network, X509Certificate2 identity,
        string ticket, string? password, byte[]? expectedHostCertHash, CancellationToken ct)
    {
        // Bounded: a peer that accepts the transport and then stalls inside TLS
        // without closing the stream would otherwise leave this caller waiting on
        // the OS TCP timeout, which can be minutes.
        SecureSession tls;
        // The 15-second cap covers only the TLS handshake. Authentication below runs on the
        // caller's token plus a per-message timeout in Next.
        using (var handshakeDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            handshakeDeadline.CancelAfter(TimeSpan.FromSeconds(15));
            tls = await SecureChannel.ClientAsync(network, identity, handshakeDeadline.Token);
        }
        var conn = new ViewerConnection(tls);
        try
        {
            if (expectedHostCertHash is not null
                && !CryptographicOperations.FixedTimeEquals(expectedHostCertHash, tls.RemoteCertHash))
            {
                // A successful handshake with the WRONG device. SecureChannel only
                // proves *a* device; without this comparison anything on the relay
                // host could accept, watch, and type into the user's session.
                throw new ViewerAuthException(
                    "Identiteti i pajisjes nuk përputhet me atë të regjistruar. Lidhja u ndal për siguri.", 0);
            }

            // The mux is started only after the certificate check passes. It must run before
            // AuthenticateAsync, because auth replies reach _authInbox only through OnMessage.
            conn._mux.Start();
            try { await conn.AuthenticateAsync(ticket, password, tls, ct); }
            finally { conn._authJudged.TrySetResult(); }
            return conn;
        }
        catch
        {
            // Before authentication succeeds _authenticated is false, so this dispose closes the
            // mux without sending SessionEnd.
            await conn.DisposeAsync();
            throw;
        }
    }

    private readonly MuxConnection _mux;
    private readonly VideoReassembler _reassembler = new();
    /// <summary>
    /// Holds up to 8 unread messages. TryWrite drops any extra rather than blocking the mux reader.
    /// </summary>
    private readonly Channel<AuthMessage> _authInbox = System.Threading.Channels.Channel.CreateBounded<AuthMessage>(8);
    /// <summary>
    /// Volatile because it is written on the authenticating task and read on the mux reader.
    /// </summary>
    private volatile bool _authenticated;
    /// <summary>
    /// Completes once AuthenticateAsync has judged the AuthResult; the mux reader waits on it after
    /// delivering one, so what the host sends right after the result is not dropped as pre-auth.
    /// </summary>
    private readonly TaskCompletionSource _authJudged = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SecureSession Tls { get; }
    public HostInfo? Host { get; private set; }
    public string[] Permissions { get; private set; } = [];
    public MuxConnection Mux => _mux;

    /// <summary>Completes when the underlying connection closes.</summary>
    public Task Completion => _mux.Completion;

    public Action<VideoReassembler.CompleteFrame>? OnFrame { get; set; }
    public Action<ControlMessage>? OnControl { get; set; }
    public Action<ReadOnlyMemory<byte>>? OnCursor { get; set; }
    public Func<Channel, byte, ReadOnlyMemory<byte>, ValueTask>? OnDataChannel { get; set; }

    // Monotonic; sampled by the performance overlay with a time delta.
    public long FramesReceived;
    public long BytesReceivedVideo;

    private ViewerConnection(SecureSession tls)
    {
        Tls = tls;
        _mux = new MuxConnection(tls.Stream, "viewer");
        _mux.OnMessage = OnMessage;
    }

    /// <summary>
    /// Only the timeout becomes a ViewerAuthException. Caller cancellation passes through as
    /// OperationCanceledException. The message depends on whether the link is still open.
    /// </summary>
    private async Task<AuthMessage> Next(CancellationToken ct, int seconds)
    {
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(TimeSpan.FromSeconds(seconds));
        try { return await _authInbox.Reader.ReadAsync(t.Token); }
        catch when (!ct.IsCancellationRequested)
        { throw new ViewerAuthException(_mux.IsOpen
            ? "Kompjuteri remote nuk u përgjigj në kohë."
            : "Lidhja u mbyll gjatë autentikimit."); }
    }

    private async Task AuthenticateAsync(string ticket, string? password, SecureSession tls, CancellationToken ct)
    {
        await Wire.SendAuth(_mux, new AuthHello(ProtocolVersion.Current, ticket, password is not null));
        SrpAuth.Client? srp = null;

        while (true)
        {
            // Bounded. Without this a host that accepts the connection and then says
            // nothing leaves the viewer waiting forever in "Checking the device".
            var reply = await Next(ct, seconds: 75);
            switch (reply)
            {
                // The srp null check answers only one challenge. A second challenge, or any
                // challenge when no password was given, falls through to the protocol error below.
                case SrpChallenge c when password is not null && srp is null:
                    // The channel binding ties the SRP proof to this TLS session, so the proof
                    // cannot be used over another link.
                    srp = new SrpAuth.Client(tls.ChannelBinding(weAreViewer: true));
                    var (aClient, m1) = srp.Respond(password, c.Salt, c.B);
                    await Wire.SendAuth(_mux, new SrpResponse(aClient, m1));
                    continue;

                case AuthResult { Ok: false } fail:
                    throw new ViewerAuthException(fail.Error ?? "Lidhja u refuzua.", fail.RetryAfterSeconds);

                case AuthResult { Ok: true } ok:
                    // Without this the viewer would happily drive a device that
                    // merely knows the ticket number.
                    if (password is not null
                        && (srp is null || ok.HostConfirm is null || !srp.VerifyHost(ok.HostConfirm)))
                        throw new ViewerAuthException("Kompjuteri remote nuk e provoi identitetin e vet. Lidhja u ndal për siguri.");

                    // A missing permission list becomes empty rather than null.
                    Permissions = ok.Permissions ?? [];
                    _authenticated = true;
                    return;
            }
            // Reached by any reply no case matched, so unexpected auth traffic ends the handshake
            // rather than being skipped.
            throw new ViewerAuthException("Protokoll i papritur gjatë autentikimit.");
        }
    }

    private ValueTask OnMessage(Channel ch, byte type, ReadOnlyMemory<byte> data)
    {
        if (ch == Channel.Auth)
        {
            // After authentication, messages on the auth channel are ignored. Messages that fail
            // to deserialize are always dropped.
            if (!_authenticated && Wire.Deserialize<AuthMessage>(data.Span) is { } m)
            {
                _authInbox.Writer.TryWrite(m);
                if (m is AuthResult) return new ValueTask(_authJudged.Task);
            }
            return ValueTask.CompletedTask;
        }
        // Every other channel is dropped until authentication completes, so no handler sees
        // session data first.
        if (!_authenticated)
            return ValueTask.CompletedTask;

        switch (ch)
        {
            case Channel.Video:
                if (_reassembler.Push(data.Span) is { } frame)
                {
                    // Acknowledge on the unreliable channel: a lost ACK delays the
                    // next one, it never demands resending, and skipping a frame
                    // acknowledgement costs less than stalling video behind it.
                    Span<byte> ack = stackalloc byte[FrameAck.Size];
                    // The 12-byte ack carries the frame id and the receive time in microseconds.
                    FrameAck.Write(ack, frame.FrameId, FrameAck.NowUs());
                    _mux.TrySend(Channel.Ack, 0, ack);

                    // Interlocked because the overlay reads these counters from another thread.
                    Interlocked.Increment(ref FramesReceived);
                    Interlocked.Add(ref BytesReceivedVideo, frame.Data.Length);
                    OnFrame?.Invoke(frame);
                }
                break;

            case Channel.Control:
                if (Wire.Deserialize<ControlMessage>(data.Span) is { } msg)
                {
                    // State is updated before OnControl runs, so handlers already see the new Host
                    // and Permissions.
                    if (msg is HostInfo h) Host = h;
                    if (msg is PermissionsChanged p) Permissions = p.Permissions;
                    OnControl?.Invoke(msg);
                }
                break;

            case Channel.Cursor:
                OnCursor?.Invoke(data);
                break;

            case Channel.Clipboard:
            case Channel.File:
                // Clipboard syncs and file transfers can run for a long time, and a
                // transfer legitimately writes to disk and waits on the user, so they
                // are dispatched without holding the mux reader. They run one after another, in
                // order, on a copy, since the reader reuses its buffer for the next message.
                if (OnDataChannel is not null)
                {
                    var copy = data.ToArray();
                    _dataChannels = _dataChannels.ContinueWith(_ => Isolated(ch, type, copy).AsTask(), TaskScheduler.Default).Unwrap();
                }
                break;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Isolated from the reader: if a transfer handler throws, losing that
    /// transfer must not take down the session it rides on. See <see cref="OnMessage"/>.</summary>
    public Action<string>? OnDataChannelError { get; set; }

    /// <summary>The last Clipboard/File handler queued; each next one starts after it. Only the mux
    /// reader sets it.</summary>
    private Task _dataChannels = Task.CompletedTask;

    private async ValueTask Isolated(Channel ch, byte type, ReadOnlyMemory<byte> data)
    {
        // Handler failures are turned into a message here and never reach the mux.
        try { await OnDataChannel!(ch, type, data); }
        catch (Exception ex) { OnDataChannelError?.Invoke($"Kanali {ch} (lloji {type}) dështoi, sesioni vazhdon: {ex.Message}"); }
    }

    /// <summary>
    /// Sends input without blocking. Input is live: under backpressure
    /// stale events are dropped rather than accumulating a lag.
    /// </summary>
    public bool SendInput(ReadOnlySpan<byte> message) =>
        _mux.TrySend(Channel.Input, 0, message);

    public ValueTask SendControl(ControlMessage m) => Wire.SendControl(_mux, m);

    public async ValueTask DisposeAsync()
    {
        // SessionEnd is only sent for an authenticated, open link. The 50 ms pause gives it time
        // to leave before the mux closes.
        if (_mux.IsOpen && _authenticated)
        {
            try { await Wire.SendControl(_mux, new SessionEnd("Tekniku u shkëput.")); await Task.Delay(50); }
            catch { /* best effort — the link may already be gone */ }
        }
        await _mux.DisposeAsync();
    }
}
