using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WForms = System.Windows.Forms;

namespace MKCrosshair;

/// <summary>
/// The crosshair itself: one transparent topmost window, re-drawn only when
/// something changes. The foreground watcher hides it the instant an excluded
/// window comes forward, so it never shows where it does not belong.
///
/// The crosshair is centered on the monitor of the foreground window and
/// shifted by the configured offset.
/// </summary>
internal sealed class Engine : IDisposable
{
    /// <summary>
    /// Created on the constructing thread; all overlay calls must come from that dispatcher.
    /// </summary>
    readonly OverlayForm overlay = new();
    readonly ForegroundWatcher watcher;
    readonly KeyboardHook keys;
    readonly Dispatcher ui;
    readonly DispatcherTimer saveTimer;
    readonly string selfExe = Path.GetFileName(Integration.ExePath).ToLowerInvariant();
    readonly bool persist;
    nint fg;
    string fgExe;
    BitmapSource bitmap;
    bool shown;

    public AppConfig Cfg { get; }
    public event Action Changed;
    /// <summary>While set, the next bound key goes to the editor (to capture a key name) instead of firing a slot.</summary>
    public Action<string> CaptureKey { get; set; }

    public Engine(AppConfig cfg, bool persist = true)
    {
        Cfg = cfg;
        this.persist = persist;
        ui = Dispatcher.CurrentDispatcher;
        // A slider writes its value many times; save once when it settles.
        saveTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) => SaveNow(), ui);
        saveTimer.Stop();
        // Reading Handle creates the native window now, on the UI thread, before any watcher or
        // key callback can touch it.
        _ = overlay.Handle; // force creation on this thread
        watcher = new ForegroundWatcher(h =>
        {
            fg = h;
            fgExe = Processes.ExeOf(h);
            Update();
            Changed?.Invoke(); // lets the main window's status line follow the game
        });
        // The hook runs on its own thread; keys are passed to the UI dispatcher before touching
        // config or the overlay.
        keys = new KeyboardHook(name => ui.BeginInvoke(() => OnKey(name)));
        fg = Native.GetForegroundWindow();
        fgExe = Processes.ExeOf(fg);
        Redraw();
    }

    /// <summary>
    /// Clamping stops an out-of-range stored index from throwing; an empty profile list still
    /// throws here.
    /// </summary>
    public Profile Profile => Cfg.Profiles[Math.Clamp(Cfg.ActiveProfile, 0, Cfg.Profiles.Count - 1)];
    /// <summary>
    /// Null when the profile has no slots, which leaves the bitmap null and the overlay hidden.
    /// </summary>
    public Slot Slot => Profile.Slots.Count == 0 ? null : Profile.Slots[Math.Clamp(Cfg.ActiveSlot, 0, Profile.Slots.Count - 1)];

    bool OwnAppInFront => fgExe == selfExe;
    /// <summary>
    /// Any value other than "selected" shows everywhere; the app's own window always counts so
    /// edits can be seen live.
    /// </summary>
    public bool TargetInFront => Cfg.ShowIn != "selected" || OwnAppInFront || (fgExe != null && Cfg.Targets.Contains(fgExe));
    public bool Showing => shown;
    public string ForegroundExe => fgExe;

    /// <summary>Re-render the window at natural size: the window holds the whole
    /// image, pixel for pixel, at the picked center–screen offset.</summary>
    public void Redraw()
    {
        var s = Slot;
        bitmap = s == null ? null : CrosshairRenderer.Render(s, CrosshairRenderer.NaturalSize(s));
        Update();
    }

    public void Update()
    {
        // Hiding only on a change of state avoids repeated hide calls on every foreground switch.
        bool show = Cfg.Enabled && bitmap != null && TargetInFront;
        if (!show)
        {
            if (shown) { overlay.HideNow(); shown = false; }
            return;
        }
        // Falls back to the primary monitor when fg has none, such as the zero handle from
        // SimulateForeground.
        var mon = Native.MonitorFromWindow(fg, Native.MONITOR_DEFAULTTOPRIMARY);
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        Native.GetMonitorInfo(mon, ref info);
        var r = info.rcMonitor;
        // long keeps the center plus a large offset from overflowing before it is cast back to
        // int.
        long xl = (r.Left + r.Right) / 2 + Cfg.OffsetX;
        long yl = (r.Top + r.Bottom) / 2 + Cfg.OffsetY;
        // The bitmap is square and even in size, so width/2 is the exact center on both axes.
        int half = bitmap.PixelWidth / 2;
        overlay.PaintBitmap(bitmap, (int)(xl - half), (int)(yl - half));
        if (!shown) { overlay.ShowNoActivate(); shown = true; }
    }

    internal void OnKey(string name)
    {
        // Capture comes before every other check so even the toggle key can be assigned.
        if (CaptureKey is { } capture) { capture(name); return; } // assigning a key in the editor
        if (OwnAppInFront) return; // keys stay yours while you are configuring
        if (Keys.Matches(Cfg.ToggleKey, name)) { SetEnabled(!Cfg.Enabled); return; }
        if (!Cfg.Enabled || !TargetInFront) return;
        for (int i = 0; i < Profile.Slots.Count; i++)
            if (Keys.Matches(Profile.Slots[i].Key, name))
            {
                // Pressing the already active slot's key does nothing, avoiding a needless redraw
                // and save.
                if (Cfg.ActiveSlot != i) { Cfg.ActiveSlot = i; Redraw(); SaveSoon(); Changed?.Invoke(); }
                return;
            }
    }

    /// <summary>Test helper: set the foreground exe without going through Win32.</summary>
    internal void SimulateForeground(string exe) { fg = IntPtr.Zero; fgExe = exe; Update(); }

    public void SetEnabled(bool on) { Cfg.Enabled = on; Update(); SaveSoon(); Changed?.Invoke(); }

    public void SaveSoon() { saveTimer.Stop(); saveTimer.Start(); }
    public void SaveNow()
    {
        saveTimer.Stop();
        if (!persist) return;
        try { Storage.Save(Cfg); } catch (Exception ex) { Storage.Log("saving settings failed", ex); }
    }

    /// <summary>Adds a profile under a unique name and makes it active.</summary>
    public Profile AddProfile(Profile p)
    {
        p = ProfileFormat.Clean(p);
        string name = p.Name;
        // Names compare without case; "Aim" when "aim" exists becomes "Aim (2)", then "Aim (3)"
        // and so on.
        for (int n = 2; Cfg.Profiles.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)); n++)
            name = $"{p.Name} ({n})";
        p.Name = name;
        Cfg.Profiles.Add(p);
        Cfg.ActiveProfile = Cfg.Profiles.Count - 1;
        Cfg.ActiveSlot = 0;
        Redraw(); SaveSoon(); Changed?.Invoke();
        return p;
    }

    public void Dispose()
    {
        // Saves at once in case a delayed save is still pending.
        SaveNow();
        watcher.Dispose();
        keys.Dispose();
        overlay.HideNow();
        overlay.Dispose();
    }
}

