/*
 * Rebuilds video frames from chunked messages, each carrying a header with frame id, offset and
 * total size. An offset-zero chunk starts a frame, and each later chunk must continue exactly
 * where the last ended; any gap drops the frame until the next offset-zero chunk.
 */
using System.Runtime.CompilerServices;
using NorvoRio.Remote.Core.Protocol;

namespace NorvoRio.Remote.Core.Streaming
{
    public sealed class VideoReassembler
    {
        public readonly record struct CompleteFrame(
            uint FrameId, ReadOnlyMemory<byte> Data, bool KeyFrame, int Width, int Height, long CaptureUs);

        private byte[] _buffer = new byte[256 * 1024];
        private uint _frameId;
        private int _received;
        private bool _active;

        public CompleteFrame? Push(ReadOnlySpan<byte> message)
        {
            if (message.Length < VideoChunk.HeaderSize) return null;
            var h = VideoChunk.ReadHeader(message);
            var data = message[VideoChunk.HeaderSize..];
            if (h.Total > 16 * 1024 * 1024) return null;       // guard against absurd frames
            if (h.Offset + data.Length > h.Total) return null; // guard against overrun
            if (h.Offset == 0)
            {
                _frameId = h.FrameId; _received = 0; _active = true;
                // Grows to Total or double the current size, whichever is larger: a 256 KiB buffer
                // and a 300 KiB frame give 512 KiB.
                if (_buffer.Length < h.Total) _buffer = new byte[Math.Max(h.Total, _buffer.Length * 2)];
            }
            else if (!_active || h.FrameId != _frameId || h.Offset != _received)
            {
                _active = false;                               // lost chunk: drop this frame
                return null;
            }
            data.CopyTo(_buffer.AsSpan(h.Offset));
            _received += data.Length;
            if (_received < h.Total) return null;
            _active = false;
            // Data points into the reused buffer, so the next frame overwrites it; use it before
            // calling Push again.
            return new CompleteFrame(h.FrameId, _buffer.AsMemory(0, h.Total),
                (h.Flags & VideoChunk.FlagKey) != 0, h.Width, h.Height, h.CaptureUs);
        }
    }
}
