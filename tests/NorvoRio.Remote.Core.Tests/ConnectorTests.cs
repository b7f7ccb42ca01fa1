/*
 * Each test gets its own relay on an OS-picked loopback port, started in the constructor and
 * stopped in Dispose, and a 30 s deadline for its connects. The tests pin what the session relies
 * on. The relay joins a host and a viewer of one session, and a token under another secret gives
 * IOException. A direct candidate is reached by its port. RaceAsync prefers a direct link and
 * falls back to the delayed relay when direct fails. It reports a timeout as IOException but the
 * caller's cancellation as OperationCanceledException.
 */
using System.Net;
using System.Net.Sockets;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Relay;

namespace NorvoRio.Remote.Core.Tests;

public sealed class ConnectorTests : IDisposable
{
    private static readonly byte[] Secret = "relay-secret"u8.ToArray();
    private readonly TcpListener _relay = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly CancellationTokenSource _deadline = new(Loopback.Wait);

    public ConnectorTests()
    {
        _relay.Start();
        // The serve loop is not awaited; it runs until _stop is cancelled in Dispose.
        _ = new RelayServer(Secret).RunAsync(_relay, _stop.Token);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _relay.Stop();
    }

    private int RelayPort => ((IPEndPoint)_relay.LocalEndpoint).Port;

    /// <summary>
    /// The optional secret lets a test sign with a key the relay does not know; each token expires
    /// five minutes ahead and carries a fresh nonce.
    /// </summary>
    private Task<Stream> ConnectRelay(string sessionId, string role, CancellationToken ct, byte[]? secret = null) =>
        Connector.ConnectRelayAsync("127.0.0.1", RelayPort,
            new RelayToken(sessionId, role, DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds(), Guid.NewGuid().ToString("N"), 0)
                .Sign(secret ?? Secret), tls: false, ct);

    private static async Task AssertCarriesAsync(Stream from, Stream to)
    {
        await from.WriteAsync("ping"u8.ToArray());
        var got = new byte[4];
        // The read is bounded by Loopback.Wait, so bytes that never arrive fail the test instead
        // of hanging it.
        await to.ReadExactlyAsync(got).AsTask().WaitAsync(Loopback.Wait);
        Assert.Equal("ping"u8.ToArray(), got);
    }

    /// <summary>Host and test share this machine, so the candidate's port is reached over loopback.</summary>
    private static string LoopbackCandidate(Connector.DirectListener listener) =>
        $"127.0.0.1:{IPEndPoint.Parse(listener.Candidates[0]).Port}";

    [Fact]
    public async Task Relay_PairsHostAndViewerOfOneSession()
    {
        // The host connect is not awaited yet, since the relay answers it only after the viewer of
        // the same session connects.
        var host = ConnectRelay("s-1", "host", _deadline.Token);
        await using var viewer = await ConnectRelay("s-1", "viewer", _deadline.Token);
        await using var hostStream = await host;

        await AssertCarriesAsync(viewer, hostStream);
        await AssertCarriesAsync(hostStream, viewer);
    }

    [Fact]
    public async Task Relay_RefusesATokenSignedWithAnotherSecret()
    {
        // The relay answers DENIED, which ConnectRelayAsync is expected to turn into an
        // IOException whose message starts with "Relay: ".
        var ex = await Assert.ThrowsAsync<IOException>(() => ConnectRelay("s-2", "host", _deadline.Token, "other"u8.ToArray()));
        Assert.StartsWith("Relay: ", ex.Message);
    }

    [Fact]
    public async Task Direct_ReachesTheListenerAtItsCandidatePort()
    {
        using var listener = new Connector.DirectListener();
        var accepted = listener.AcceptAsync(_deadline.Token);

        await using var viewer = await Connector.ConnectDirectAsync(LoopbackCandidate(listener), _deadline.Token);

        await AssertCarriesAsync(viewer, await accepted);
        // A candidate with no port throws FormatException rather than returning a stream.
        await Assert.ThrowsAsync<FormatException>(() => Connector.ConnectDirectAsync("no-port-here", _deadline.Token));
    }

    [Fact]
    public async Task Race_DirectBeatsTheDelayedRelay()
    {
        using var listener = new Connector.DirectListener();
        var direct = LoopbackCandidate(listener);
        var accepted = listener.AcceptAsync(_deadline.Token);

        // The relay attempt waits Connector.RelayDelay before starting, while direct starts at
        // once and wins; the relay's viewer for s-3 has no host to pair with.
        await using var link = await Connector.RaceAsync([
            ("direct", direct, TimeSpan.Zero, ct => Connector.ConnectDirectAsync(direct, ct)),
            ("relay", "relay", Connector.RelayDelay, ct => ConnectRelay("s-3", "viewer", ct)),
        ], Loopback.Wait, _deadline.Token);

        Assert.Equal(("direct", direct), (link.Transport, link.Remote));
        await AssertCarriesAsync(link.Stream, await accepted);
    }

    [Theory]
    [InlineData("malformed")]
    [InlineData("closed port")]
    public async Task Race_FailedDirect_FallsBackToTheRelay(string failure)
    {
        var candidate = "no-port-here";
        // The closed-port case binds an OS-picked port and stops listening before the race, so
        // connecting there is refused rather than malformed.
        if (failure == "closed port")
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            candidate = closed.LocalEndpoint.ToString()!;
            closed.Stop();
        }
        // The host joins the session on the relay first, so the viewer's relay attempt can be
        // paired once it starts.
        var host = ConnectRelay("s-4-" + failure, "host", _deadline.Token);

        await using var link = await Connector.RaceAsync([
            ("direct", candidate, TimeSpan.Zero, ct => Connector.ConnectDirectAsync(candidate, ct)),
            ("relay", "relay", Connector.RelayDelay, ct => ConnectRelay("s-4-" + failure, "viewer", ct)),
        ], Loopback.Wait, _deadline.Token);

        // The relay wins although it starts late, because the direct attempt failed.
        Assert.Equal("relay", link.Transport);
        await using var hostStream = await host;
        await AssertCarriesAsync(link.Stream, hostStream);
    }

    [Fact]
    public async Task Race_RelayThatNeverAnswers_FailsAtTheTimeout()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);   // connections wait in its backlog, unanswered
        silent.Start();
        var port = ((IPEndPoint)silent.LocalEndpoint).Port;

        (string, string, TimeSpan, Func<CancellationToken, Task<Stream>>) attempt =
            ("relay", "silent", TimeSpan.Zero, ct => Connector.ConnectRelayAsync("127.0.0.1", port, "token", false, ct));

        // With a one-second race limit the unanswered relay gives IOException; WaitAsync keeps the
        // test from hanging if it does not.
        await Assert.ThrowsAsync<IOException>(() => Connector.RaceAsync([attempt], TimeSpan.FromSeconds(1), CancellationToken.None).WaitAsync(Loopback.Wait));
        // The caller's own cancellation is told apart from a lost race.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Connector.RaceAsync([attempt], Loopback.Wait, new CancellationToken(true)).WaitAsync(Loopback.Wait));
        silent.Stop();
    }
}