/// <summary>Low-level (WH_KEYBOARD_LL) hook on its own thread. Every key is passed
/// on: the whole point is that games still receive their own input.</summary>
internal sealed class KeyboardHook : IDisposable
{
    readonly Action<string> onKey;
    Native.LowLevelProc proc;
    nint hook;
    uint threadId;
    readonly Thread thread;
    /// <summary>
    /// Virtual-key codes currently held; touched only on the hook thread.
    /// </summary>
    readonly HashSet<uint> down = new();

    public KeyboardHook(Action<string> onKeyName)
    {
        onKey = onKeyName;
        thread = new Thread(Run) { IsBackground = true, Name = "keyboard hook" };
        thread.Start();
    }

    void Run()
    {
        // Stored so Dispose can post WM_QUIT to this thread; until it is set, and the thread has a
        // message queue, the post fails and Dispose tries again.
        threadId = Native.GetCurrentThreadId();
        proc = Callback; // keep the delegate alive so the GC cannot collect it while the hook uses it
        // A low-level hook is called on the thread that installed it, which therefore must keep
        // pumping messages.
        hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0);
        while (Native.GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { } // pump until PostThreadMessage(WM_QUIT)
        if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
    }

    nint Callback(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            int msg = wParam.ToInt32();
            bool isDown = msg is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
            if (isDown)
            {
                // Auto-repeat re-fires the same vk: act only on the first press.
                if (down.Add(k.vkCode))
                {
                    string name = Keys.Name(k.vkCode);
                    if (name != null) onKey(name);
                }
            }
            else down.Remove(k.vkCode);
        }
        // Always passed on, never swallowed, so the game still receives every key.
        return Native.CallNextHookEx(hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        while (thread.IsAlive && !Native.PostThreadMessage(threadId, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero)) Thread.Sleep(1);
    }
}

/// <summary>Names for virtual-key codes, as used by the key bindings.</summary>
internal static class Keys
{
    static readonly Dictionary<uint, string> names = Build();

