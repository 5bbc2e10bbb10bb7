using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Lanvodex;

/// <summary>
/// A read-only, endless stream the recognizer or a speech player pulls from; pushed chunks are
/// queued and <see cref="Read"/> blocks until data arrives or the stream is
/// completed.
/// </summary>
internal sealed class BlockingPcmStream : Stream
{
    private readonly object _lock = new();
    private readonly Queue<byte[]> _chunks = new();
    private readonly ManualResetEventSlim _dataAvail = new(false);

    private byte[]? _current;
    private int _pos;
    private long _read;
    private bool _completed;

    public void WriteChunk(byte[] data, int count)
    {
        if (count <= 0)
        {
            return;
        }

        // Copied so the caller may reuse its buffer as soon as the call returns.
        var copy = new byte[count];
        Array.Copy(data, copy, count);
        lock (_lock)
        {
            // After Complete, chunks are dropped.
            if (_completed)
            {
                return;
            }

            _chunks.Enqueue(copy);
            _dataAvail.Set();
        }
    }

    public void Complete()
    {
        lock (_lock)
        {
            _completed = true;
            _dataAvail.Set();
        }
    }

    /// <summary>
    /// Blocks until count bytes are copied. It returns fewer only once completed, and 0 when
    /// completed and drained.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        int total = 0;
        while (total < count)
        {
            lock (_lock)
            {
                if (_current is not null && _pos < _current.Length)
                {
                    int n = Math.Min(count - total, _current.Length - _pos);
                    Array.Copy(_current, _pos, buffer, offset + total, n);
                    _pos += n;
                    _read += n;
                    total += n;
                    if (_pos >= _current.Length)
                    {
                        // Cleared when used up so the next pass dequeues the following chunk.
                        _current = null;
                    }

                    continue;
                }

                if (_chunks.Count > 0)
                {
                    _current = _chunks.Dequeue();
                    _pos = 0;
                    continue;
                }

                if (_completed)
                {
                    return total;
                }

                // Reset happens under the lock and Wait outside it. A chunk written in between
                // sets the event again, so the wakeup is not lost. A Dispose in between has
                // completed the stream, so the next pass returns what was read.
                _dataAvail.Reset();
            }

            try { _dataAvail.Wait(); } catch (ObjectDisposedException) { }
        }

        return total;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => -1L;

    public override long Position
    {
        get
        {
            lock (_lock)
            {
                // Bytes handed to the reader so far. Seek only reports this and never moves.
                return _read;
            }
        }
        set { }
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => Position;

    public override void SetLength(long value)
    {
    }

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Complete();
            _dataAvail.Dispose();
        }

        base.Dispose(disposing);
    }
}
