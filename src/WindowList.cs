using System.IO;
using System.Text;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace MKCrosshair;

/// A running window, as shown to the user: which program it is, not which window of it.
public sealed class RunningApp
{
    public required string Exe { get; init; }          // "battlefieldv.exe"
    public required string Title { get; init; }        // its current window title
    public string? Path { get; init; }                 // full path of the backing process
    public ImageSource? Icon { get; init; }

    public string Display => Title;
}

/// A standard taskbar program has a visible, unowned top-level window with a real title. That keeps
/// the list to things you could actually be playing, instead of every shell surface and hidden app.
static class WindowList
{
    static readonly Dictionary<string, ImageSource?> icons = new();

    public static List<RunningApp> TaskbarApps()
    {
        var self = Environment.ProcessId;
        var seen = new Dictionary<string, RunningApp>();  // one entry per program (first window wins)

        Native.EnumWindows((hwnd, _) =>
        {
            // Cloaked windows count as visible but aren't shown on screen, so they are skipped.
            if (!Native.IsWindowVisible(hwnd) || Native.IsCloaked(hwnd)) return true;
            // Owned windows, such as dialogs, belong to their owner's taskbar entry.
            if (Native.GetWindow(hwnd, Native.GW_OWNER) != IntPtr.Zero) return true;

            long ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
            // Tool windows are skipped unless they also set WS_EX_APPWINDOW, which puts them on
            // the taskbar.
            if ((ex & Native.WS_EX_TOOLWINDOW) != 0 && (ex & Native.WS_EX_APPWINDOW) == 0) return true;

            int len = Native.GetWindowTextLength(hwnd);
            if (len == 0) return true;                                     // no title → not listed
            Native.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == self) return true;                                  // not ourselves

            var path = Processes.PathOf(hwnd);
            if (path is null) return true;                                 // we can't tell what it is
            var exe = Path.GetFileName(path).ToLowerInvariant();
            if (exe is "explorer.exe" or "applicationframehost.exe" or "textinputhost.exe" or "shellexperiencehost.exe") return true; // shell
            // EnumWindows walks windows in z-order, so the first window found is the topmost one
            // of that program.
            if (seen.ContainsKey(exe)) return true;                        // already have its first window

            // One extra slot holds the terminating null, so the title isn't cut short.
            var sb = new StringBuilder(len + 1);
            Native.GetWindowText(hwnd, sb, sb.Capacity);
            seen[exe] = new RunningApp { Exe = exe, Title = sb.ToString(), Path = path, Icon = IconFor(path) };
            return true;
        }, IntPtr.Zero);

        // Sorted by title, ignoring case, in the current culture.
        return seen.Values.OrderBy(a => a.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static ImageSource? IconFor(string? path)
    {
        if (path is null) return null;
        if (icons.TryGetValue(path, out var cached)) return cached;

        ImageSource? src = null;
        try
        {
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (ico is not null)
            {
                src = Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty,
                                                          BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the bitmap usable from threads other than the one that created
                // it.
                src.Freeze();
            }
        }
        catch { }
        icons[path] = src;  // cache a miss too, so we don't retry a dead path every open
        return src;
    }

    public static string FriendlyName(RunningApp a)
    {
        try
        {
            var v = a.Path is null ? null : FileVersionInfo.GetVersionInfo(a.Path);
            // The file description is used when present; otherwise, or on any error, the window
            // title is used.
            if (!string.IsNullOrWhiteSpace(v?.FileDescription)) return v!.FileDescription!.Trim();
        }
        catch { }
        return a.Title;
    }
}
