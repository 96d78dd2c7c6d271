/*
 * Runs a headless check of the app's main parts, writing one pass/fail line per check to
 * report.txt in the given folder next to PNG snapshots. The checks run in a fixed order: the
 * converted old config, or the default profile, feeds the export/import round trip and the
 * rendering sheet, and the same profiles later fill the main window. Engine checks go through
 * EngineForTest, whose Engine is built not to persist. Any exception stops the remaining checks
 * and is recorded as a crash line, and the report is still written.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

namespace MKCrosshair;

/// <summary>Hidden self-tests that exercise everything with no GUI input at all, writing proof files
/// to a folder: the overlay lands on an exact pixel (and stays click-through), profile export→import
/// round-trips, an old config converts with its black background made see-through, app gating,
/// and both windows render.</summary>
internal static class SelfTest
{
    public static void Run(string outDir, string? oldConfig)
    {
        // The folder is created first because every snapshot and the report are written into it.
        Directory.CreateDirectory(outDir);
        var report = new StringBuilder();
        // Ok appends one line per check, prefixed "ok  " or "FAIL", so a failed check is recorded
        // and later checks still run.
        void Ok(bool cond, string what) => report.AppendLine((cond ? "ok  " : "FAIL") + " - " + what);
        try
        {
            // 1) conversion (against a pointed-to old config, or a fresh Default profile)
            var profiles = new List<Profile>();
            // With no old config given, or a path that doesn't exist, the else branch uses the
            // default profile, so profiles always has at least one entry for the round trip below.
            if (oldConfig != null && File.Exists(oldConfig))
            {
                // Each key under "profiles" is a profile name and its value the old-format data; a
                // JSON or conversion error here throws and ends the run as a crash.
                foreach (var (name, data) in JsonNode.Parse(File.ReadAllText(oldConfig))!["profiles"]!.AsObject())
                    profiles.Add(ProfileFormat.FromV1Data(name, data!));
                Ok(profiles.Count > 0, "old config converted: " + string.Join(", ", profiles.Select(p => $"{p.Name} ({p.Slots.Count} crosshairs)")));
                // Only the first image slot across all profiles is checked.
                var img = profiles.SelectMany(p => p.Slots).FirstOrDefault(s => s.IsImage);
                if (img != null)
                {
                    var px = new FormatConvertedBitmap(ProfileFormat.DecodePng(img.Png!), System.Windows.Media.PixelFormats.Bgra32, null, 0);
                    var b = new byte[px.PixelWidth * px.PixelHeight * 4];
                    px.CopyPixels(b, px.PixelWidth * 4, 0);
                    // In the Bgra32 buffer the fourth byte is the alpha of the top-left pixel, so
                    // b[3] == 0 means that corner became fully transparent.
                    Ok(b[3] == 0, "old picture's black background is now see-through (corner pixel alpha 0)");
                }
            }
            else profiles.Add(Storage.DefaultProfile());

            // 2) export → import round trip, importer safety
            var exported = ProfileFormat.Serialize(profiles[0]);
            // Passes when the re-parsed profile keeps the same slot count and the exported text
            // carries the current type marker; the size is integer-divided into kilobytes, so text
            // under 1024 characters shows as 0 KB.
            Ok(ProfileFormat.Parse(exported).Slots.Count == profiles[0].Slots.Count && exported.Contains("\"mk_crosshair_profile\""),
               $"export → import round trip ({exported.Length / 1024} KB)");
            // Well-formed JSON with an unknown type must throw InvalidDataException; any other
            // exception type escapes to the outer catch as a crash.
            try { ProfileFormat.Parse("{\"type\":\"nope\"}"); Ok(false, "rejects non-profiles"); }
            catch (InvalidDataException) { Ok(true, "rejects non-profiles"); }

            // 3) rendering
            var slots = profiles.SelectMany(p => p.Slots).ToList();
            // Two hand-built designs are appended so the sheet also covers T-style, outline,
            // circle, rotation and opacity, whatever the converted profiles contain.
            slots.AddRange(new[] {
                new Slot { Name = "Outline T", Design = new Design { Color = "#00ffff", Length = 8, Gap = 4, Thickness = 2,
                    TStyle = true, Outline = true, Dot = true, DotSize = 2 } },
                new Slot { Name = "Circle 45", Design = new Design { Color = "#ff00ff", Circle = true, CircleRadius = 16,
                    Length = 6, Gap = 10, Rotation = 45, Opacity = 0.8 } },
            });
            SaveSheet(Path.Combine(outDir, "crosshairs.png"), slots);
            // pixel exactness: a default cross must span exactly its 30px box and draw 10px arms on a clean pixel grid
            var bmp = CrosshairRenderer.Render(new Slot { Design = new Design { Length = 10, Gap = 0, Thickness = 2 } }, 30, 1.0);
            // CopyPixels with a stride of 30 * 4 fills one 4-byte BGRA entry per pixel, row by
            // row.
            var px30 = new byte[30 * 30 * 4]; bmp.CopyPixels(px30, 30 * 4, 0);
            // Pixel (24,15), for example, has its alpha at (15 * 30 + 24) * 4 + 3 = 1899.
            int Alpha(int x, int y) => px30[(y * 30 + x) * 4 + 3];
            // The centre and the pixel nine to its right must be opaque and the tenth clear, ten
            // up must be opaque, and the corner clear.
            Ok(Alpha(15, 15) == 255 && Alpha(24, 15) == 255 && Alpha(25, 15) == 0 && Alpha(15, 5) == 255 && Alpha(0, 0) == 0,
               "default cross: 10px arms, crisp edges, centred on pixel (15,15)");
            // Key names are compared against expected strings, including a generic "shift"
            // matching "left shift" and two different keys not matching.
            Ok(Keys.Name(0x31) == "1" && Keys.Name(0x51) == "q" && Keys.Name(0x77) == "f8" && Keys.Matches("shift", "left shift") && !Keys.Matches("1", "2"),
               "key names match the old app");

            // 4) taskbar apps — real windows / real exe paths
            var apps = WindowList.TaskbarApps();
            // Passes when at least one taskbar app is found; at most twelve exe names are listed.
            Ok(apps.Count > 0, "taskbar apps found: " + string.Join(", ", apps.Take(12).Select(a => a.Exe)));

            // 5) overlay view: exact pixels, never focused
            {
                using var d = new OverlayForm();
                // The handle is read before painting and showing so the native window exists for
                // PaintBitmap and the style query below.
                _ = d.Handle;
                d.PaintBitmap(bmp, 100, 120);
                d.ShowNoActivate();
                // The rectangle is read back from the system, so the check sees where the window
                // really landed; a width of 30 matches the 30px bitmap.
                GetWindowRect(d.Handle, out var r);
                // All three extended style flags read with GWL_EXSTYLE must be set for the next
                // check to pass.
                long ex = Native.GetWindowLongPtr(d.Handle, Native.GWL_EXSTYLE).ToInt64();
                Ok(r.Left == 100 && r.Top == 120 && r.Right - r.Left == 30, $"overlay placed at exact pixels ({r.Left},{r.Top} {r.Right - r.Left}×{r.Bottom - r.Top})");
                Ok((ex & Native.WS_EX_TRANSPARENT) != 0 && (ex & Native.WS_EX_NOACTIVATE) != 0 && (ex & Native.WS_EX_TOPMOST) != 0,
                   "overlay is click-through, never focused, always on top");
                d.HideNow();
            }

            // 6) engine gating: crosshair shows only while the selected app is in front
            {
                // The default profile binds keys "1" to "5" to its five slots in order, which the
                // hotkey checks below rely on; the Profiles and Targets initialisers add to the
                // lists AppConfig already creates.
                var cfg = new AppConfig { Profiles = { Storage.DefaultProfile() }, ShowIn = "selected", Targets = { "game.exe" }, Enabled = true };
                // Saving is off, so the self-test never writes the user's config; the foreground app
                // is set through SimulateForeground, though a real window switch still reaches it.
                using var eng = new EngineForTest(cfg, enabled: true);
                var e = eng.Engine;
                e.SimulateForeground("game.exe");
                Ok(e.Showing, "selected app in front → crosshair shows");
                e.SimulateForeground("chrome.exe");
                Ok(!e.Showing, "another app in front → crosshair hides");
                e.OnKey("3");
                // ActiveSlot stays at its default 0 because the key arrives while another app is
                // in front.
                Ok(cfg.ActiveSlot == 0, "hotkeys ignored while the selected app isn't in front");
                e.SimulateForeground("game.exe");
                e.OnKey("3");
                // Slots are zero-based, so key "3" selects index 2.
                Ok(cfg.ActiveSlot == 2 && e.Showing, "hotkey 3 switches to crosshair 3 in game");
                e.OnKey("f8");
                Ok(!cfg.Enabled && !e.Showing, "F8 hides the crosshair");
                e.OnKey("f8");
                Ok(cfg.Enabled && e.Showing, "F8 shows it again");
                // ShowIn is changed on the same config object the engine holds, and the next
                // simulated foreground change must show the crosshair in any app.
                cfg.ShowIn = "all";
                e.SimulateForeground("chrome.exe");
                Ok(e.Showing, "All apps → shows everywhere");
                // The foreground becomes this program's own exe name, lower-cased like Targets
                // entries, with ShowIn still "all"; ActiveSlot must stay at 2 from the earlier
                // hotkey.
                e.SimulateForeground(Path.GetFileName(Integration.ExePath).ToLowerInvariant());
                e.OnKey("1");
                Ok(cfg.ActiveSlot == 2, "typing in CALNELIA Crosshair itself doesn't switch crosshairs");
            }

            // 7) windows render: main window, Show-in popup, community window
            {
                // ActiveSlot is capped at the profile's last slot: a five-slot default profile
                // gives Math.Min(5, 4) = 4.
                var cfg = new AppConfig { Profiles = profiles, ActiveProfile = 0, ActiveSlot = Math.Min(5, profiles[0].Slots.Count - 1),
                    ShowIn = "selected", Targets = { "valorant-win64-shipping.exe" }, TargetNames = { ["valorant-win64-shipping.exe"] = "VALORANT" } };
                using var eng = new EngineForTest(cfg);
                // Left = -4000 keeps the window off the visible desktop and ShowActivated = false
                // keeps it from taking focus while it is captured.
                var w = new MainWindow(eng.Engine) { Left = -4000, Top = 0, ShowActivated = false };
                w.Show();
                // UpdateLayout runs before each snapshot so ActualWidth and ActualHeight match the
                // current content.
                w.UpdateLayout();
                Snap(w, Path.Combine(outDir, "window-picture.png"));
                // Reload follows the ActiveSlot change so the window shows slot 1 before the
                // second snapshot.
                cfg.ActiveSlot = 1; w.Reload(); w.UpdateLayout();
                Snap(w, Path.Combine(outDir, "window-design.png"));
                w.Toast("Added “Pro pack” and switched to it.", false); w.UpdateLayout();
                Snap(w, Path.Combine(outDir, "window-toast.png"));
                // open the Show-in popup
                w.ShowInButton.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // The popup's child is laid out and rendered on its own, not through its window.
                var popup = (System.Windows.FrameworkElement)w.ShowInPopup.Child;
                popup.UpdateLayout();
                SnapElement(popup, Path.Combine(outDir, "show-in-popup.png"));
                w.ShowInPopup.IsOpen = false;
                // The community window takes the main window as its second argument; the check
                // only proves construction and Show didn't throw.
                var cw = new CommunityWindow(eng.Engine, w) { Left = -4000, Top = 0, ShowActivated = false };
                cw.Show();
                Ok(true, "community window opens");
                cw.Close(); w.Close();
            }
        }
        catch (Exception ex)
        {
            // The exception text, stack trace included, goes into the report; checks after the
            // failing one are not run.
            report.AppendLine("FAIL - crashed: " + ex);
        }
        // Written outside the try, so a crash still leaves a report.
        File.WriteAllText(Path.Combine(outDir, "report.txt"), report.ToString());
    }

    /// <summary>
    /// GetWindowRect fills r with the window's screen coordinates; its return value is ignored.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out Native.RECT r);

    /// <summary>
    /// Lays slots out in 140px columns on a 300px-tall dark strip, a 120px preview at the top and
    /// the natural-size render centred at (i * 140 + 70, 210); for slot 1 with natural size 30 the
    /// render lands at x = 140 + 70 - 15 = 195, y = 195.
    /// </summary>
    private static void SaveSheet(string file, List<Slot> slots)
    {
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 24, 34)), null,
                new System.Windows.Rect(0, 0, 140 * slots.Count, 300));
            for (int i = 0; i < slots.Count; i++)
            {
                dc.DrawImage(CrosshairRenderer.Preview(slots[i], 120), new System.Windows.Rect(i * 140 + 10, 10, 120, 120));
                // at its natural overlay size
                int n = CrosshairRenderer.NaturalSize(slots[i]);
                var bmp = CrosshairRenderer.Render(slots[i], n, 1.0);
                dc.DrawImage(bmp, new System.Windows.Rect(i * 140 + 70 - n / 2.0, 210 - n / 2.0, n, n));
            }
        }
        // The bitmap width grows by 140px per slot, matching the background rectangle.
        var rtb = new RenderTargetBitmap(140 * slots.Count, 300, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(dv);
        Save(rtb, file);
    }
    private static void Snap(System.Windows.Window w, string file)
    {
        var content = (System.Windows.FrameworkElement)w.Content;
        var rtb = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // The window background isn't part of the content visual, so it is painted first and
            // the content is drawn over it through a VisualBrush.
            dc.DrawRectangle(w.Background, null, new System.Windows.Rect(0, 0, content.ActualWidth, content.ActualHeight));
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(content), null, new System.Windows.Rect(0, 0, content.ActualWidth, content.ActualHeight));
        }
        rtb.Render(dv);
        Save(rtb, file);
    }
    private static void SnapElement(System.Windows.FrameworkElement el, string file)
    {
        // 20px are added to each dimension as margin around the element.
        var rtb = new RenderTargetBitmap((int)el.ActualWidth + 20, (int)el.ActualHeight + 20, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(el);
        Save(rtb, file);
    }
    private static void Save(BitmapSource b, string file)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(b));
        // File.Create overwrites a snapshot left by an earlier run.
        using var fs = File.Create(file);
        enc.Save(fs);
    }

    /// <summary>
    /// Builds an Engine with persist: false, sets its enabled state right after construction, and
    /// disposes the engine along with the wrapper.
    /// </summary>
    private sealed class EngineForTest : IDisposable
    {
        public Engine Engine { get; }
        public EngineForTest(AppConfig cfg, bool enabled = false)
        {
            Engine = new Engine(cfg, persist: false);
            // enabled defaults to false, so the window checks run with the crosshair off.
            Engine.SetEnabled(enabled);
        }
        public void Dispose() => Engine.Dispose();
    }
}
