// The library's example: one viewer session from connect to end. The host's end belongs to the
// host agent, so it is played here in the same process with the library's own parts.
//   dotnet run --project examples/Session
//   dotnet run --project examples/Session -- --relay 127.0.0.1:7000 <secret>   (relay stand-in running)
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Core.Viewing;
using Channel = NorvoRio.Remote.Core.Transport.Channel;

try
{
    // Every connect and wait below takes this token, so a session that stalls for 60 s throws and
    // leaves through the catch with exit code 1.
    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
    // The product's server signs tickets with its key; hosts trust its public half.
    using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    // Both certificates are made here and pinned crosswise: the viewer's hash goes into the ticket
    // and the host's hash is passed to ViewerConnection.ConnectAsync.
    using var hostIdentity = SecureChannel.CreateIdentity("host");
    using var viewerIdentity = SecureChannel.CreateIdentity("viewer");
    var now = DateTimeOffset.UtcNow;
    // The host refuses this ticket unless ViewerCertHash matches the certificate the viewer
    // presents over TLS, and it accepts the Nonce only once; five minutes stays under the 601 s
    // lifetime that SessionTicketTests show refused.
    var ticket = new SessionTicket
    {
        SessionId = Guid.NewGuid().ToString("N"), DeviceId = "device-1", TechnicianId = "tech-1",
        TechnicianName = "Ana", OrganizationName = "NorvoRio", Mode = "ticket",
        Permissions = [Permissions.View, Permissions.Control, Permissions.Clipboard],
        ViewerCertHash = SessionTicket.B64(SecureChannel.Hash(viewerIdentity)),
        IssuedAt = now.ToUnixTimeSeconds(), ExpiresAt = now.AddMinutes(5).ToUnixTimeSeconds(), Nonce = Guid.NewGuid().ToString("N"),
    };
    // The host shows its temporary password; the technician types it loosely.
    var password = SrpAuth.GenerateTemporaryPassword();
    // A password such as ABCD2345 would be typed as abcd-2345; SrpAuthTests show such case and
    // separator changes are accepted.
    var typed = $"{password[..4]}-{password[4..]}".ToLowerInvariant();
    Console.WriteLine($"host: temporary password {password}; viewer types {typed}");

    // Each branch sets the host's incoming stream and one attempt in the (transport, remote, start
    // delay, connect) form that Connector.RaceAsync takes.
    Task<Stream> hostNetwork;
    (string, string, TimeSpan, Func<CancellationToken, Task<Stream>>) attempt;
    using var listener = args is ["--relay", _, _] ? null : new Connector.DirectListener();
    if (args is ["--relay", var relay, var secret])
    {
        var (relayHost, relayPort) = (relay[..relay.LastIndexOf(':')], int.Parse(relay[(relay.LastIndexOf(':') + 1)..]));
        // Both roles get a token for the ticket's session id and expiry with a fresh nonce, signed
        // with the UTF-8 bytes of the secret the relay was started with.
        string Token(string role) => new RelayToken(ticket.SessionId, role, ticket.ExpiresAt, Guid.NewGuid().ToString("N"), 0)
            .Sign(Encoding.UTF8.GetBytes(secret));
        // The host's relay connection is left running rather than awaited, because the relay pairs
        // it only when the viewer's connection for the same session arrives.
        hostNetwork = Connector.ConnectRelayAsync(relayHost, relayPort, Token("host"), tls: false, deadline.Token);
        attempt = ("relay", relay, TimeSpan.Zero, ct => Connector.ConnectRelayAsync(relayHost, relayPort, Token("viewer"), false, ct));
    }
    else
    {
        // Host and viewer share this machine, so the viewer reaches the candidate's port over loopback.
        Console.WriteLine($"host: candidates {string.Join(", ", listener!.Candidates)}");
        var direct = $"127.0.0.1:{IPEndPoint.Parse(listener.Candidates[0]).Port}";
        hostNetwork = listener.AcceptAsync(deadline.Token);
        attempt = ("direct", direct, TimeSpan.Zero, ct => Connector.ConnectDirectAsync(direct, ct));
    }

    // With one attempt the race just runs it under a 20 s limit; ConnectorTests show a timeout
    // comes out as IOException and the caller's cancellation as OperationCanceledException.
    var link = await Connector.RaceAsync([attempt], TimeSpan.FromSeconds(20), deadline.Token);
    Console.WriteLine($"viewer: connected by {link.Transport} to {link.Remote}");
    // A host keeps one replay cache for every session it serves.
    var host = RunHostAsync(await hostNetwork, hostIdentity, serverKey.ExportSubjectPublicKeyInfoPem(), password,
        new ReplayCache(), deadline.Token);

    var viewer = await ViewerConnection.ConnectAsync(link.Stream, viewerIdentity, ticket.Sign(serverKey), typed,
        SecureChannel.Hash(hostIdentity), deadline.Token);
    Console.WriteLine($"viewer: authenticated; permissions {string.Join(", ", viewer.Permissions)}");
    var frames = 0;
    // RunContinuationsAsynchronously keeps the code awaiting threeFrames from running inline
    // inside the OnFrame callback.
    var threeFrames = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // Setting the handler after ConnectAsync loses no frames, since the host sends video only
    // after the RequestKeyFrame sent next.
    viewer.OnFrame = f =>
    {
        Console.WriteLine($"viewer: frame {f.FrameId}, {f.Data.Length} bytes, {f.Width}x{f.Height}, key {f.KeyFrame}");
        if (++frames == 3) threeFrames.TrySetResult();
    };
    await viewer.SendControl(new RequestKeyFrame());
    await threeFrames.Task.WaitAsync(deadline.Token);
    // Host is filled from the HostInfo the host sends right after a successful AuthResult.
    var h = viewer.Host ?? throw new InvalidOperationException("No HostInfo came.");
    Console.WriteLine($"viewer: host {h.HostName}, {h.Os}, {h.Monitors.Length} monitor(s), encoder {h.Encoder}");
    // Three input bytes: the type, the button and 1; the host logs the type name and the last two
    // bytes as hex.
    viewer.SendInput([(byte)InputType.MouseButton, (byte)MouseButton.Left, 1]);
    await viewer.SendControl(new SelectMonitor(0));
    await viewer.DisposeAsync();
    // The host task ends only after a SessionEnd control message reaches it, so this finishes only
    // if disposing the viewer leads to one; otherwise the deadline cancels it.
    await host;
    Console.WriteLine("session ended");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"error: {ex.GetType().Name}: {ex.Message}");
    return 1;
}

