namespace Lanvodex;

/// <summary>
/// Byte-offset ring buffer of PCM audio. Offsets are monotonically increasing
/// "tape positions" — the absolute stream offset since writing began, not an
/// index into the underlying array — so a reader can remember a position and
/// later ask for everything written since then.
///
/// The tape keeps the last <c>capacityBytes</c> of audio and nothing ever
/// consumes it: the writer advances the head, and older bytes fall off the
/// left edge.
/// </summary>
public sealed class PcmRingBuffer
{
    /// <summary>
    /// Physical storage for the tape. Offset n lives at index n % length, so a capacity of 0 makes
    /// every write or wrapped read divide by zero.
    /// </summary>
    private readonly byte[] _buf;
    private long _written;                 // total bytes ever written; the head offset
    private readonly object _lock = new();

    public PcmRingBuffer(int capacityBytes) => _buf = new byte[capacityBytes];

    /// <summary>Current head offset — the total number of bytes ever written
    /// (the next byte written will be at this offset).</summary>
    public long Position { get { lock (_lock) return _written; } }

    /// <summary>Append a chunk. Old bytes simply fall off the left edge as the
    /// head laps the tape; readers whose cursor is older than the head clamp to
    /// whatever the tape still holds.</summary>
    public void Write(byte[] data)
    {
        lock (_lock)
        {
            foreach (var b in data)
            {
                // Once the head passes capacity this overwrites the oldest byte. With capacity
                // 1000, offset 1500 lands on index 500 and replaces offset 500.
                _buf[_written % _buf.Length] = b;
                _written++;
            }
        }
    }

    /// <summary>Bytes in the half-open range [from, head), where from is clamped
    /// to the oldest byte the tape still holds and to the head. Returns the raw
    /// PCM the tape still holds for that range.</summary>
    public byte[] ReadFrom(long from)
    {
        lock (_lock)
        {
            // Oldest offset still held. With 1000 bytes capacity and 2500 written, only [1500,
            // 2500) can be returned.
            var logicalStart = Math.Max(0, _written - _buf.Length);
            // A cursor older than the tape yields only the surviving bytes, and a cursor beyond
            // the head yields an empty array.
            var start = Math.Clamp(from, logicalStart, _written);
            var available = _written - start;
            var data = new byte[available];
            for (long i = start; i < _written; i++)
                data[i - start] = _buf[i % _buf.Length];
            return data;
        }
    }
}
