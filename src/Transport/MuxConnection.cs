/*
 * Multiplexes tagged messages over one stream, each framed by a 6-byte header (channel, type,
 * little-endian uint32 length). Senders copy the payload into a pooled buffer and queue it on one
 * of three bounded queues chosen by priority. A single WriteLoop drains every high-priority
 * message before each video or bulk message, and flushes only when those queues are empty.
 * ReadLoop answers pings inline and passes other messages to OnMessage; messages that arrive while
 * OnMessage is null are dropped. PingLoop measures RTT and closes the connection on silence, and
 * Close is the single shutdown path shared by all loops.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Threading.Channels;

namespace NorvoRio.Remote.Core.Transport;

/// <summary>
/// Nje rrjedhe e klasifikuar ne me shume kanale logjikë.
///
/// Formati: [8 bite: channel][8 bite: type][32 bite: length][payload]
///
/// Avantazhi çelës: video i ngecur nuk bllokon klikimet.
/// Cdo mesazh ka prioritetin e vet ne dergim.
/// </summary>
public sealed class MuxConnection : IAsyncDisposable
{
    /// <summary>
    /// One channel byte, one type byte and four length bytes.
    /// </summary>
    public const int HeaderSize = 6;
    /// <summary>
    /// Enforced on send and again on every received header.
    /// </summary>
    public const int MaxPayload = 1024 * 1024;

    private readonly record struct OutMessage(Channel Channel, byte Type, byte[] Buffer, int Length, bool Pooled);

    private readonly Stream _stream;
    private Task? _reader;
    private Task? _writer;
    private Task? _pinger;

    /// <summary>
    /// These are fields rather than properties so Interlocked.Add can update them by reference.
    /// </summary>
    public long BytesSent, BytesReceived;
    /// <summary>
    /// NaN until the first ping reply arrives.
    /// </summary>
    public double RttMs { get; private set; } = double.NaN;
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(10);

    public string Name { get; }
    public Func<Channel, byte, ReadOnlyMemory<byte>, ValueTask>? OnMessage { get; set; }
    public Task Completion => _closed.Task;
    public Exception? Error { get; private set; }
    public bool IsOpen => !_closed.Task.IsCompleted;

    private const int HighCapacity = 4096;
    /// <summary>
    /// With FullMode.Wait, SendAsync waits for space when a queue is full, while TrySend fails
    /// immediately.
    /// </summary>
    private readonly Channel<OutMessage> _high = System.Threading.Channels.Channel.CreateBounded<OutMessage>(new BoundedChannelOptions(HighCapacity) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly Channel<OutMessage> _video = System.Threading.Channels.Channel.CreateBounded<OutMessage>(new BoundedChannelOptions(512) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly Channel<OutMessage> _bulk = System.Threading.Channels.Channel.CreateBounded<OutMessage>(new BoundedChannelOptions(64) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// The maximum count is 1, so many releases collapse into one wake-up. A release that happens
    /// before WaitAsync stays counted, so a wake-up is not lost.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set at construction, so the idle timeout counts from creation until data arrives.
    /// </summary>
    private long _lastReceived = Stopwatch.GetTimestamp();

    public MuxConnection(Stream stream, string name)
    {
        _stream = stream;
        Name = name;
    }

    public void Start()
    {
        _reader = Task.Run(ReadLoop);
        _writer = Task.Run(WriteLoop);
        _pinger = Task.Run(PingLoop);
    }

    /// <summary>
    /// Dergon payload. Mesazhet me prioritet te larte dergohen para atyre Video/Bulk.
    /// </summary>
    public ValueTask SendAsync(Channel channel, byte type, ReadOnlySpan<byte> payload, SendPriority priority = SendPriority.High, CancellationToken ct = default)
    {
        // An oversized payload throws synchronously, while a closed connection returns a faulted
        // ValueTask.
        if (payload.Length > MaxPayload) throw new ArgumentException("Mesazhi kalon kufirin 1 MB.");
        if (!IsOpen) return ValueTask.FromException(new IOException("Lidhja është mbyllur."));

        // The rented array may be longer than the payload, so Length travels separately. WriteOne
        // returns the buffer after writing.
        var buffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, payload.Length));
        payload.CopyTo(buffer);
        var m = new OutMessage(channel, type, buffer, payload.Length, true);
        var q = priority switch
        {
            SendPriority.Video => _video,
            SendPriority.Bulk => _bulk,
            _ => _high,
        };
        // Fast path for when the queue has room; otherwise the method waits for space.
        if (q.Writer.TryWrite(m)) { Signal(); return ValueTask.CompletedTask; }
        return WriteSlow(q, m, ct);
    }

    private async ValueTask WriteSlow(Channel<OutMessage> q, OutMessage msg, CancellationToken ct)
    {
        await q.Writer.WriteAsync(msg, ct);
        Signal();
    }

    private void Signal()
    {
        try { _signal.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Nonblocking send; false if the connection is closed or decisively full.</summary>
    public bool TrySend(Channel channel, byte type, ReadOnlySpan<byte> payload)
    {
        if (!IsOpen || payload.Length > MaxPayload) return false;
        var buffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, payload.Length));
        payload.CopyTo(buffer);
        // Uses only the high-priority queue, so pings never wait behind video.
        if (_high.Writer.TryWrite(new OutMessage(channel, type, buffer, payload.Length, true))) { Signal(); return true; }
        ArrayPool<byte>.Shared.Return(buffer, false);
        return false;
    }

    private async Task WriteLoop()
    {
        var header = new byte[HeaderSize];
        var ct = _cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var wrote = false;
                // After each video or bulk message the loop returns here, so high-priority
                // messages queued in the meantime go before the next video chunk.
                while (_high.Reader.TryRead(out var item)) { await WriteOne(item, header, ct); wrote = true; }
                if (_video.Reader.TryRead(out var v)) { await WriteOne(v, header, ct); wrote = true; }
                else if (_bulk.Reader.TryRead(out var bulk)) { await WriteOne(bulk, header, ct); wrote = true; }
                else if (wrote) await _stream.FlushAsync(ct);
                else await _signal.WaitAsync(ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { Close(null); }
        catch (Exception e) { Close(e); }
    }

    private async ValueTask WriteOne(OutMessage m, byte[] header, CancellationToken ct)
    {
        try
        {
            header[0] = (byte)m.Channel; header[1] = m.Type;
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(2), (uint)m.Length);
            await _stream.WriteAsync(header, ct);
            if (m.Length > 0) await _stream.WriteAsync(m.Buffer.AsMemory(0, m.Length), ct);
            Interlocked.Add(ref BytesSent, HeaderSize + m.Length);
        }
        finally { if (m.Pooled) ArrayPool<byte>.Shared.Return(m.Buffer); }
    }

    private async Task ReadLoop()
    {
        var header = new byte[HeaderSize];
        // Starts at 64 KiB and is replaced with a larger rental when a message needs more.
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        var ct = _cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _stream.ReadExactlyAsync(header, ct);
                var channel = (Channel)header[0];
                var type = header[1];
                var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(2));
                if (len > MaxPayload) throw new InvalidDataException("Pala tjetër dërgoi mesazh mbi kufirin.");
                if (buffer.Length < len)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = ArrayPool<byte>.Shared.Rent(len);
                }
                if (len > 0) await _stream.ReadExactlyAsync(buffer.AsMemory(0, len), ct);
                Interlocked.Add(ref BytesReceived, HeaderSize + len);
                // Every message, including pings, refreshes the idle timer.
                Volatile.Write(ref _lastReceived, Stopwatch.GetTimestamp());

                if (channel == Channel.Ping) { HandlePing(type, buffer.AsSpan(0, len)); continue; }
                var handler = OnMessage;
                // The handler is awaited before the next read because the buffer is reused; the
                // memory is valid only until the handler returns.
                if (handler is not null) await handler(channel, type, buffer.AsMemory(0, len));
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { Close(null); }
        catch (EndOfStreamException) { Close(null); }
        catch (Exception e) { Close(e); }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    private void HandlePing(byte type, ReadOnlySpan<byte> p)
    {
        if (p.Length < 8) return;
        // Type 0 is a request whose 8-byte timestamp is echoed back as type 1. Any other type is a
        // reply carrying this side's own timestamp, so RTT uses one clock. Example: a reply 20 ms
        // of ticks after sending gives 20.
        if (type == 0) { TrySend(Channel.Ping, 1, p[..8]); return; }
        RttMs = (Stopwatch.GetTimestamp() - BinaryPrimitives.ReadInt64LittleEndian(p)) * 1000.0 / Stopwatch.Frequency;
    }
    private async Task PingLoop()
    {
        var ct = _cts.Token;
        var p = new byte[8];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                BinaryPrimitives.WriteInt64LittleEndian(p, Stopwatch.GetTimestamp());
                TrySend(Channel.Ping, 0, p);
                await Task.Delay(1000, ct);
                // Checked once per second, so silence is detected between 10 and about 11 s with
                // the default timeout; the peer's pings also keep this alive.
                var idle = Stopwatch.GetElapsedTime(Volatile.Read(ref _lastReceived));
                if (idle > IdleTimeout)
                {
                    Close(new TimeoutException($"Asnjë përgjigje nga pala tjetër për {idle.TotalSeconds:F0} s."));
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Close(Exception? error)
    {
        // Only the first call takes effect, and the first non-null error is kept. Cancelling stops
        // the loops, completing the queues makes new sends fail, and disposing the stream unblocks
        // pending I/O.
        if (_closed.Task.IsCompleted) return;
        Error ??= error;
        try { _cts.Cancel(); } catch { }
        _high.Writer.TryComplete();
        _video.Writer.TryComplete();
        _bulk.Writer.TryComplete();
        try { _stream.Dispose(); } catch { }
        // Completion always finishes successfully; the reason is in Error.
        _closed.TrySetResult();
    }

    public async ValueTask DisposeAsync()
    {
        Close(null);
        foreach (var t in new[] { _reader, _writer, _pinger })
            if (t is not null) { try { await t; } catch { } }
        // The token source is disposed only after all loops have finished using its token.
        _cts.Dispose();
    }
}
