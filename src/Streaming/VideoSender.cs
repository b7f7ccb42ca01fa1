/*
 * Paces video frames and adapts the target bitrate from the viewer's acknowledgements. SendAsync
 * splits each encoded frame into VideoChunk pieces on the mux video queue, then records the frame
 * as in flight. OnAck removes the frame and updates the queueing-delay estimate, receive rate and
 * minimum RTT, then raises or lowers TargetBitrate. CanSendFrame gates callers by frame count and
 * byte budget; each refusal marks the sender as network-limited for half a second, which changes
 * how OnAck adjusts the bitrate. All mutable state is guarded by _lock.
 */
using System.Diagnostics;
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Core.Streaming;

/// <summary>
/// Kontroll i shkalës së videos: vonesa e radhës (vonesa një-drejtimshe mbi minimumin)
/// + shkalla e pranuar nga pala tjetër (ack-rate).
/// </summary>
public sealed class VideoSender
{
    /// <summary>
    /// Send time in Stopwatch ticks and frame size, stored in _inFlight under the frame id.
    /// </summary>
    private readonly record struct Flight(long SentTicks, int Bytes);

    private readonly MuxConnection _mux;
    private readonly object _lock = new();
    private readonly Dictionary<uint, Flight> _inFlight = new();
    /// <summary>
    /// The last three are Stopwatch tick timestamps, not durations.
    /// </summary>
    private long _inFlightBytes, _holdUntil, _lastIncrease, _networkLimitedUntil;
    private uint _nextId = 1;

    /// <summary>
    /// Sliding windows of (tick, value) pairs, trimmed by Push: one-way delay over 10 s, acked
    /// bytes over 1 s, RTT over 10 s.
    /// </summary>
    private readonly Queue<(long, double)> _owd = new();
    private readonly Queue<(long, int)> _acked = new();
    private readonly Queue<(long, double)> _rtt = new();
    private double _queueMs;
    private int _overuseStreak;
    /// <summary>
    /// Moving average of frame size, updated on every send and used to price pending frames.
    /// </summary>
    private double _avgFrameBytes = 20_000;

    public int MinBitrate { get; set; } = 300_000;
    public int MaxBitrate { get; set; } = 20_000_000;
    public int TargetBitrate { get; private set; } = 2_000_000;
    public int TargetFps { get; set; } = 60;
    public double BaseRttMs { get; private set; } = 20;
    public double QueueDelayMs => _queueMs;
    public double ReceiveRateBps { get; private set; }
    public event Action<int>? BitrateChanged;
    public int InFlight { get { lock (_lock) return _inFlight.Count; } }

    public VideoSender(MuxConnection mux) => _mux = mux;

    /// <summary>
    /// Example: BaseRttMs 20 at 60 fps gives a 16.67 ms interval, so ceil(1.2) + 2 = 4 frames,
    /// clamped to 2..12.
    /// </summary>
    private int MaxFrames => (int)Math.Clamp(Math.Ceiling(BaseRttMs / (1000.0 / TargetFps)) + 2, 2, 12);
    /// <summary>
    /// Example: 2,000,000 bps is 250,000 B/s; times 70 ms gives 17,500, plus 2 × 20,000 gives
    /// 57,500 bytes.
    /// </summary>
    private long MaxBytes => (long)(TargetBitrate / 8.0 * (BaseRttMs + 50) / 1000) + (long)_avgFrameBytes * 2;

    /// <summary>Kufizon numrin e frame-ve dhe te bajteve ne qark.</summary>
    public bool CanSendFrame(int pending = 0)
    {
        // Pending frames are counted at the average frame size.
        lock (_lock) { ExpireLost(); var ok = _inFlight.Count + pending < MaxFrames && _inFlightBytes + pending * (long)_avgFrameBytes < MaxBytes; if (!ok) _networkLimitedUntil = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2; return ok; }
    }

    /// <summary>
    /// Nje frame harrohet e humbur pas 5 s dhe hiqet nga qarku; pergjigjet e vonuara
    /// nuk pranohen me. Pa kete, nje frame i humbur mban pergjithmone zenin e qarkut.
    /// </summary>
    private void ExpireLost()
    {
        if (_inFlight.Count == 0) return;
        var now = Stopwatch.GetTimestamp();
        // The ids are copied into a list first because the dictionary cannot be changed while it
        // is being enumerated.
        foreach (var id in _inFlight.Where(kv => Stopwatch.GetElapsedTime(kv.Value.SentTicks, now).TotalSeconds > 5).Select(kv => kv.Key).ToList())
        { _inFlightBytes -= _inFlight[id].Bytes; _inFlight.Remove(id); }
    }

    public async ValueTask SendAsync(byte[] data, bool keyFrame, int width, int height, long captureUs, CancellationToken ct = default)
    {
        uint id;
        lock (_lock) { id = _nextId++; _avgFrameBytes = _avgFrameBytes * 0.9 + data.Length * 0.1; }
        // This buffer is reused for every chunk, which works because MuxConnection.SendAsync
        // copies the payload before returning.
        var chunk = new byte[VideoChunk.HeaderSize + VideoChunk.MaxData];
        for (var off = 0; off < data.Length; off += VideoChunk.MaxData)
        {
            var n = Math.Min(VideoChunk.MaxData, data.Length - off);
            VideoChunk.WriteHeader(chunk, id, data.Length, off, keyFrame ? VideoChunk.FlagKey : (byte)0, width, height, captureUs);
            data.AsSpan(off, n).CopyTo(chunk.AsSpan(VideoChunk.HeaderSize));
            await _mux.SendAsync(Channel.Video, 0, chunk.AsSpan(0, VideoChunk.HeaderSize + n), SendPriority.Video, ct);
        }
        // The send time is taken after the last chunk is queued.
        lock (_lock) { _inFlight[id] = new Flight(Stopwatch.GetTimestamp(), data.Length); _inFlightBytes += data.Length; }
    }

