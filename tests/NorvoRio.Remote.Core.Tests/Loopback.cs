using System.Net;
using System.Net.Sockets;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Core.Tests;

/// <summary>Loopback sockets on ports the OS picks, and the bound on every wait.</summary>
internal static class Loopback
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    public static async Task<(Stream A, Stream B)> TcpPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var accept = listener.AcceptTcpClientAsync();
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port).WaitAsync(Wait);
            return (client.GetStream(), (await accept.WaitAsync(Wait)).GetStream());
        }
        finally { listener.Stop(); }
    }

    /// <summary>Two muxes over one TCP pair, not yet started, so handlers can be set first.</summary>
    public static async Task<(MuxConnection A, MuxConnection B)> MuxPairAsync()
    {
        var (a, b) = await TcpPairAsync();
        return (new MuxConnection(a, "a"), new MuxConnection(b, "b"));
    }

    public static async Task UntilAsync(Func<bool> condition)
    {
        using var deadline = new CancellationTokenSource(Wait);
        while (!condition()) await Task.Delay(20, deadline.Token);
    }
}