    static Dictionary<uint, string> Build()
    {
        var d = new Dictionary<uint, string>();
        void A(uint vk, string n) => d[vk] = n;
        for (uint i = 0; i <= 9; i++) { d[0x30 + i] = i.ToString(); d[0x60 + i] = $"num {i}"; }
        for (uint i = 0; i < 26; i++) d[0x41 + i] = ((char)('a' + i)).ToString();
        // VK_F1 is 0x70, so 0x6F + i maps i = 1..24 onto F1..F24.
        for (uint i = 1; i <= 24; i++) d[0x6F + i] = $"f{i}"; // F1..F24
        A(0x08, "backspace"); A(0x09, "tab"); A(0x0D, "enter"); A(0x13, "pause"); A(0x14, "caps lock"); A(0x1B, "esc");
        A(0x20, "space"); A(0x21, "page up"); A(0x22, "page down"); A(0x23, "end"); A(0x24, "home");
        A(0x25, "left"); A(0x26, "up"); A(0x27, "right"); A(0x28, "down"); A(0x2D, "insert"); A(0x2E, "delete");
        A(0x6A, "num *"); A(0x6B, "num +"); A(0x6D, "num -"); A(0x6E, "num ."); A(0x6F, "num /");
        A(0xA0, "left shift"); A(0xA1, "right shift"); A(0xA2, "left ctrl"); A(0xA3, "right ctrl"); A(0xA4, "left alt"); A(0xA5, "right alt");
        A(0xBA, ";"); A(0xBB, "="); A(0xBC, ","); A(0xBD, "-"); A(0xBE, "."); A(0xBF, "/"); A(0xC0, "`");
        A(0xDB, "["); A(0xDC, "\\"); A(0xDD, "]"); A(0xDE, "'");
        A(0x91, "scroll lock"); A(0x90, "num lock"); A(0x2C, "print screen");
        return d;
    }

    public static string Name(uint vk) => names.TryGetValue(vk, out var n) ? n : null;

    /// <summary>
    /// `pressed` is expected already lower-case, as the names from Name are.
    /// </summary>
    public static bool Matches(string bound, string pressed)
    {
        if (string.IsNullOrEmpty(bound)) return false;
        bound = bound.ToLowerInvariant();
        if (bound == pressed) return true;
        // A bare modifier also fires for its left/right variant.
        return bound is "shift" or "ctrl" or "alt" && pressed.EndsWith(bound);
    }

    public static string Display(string key) => string.IsNullOrEmpty(key) ? "—" : key.ToUpperInvariant();
}

/// <summary>The crosshair's window: borderless, layered, click-through, never activated, topmost,
/// and kept off the taskbar and Alt-Tab. Its pixels come from UpdateLayeredWindow, with per-pixel
/// alpha, so the crosshair's see-through parts let the game show.</summary>
internal sealed class OverlayForm : WForms.Form
{
    public OverlayForm()
    {
        FormBorderStyle = WForms.FormBorderStyle.None;
        ShowInTaskbar = false;
        StartPosition = WForms.FormStartPosition.Manual;
    }

    protected override WForms.CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE
                        | Native.WS_EX_TOPMOST | Native.WS_EX_TOOLWINDOW;
            return cp;
        }
    }

    /// <summary>Puts the bitmap on screen pixel for pixel, its top-left corner at (x, y); the window
    /// takes exactly its size. The bitmap must be premultiplied BGRA (Pbgra32), which is what
    /// UpdateLayeredWindow blends.</summary>
    public void PaintBitmap(BitmapSource bmp, int x, int y)
    {
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        // A negative height makes the DIB top-down, the row order that CopyPixels writes.
        var header = new Native.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32,
        };
        nint screen = Native.GetDC(IntPtr.Zero);
        nint mem = Native.CreateCompatibleDC(screen);
        nint dib = Native.CreateDIBSection(mem, ref header, 0, out var bits, IntPtr.Zero, 0);
        nint old = Native.SelectObject(mem, dib);
        try
        {
            bmp.CopyPixels(Int32Rect.Empty, bits, w * h * 4, w * 4);
            var pos = new Native.POINT { X = x, Y = y };
            var size = new Native.SIZE { Width = w, Height = h };
            var origin = new Native.POINT();
            // AC_SRC_OVER (0) with AC_SRC_ALPHA (1): each pixel's own alpha, at full strength.
            var blend = new Native.BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
            Native.UpdateLayeredWindow(Handle, screen, ref pos, ref size, mem, ref origin, 0, ref blend, Native.ULW_ALPHA);
        }
        finally
        {
            Native.SelectObject(mem, old);
            Native.DeleteObject(dib);
            Native.DeleteDC(mem);
            Native.ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>Shows the window above every other topmost one, without taking the focus.</summary>
    public void ShowNoActivate() =>
        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);

    public void HideNow() => Native.ShowWindow(Handle, Native.SW_HIDE);
}
