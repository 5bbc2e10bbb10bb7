using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lanvodex;

/// <summary>
/// Process-wide player state: only one open device handle is tracked at a time, so a second
/// concurrent Play or PlayStreaming overwrites the handle that Stop, SetMuted and SetVolume act on.
/// </summary>
public static class WavPlayer
{
    private const int WAVE_MAPPER = -1;
    private const int CALLBACK_NULL = 0;
    private const uint WHDR_DONE = 0x01;
    /// <summary>
    /// Packed waveOutSetVolume value for silence on both channels.
    /// </summary>
    private const uint VolumeMuted = 0;

    /// <summary>
    /// Set by PlayStreaming for the duration of one stream; Stop cancels it to end the read loop
    /// and skip the drain wait.
    /// </summary>
    private static CancellationTokenSource? _streamingCts;
    /// <summary>
    /// The open waveOut handle while Play or PlayStreaming runs, zero otherwise; volume and mute
    /// changes only reach the device while it is set.
    /// </summary>
    private static IntPtr _activeHandle = IntPtr.Zero;
    private static double _volume = 1.0;

    /// <summary>
    /// Software gain at the top of the volume range: a level of 1.0 maps to this multiplier,
    /// 0.5 to unity gain.
    /// </summary>
    private const double MaxGainMultiplier = 2.0;

    /// <summary>
    /// PlayStreaming jitter buffering: PCM is accumulated up to JitterBufferBytes before the
    /// first queue write and, after any underrun, up to RebufferBytes before resuming, so
    /// jitter between incoming chunks doesn't surface as gaps.
    /// </summary>
    private const int JitterBufferBytes = 48000;
    /// <summary>
    /// At 16-bit mono 24 kHz, 48000 bytes is about one second of audio and 16000 about a third of a
    /// second; the actual duration depends on the format passed in.
    /// </summary>
    private const int RebufferBytes = 16000;

