/*
 * Declares the Win32 calls in groups, one per job. Window events report foreground changes and
 * minimizing. A low-level keyboard hook runs inside a GetMessage loop that WM_QUIT ends. Window
 * enumeration, together with ProcessPath, finds the exe behind a window. Monitor info gives the
 * screen's bounds. A memory DC and DIB section feed UpdateLayeredWindow. A delegate handed to
 * either hook call must stay referenced by its caller for as long as the hook is installed,
 * because the native side keeps only a function pointer to it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MKCrosshair;

/// <summary>The Win32 calls, constants and structures that the overlay, the hooks and the app list use.</summary>
internal static class Native
{
    // ---- the foreground window ----

    public delegate void WinEventProc(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild,
        uint dwEventThread, uint dwmsEventTime);

    /// <summary>
    /// MINIMIZESTART and MINIMIZEEND are consecutive, so one hook with that pair as eventMin and
    /// eventMax receives both.
    /// </summary>
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    public const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    public const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    /// <summary>
    /// With this flag, hmodWinEventProc can be 0. Callbacks arrive through the hooking thread's
    /// message queue, so that thread must pump messages.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    /// <summary>
    /// Returns 0 on failure; the handle is what UnhookWinEvent takes.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WinEventProc proc,
        uint idProcess, uint idThread, uint dwFlags);
    [DllImport("user32.dll")] public static extern bool UnhookWinEvent(nint hWinEventHook);
    /// <summary>
    /// Can return 0 while no window is active, for example during a switch.
    /// </summary>
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();

    // ---- the keyboard hook ----

    public delegate nint LowLevelProc(int code, nint wParam, nint lParam);

    /// <summary>
    /// A WH_KEYBOARD_LL callback runs on the thread that installed it, and only while that thread
    /// is inside GetMessage. GetCurrentThreadId, PostThreadMessage and WM_QUIT are what stop that
    /// loop from outside.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const uint WM_QUIT = 0x0012;

    /// <summary>
    /// The hook's lParam points to this struct; vkCode is the virtual-key code of the key.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nuint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error explain a 0 result; hMod is usually
    /// GetModuleHandle(null), the exe's own module.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hhk);
    /// <summary>
    /// Passes the event on to the next hook; a hook that returns without calling it can hide the
    /// key from other hooks.
    /// </summary>
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? lpModuleName);
    /// <summary>
    /// Returns 0 once WM_QUIT is taken and -1 on error, so a loop should stop on any result of 0 or
    /// less.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")] public static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();

    // ---- windows and the processes behind them ----

    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// GW_OWNER is a GetWindow command, while the WS_EX_ values are bit flags in the extended style
    /// read through GWL_EXSTYLE.
    /// </summary>
    public const uint GW_OWNER = 4;
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOPMOST = 0x00000008;
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_APPWINDOW = 0x00040000;
    public const int WS_EX_LAYERED = 0x00080000;
    public const int WS_EX_NOACTIVATE = 0x08000000;

    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern nint GetWindow(nint hwnd, uint uCmd);
    /// <summary>
    /// The W entry point returns a pointer-sized value, so the style fits in nint.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern nint GetWindowLongPtr(nint hwnd, int nIndex);
    /// <summary>
    /// The length excludes the terminating null, so a buffer for GetWindowText needs one more
    /// character.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    /// <summary>
    /// Returns an HRESULT, where 0 means success; IsCloaked reads the value only then.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// <summary>A cloaked window, such as a suspended store app, counts as visible but isn't on screen.</summary>
    public static bool IsCloaked(nint hwnd) =>
        DwmGetWindowAttribute(hwnd, 14 /* DWMWA_CLOAKED */, out var cloaked, sizeof(int)) == 0 && cloaked != 0;

    [DllImport("kernel32.dll", SetLastError = true)] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(nint hProcess, uint flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);

    /// <summary>The full path of a process's exe, or null when it can't be read.</summary>
    public static string? ProcessPath(uint pid)
    {
        // Limited query rights are enough for the image name and are granted for most processes,
        // elevated ones included.
        var h = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, pid);
        if (h == 0) return null;
        try
        {
            // size goes in as the buffer's capacity and comes back as the count of characters
            // written, excluding the terminator. That is why the string is cut at size rather than
            // at Length.
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            // Flags 0 asks for the Win32 path form, with a drive letter, rather than a native
            // device path.
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    // ---- monitors ----

    public const uint MONITOR_DEFAULTTOPRIMARY = 1;

    /// <summary>
    /// Right and Bottom lie just past the area, so the width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// cbSize must be set to the struct's size before GetMonitorInfo, or the call fails. rcWork is
    /// the monitor minus the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [DllImport("user32.dll")] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);

    // ---- the overlay: a layered window painted pixel for pixel ----

    public static readonly nint HWND_TOPMOST = -1;
    /// <summary>
    /// The flags combine with |; SWP_NOMOVE | SWP_NOSIZE with HWND_TOPMOST changes only the
    /// z-order.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
    public const int SW_HIDE = 0;
    /// <summary>
    /// Blends with the per-pixel alpha of the source bitmap rather than a colour key.
    /// </summary>
    public const uint ULW_ALPHA = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE { public int Width, Height; }

    /// <summary>
    /// Pack = 1 keeps this struct at its native four bytes. For per-pixel alpha, the usual values
    /// are AlphaFormat 1 (AC_SRC_ALPHA) and SourceConstantAlpha 255, with pixels premultiplied by
    /// their alpha.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

    /// <summary>
    /// biSize must be the header's own size. A negative biHeight stores rows top-down, and 32 bits
    /// per pixel give BGRA bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint hwndInsertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int nCmdShow);
    /// <summary>
    /// pptDst and psize place the window on screen; hdcSrc is the memory DC holding the DIB, read
    /// from pptSrc.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDst, ref POINT pptDst, ref SIZE psize, nint hdcSrc,
        ref POINT pptSrc, uint crKey, ref BLENDFUNCTION pblend, uint dwFlags);
    [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint hdc);
    /// <summary>
    /// A bitmap can't be deleted while it is selected into a DC, so the object SelectObject returns
    /// is put back before DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] public static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
    /// <summary>
    /// Returns 0 on failure. bits receives a pointer to pixel memory owned by the bitmap, which is
    /// valid until DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER bmi, uint usage, out nint bits, nint section, uint offset);
}
