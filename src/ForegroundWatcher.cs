/*
 * Two out-of-context WinEvent hooks, one for foreground changes and one for minimize and restore,
 * share one callback that reports the current foreground window rather than the event's window;
 * Processes turns a window into its process's executable path, caching by process id.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace MKCrosshair;

/// Reports the foreground window whenever it changes or a window is minimized or restored.
sealed class ForegroundWatcher : IDisposable
{
    /// <summary>
    /// Kept in a field so the delegate stays alive while the native hooks can still call it.
    /// </summary>
    readonly Native.WinEventProc proc;
    readonly IntPtr hookFg, hookMin;
    readonly Action<IntPtr> changed;

    public ForegroundWatcher(Action<IntPtr> onChanged)
    {
        changed = onChanged;
        proc = (_, _, hwnd, idObject, _, _, _) =>
        {
            // An idObject of zero means the event is about the window itself, not a part of it.
            if (idObject == 0) changed(Native.GetForegroundWindow());
        };
        hookFg = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
                                        IntPtr.Zero, proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
        hookMin = Native.SetWinEventHook(Native.EVENT_SYSTEM_MINIMIZESTART, Native.EVENT_SYSTEM_MINIMIZEEND,
                                         IntPtr.Zero, proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
    }

    public void Dispose() { Native.UnhookWinEvent(hookFg); Native.UnhookWinEvent(hookMin); }
}

/// Which process owns a window.
static class Processes
{
    static readonly Dictionary<uint, (string? Path, DateTime At)> cache = new();

    public static string? PathOf(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0) return null;

        // Entries younger than five minutes are reused, including a null path.
        if (cache.TryGetValue(pid, out var c) && (DateTime.UtcNow - c.At).TotalMinutes < 5) return c.Path;
        var p = Native.ProcessPath(pid);
        // Past 300 entries the whole cache is emptied, not trimmed.
        if (cache.Count > 300) cache.Clear();
        cache[pid] = (p, DateTime.UtcNow);
        return p;
    }

    public static string? ExeOf(IntPtr hwnd)
    {
        var p = PathOf(hwnd);
        // "C:\Games\Foo.EXE" gives "foo.exe".
        return p is null ? null : Path.GetFileName(p).ToLowerInvariant();
    }
}