    /// <summary>
    /// Read size for the PlayStreaming loop.
    /// </summary>
    private const int ReadChunkSize = 8192;

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public IntPtr lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public IntPtr dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public IntPtr lpNext;
        public IntPtr reserved;
    }

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID,
        ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(IntPtr hWaveOut,
        ref WAVEHDR lpHdr, int uSize);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(IntPtr hWaveOut,
        ref WAVEHDR lpHdr, int uSize);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(IntPtr hWaveOut,
        ref WAVEHDR lpHdr, int uSize);

    // Pointer-based variants for PlayStreaming, whose headers live in unmanaged memory so
    // winmm can keep updating them after the call returns.
    [DllImport("winmm.dll", EntryPoint = "waveOutPrepareHeader")]
    private static extern int waveOutPrepareHeaderPtr(IntPtr hWaveOut,
        IntPtr lpHdr, int uSize);

    [DllImport("winmm.dll", EntryPoint = "waveOutWrite")]
    private static extern int waveOutWritePtr(IntPtr hWaveOut,
        IntPtr lpHdr, int uSize);

    [DllImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader")]
    private static extern int waveOutUnprepareHeaderPtr(IntPtr hWaveOut,
        IntPtr lpHdr, int uSize);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(IntPtr hWaveOut);

    [DllImport("winmm.dll")]
    private static extern int waveOutSetVolume(IntPtr hWaveOut, uint dwVolume);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(IntPtr hWaveOut);

    public static string? LastError { get; private set; }

    public static long LastStreamingBytesReceived { get; private set; }

    public static string? LastStreamingEndReason { get; private set; }

    public static int LastStreamingMaxGapMs { get; private set; }

    public static bool IsMuted { get; private set; }

    /// <summary>
    /// Mutes or unmutes playback; an open player picks up the change immediately.
    /// </summary>
    public static void SetMuted(bool muted)
    {
        IsMuted = muted;
        if (_activeHandle != IntPtr.Zero)
            waveOutSetVolume(_activeHandle, muted ? VolumeMuted : PackVolume(_volume));
    }

    /// <summary>
    /// Sets the volume level (clamped to 0..1); an open, unmuted player picks up the change immediately.
    /// </summary>
    public static void SetVolume(double level)
    {
        _volume = Math.Clamp(level, 0.0, 1.0);
        if (_activeHandle != IntPtr.Zero && !IsMuted)
            waveOutSetVolume(_activeHandle, PackVolume(_volume));
    }

    /// <summary>
    /// Cancels streaming playback and resets the open player, ending any blocking Play call.
    /// </summary>
    public static void Stop()
    {
        _streamingCts?.Cancel();
        if (_activeHandle != IntPtr.Zero)
            waveOutReset(_activeHandle);
    }

    /// <summary>
    /// Plays a complete in-memory WAV waveform to the named output device and blocks until
    /// playback finishes, or until Stop() is called. Stop() is the only way to cancel, since
    /// playback is blocking.
    /// </summary>
    public static void Play(byte[] wavBytes, string outputDeviceName)
    {
        LastError = null;
        IntPtr hWaveOut = IntPtr.Zero;
        IntPtr dataPtr = IntPtr.Zero;

        try
        {
            // pcmLength can exceed the declared data size only when that size is non-positive or
            // overruns the array, in which case it is cut to what is actually present.
            if (!TryParseWav(wavBytes, out var format, out int pcmOffset, out int pcmLength))
            {
                LastError = "Unrecognized WAV data (missing fmt/data chunk)";
                return;
            }

            int deviceIndex = ResolveDeviceIndex(outputDeviceName);
            // CALLBACK_NULL means no completion notification, which is why completion is detected
            // by polling WHDR_DONE below.
            int openResult = waveOutOpen(out hWaveOut, deviceIndex, ref format, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
            if (openResult != 0)
            {
                LastError = $"waveOutOpen failed (winmm error {openResult})";
                return;
            }
            // Published before any buffer is written so Stop() can reset the device and release
            // the polling loop.
            _activeHandle = hWaveOut;
            waveOutSetVolume(hWaveOut, IsMuted ? VolumeMuted : PackVolume(_volume));

            // Own copy of the PCM run: volume scaling mutates what gets handed to
            // waveOutWrite, and the caller's bytes must stay untouched.
            byte[] data = new byte[pcmLength];
            Array.Copy(wavBytes, pcmOffset, data, 0, pcmLength);
            // Gain above unity is baked into the samples, while PackVolume caps the device volume
            // at full; together they give the 0..2x range. The gain is read once, so volume
            // changes during playback only affect the device volume part.
            ApplyGain(data, EffectiveGain(_volume), format.wBitsPerSample);

            dataPtr = Marshal.AllocHGlobal(pcmLength);
            Marshal.Copy(data, 0, dataPtr, pcmLength);

            var header = new WAVEHDR
            {
                lpData = dataPtr,
                dwBufferLength = (uint)pcmLength
            };

            int headerSize = Marshal.SizeOf<WAVEHDR>();
            // Preparation must come before the write, and the header must be unprepared before its
            // memory is freed in the finally block.
            waveOutPrepareHeader(hWaveOut, ref header, headerSize);
            waveOutWrite(hWaveOut, ref header, headerSize);

            // winmm plays the buffer asynchronously; poll until it is done (Stop() resets the
            // device, which also marks it done).
            while ((header.dwFlags & WHDR_DONE) == 0)
                Thread.Sleep(20);

            waveOutUnprepareHeader(hWaveOut, ref header, headerSize);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            // Cleared before closing so a concurrent Stop or SetVolume stops using this handle
            // once it is closed.
            _activeHandle = IntPtr.Zero;
            if (hWaveOut != IntPtr.Zero)
                waveOutClose(hWaveOut);
            if (dataPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(dataPtr);
        }
    }

    /// <summary>
    /// Streams raw little-endian PCM from <paramref name="pcmStream"/> to the named output
    /// device as the bytes arrive, queueing buffers with the driver as they fill instead of
    /// waiting for the entire utterance. Callers must pass the sample rate, channel count and
    /// bit depth the producer actually emits. Blocks until the stream ends (a zero-byte read)
    /// or <see cref="Stop"/> is called. PCM is buffered before the first queue write (and
    /// again after a stall) so generation jitter between chunks doesn't surface as gaps.
    /// </summary>
    public static void PlayStreaming(Stream pcmStream, int sampleRate, int channels, int bitsPerSample, string outputDeviceName)
    {
        LastError = null;

        CancellationTokenSource cts = new CancellationTokenSource();
        // Stored so Stop() can cancel; the finally block only clears it if no newer stream has
        // replaced it.
        _streamingCts = cts;

        IntPtr hWaveOut = IntPtr.Zero;
        var pending = new List<(IntPtr headerPtr, IntPtr dataPtr)>();
        int headerSize = Marshal.SizeOf<WAVEHDR>();
        long pendingBytes = 0;

        try
        {
            var format = new WAVEFORMATEX
            {
                wFormatTag = 1, // WAVE_FORMAT_PCM
                nChannels = (ushort)channels,
                nSamplesPerSec = (uint)sampleRate,
                wBitsPerSample = (ushort)bitsPerSample,
                nBlockAlign = (ushort)(channels * bitsPerSample / 8),
                nAvgBytesPerSec = (uint)(sampleRate * channels * bitsPerSample / 8),
                cbSize = 0
            };

            int deviceIndex = ResolveDeviceIndex(outputDeviceName);
            int openResult = waveOutOpen(out hWaveOut, deviceIndex, ref format, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
            if (openResult != 0)
            {
                LastError = $"waveOutOpen failed (winmm error {openResult})";
                return;
            }
            _activeHandle = hWaveOut;
            waveOutSetVolume(hWaveOut, IsMuted ? VolumeMuted : PackVolume(_volume));

            // Bytes per whole frame across all channels; used to keep every
            // queued buffer frame-aligned.
            int bytesPerFrame = channels * bitsPerSample / 8;

            // Reads can end in the middle of a frame. Writing that partial frame would shift
            // every later sample, so hold the partial tail back and prepend it to the next read.
            byte[] carry = Array.Empty<byte>();

            byte[] readBuffer = new byte[ReadChunkSize];
            // A zero-byte read ends the stream.
            var jitterBuffer = new List<byte>(JitterBufferBytes);
            bool playingStarted = false;
            int currentTarget = JitterBufferBytes;
            long rebufferStartTimestamp = 0;

            LastStreamingBytesReceived = 0;
            LastStreamingEndReason = null;
            LastStreamingMaxGapMs = 0;
            int bytesRead;
            // Cancellation is only noticed between reads, so a blocked Read delays Stop until the
            // stream yields data or ends.
            while (!cts.IsCancellationRequested && (bytesRead = pcmStream.Read(readBuffer, 0, readBuffer.Length)) > 0)
            {
                LastStreamingBytesReceived += bytesRead;
                byte[] fresh = new byte[bytesRead];
                Array.Copy(readBuffer, fresh, bytesRead);
                fresh = RebatchToFrames(fresh, ref carry, bytesPerFrame);
                // A read smaller than one frame leaves everything in carry and queues nothing.
                if (fresh.Length == 0) continue;

                if (!playingStarted)
                {
                    jitterBuffer.AddRange(fresh);
                    // The first fill waits for JitterBufferBytes; after an underrun, currentTarget
                    // drops to RebufferBytes so resumption is quicker.
                    if (jitterBuffer.Count >= currentTarget)
                    {
                        QueueBuffer(jitterBuffer.ToArray(), bitsPerSample, ref hWaveOut, ref pending, ref pendingBytes);
                        jitterBuffer.Clear();
                        playingStarted = true;
                        if (rebufferStartTimestamp != 0)
                        {
                            // Records the longest stall, from the moment the queue drained until
                            // playback resumed, for diagnostics.
                            int gapMs = (int)System.Diagnostics.Stopwatch.GetElapsedTime(rebufferStartTimestamp).TotalMilliseconds;
                            if (gapMs > LastStreamingMaxGapMs) LastStreamingMaxGapMs = gapMs;
                            rebufferStartTimestamp = 0;
                        }
                    }
                }
                else
                {
                    QueueBuffer(fresh, bitsPerSample, ref hWaveOut, ref pending, ref pendingBytes);
                }

                // Reaping only happens after a read, so pendingBytes reflects buffers winmm
                // finished while this thread waited on Read.
                CollectCompleted(ref hWaveOut, ref pending, ref pendingBytes);

                // A queue holding no more than the chunk just queued ran dry while Read waited: the
                // producer fell behind, so rebuffer before resuming.
                if (playingStarted && pendingBytes <= fresh.Length)
                {
                    playingStarted = false;
                    currentTarget = RebufferBytes;
                    if (rebufferStartTimestamp == 0) rebufferStartTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }
            // Only the catch block sets an end reason earlier, so this branch covers normal exits.
            if (LastStreamingEndReason == null)
                LastStreamingEndReason = cts.IsCancellationRequested
                    ? "cancelled"
                    : "stream ended (0-byte read, natural EOF)";

            // Anything still in the jitter buffer at end of stream plays as part of the drain below.
            if (!playingStarted && jitterBuffer.Count > 0 && !cts.IsCancellationRequested)
                QueueBuffer(jitterBuffer.ToArray(), bitsPerSample, ref hWaveOut, ref pending, ref pendingBytes);

            // Drain the audio still queued for playback: poll until winmm has finished with
            // every buffer handed to it, reaping finished headers as we go.
            while (!cts.IsCancellationRequested && pending.Count > 0)
            {
                Thread.Sleep(20);
                CollectCompleted(ref hWaveOut, ref pending, ref pendingBytes);
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            LastStreamingEndReason = "exception: " + ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            _activeHandle = IntPtr.Zero;
            if (hWaveOut != IntPtr.Zero)
            {
                // Reset returns every queued buffer to the application marked done, so unpreparing
                // and freeing the remaining headers below is valid even after cancellation or an
                // exception.
                waveOutReset(hWaveOut);
                foreach (var (headerPtr, dataPtr) in pending)
                {
                    waveOutUnprepareHeaderPtr(hWaveOut, headerPtr, headerSize);
                    Marshal.FreeHGlobal(dataPtr);
                    Marshal.FreeHGlobal(headerPtr);
                }
                waveOutClose(hWaveOut);
            }
            if (ReferenceEquals(_streamingCts, cts))
                _streamingCts = null;
        }
    }

    /// <summary>
    /// Multiplies the PCM by <paramref name="gain"/>, clamped to int16 range. Gains at or below
    /// unity, and samples that are not 16-bit, return without touching a byte; the device volume
    /// handles attenuation.
    /// </summary>
    private static void ApplyGain(byte[] pcm, double gain, int bitsPerSample)
    {
        // Treats the data as 16-bit little-endian samples; a trailing odd byte is left as it is.
        if (gain <= 1.0 || bitsPerSample != 16) return;
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            short s = (short)(pcm[i] | (pcm[i + 1] << 8));
            // Example: a sample of 20000 at gain 1.5 gives 30000; at gain 2.0 it gives 40000,
            // which is clamped to 32767.
            int scaled = (int)(s * gain);
            s = (short)Math.Clamp(scaled, short.MinValue, short.MaxValue);
            pcm[i] = (byte)(s & 0xFF);
            pcm[i + 1] = (byte)((s >> 8) & 0xFF);
        }
    }

    /// <summary>Volume as 0–65535; a packed pair sets left and right channels identically.</summary>
    private static uint PackVolume(double level)
    {
        // Example: level 0.25 gives gain 0.5, so 32767 per channel; any level of 0.5 or more gives
        // 65535, full device volume.
        uint channelVolume = (uint)(Math.Min(EffectiveGain(level), 1.0) * 0xFFFF);
        return (channelVolume << 16) | channelVolume;
    }

    /// <summary>
    /// The gain to actually apply: the top level maps to
    /// <see cref="MaxGainMultiplier"/>, 50% to unity, 0% still silent.
    /// </summary>
    private static double EffectiveGain(double level) => Math.Clamp(level, 0.0, 1.0) * MaxGainMultiplier;

    /// <summary>
    /// Removes pending headers whose buffers winmm has finished with from the queue, freeing their
    /// native allocations — both the per-buffer data copy and its header block. Each buffer stays
    /// queued until winmm marks it done, since winmm reads it after waveOutWrite returns.
    /// </summary>
    private static void CollectCompleted(ref IntPtr hWaveOut, ref List<(IntPtr headerPtr, IntPtr dataPtr)> pending, ref long pendingBytes)
    {
        int headerSize = Marshal.SizeOf<WAVEHDR>();
        // Iterates backwards so RemoveAt does not shift entries that have not yet been visited.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var (headerPtr, dataPtr) = pending[i];
            // Reads a fresh copy from unmanaged memory because winmm sets WHDR_DONE there
            // asynchronously.
            var header = Marshal.PtrToStructure<WAVEHDR>(headerPtr);
            if ((header.dwFlags & WHDR_DONE) == 0) continue;

            waveOutUnprepareHeaderPtr(hWaveOut, headerPtr, headerSize);
            Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(headerPtr);
            pending.RemoveAt(i);
            pendingBytes -= header.dwBufferLength;
        }
    }

    /// <summary>
    /// Copies <paramref name="data"/> into unmanaged memory, prepares/writes its header block, and
    /// records it for <see cref="CollectCompleted"/> to reap when playback finishes — winmm keeps
    /// reading the buffer after waveOutWrite returns, so the copy must outlive the call.
    /// </summary>
    private static void QueueBuffer(byte[] data, int bitsPerSample, ref IntPtr hWaveOut, ref List<(IntPtr headerPtr, IntPtr dataPtr)> pending, ref long pendingBytes)
    {
        // Mutates the caller's array in place; the callers here pass buffers that are not reused
        // afterwards.
        ApplyGain(data, EffectiveGain(_volume), bitsPerSample);
        IntPtr dataPtr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, dataPtr, data.Length);

        var header = new WAVEHDR { lpData = dataPtr, dwBufferLength = (uint)data.Length };
        int headerSize = Marshal.SizeOf<WAVEHDR>();
        IntPtr headerPtr = Marshal.AllocHGlobal(headerSize);
        Marshal.StructureToPtr(header, headerPtr, false);

        waveOutPrepareHeaderPtr(hWaveOut, headerPtr, headerSize);
        waveOutWritePtr(hWaveOut, headerPtr, headerSize);
        // The allocations stay here until CollectCompleted or PlayStreaming's finally block frees
        // them; freeing them earlier would leave winmm reading freed memory.
        pending.Add((headerPtr, dataPtr));
        pendingBytes += data.Length;
    }

    /// <summary>
    /// Frame-aligns <paramref name="incoming"/> against the partial tail left by the previous read,
    /// returning only whole-frame bytes and updating the stored tail. A read that is already
    /// frame-aligned with an empty tail passes through untouched rather than being copied.
    /// </summary>
    private static byte[] RebatchToFrames(byte[] incoming, ref byte[] carry, int bytesPerFrame)
    {
        if (carry.Length == 0 && incoming.Length % bytesPerFrame == 0)
            return incoming;

        byte[] combined = new byte[carry.Length + incoming.Length];
        Array.Copy(carry, combined, carry.Length);
        Array.Copy(incoming, 0, combined, carry.Length, incoming.Length);

        // Example: 4-byte frames, 1 carried byte and 8190 new bytes combine to 8191, so 8188 are
        // returned and 3 carried forward.
        int aligned = combined.Length - (combined.Length % bytesPerFrame);
        carry = combined[aligned..];
        return aligned == combined.Length ? combined : combined[..aligned];
    }

    private static int ResolveDeviceIndex(string? outputDeviceName)
    {
        string? device = outputDeviceName;
        // An empty name, or one that matches no output, falls back to the system default mapper.
        if (string.IsNullOrEmpty(device)) return WAVE_MAPPER;

        var outputs = AudioDevices.GetOutputDeviceNames();
        for (int i = 0; i < outputs.Count; i++)
        {
            // Relies on GetOutputDeviceNames listing the devices in winmm device-ID order, since
            // the list index is used as the device ID.
            if (outputs[i] == device)
                return i;
        }
        return WAVE_MAPPER;
    }

    /// <summary>
    /// Locates the "fmt " and "data" chunks of a RIFF/WAVE file, ignoring any other
    /// chunks (e.g. "LIST"/"INFO") that real-world encoders often emit between them.
    /// </summary>
    private static bool TryParseWav(byte[] wav, out WAVEFORMATEX format, out int pcmOffset, out int pcmLength)
    {
        format = default;
        pcmOffset = 0;
        pcmLength = 0;

        if (wav.Length < 12) return false;
        if (wav[0] != 'R' || wav[1] != 'I' || wav[2] != 'F' || wav[3] != 'F') return false;
        if (wav[8] != 'W' || wav[9] != 'A' || wav[10] != 'V' || wav[11] != 'E') return false;

        int offset = 12;
        bool hasFmt = false, hasData = false;

        while (offset + 8 <= wav.Length)
        {
            string chunkId = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
            int chunkSize = BitConverter.ToInt32(wav, offset + 4);
            int chunkDataOffset = offset + 8;

            // Only the 16-byte PCM core is read; any extension bytes are skipped and cbSize is
            // forced to 0.
            if (chunkId == "fmt " && chunkDataOffset + 16 <= wav.Length)
            {
                format.wFormatTag = BitConverter.ToUInt16(wav, chunkDataOffset);
                format.nChannels = BitConverter.ToUInt16(wav, chunkDataOffset + 2);
                format.nSamplesPerSec = BitConverter.ToUInt32(wav, chunkDataOffset + 4);
                format.nAvgBytesPerSec = BitConverter.ToUInt32(wav, chunkDataOffset + 8);
                format.nBlockAlign = BitConverter.ToUInt16(wav, chunkDataOffset + 12);
                format.wBitsPerSample = BitConverter.ToUInt16(wav, chunkDataOffset + 14);
                format.cbSize = 0;
                hasFmt = true;
            }
            else if (chunkId == "data")
            {
                int available = wav.Length - chunkDataOffset;
                pcmOffset = chunkDataOffset;
                // A size of zero, a negative size or an oversized size, as streaming encoders
                // write for unknown lengths, falls back to all the remaining bytes.
                pcmLength = (chunkSize <= 0 || chunkSize > available) ? available : chunkSize;
                hasData = true;
                break;
            }

            // A negative or huge chunkSize here can move offset backwards or overflow it; the loop
            // only stops while offset plus 8 fits in the array.
            offset = chunkDataOffset + chunkSize + (chunkSize % 2); // RIFF chunks are word-aligned
            if (hasFmt && hasData) break;
        }

        return hasFmt && hasData;
    }
}
