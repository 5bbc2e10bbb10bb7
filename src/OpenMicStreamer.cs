using System.Runtime.InteropServices;

namespace Lanvodex;

/// <summary>
/// Captures the microphone by keeping winmm's wave-in device open for the whole
/// session and rotating a fixed set of queued buffers through it.
/// </summary>
public class OpenMicStreamer
{
    private const int WAVE_MAPPER = -1;
    private const ushort WAVE_FORMAT_PCM = 1;
    private const int SampleRate = 16000, BitsPerSample = 16, Channels = 1;
    private const int ChunkMs = 80;
    // 80 ms of 16 kHz mono PCM16.
    private const int BufferBytes = SampleRate * (BitsPerSample / 8) * ChunkMs / 1000; // 2560
    private const int BufferCount = 6;
    private const uint WHDR_DONE = 0x00000001;
    /// <summary>
    /// Fixed boost applied to every captured sample, clipped to the PCM16 range.
    /// </summary>
    public const float Gain = 6f;

    // WAVEFORMATEX as winmm expects it.
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    // WAVEHDR as passed to waveInPrepareHeader/AddBuffer/UnprepareHeader;
    // dwFlags carries WHDR_DONE once winmm has filled the buffer.
    private struct WAVEHDR
    {
        public nint lpData;
        public uint dwBufferLength, dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags, dwLoops;
        public nint lpNext, reserved;
    }

