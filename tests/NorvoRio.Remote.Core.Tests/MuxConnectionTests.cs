/*
 * Two MuxConnections run over a real loopback TCP pair. Messages must keep their channel, type and
 * bytes, and the pings both ends send must measure RttMs without reaching OnMessage. A silent peer
 * must close the connection after IdleTimeout with TimeoutException in Error. A payload above
 * MaxPayload must be refused on send and, when it comes in a raw header, on receive with
 * InvalidDataException.
 */
using System.Buffers.Binary;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Core.Tests;

public class MuxConnectionTests
{
    [Fact]
    public async Task Messages_ArriveOnTheirChannels_AndPingsStayInTheTransport()
    {
        var (a, b) = await Loopback.MuxPairAsync();
        var received = System.Threading.Channels.Channel.CreateUnbounded<(Channel, byte, byte[])>();
        // Each payload is copied into its own array before queuing, and the handler is set before
        // Start.
        b.OnMessage = (ch, type, data) => { received.Writer.TryWrite((ch, type, data.ToArray())); return ValueTask.CompletedTask; };
        a.Start();
        b.Start();
        // 40,000 bytes repeating 0 to 255, so a reordered or dropped part would fail
        // SequenceEqual.
        var video = Enumerable.Range(0, 40_000).Select(i => (byte)i).ToArray();

        await a.SendAsync(Channel.Input, 3, [1, 2, 3]);
        await a.SendAsync(Channel.Video, 1, video, SendPriority.Video);
        await a.SendAsync(Channel.Clipboard, 2, [], SendPriority.Bulk);
        var got = new List<(Channel Channel, byte Type, byte[] Data)>();
        // Only the Input message is checked by position; the video and empty clipboard messages,
        // sent at Video and Bulk priority, are matched with Contains, so their order is left open.
        for (var i = 0; i < 3; i++) got.Add(await received.Reader.ReadAsync().AsTask().WaitAsync(Loopback.Wait));

        Assert.Equal((Channel.Input, (byte)3), (got[0].Channel, got[0].Type));
        Assert.Equal([1, 2, 3], got[0].Data);
        Assert.Contains(got, m => m.Channel == Channel.Video && m.Type == 1 && m.Data.SequenceEqual(video));
        Assert.Contains(got, m => m is { Channel: Channel.Clipboard, Type: 2, Data.Length: 0 });
        // Both ends ping at start; once the round trip is measured, no ping has reached the handler.
        await Loopback.UntilAsync(() => !double.IsNaN(a.RttMs) && !double.IsNaN(b.RttMs));
        Assert.True(a.RttMs >= 0);
        Assert.False(received.Reader.TryRead(out _));

        await a.DisposeAsync();
        await b.DisposeAsync();
    }

    [Fact]
    public async Task SilentPeer_ClosesTheConnectionAfterIdleTimeout()
    {
        var (stream, silent) = await Loopback.TcpPairAsync();
        var mux = new MuxConnection(stream, "a") { IdleTimeout = TimeSpan.FromSeconds(1) };
        mux.Start();

        await mux.Completion.WaitAsync(Loopback.Wait);

        Assert.IsType<TimeoutException>(mux.Error);
        Assert.False(mux.IsOpen);
        silent.Dispose();
    }

    [Fact]
    public async Task PayloadOverMaxPayload_IsRefusedBothWays()
    {
        var (stream, peer) = await Loopback.TcpPairAsync();
        var mux = new MuxConnection(stream, "a");
        mux.Start();

        // SendAsync throws its ArgumentException synchronously, before any Task is returned, which
        // is why Assert.Throws is used; TrySend reports the same limit by returning false.
        Assert.Throws<ArgumentException>(() => { _ = mux.SendAsync(Channel.File, 0, new byte[MuxConnection.MaxPayload + 1]); });
        Assert.False(mux.TrySend(Channel.File, 0, new byte[MuxConnection.MaxPayload + 1]));
        // The raw header puts the channel in byte 0 and a little-endian uint32 length at byte 2,
        // one more than MaxPayload.
        var header = new byte[MuxConnection.HeaderSize];
        header[0] = (byte)Channel.File;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(2), MuxConnection.MaxPayload + 1);
        await peer.WriteAsync(header);
        await mux.Completion.WaitAsync(Loopback.Wait);

        Assert.IsType<InvalidDataException>(mux.Error);
        peer.Dispose();
    }
}
