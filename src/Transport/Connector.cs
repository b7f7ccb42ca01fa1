using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;

namespace NorvoRio.Remote.Core.Transport;

/// <summary>
/// Establishes a connection to a device, giving a direct connection every chance to
/// win on the merits before falling back to the relay.
///
/// The attempts run together: the relay is just another candidate, delayed by
/// <see cref="RelayDelay"/> so that where a direct connection can succeed it still
/// does. The result is a direct connection when one exists, and little wait when
/// it does not.
/// </summary>
public static class Connector
{
    /// <summary>
    /// Long enough that a direct connection which is actually going to succeed does
    /// not get overtaken by a relay attempt.
    /// </summary>
    public static readonly TimeSpan RelayDelay = TimeSpan.FromMilliseconds(400);

    private static void Tune(TcpClient c)
    {
        c.NoDelay = true;                    // remote input is latency-sensitive
        c.SendBufferSize = 128 * 1024;
        c.ReceiveBufferSize = 512 * 1024;
    }

    /// <summary>
    /// Connects to the relay and identifies as the partner of session
    /// <paramref name="token"/>. Returns once paired.
    /// </summary>
    public static async Task<Stream> ConnectRelayAsync(
        string host, int port, string token, bool tls, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, ct);
            Tune(tcp);

            Stream stream = tcp.GetStream();
            if (tls)
            {
                // leaveInnerStreamOpen false means disposing the TLS stream also closes the TCP
                // stream.
                var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                // Default certificate validation against the relay host name applies.
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = host,
                }, ct);
                stream = ssl;
            }

            // The relay sees nothing but the token: it cannot tell which end of the
            // session this is, and gains nothing by knowing.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"PDR-RELAY 1 {token}\n"), ct);

            // The relay answers WAIT until the partner arrives, then OK. The bytes
            // that follow OK are the auth handshake, which must not be consumed here.
            string? line;
            // Any number of WAIT lines is accepted. Only ct or the race timeout bounds the wait
            // for a partner.
            while ((line = await ReadLineAsync(stream, ct)) == "WAIT") { }
            // A closed stream, an overlong line or any reply other than OK fails the attempt.
            if (line != "OK")
                throw new IOException("Relay: " + (line ?? "lidhja u mbyll"));

            return stream;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Direct connection to a candidate if one is available. Fails fast rather than
    /// holding up the race for long — a candidate that does not answer promptly will
    /// not do so at all, and the relay is already on its way.
    /// </summary>
    public static async Task<Stream> ConnectDirectAsync(string candidate, CancellationToken ct)
    {
        // A malformed candidate throws here. Inside RaceAsync that counts as a lost attempt, not a
        // failed race.
        var ep = IPEndPoint.Parse(candidate);
        var tcp = new TcpClient(ep.AddressFamily);
        try
        {
            using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
            t.CancelAfter(TimeSpan.FromSeconds(3));
            await tcp.ConnectAsync(ep, t.Token);
            Tune(tcp);
            return tcp.GetStream();
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs the attempts concurrently and returns the first to produce a usable
    /// connection, discarding the rest.
    ///
    /// Each attempt is a (transport, remote, delay, connect) tuple. A non-zero delay
    /// is what lets the relay act as a fallback rather than racing from the start.
    ///
    /// A connection that a losing attempt managed to make after the winner came in is
    /// closed rather than leaked.
    ///
    /// With no winner it throws: OperationCanceledException when the caller cancelled, else
    /// IOException, whether every attempt failed or the timeout came first.
    /// </summary>
    public static async Task<EstablishedLink> RaceAsync(
        IEnumerable<(string Transport, string Remote, TimeSpan Delay, Func<CancellationToken, Task<Stream>> Connect)> attempts,
        TimeSpan timeout,
        CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Bounded below the caller's own deadline rather than relying on the caller
        // noticing. A relay that accepts a connection and then says nothing would
        // otherwise wait here indefinitely.
        cts.CancelAfter(timeout);

        async Task<EstablishedLink?> Attempt(
            string transport, string remote, TimeSpan delay,
            Func<CancellationToken, Task<Stream>> connect)
        {
            try
            {
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, cts.Token);
                return new EstablishedLink(await connect(cts.Token), transport, remote);
            }
            catch
            {
                // Every failure, including cancellation, becomes null so a loss never faults
                // WhenAny.
                return null;
            }
        }

        // ToList starts every attempt at once, and the delays run concurrently.
        var tasks = attempts
            .Select(a => Attempt(a.Transport, a.Remote, a.Delay, a.Connect))
            .ToList();

        EstablishedLink? winner = null;
        while (tasks.Count > 0 && winner is null)
        {
            var done = await Task.WhenAny(tasks);
            // The completed task is removed before winner is set, so the cleanup below never sees
            // the winner.
            tasks.Remove(done);
            // A failed or cancelled attempt is not informative — keep waiting on the
            // rest rather than treating the first loss as the race being over.
            if (done.IsCompletedSuccessfully && done.Result is not null)
                winner = done.Result;
        }

        // Cancels attempts still connecting or waiting on the relay.
        cts.Cancel();   // stop whatever is still in flight

        // Settle the losers and close any connection they completed anyway, but
        // do not hold the winner up while they do it.
        _ = Task.WhenAll(tasks).ContinueWith(
            t => { foreach (var loser in tasks) if (loser.IsCompletedSuccessfully && loser.Result is not null) loser.Result.Stream.Dispose(); },
            TaskScheduler.Default);

        if (winner is null) ct.ThrowIfCancellationRequested();
        return winner ?? throw new IOException("Asnjë lidhje me pajisjen nuk u arrit.");
    }

    private static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct)
    {
        // Reads one byte at a time so nothing after the newline is consumed. Bytes are cast to
        // char directly and '\r' is not stripped, so "OK\r" would not equal "OK". The line is
        // capped at 512 characters, after which it returns null.
        var sb = new StringBuilder();
        var b = new byte[1];
        while (sb.Length < 512)
        {
            if (await s.ReadAsync(b, ct) == 0) return null;
            if (b[0] == (byte)'\n') return sb.ToString();
            sb.Append((char)b[0]);
        }
        return null;
    }

    /// <summary>
    /// Local addresses worth advertising as connection candidates — real interfaces
    /// only, no loopback and no link-local. Link-local (169.254.0.0/16) is excluded
    /// because it is usually a down-state artifact the receiving side cannot use.
    /// </summary>
    public static IEnumerable<IPAddress> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a)
                        && !a.ToString().StartsWith("169.254."))
            .Distinct()
            .Take(6);

    /// <summary>Listens for a direct connection on an ephemeral port.</summary>
    public sealed class DirectListener : IDisposable
    {
        private readonly TcpListener _listener;

        public string[] Candidates { get; }

        public DirectListener()
        {
            _listener = new TcpListener(IPAddress.Any, 0);
            // Backlog of 4 pending connections.
            _listener.Start(4);
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;

            // Every candidate shares the one ephemeral port bound on all IPv4 interfaces.
            Candidates = LocalAddresses()
                .Select(a => $"{a}:{port}")
                .ToArray();
        }

        public async Task<Stream> AcceptAsync(CancellationToken ct)
        {
            var tcp = await _listener.AcceptTcpClientAsync(ct);
            // Accepted connections get the same socket tuning as outgoing ones.
            Tune(tcp);
            return tcp.GetStream();
        }

        /// <summary>
        /// Stopping the listener does not close streams already returned by AcceptAsync.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
