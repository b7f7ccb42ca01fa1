// Stand-in for the product's relay server, which is not part of this library. It does what
// Connector.ConnectRelayAsync and RelayToken.Sign show of it: it checks the token on each
// connection's first line, pairs the two roles of one session, then copies bytes both ways.
using System.Buffers.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvoRio.Remote.Core.Security;

namespace NorvoRio.Remote.Relay;

public sealed class RelayServer(byte[] secret)
{
    private const string Greeting = "PDR-RELAY 1 ";

    private readonly Dictionary<string, (string Role, Stream Stream)> _waiting = [];
    private readonly object _lock = new();

    /// <summary>Serves connections from a started listener until <paramref name="ct"/> is cancelled.</summary>
    public async Task RunAsync(TcpListener listener, CancellationToken ct)
    {
        while (true)
        {
            var tcp = await listener.AcceptTcpClientAsync(ct);
            tcp.NoDelay = true;
            _ = ServeAsync(tcp.GetStream(), ct);
        }
    }

    private async Task ServeAsync(Stream stream, CancellationToken ct)
    {
        Stream? partner = null;
        var waiting = false;
        try
        {
            var line = await ReadLineAsync(stream, ct);
            var token = line is not null && line.StartsWith(Greeting, StringComparison.Ordinal)
                ? Verify(line[Greeting.Length..]) : null;
            if (token is null)
            {
                Console.WriteLine("relay: token refused");
                await WriteLineAsync(stream, "DENIED", ct);
                return;
            }

            string reply;
            lock (_lock)
            {
                if (!_waiting.TryGetValue(token.SessionId, out var first))
                {
                    _waiting[token.SessionId] = (token.Role, stream);
                    reply = "WAIT";
                }
                else if (first.Role == token.Role) reply = "BUSY";
                else
                {
                    _waiting.Remove(token.SessionId);
                    partner = first.Stream;
                    reply = "OK";
                }
            }
            Console.WriteLine($"relay: session {token.SessionId}, {token.Role}: {reply}");
            await WriteLineAsync(stream, reply, ct);
            waiting = reply == "WAIT";
            if (partner is null) return;

            await WriteLineAsync(partner, "OK", ct);
            // Whichever side closes first ends the session for both.
            await Task.WhenAny(stream.CopyToAsync(partner, ct), partner.CopyToAsync(stream, ct));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            // A waiting end stays open for its partner, whose own call closes both.
            if (!waiting)
            {
                stream.Dispose();
                partner?.Dispose();
            }
        }
    }

    /// <summary>The token is <c>payload.mac</c>, the MAC an HMAC-SHA256 over the payload's ASCII text.</summary>
    private RelayToken? Verify(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var mac = HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes(parts[0]));
            if (!CryptographicOperations.FixedTimeEquals(mac, Base64Url.DecodeFromChars(parts[1]))) return null;
            return JsonSerializer.Deserialize<RelayToken>(Base64Url.DecodeFromChars(parts[0]));
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    private static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct)
    {
        var line = new StringBuilder();
        var b = new byte[1];
        while (line.Length < 1024 && await s.ReadAsync(b, ct) == 1)
        {
            if (b[0] == (byte)'\n') return line.ToString();
            line.Append((char)b[0]);
        }
        return null;
    }

    private static ValueTask WriteLineAsync(Stream s, string line, CancellationToken ct) =>
        s.WriteAsync(Encoding.ASCII.GetBytes(line + "\n"), ct);
}