// The host's end: TLS, ticket and SRP checks, HostInfo, then video until the viewer ends the session.
static async Task RunHostAsync(Stream network, X509Certificate2 identity, string serverPublicKeyPem, string password,
    ReplayCache replay, CancellationToken ct)
{
    var tls = await SecureChannel.ServerAsync(network, identity, ct);
    await using var mux = new MuxConnection(tls.Stream, "host");
    var video = new VideoSender(mux);
    // The unbounded channel hands auth messages from the receive callback to the sequential checks
    // below in arrival order.
    var auth = System.Threading.Channels.Channel.CreateUnbounded<AuthMessage>();
    var keyFrameWanted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // The handler is set before mux.Start, so no message can arrive without it.
    mux.OnMessage = (ch, _, data) =>
    {
        switch (ch)
        {
            case Channel.Auth:
                // The reads below cast each queued message to the type they expect, so an
                // unexpected message throws InvalidCastException and ends the host task.
                auth.Writer.TryWrite(Wire.Deserialize<AuthMessage>(data.Span)!);
                break;
            case Channel.Ack:
                var (id, recvUs) = FrameAck.Read(data.Span);
                video.OnAck(id, recvUs);
                Console.WriteLine($"host: ack for frame {id}");
                break;
            case Channel.Input:
                Console.WriteLine($"host: input {(InputType)data.Span[0]} {Convert.ToHexString(data.Span[1..])}");
                break;
            case Channel.Control:
                var m = Wire.Deserialize<ControlMessage>(data.Span);
                Console.WriteLine($"host: control {m}");
                if (m is RequestKeyFrame) keyFrameWanted.TrySetResult();
                if (m is SessionEnd) ended.TrySetResult();
                break;
        }
        return ValueTask.CompletedTask;
    };
    mux.Start();

    using var serverKey = ECDsa.Create();
    serverKey.ImportFromPem(serverPublicKeyPem);
    var hello = (AuthHello)(await auth.Reader.ReadAsync(ct));
    // Verify returns null with a reason in error for a bad signature, header, format or time
    // window.
    var ticket = SessionTicket.Verify(hello.Ticket, serverKey, DateTimeOffset.UtcNow, out var error);
    // The ticket must name this viewer's certificate, and may be used once.
    if (ticket is null || ticket.ViewerCertHash != SessionTicket.B64(tls.RemoteCertHash)
        || !replay.TryUse(ticket.Nonce, ticket.ExpiresAt) || !hello.UsePassword)
    {
        // When the ticket verified but a later check failed, error is null and the fixed refusal
        // text is sent; returning disposes the mux through await using.
        await mux.SendAuth(new AuthResult(false, error ?? "Bileta nuk pranohet.", null, null));
        return;
    }
    Console.WriteLine($"host: ticket for {ticket.TechnicianName}, permissions {string.Join(", ", ticket.Permissions)}");
    // Binding SRP to this TLS session's channel binding means a proof made over another session
    // gives null at Finish, as SrpAuthTests show.
    var srp = new SrpAuth.Server(password, tls.ChannelBinding(weAreViewer: false));
    var (salt, b) = srp.Start();
    await mux.SendAuth(new SrpChallenge(salt, b));
    var response = (SrpResponse)(await auth.Reader.ReadAsync(ct));
    // Finish gives the host's confirmation for the viewer to check, or null for a wrong password,
    // another binding or a zero client public value.
    var confirm = srp.Finish(response.A, response.Confirm);
    await mux.SendAuth(new AuthResult(confirm is not null, confirm is null ? "Fjalëkalim i gabuar." : "", confirm, ticket.Permissions));
    if (confirm is null) return;
    await mux.SendControl(new HostInfo(Environment.MachineName, Environment.OSVersion.ToString(),
        [new MonitorDescriptor(0, "Monitor 1", 0, 0, 1280, 720, true)], 0, ticket.Permissions, "raw", false, false, "both"));

    await keyFrameWanted.Task.WaitAsync(ct);
    for (var i = 0; i < 3; i++)
        await video.SendAsync(RandomNumberGenerator.GetBytes(i == 0 ? 80_000 : 20_000), i == 0, 1280, 720, FrameAck.NowUs(), ct);
    await ended.Task.WaitAsync(ct);
}
