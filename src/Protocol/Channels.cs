/*
 * Shared wire helpers for host and viewer. JSON-serialized control and auth messages travel over
 * the mux connection. Video travels as UDP chunks, each prefixed by a fixed 25-byte header. The
 * viewer returns 12-byte acks carrying the frame id and its receive time in monotonic
 * microseconds.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Core.Protocol;

/// <summary>JSON serializer options shared by host and viewer.</summary>
public static class Wire
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and null members are left
    /// out of the output, so unset optional record fields never reach the wire.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static byte[] Serialize<T>(T message) => JsonSerializer.SerializeToUtf8Bytes(message, Json);

    public static T? Deserialize<T>(ReadOnlySpan<byte> data) => JsonSerializer.Deserialize<T>(data, Json);

    /// <summary>
    /// Control and auth messages each use their own channel, always with 0 as the second argument
    /// and at high priority.
    /// </summary>
    public static ValueTask SendControl(this MuxConnection mux, ControlMessage m) =>
        mux.SendAsync(Channel.Control, 0, Serialize(m), SendPriority.High);

    public static ValueTask SendAuth(this MuxConnection mux, AuthMessage m) =>
        mux.SendAsync(Channel.Auth, 0, Serialize(m), SendPriority.High);
}

/// <summary>Video UDP datagram header: 25 bytes, little-endian.</summary>
public static class VideoChunk
{
    public const int HeaderSize = 25;
    public const int MaxData = 32768;
    public const byte FlagKey = 0x01;

    /// <summary>
    /// Layout: frame id at 0, total at 4, offset at 8, flags at 12, 16-bit width at 13 and height
    /// at 15, and 64-bit capture time at 17, ending at byte 25.
    /// </summary>
    public static void WriteHeader(Span<byte> h, uint frameId, int total, int offset, byte flags, int width, int height, long captureUs)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(h, frameId);
        BinaryPrimitives.WriteUInt32LittleEndian(h[4..], (uint)total);
        BinaryPrimitives.WriteUInt32LittleEndian(h[8..], (uint)offset);
        h[12] = flags;
        // Width and height are cut to 16 bits, so 70000 is written as 4464.
        BinaryPrimitives.WriteUInt16LittleEndian(h[13..], (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(h[15..], (ushort)height);
        BinaryPrimitives.WriteInt64LittleEndian(h[17..], captureUs);
    }

    public readonly record struct Header(uint FrameId, int Total, int Offset, byte Flags, int Width, int Height, long CaptureUs);

    /// <summary>
    /// The span must hold at least 25 bytes. Total and offset are read unsigned and then cast to
    /// int, so values above int.MaxValue come back negative.
    /// </summary>
    public static Header ReadHeader(ReadOnlySpan<byte> h) => new(
        BinaryPrimitives.ReadUInt32LittleEndian(h),
        (int)BinaryPrimitives.ReadUInt32LittleEndian(h[4..]),
        (int)BinaryPrimitives.ReadUInt32LittleEndian(h[8..]),
        h[12],
        BinaryPrimitives.ReadUInt16LittleEndian(h[13..]),
        BinaryPrimitives.ReadUInt16LittleEndian(h[15..]),
        BinaryPrimitives.ReadInt64LittleEndian(h[17..]));
}

/// <summary>Feedback datagram: frame id + viewer receive time.</summary>
public static class FrameAck
{
    public const int Size = 12; // u32 id + i64 recv-us

    public static void Write(Span<byte> b, uint frameId, long recvUs)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(b, frameId);
        BinaryPrimitives.WriteInt64LittleEndian(b[4..], recvUs);
    }

    /// <summary>
    /// Acks of 4 to 11 bytes give a receive time of 0. Fewer than 4 bytes throws.
    /// </summary>
    public static (uint Id, long RecvUs) Read(ReadOnlySpan<byte> b) =>
        (BinaryPrimitives.ReadUInt32LittleEndian(b),
         b.Length >= Size ? BinaryPrimitives.ReadInt64LittleEndian(b[4..]) : 0);

    /// <summary>Monotonic microseconds.</summary>
    public static long NowUs() => (long)(Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency));
}
