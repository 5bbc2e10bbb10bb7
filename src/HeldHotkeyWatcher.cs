using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using KeyInterop = System.Windows.Input.KeyInterop;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;

namespace Lanvodex
{
    /// <summary>
    /// Polls GetAsyncKeyState to detect when the hold-to-talk hotkey combo is
    /// physically held (regardless of whether Lanvodex has focus), and raises
    /// HeldChanged when the state flips. Used for push-to-talk.
    /// </summary>
    public class HeldHotkeyWatcher : IDisposable
    {
        /// <summary>
        /// The high bit (0x8000) of the result is set while the key is physically down at the
        /// moment of the call, whichever window has focus.
        /// </summary>
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

        // Modifier VKs used by GetAsyncKeyState.
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;   // Alt
        private const int VK_LWIN = 0x5B;

        /// <summary>
        /// 50 ms polling means a press or release is noticed up to about one tick late; the timer
        /// ticks on the dispatcher thread, so HeldChanged is raised there too.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        private readonly List<int> _vkCodes = new List<int>();
        private bool _isHeld;
        private bool _suspended;

        public event Action<bool>? HeldChanged;

        public HeldHotkeyWatcher()
        {
            _timer.Tick += (_, _) => Poll();
        }

        /// <summary>Parses a combo string (same syntax HotkeyManager.TryParse
        /// accepts) into the list of virtual-key codes that must all be
        /// physically held at once.</summary>
        public void SetCombo(string combo)
        {
            // Cleared first, so a blank or unparseable combo leaves nothing to match and
            // IsCurrentlyHeld always reports false.
            _vkCodes.Clear();
            if (string.IsNullOrWhiteSpace(combo)) return;

            var parts = combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) return;

            foreach (var mod in parts[..^1])
            {
                // Unknown modifier words map to 0 and are dropped below, so "Foo+Ctrl+X" watches
                // Ctrl+X instead of being rejected as HotkeyManager.TryParse would.
                _vkCodes.Add(mod.ToLowerInvariant() switch
                {
                    "ctrl" => VK_CONTROL,
                    "alt" => VK_MENU,
                    "shift" => VK_SHIFT,
                    "win" => VK_LWIN,
                    _ => 0,
                });
            }
            var keyPart = parts[^1];
            if (Enum.TryParse<Key>(keyPart, ignoreCase: true, out var key))
            {
                _vkCodes.Add(KeyInterop.VirtualKeyFromKey(key));
            }
            // A key that does not parse leaves nothing to match, not its modifiers alone.
            else _vkCodes.Clear();
            // Removes the 0 placeholders; GetAsyncKeyState on 0 would never report a held key and
            // the combo could never match.
            _vkCodes.RemoveAll(vk => vk == 0);
        }

        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();

        /// <summary>Suppress while Lanvodex is driving its own push-to-talk (we'd
        /// otherwise see our own synthesized keys as a "user held").</summary>
        public void SetSuspended(bool suspended)
        {
            _suspended = suspended;
            // Resyncing without raising HeldChanged means keys held across a suspension produce no
            // false release or press when watching resumes.
            if (!suspended) _isHeld = IsCurrentlyHeld();  // resync silently to avoid a phantom release event
        }

        private void Poll()
        {
            if (_suspended) return;
            var now = IsCurrentlyHeld();
            // Only edges are reported: one event per press and one per release, never one per
            // tick.
            if (now == _isHeld) return;
            _isHeld = now;
            HeldChanged?.Invoke(now);
        }

        private bool IsCurrentlyHeld()
        {
            // All configured vks must be physically down.
            if (_vkCodes.Count == 0) return false;
            // Only the listed keys are checked; extra keys held alongside the combo do not prevent
            // a match.
            return _vkCodes.All(vk => (GetAsyncKeyState(vk) & 0x8000) != 0);
        }

        public void Dispose()
        {
            _timer.Stop();
        }
    }
}