    [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
    private static extern int waveInOpen(out nint hWaveIn, int uDeviceID, ref WAVEFORMATEX lpFormat, nint dwCallback, nint dwInstance, int dwFlags);
    [DllImport("winmm.dll", EntryPoint = "waveInStart")]
    private static extern int waveInStart(nint hWaveIn);
    [DllImport("winmm.dll", EntryPoint = "waveInStop")]
    private static extern int waveInStop(nint hWaveIn);
    [DllImport("winmm.dll", EntryPoint = "waveInReset")]
    private static extern int waveInReset(nint hWaveIn);
    [DllImport("winmm.dll", EntryPoint = "waveInClose")]
    private static extern int waveInClose(nint hWaveIn);
    [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
    private static extern int waveInPrepareHeaderPtr(nint hWaveIn, nint lpHdr, int uSize);
    [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
    private static extern int waveInAddBufferPtr(nint hWaveIn, nint lpHdr, int uSize);
    [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
    private static extern int waveInUnprepareHeaderPtr(nint hWaveIn, nint lpHdr, int uSize);

    private CancellationTokenSource? _cts;

    public bool IsCapturing => _cts != null;
    public string? LastError { get; private set; }

    /// <summary>
    /// Open the input device and stream continuously until stopped. onChunk
    /// receives ~80 ms of 16 kHz mono PCM16, gained when applyGain is set.
    /// </summary>
    public void Start(string? inputDeviceName, Action<byte[]> onChunk, Action<string>? onError = null, bool applyGain = true)
    {
        if (_cts != null) return;
        LastError = null;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => PumpLoop(cts, inputDeviceName, onChunk, onError, applyGain));
    }

    public void Stop() => _cts?.Cancel();

    private void PumpLoop(CancellationTokenSource cts, string? inputDeviceName, Action<byte[]> onChunk, Action<string>? onError, bool applyGain)
    {
        nint hWaveIn = IntPtr.Zero;
        var buffers = new List<(nint headerPtr, nint dataPtr)>();
        int headerSize = Marshal.SizeOf<WAVEHDR>();

        void QueueBuffer(nint existingBufferPtr)
        {
            // On the first round this allocates fresh memory. On later rounds it reuses a filled
            // buffer's data block, so each slot keeps one 2560-byte block for the whole session.
            var data = existingBufferPtr != IntPtr.Zero ? existingBufferPtr : Marshal.AllocHGlobal(BufferBytes);
            var hdr = new WAVEHDR { lpData = data, dwBufferLength = (uint)BufferBytes };
            // A new header is allocated on every queue because the old one was freed after
            // unprepare. The winmm calls need the header to stay at a fixed unmanaged address
            // while the device owns it.
            var hdrPtr = Marshal.AllocHGlobal(headerSize);
            Marshal.StructureToPtr(hdr, hdrPtr, false);
            waveInPrepareHeaderPtr(hWaveIn, hdrPtr, headerSize);
            waveInAddBufferPtr(hWaveIn, hdrPtr, headerSize);
            buffers.Add((hdrPtr, data));
        }

        try
        {
            var format = new WAVEFORMATEX
            {
                wFormatTag = WAVE_FORMAT_PCM,
                nChannels = Channels,
                nSamplesPerSec = (uint)SampleRate,
                wBitsPerSample = BitsPerSample,
                nBlockAlign = (ushort)(Channels * BitsPerSample / 8),
                nAvgBytesPerSec = (uint)(SampleRate * Channels * BitsPerSample / 8),
                cbSize = 0,
            };
            // uDeviceID = -1 => WAVE_MAPPER (default); otherwise the position of
            // the named device in the input device list.
            int deviceId = ResolveDeviceIndex(inputDeviceName);
            // The null callback and zero flags mean winmm sends no notifications. Completion is
            // found by polling WHDR_DONE in the loop below.
            int err = waveInOpen(out hWaveIn, deviceId, ref format, IntPtr.Zero, IntPtr.Zero, 0);
            // On failure no buffers were queued, so the finally block only clears _cts, and Start
            // can be called again.
            if (err != 0) { LastError = $"waveInOpen failed (winmm error {err})"; onError?.Invoke(LastError); return; }

            // Six 80 ms buffers give the device about 480 ms of queued capacity between polls.
            for (int i = 0; i < BufferCount; i++) QueueBuffer(IntPtr.Zero);
            waveInStart(hWaveIn);

            while (!cts.IsCancellationRequested)
            {
                // The loop walks backwards because RemoveAt(i) and the re-queue's Add change the
                // list during iteration. A re-queued buffer is appended past i and is not seen
                // again in this pass.
                for (int i = buffers.Count - 1; i >= 0; i--)
                {
                    var (headerPtr, dataPtr) = buffers[i];
                    var hdr = Marshal.PtrToStructure<WAVEHDR>(headerPtr);
                    if ((hdr.dwFlags & WHDR_DONE) == 0) continue; // still filling

                    // The chunk length follows dwBytesRecorded. A partly filled buffer, which can
                    // come back after stop, gives a short chunk, and an empty one gives a
                    // zero-length array that is still passed to onChunk.
                    var raw = new byte[(int)hdr.dwBytesRecorded];
                    if (hdr.dwBytesRecorded > 0)
                    {
                        Marshal.Copy(hdr.lpData, raw, 0, (int)hdr.dwBytesRecorded);
                        if (applyGain) ApplyGain(raw);
                    }
                    // The header must be unprepared and freed before its data block is queued
                    // again under a new header.
                    waveInUnprepareHeaderPtr(hWaveIn, headerPtr, headerSize);
                    Marshal.FreeHGlobal(headerPtr);
                    buffers.RemoveAt(i);

                    // onChunk runs on the capture thread. If it throws, this buffer's data block is
                    // freed here, the catch reports the error, and finally frees the buffers still queued.
                    try { onChunk(raw); } catch { Marshal.FreeHGlobal(dataPtr); throw; }
                    // After cancellation a buffer is not handed back to the device, so its data
                    // block must be freed here. It is no longer in the list, so finally will not
                    // free it again.
                    if (!cts.IsCancellationRequested) QueueBuffer(dataPtr);
                    else Marshal.FreeHGlobal(dataPtr);
                }

                // The 10 ms poll is well under the 80 ms chunk length, so completed buffers are
                // picked up long before all six are used.
                if (!cts.IsCancellationRequested) Thread.Sleep(10);
            }

            // Wait for winmm to hand back the buffers it is still holding: stop leaves the empty
            // ones queued, and reset returns them marked done.
            waveInStop(hWaveIn);
            waveInReset(hWaveIn);
            int drainAttempts = 0;
            // Waits for at most 50 × 10 ms, about 500 ms, and then continues to cleanup even if
            // some buffers are still not marked done.
            while (drainAttempts < 50 && buffers.Exists(b => (Marshal.PtrToStructure<WAVEHDR>(b.headerPtr).dwFlags & WHDR_DONE) == 0))
            {
                Thread.Sleep(10);
                drainAttempts++;
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            onError?.Invoke(LastError!);
        }
        finally
        {
            // Frees every buffer still owned by this loop, whether it is done or still pending, on
            // both normal and error exits; after an error, reset first takes them back from the device.
            if (hWaveIn != IntPtr.Zero) waveInReset(hWaveIn);
            foreach (var (headerPtr, dataPtr) in buffers)
            {
                waveInUnprepareHeaderPtr(hWaveIn, headerPtr, headerSize);
                Marshal.FreeHGlobal(dataPtr);
                Marshal.FreeHGlobal(headerPtr);
            }
            if (hWaveIn != IntPtr.Zero) waveInClose(hWaveIn);
            // Clearing _cts last makes IsCapturing false only after the device is closed. After
            // that, Start may open a new session.
            _cts = null;
        }
    }

    /// <summary>Apply the fixed mic gain to a copy of a raw PCM16 chunk.</summary>
    public static byte[] WithGain(byte[] raw) => WithGain(raw, Gain);

    public static byte[] WithGain(byte[] raw, double gain)
    {
        var amplified = (byte[])raw.Clone();
        ApplyGain(amplified, gain);
        return amplified;
    }

    private static void ApplyGain(byte[] pcm) => ApplyGain(pcm, Gain);

    private static void ApplyGain(byte[] pcm, double gain)
    {
        // Samples are read as little-endian 16-bit values. An odd trailing byte is left untouched.
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            short s = (short)(pcm[i] | (pcm[i + 1] << 8));
            // Example: with gain 6, 1000 becomes 6000, while 8000 would give 48000 and is clipped
            // to 32767. Scaling a negative value truncates toward zero.
            int amplified = (int)(s * gain);
            if (amplified > short.MaxValue) amplified = short.MaxValue;
            else if (amplified < short.MinValue) amplified = short.MinValue;
            pcm[i] = (byte)(amplified & 0xff);
            pcm[i + 1] = (byte)((amplified >> 8) & 0xff);
        }
    }

    /// <summary>
    /// Match inputDeviceName against AudioDevices.GetInputDeviceNames().
    /// Index = position in that list. Unknown/empty => WAVE_MAPPER (-1, default).
    /// </summary>
    private static int ResolveDeviceIndex(string? inputDeviceName)
    {
        var wanted = inputDeviceName;
        if (string.IsNullOrEmpty(wanted)) return WAVE_MAPPER;
        var devices = AudioDevices.GetInputDeviceNames();
        // The match is exact and case-sensitive. If two devices share a name, the first index
        // wins.
        for (int i = 0; i < devices.Count; i++)
            if (devices[i] == wanted) return i;
        return WAVE_MAPPER;
    }
}
