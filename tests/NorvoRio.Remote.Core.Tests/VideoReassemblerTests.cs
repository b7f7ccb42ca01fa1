/*
 * VideoReassembler.Push takes one chunk with a VideoChunk header and returns the whole frame once
 * every byte up to its total has arrived, otherwise null. The Chunk helper writes id, total,
 * offset, flags, a 640x480 size and capture time 777, which the rebuilt frame must carry.
 */
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Streaming;

namespace NorvoRio.Remote.Core.Tests;

public class VideoReassemblerTests
{
    private static readonly byte[] Frame = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();

    private static byte[] Chunk(uint id, int total, int offset, ReadOnlySpan<byte> data, byte flags = 0)
    {
        var chunk = new byte[VideoChunk.HeaderSize + data.Length];
        VideoChunk.WriteHeader(chunk, id, total, offset, flags, 640, 480, 777);
        data.CopyTo(chunk.AsSpan(VideoChunk.HeaderSize));
        return chunk;
    }

    [Fact]
    public void ChunksInOrder_GiveOneWholeFrame()
    {
        var r = new VideoReassembler();

        Assert.Null(r.Push(Chunk(1, 100, 0, Frame.AsSpan(0, 60), VideoChunk.FlagKey)));
        // 60 bytes at offset 0 plus 40 at offset 60 fill the 100-byte total, so this second push
        // completes frame 1.
        var f = r.Push(Chunk(1, 100, 60, Frame.AsSpan(60), VideoChunk.FlagKey));

        Assert.NotNull(f);
        Assert.Equal(Frame, f.Value.Data.ToArray());
        Assert.Equal((1u, true, 640, 480, 777L), (f.Value.FrameId, f.Value.KeyFrame, f.Value.Width, f.Value.Height, f.Value.CaptureUs));
    }

    [Fact]
    public void MissingChunk_DropsTheFrame_AndTheNextFrameStartsClean()
    {
        var r = new VideoReassembler();

        Assert.Null(r.Push(Chunk(1, 100, 0, Frame.AsSpan(0, 30))));
        Assert.Null(r.Push(Chunk(1, 100, 60, Frame.AsSpan(60))));   // 30..60 lost
        Assert.Null(r.Push(Chunk(1, 100, 30, Frame.AsSpan(30, 30))));  // late: the frame is gone
        // Frame 2 comes as one 100-byte chunk without FlagKey, so it completes at once and is not
        // a key frame.
        var f = r.Push(Chunk(2, 100, 0, Frame));

        Assert.NotNull(f);
        Assert.Equal((2u, false), (f.Value.FrameId, f.Value.KeyFrame));
        Assert.Equal(Frame, f.Value.Data.ToArray());
    }

    [Fact]
    public void ChunkOverrunningTotal_IsRefused()
    {
        // A 20-byte chunk cannot fit a 10-byte total, so nothing is returned.
        Assert.Null(new VideoReassembler().Push(Chunk(1, 10, 0, Frame.AsSpan(0, 20))));
    }
}
