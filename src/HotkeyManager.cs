/*
 * Registers system-wide hotkey combos against one WPF window's handle and runs the matching C#
 * callback when that window receives the hotkey message. The constructor hooks the window's
 * message loop. Register turns a "Ctrl+Win+X" string into modifier flags and a virtual-key code,
 * asks Windows for the hotkey under a fresh id, and stores the callback only if Windows accepts
 * it. The hook looks the id up in the handler table unless the manager is suspended.
 * FormatForDisplay separately turns stored combo strings into labels for display.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Drawing.Imaging;
using KeyInterop = System.Windows.Input.KeyInterop;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using HttpClient = System.Net.Http.HttpClient;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;
using HttpMethod = System.Net.Http.HttpMethod;
using StringContent = System.Net.Http.StringContent;

namespace Lanvodex
{
    /// <summary>
    /// Registers global hotkeys via Win32 RegisterHotKey and dispatches to C# callbacks.
    /// No AHK, no Python. Combos use simple "Ctrl+Win+X" syntax parsed locally.
    /// </summary>
    public class HotkeyManager : IDisposable
    {
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hWnd, int id);

        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;
        /// <summary>
        /// Added to every registration so that holding the combo down fires once instead of once
        /// per keyboard auto-repeat.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;

        private readonly HwndSource _source;
        /// <summary>
        /// Keys are the ids given to RegisterHotKey; only successfully registered ids are ever
        /// added.
        /// </summary>
        private readonly Dictionary<int, Action> _handlers = new();
        private bool _suspended;
        /// <summary>
        /// Ids grow by one per Register call and are never reused, including ids from failed
        /// registrations.
        /// </summary>
        private int _nextId = 9000;

        public HotkeyManager(System.Windows.Window window)
        {
            var helper = new WindowInteropHelper(window);
            // EnsureHandle creates the window handle if the window has not been shown yet, so
            // hotkeys can be registered before display.
            _source = HwndSource.FromHwnd(helper.EnsureHandle())!;
            _source.AddHook(HwndHook);
        }

        /// <summary>Registers a hotkey combo. Returns true if registered (false if already taken by another app).</summary>
        public bool Register(string combo, Action onPressed) => Register(combo, onPressed, out _);

        public bool Register(string combo, Action onPressed, out int id)
        {
            id = -1;
            if (!TryParse(combo, out var mods, out var vk)) return false;
            // The id is taken before the Win32 call, so a combo that parses but is rejected still
            // uses up an id.
            var thisId = _nextId++;
            var ok = RegisterHotKey(_source.Handle, thisId, mods | MOD_NOREPEAT, vk);
            if (ok)
            {
                _handlers[thisId] = onPressed;
                id = thisId;
            }
            return ok;
        }

        public void Unregister(int id)
        {
            // Unknown or already removed ids return here without calling Win32.
            if (!_handlers.Remove(id)) return;
            UnregisterHotKey(_source.Handle, id);
        }

        public void UnregisterAll()
        {
            // The loop only reads the key set, and the dictionary is cleared afterwards, so it is
            // not modified while being enumerated.
            foreach (var id in _handlers.Keys)
                UnregisterHotKey(_source.Handle, id);
            _handlers.Clear();
        }

        public void SetSuspended(bool suspended) => _suspended = suspended;

        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            MessagePumpDiagnostics.RecordMessage(nameof(HotkeyManager), msg);
            // For WM_HOTKEY, wParam carries the id passed to RegisterHotKey. While suspended the
            // message is left unhandled and the callback is skipped.
            if (msg == WM_HOTKEY && !_suspended && _handlers.TryGetValue(wParam.ToInt32(), out var cb))
            {
                cb();
                handled = true;
            }
            // The hook always returns zero; whether the message was consumed is reported only
            // through handled.
            return IntPtr.Zero;
        }

        private static bool TryParse(string combo, out uint modifiers, out uint vk)
        {
            modifiers = 0;
            vk = 0;
            var parts = combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) return false;

            // All but the last part are modifiers; the last is the key.
            foreach (var mod in parts[..^1])
            {
                switch (mod.ToLowerInvariant())
                {
                    case "ctrl": modifiers |= MOD_CONTROL; break;
                    case "alt": modifiers |= MOD_ALT; break;
                    case "shift": modifiers |= MOD_SHIFT; break;
                    case "win": modifiers |= MOD_WIN; break;
                    // Any token before the last that is not ctrl, alt, shift or win rejects the
                    // whole combo rather than being ignored.
                    default: return false;
                }
            }

            // For "Ctrl+Win+X": modifiers become 0x0002 | 0x0008 = 0x000A, and "X" parses to
            // Key.X, whose virtual-key code becomes vk.
            var keyPart = parts[^1].ToUpperInvariant();
            if (!Enum.TryParse<System.Windows.Input.Key>(keyPart, ignoreCase: true, out var key)) return false;
            vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            return true;
        }

        public void Dispose()
        {
            // Hotkeys are unregistered before the hook is removed, while the handle they were
            // registered against is still in use here.
            UnregisterAll();
            _source.RemoveHook(HwndHook);
        }

        /// <summary>Converts an internal combo (e.g. "Ctrl+Win+D6") into a
        /// human-readable string for display (e.g. "Ctrl+Win+6"). Digit keys
        /// WPF Key.D0–D9 serialise as "D6" etc. and look like internal names
        /// to users — strip the leading "D" when the rest is a single digit.</summary>
        public static string FormatForDisplay(string combo)
        {
            // The split does not trim, so the spacing of the stored string is kept in the output.
            // Each part is handled independently, for example "Ctrl+OemTilde" becomes "Ctrl+`".
            var parts = combo.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                // D0–D9 → 0–9
                if (parts[i].Length == 2 && parts[i][0] == 'D' && char.IsDigit(parts[i][1]))
                    parts[i] = parts[i].Substring(1);
                else
                    parts[i] = FriendlyKeyName(parts[i]);
            }
            return string.Join("+", parts);
        }

        /// <summary>Maps WPF Key enum names to the symbols users expect to
        /// see and type when configuring hotkeys.</summary>
        private static string FriendlyKeyName(string key) => key switch
        {
            "Oem3" or "OemTilde" => "`",
            "Oem1" or "OemSemicolon" => ";",
            "Oem2" or "OemQuestion" => "/",
            "Oem4" or "OemOpenBrackets" => "[",
            "Oem5" or "OemBackslash" or "OemPipe" or "Oem102" => "\\",
            "Oem6" or "OemCloseBrackets" => "]",
            "Oem7" or "OemQuotes" => "'",
            "OemPlus" => "=",
            "OemMinus" => "-",
            "OemComma" => ",",
            "OemPeriod" => ".",
            "Return" => "Enter",
            "Next" => "PageDown",
            "Prior" => "PageUp",
            "Capital" => "CapsLock",
            _ => key,
        };
    }
}
