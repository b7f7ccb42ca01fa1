/*
 * VideoSender splits each frame into Video-channel chunks over a mux. It counts frames in flight
 * until their FrameAck returns and limits sending through CanSendFrame. The tests put a
 * VideoReassembler and an ack path on the viewer's mux and fill the in-flight budget by frame
 * count and by bytes. They also feed acks with growing receive times to show that the target
 * bitrate falls and that BitrateChanged reports it.
 */
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Core.Tests;

public class VideoSenderTests
{
    [Fact]
    public async Task LargeFrame_GoesOutInChunks_IsRebuilt_AndItsAckEmptiesInFlight()
    {
        var (host, viewer) = await Loopback.MuxPairAsync();
        var sender = new VideoSender(host);
        var reassembler = new VideoReassembler();
        var chunks = 0;
        var rebuilt = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.OnMessage = (ch, _, data) =>
        {
            if (ch != Channel.Video) return ValueTask.CompletedTask;
            chunks++;
            // Each completed frame is acked on the Ack channel with its id and receive time, which
            // the host handler below passes to sender.OnAck.
            if (reassembler.Push(data.Span) is { } frame)
            {
                rebuilt.TrySetResult(frame.Data.ToArray());
                var ack = new byte[FrameAck.Size];
                FrameAck.Write(ack, frame.FrameId, FrameAck.NowUs());
                viewer.TrySend(Channel.Ack, 0, ack);
            }
            return ValueTask.CompletedTask;
        };
        host.OnMessage = (ch, _, data) =>
        {
            if (ch == Channel.Ack) { var (id, recvUs) = FrameAck.Read(data.Span); sender.OnAck(id, recvUs); }
            return ValueTask.CompletedTask;
        };
        host.Start();
        viewer.Start();
        var frame = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray();

        await sender.SendAsync(frame, keyFrame: true, 1920, 1080, FrameAck.NowUs());

        Assert.Equal(frame, await rebuilt.Task.WaitAsync(Loopback.Wait));
        // A 70,000-byte frame goes out as three chunks and is rebuilt byte for byte.
        Assert.Equal(3, chunks);
        // InFlight drops to zero only after the ack comes back, so the test polls instead of
        // checking once.
        await Loopback.UntilAsync(() => sender.InFlight == 0);
        await host.DisposeAsync();
        await viewer.DisposeAsync();
    }

    [Theory]
    [InlineData(1_000, 4)]   // frame count: one base RTT of 20 ms at 60 fps, plus two
    [InlineData(60_000, 2)]  // byte budget: bitrate over RTT + 50 ms, plus two average frames
    public async Task CanSendFrame_TurnsFalseOnceInFlightReachesItsBudget(int frameBytes, int framesToFill)
    {
        var (host, viewer) = await Loopback.MuxPairAsync();
        var sender = new VideoSender(host);
        host.Start();
        viewer.Start();

        // After framesToFill - 1 frames CanSendFrame is still true and one more makes it false: 4
        // frames of 1,000 bytes or 2 of 60,000.
        for (var i = 1; i < framesToFill; i++) await sender.SendAsync(new byte[frameBytes], false, 640, 480, 0);
        Assert.True(sender.CanSendFrame());
        await sender.SendAsync(new byte[frameBytes], false, 640, 480, 0);

        Assert.False(sender.CanSendFrame());
        await host.DisposeAsync();
        await viewer.DisposeAsync();
    }

    [Fact]
    public async Task GrowingOneWayDelay_LowersTheBitrate()
    {
        var (host, viewer) = await Loopback.MuxPairAsync();
        var sender = new VideoSender(host);
        int? raised = null;
        sender.BitrateChanged += v => raised = v;
        host.Start();
        viewer.Start();

        for (var i = 0; i < 5; i++)
        {
            await sender.SendAsync(new byte[1_000], false, 640, 480, 0);
            // The acks give ids 1 to 5 to the five frames in turn and report receive times 0, 50,
            // 100, 150 and 200 ms past now, so the measured one-way delay keeps growing.
            sender.OnAck((uint)(i + 1), FrameAck.NowUs() + i * 50_000);
        }

        Assert.True(sender.TargetBitrate < 2_000_000);
        // The last value BitrateChanged raised must be the final target bitrate.
        Assert.Equal(sender.TargetBitrate, raised);
        await host.DisposeAsync();
        await viewer.DisposeAsync();
    }
}
