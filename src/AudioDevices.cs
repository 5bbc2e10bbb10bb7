/*
 * Lists the names of the machine's wave output and input devices through winmm on Windows, and
 * returns an empty list elsewhere. Each public method passes its own count function and caps
 * function to Names. Names fills exactly one entry per device ID from 0 to count minus 1, so an
 * entry's index is always that device's ID.
 */
using System.Runtime.InteropServices;

namespace Lanvodex;

/// <summary>The sound devices winmm knows, in its device-ID order; empty off Windows.</summary>
public static class AudioDevices
{
    /// <summary>
    /// Uses a sequential Unicode layout so the W caps functions can fill it. Marshal.SizeOf of this
    /// struct is passed as their size argument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveCaps
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
        public uint dwSupport;
    }

    [DllImport("winmm.dll")]
    private static extern int waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveOutGetDevCapsW(IntPtr deviceId, ref WaveCaps caps, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveInGetDevCapsW(IntPtr deviceId, ref WaveCaps caps, int size);

    /// <summary>
    /// The conditional evaluates the winmm calls only on its Windows branch, so winmm is never
    /// called off Windows.
    /// </summary>
    public static IReadOnlyList<string> GetOutputDeviceNames() =>
        OperatingSystem.IsWindows() ? Names(waveOutGetNumDevs(), waveOutGetDevCapsW) : Array.Empty<string>();

    public static IReadOnlyList<string> GetInputDeviceNames() =>
        OperatingSystem.IsWindows() ? Names(waveInGetNumDevs(), waveInGetDevCapsW) : Array.Empty<string>();

    private delegate int GetCaps(IntPtr deviceId, ref WaveCaps caps, int size);

    private static List<string> Names(int count, GetCaps getCaps)
    {
        var names = new List<string>(count);
        for (int i = 0; i < count; i++)
        {
            // Gets a fresh struct for each ID, so a failed call leaves no name from the previous
            // device behind.
            var caps = new WaveCaps();
            // The index is the device ID, so a device whose caps can't be read keeps its slot.
            names.Add(getCaps((IntPtr)i, ref caps, Marshal.SizeOf<WaveCaps>()) == 0 ? caps.szPname : "");
        }
        return names;
    }
}
