using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lanvodex;

/// <summary>
/// Strips a window's title bar, frame, and resize handles and stretches it to cover the
/// entire primary screen. State is remembered process-wide so Restore() can undo whatever
/// TryForce changed.
/// </summary>
public static class WindowBorderlessForcer
{
    private const int GWL_STYLE = -16;

    private const int WS_CAPTION = 0x00C00000;
    private const int WS_THICKFRAME = 0x00040000;
    private const int WS_MINIMIZEBOX = 0x00020000;
    private const int WS_MAXIMIZEBOX = 0x00010000;
    private const int WS_SYSMENU = 0x00080000;
    private const int WS_BORDER = 0x00800000;
    private const int WS_DLGFRAME = 0x00400000;

    private const uint SWP_FRAMECHANGED = 0x0020;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;

    private static nint _forcedHwnd = IntPtr.Zero;
    private static int _originalStyle;
    private static RECT _originalRect;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>Whether this borderless override is currently applied (for a status display).</summary>
    public static bool IsForcing => _forcedHwnd != IntPtr.Zero;

    /// <summary>
    /// Applies the borderless override to the main window of the named process. Returns false
    /// when an override is already applied, when no such window exists, or when its rectangle
    /// can't be read.
    /// </summary>
    public static bool TryForce(string processName)
    {
        // Only one window can be overridden at a time, because a second override would overwrite
        // the saved original style and rect.
        if (_forcedHwnd != IntPtr.Zero) return false;

        nint hwnd = IntPtr.Zero;
        // Takes the first instance that has a main window; every Process object is disposed,
        // including the one left by break.
        foreach (var p in Process.GetProcessesByName(processName))
        {
            using (p)
            {
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    hwnd = p.MainWindowHandle;
                    break;
                }
            }
        }
        if (hwnd == IntPtr.Zero) return false;

        if (!GetWindowRect(hwnd, out RECT original)) return false;

        // Saved before modification so Restore can put back the exact bits, including any not
        // cleared here.
        int style = GetWindowLong(hwnd, GWL_STYLE);
        int newStyle = style & ~(
            WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX |
            WS_SYSMENU | WS_BORDER | WS_DLGFRAME
        );
        SetWindowLong(hwnd, GWL_STYLE, newStyle);

        int screenW = GetSystemMetrics(SM_CXSCREEN);
        int screenH = GetSystemMetrics(SM_CYSCREEN);
        // SWP_FRAMECHANGED makes the window recompute its non-client area so the removed frame
        // disappears; the size covers only the primary screen's origin and dimensions.
        SetWindowPos(hwnd, IntPtr.Zero, 0, 0, screenW, screenH, SWP_FRAMECHANGED | SWP_NOZORDER | SWP_NOACTIVATE);

        _forcedHwnd = hwnd;
        _originalStyle = style;
        _originalRect = original;
        return true;
    }

    public static void Restore()
    {
        if (_forcedHwnd == IntPtr.Zero) return;
        // Assumes the same handle is still valid; if the window has closed, these calls fail and
        // the state is cleared all the same.
        SetWindowLong(_forcedHwnd, GWL_STYLE, _originalStyle);
        SetWindowPos(_forcedHwnd, IntPtr.Zero,
            _originalRect.Left, _originalRect.Top,
            _originalRect.Right - _originalRect.Left, _originalRect.Bottom - _originalRect.Top,
            SWP_FRAMECHANGED | SWP_NOZORDER | SWP_NOACTIVATE);
        _forcedHwnd = IntPtr.Zero;
    }
}