    public void OnAck(uint frameId, long viewerRecvUs)
    {
        int? changed = null;
        lock (_lock)
        {
            // Acks that are unknown, repeated or already expired are ignored.
            if (!_inFlight.Remove(frameId, out var f)) return;
            _inFlightBytes -= f.Bytes;

            var now = Stopwatch.GetTimestamp();
            var sentUs = f.SentTicks * 1e6 / Stopwatch.Frequency;
            if (!double.IsNaN(_mux.RttMs)) { Push(_rtt, (now, _mux.RttMs), now, 10); }
            // Stays 20 until the mux reports an RTT, and never drops below 1 ms.
            if (_rtt.Count > 0) BaseRttMs = Math.Max(1, _rtt.Min(r => r.Item2));

            // vonesa nje-drejtimshe mbi minimumin e 10 s te fundit
            var owd = (viewerRecvUs - sentUs) / 1000.0;
            Push(_owd, (now, owd), now, 10);
            // Subtracting the window minimum cancels any constant clock offset between sender and
            // viewer. Example: owd 35 with a minimum of 30 gives 5, and _queueMs moves from 0 to
            // 1.5.
            var queue = Math.Max(0, owd - _owd.Min(o => o.Item2));
            _queueMs = _queueMs * 0.7 + queue * 0.3;

            Push(_acked, (now, f.Bytes), now, 1);
            // If there is a single sample, the divisor is 1 s; otherwise it is the age of the
            // oldest sample, but at least 0.25 s. Example: 100,000 bytes over 0.5 s gives 1.6
            // Mbps.
            var span = Math.Max(0.25, _acked.Count > 1 ? Stopwatch.GetElapsedTime(_acked.Peek().Item1, now).TotalSeconds : 1);
            ReceiveRateBps = _acked.Sum(a => (double)a.Item2) * 8.0 / span;

            var limited = now < _networkLimitedUntil;
            // Example: BaseRttMs 20 gives 12 ms; a decrease needs two consecutive acks above 12,
            // and an increase needs a value below 6.
            var overThreshold = 10 + 0.1 * BaseRttMs;
            if (_queueMs > overThreshold) _overuseStreak++; else _overuseStreak = 0;

            if (_overuseStreak >= 2 && now > _holdUntil)
            {
                // Example: from 2,000,000 the cap is 1,700,000; if limited with a 1,500,000
                // receive rate, it is 1,350,000. The cap never falls below half the current target
                // (1,000,000).
                var cap = limited && ReceiveRateBps > 0 ? Math.Min(TargetBitrate * 0.85, ReceiveRateBps * 0.9) : TargetBitrate * 0.85;
                cap = Math.Max(cap, TargetBitrate * 0.5);
                changed = Set(cap);
                // After a cut, changes wait at least 0.5 s, or RTT + 200 ms if that is longer.
                _holdUntil = now + (long)(Stopwatch.Frequency * Math.Max(0.5, (BaseRttMs + 200) / 1000));
                _lastIncrease = now;
                _overuseStreak = 0;
            }
            else if (_queueMs < overThreshold * 0.5 && now > _holdUntil)
            {
                // Increases are spaced at least 200 ms, or two RTTs if that is longer.
                if (Stopwatch.GetElapsedTime(_lastIncrease, now).TotalMilliseconds > Math.Max(200, BaseRttMs * 2))
                {
                    // If limited, the target grows 8%. Otherwise growth is also capped at twice
                    // the receive rate, or at least 4 × MinBitrate; a cap below the current target
                    // causes no change.
                    var next = limited ? TargetBitrate * 1.08
                                       : Math.Min(TargetBitrate * 1.08, Math.Max(ReceiveRateBps * 2, MinBitrate * 4));
                    if (next > TargetBitrate) changed = Set(next);
                    _lastIncrease = now;
                }
            }
        }
        // Raised after the lock is released, so handlers run without holding it.
        if (changed is { } v) BitrateChanged?.Invoke(v);
    }

    private int? Set(double bps)
    {
        var clamped = (int)Math.Clamp(bps, MinBitrate, MaxBitrate);
        // Steps under 20,000 bps are dropped, and the method returns null so no event fires.
        if (Math.Abs(clamped - TargetBitrate) < 20_000) return null;
        TargetBitrate = clamped;
        return clamped;
    }

    private static void Push<T>(Queue<(long, T)> q, (long, T) item, long now, double seconds)
    {
        q.Enqueue(item);
        while (q.Count > 1 && Stopwatch.GetElapsedTime(q.Peek().Item1, now).TotalSeconds > seconds) q.Dequeue();
    }

    /// <summary>
    /// Clears the flight accounting and the delay and rate windows; TargetBitrate keeps its current
    /// value.
    /// </summary>
    public void Reset() { lock (_lock) { _inFlight.Clear(); _inFlightBytes = 0; _owd.Clear(); _acked.Clear(); _queueMs = 0; } }
}
