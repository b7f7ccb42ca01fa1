/*
 * Checks wire formats in isolation: JSON round trips of control and auth messages through their
 * base types, with the type tag written first, plus the binary layouts of the video chunk header
 * and the frame ack.
 */
using System.Text;
using NorvoRio.Remote.Core.Protocol;

namespace NorvoRio.Remote.Core.Tests;

public class WireTests
{
    [Fact]
    public void ControlMessage_RoundTripsAsItsBaseType()
    {
        var info = new HostInfo("pc-1", "Windows 11", [new MonitorDescriptor(0, "M1", 0, 0, 1920, 1080, true)],
            0, ["view"], "h264", false, true, "both");

        var bytes = Wire.Serialize<ControlMessage>(info);
        var back = Assert.IsType<HostInfo>(Wire.Deserialize<ControlMessage>(bytes));

        // The "t" discriminator comes first, followed by camelCase property names.
        Assert.StartsWith("""{"t":"host","hostName":"pc-1",""", Encoding.UTF8.GetString(bytes));
        Assert.Equal(info.Monitors, back.Monitors);
        // Record equality compares collection members by reference, so back's collections are
        // swapped in and then compared by content on their own.
        Assert.Equal(info with { Monitors = back.Monitors, Permissions = back.Permissions }, back);
        Assert.Equal(info.Permissions, back.Permissions);
    }

    [Fact]
    public void AuthMessage_RoundTripsWithItsBytes()
    {
        var challenge = new SrpChallenge([1, 2, 3], [250, 0, 7]);

        var bytes = Wire.Serialize<AuthMessage>(challenge);
        var back = Assert.IsType<SrpChallenge>(Wire.Deserialize<AuthMessage>(bytes));

        Assert.StartsWith("""{"t":"srp1","salt":""", Encoding.UTF8.GetString(bytes));
        // Byte arrays are compared by content, element by element.
        Assert.Equal(challenge.Salt, back.Salt);
        Assert.Equal(challenge.B, back.B);
    }

    [Fact]
    public void VideoChunkHeader_RoundTrips()
    {
        var h = new byte[VideoChunk.HeaderSize];

        // Each field gets a distinct value, so any swapped or mis-sized field breaks the equality.
        VideoChunk.WriteHeader(h, 7, 70_000, 32_768, VideoChunk.FlagKey, 1920, 1080, 123_456_789);

        Assert.Equal(new VideoChunk.Header(7, 70_000, 32_768, VideoChunk.FlagKey, 1920, 1080, 123_456_789),
            VideoChunk.ReadHeader(h));
    }

    [Fact]
    public void FrameAck_ShortDatagram_ReadsReceiveTimeZero()
    {
        var b = new byte[FrameAck.Size];
        FrameAck.Write(b, 42, 987_654);

        Assert.Equal((42u, 987_654L), FrameAck.Read(b));
        // A four-byte read holds only the frame id, so the receive time reads as zero.
        Assert.Equal((42u, 0L), FrameAck.Read(b.AsSpan(0, 4)));
    }
}
