/*
 * Loads, repairs and saves the app settings as JSON in a per-user folder, seeding them from the
 * old app's config the first time. Load reads config.json, falls back to a fresh AppConfig when it
 * is missing or unreadable, imports old profiles once, runs every profile through
 * ProfileFormat.Clean and clamps the active indices, so callers get at least one profile and
 * in-range selections. Save writes through a temporary file, and Log appends timestamped lines to
 * error.log, swallowing its own errors.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MKCrosshair;

internal static class Storage
{
    /// <summary>
    /// An MKC_DATA_DIR environment variable with any non-empty value replaces the default folder
    /// under the roaming application data directory.
    /// </summary>
    public static readonly string Dir =
        Environment.GetEnvironmentVariable("MKC_DATA_DIR") is { Length: > 0 } env
            ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CALNELIA Crosshair");
    private static string ConfigFile => Path.Combine(Dir, "config.json");
    public static string ErrorLog => Path.Combine(Dir, "error.log");

    public static AppConfig Load()
    {
        AppConfig? cfg = null;
        try
        {
            // A missing file leaves cfg null and falls through to a new AppConfig; an unreadable
            // one is logged and copied to config.json.broken, overwriting any earlier copy, before
            // starting fresh.
            if (File.Exists(ConfigFile)) cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigFile), Json.Options);
        }
        catch (Exception ex) { Log("config.json unreadable, starting fresh", ex); try { File.Copy(ConfigFile, ConfigFile + ".broken", true); } catch { } }
        cfg ??= new AppConfig();

        // The flag is set before importing, so a failed or empty import isn't retried once the
        // config is saved.
        if (!cfg.ImportedOldProfiles)
        {
            cfg.ImportedOldProfiles = true;
            var old = ImportOldApp();
            // OldImportCount records how many old profiles this load added; it stays 0 when none
            // were.
            if (old.Count > 0) { cfg.Profiles.AddRange(old); OldImportCount = old.Count; }
        }
        // Clean throws for a profile with no crosshairs; such profiles are dropped here instead of
        // failing the whole load.
        cfg.Profiles = cfg.Profiles.Select(p => { try { return ProfileFormat.Clean(p); } catch { return null; } }).Where(p => p != null).Cast<Profile>().ToList();
        if (cfg.Profiles.Count == 0) cfg.Profiles.Add(DefaultProfile());
        cfg.ActiveProfile = Math.Clamp(cfg.ActiveProfile, 0, cfg.Profiles.Count - 1);
        // ActiveProfile is clamped first because ActiveSlot's bound depends on it: with three
        // profiles an ActiveProfile of 7 becomes 2. Every cleaned profile has at least one slot,
        // so the upper bound is never below 0.
        cfg.ActiveSlot = Math.Clamp(cfg.ActiveSlot, 0, cfg.Profiles[cfg.ActiveProfile].Slots.Count - 1);
        return cfg;
    }

    public static int OldImportCount { get; private set; }

    public static void Save(AppConfig cfg)
    {
        Directory.CreateDirectory(Dir);
        string tmp = ConfigFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(cfg, Json.Options));
        // Writing to .tmp and then moving it over config.json leaves the previous file in place if
        // the write is interrupted.
        File.Move(tmp, ConfigFile, true);
    }

    /// <summary>The very first profile, matching what the old app shows out of the box.</summary>
    public static Profile DefaultProfile()
    {
        var old = new JsonObject
        {
            ["active_slots"] = new JsonArray(1, 2, 3, 4, 5),
            ["keybinds"] = new JsonObject { ["1"] = "1", ["2"] = "2", ["3"] = "3", ["4"] = "4", ["5"] = "5" },
            ["color"] = "#00ff00", ["images"] = new JsonObject(),
        };
        // Slots 1 to 5 are all preset numbers, so five slots come back in that order and can be
        // renamed by index.
        var p = ProfileFormat.FromV1Data("Default", old);
        p.Slots[0].Name = "Cross"; p.Slots[1].Name = "Gap cross"; p.Slots[2].Name = "Dot"; p.Slots[3].Name = "Circle"; p.Slots[4].Name = "X";
        return p;
    }

    /// <summary>
    /// Of several fixed install and desktop locations, reads the existing config written most
    /// recently; a profile that fails to convert is logged and skipped while the rest are kept.
    /// </summary>
    private static List<Profile> ImportOldApp()
    {
        var oldConfig = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Misano Studios", "CALNELIA Crosshair", "mk_config.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Misano Studios", "CALNELIA Crosshair", "mk_config.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CALNELIA APPS", "CALNELIA CrossHair", "mk_config.json"),
            Path.Combine(AppContext.BaseDirectory, "mk_config.json"),
        }.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        var list = new List<Profile>();
        if (oldConfig == null) return list;
        try
        {
            var profs = (JsonNode.Parse(File.ReadAllText(oldConfig))?["profiles"] as JsonObject) ?? [];
            foreach (var (name, data) in profs)
                try { if (data != null) list.Add(ProfileFormat.FromV1Data(name, data)); } catch (Exception e) { Log($"old profile '{name}' skipped", e); }
        }
        catch (Exception e) { Log("old mk_config.json unreadable", e); }
        return list;
    }

    public static void Log(string what, Exception? e = null)
    {
        // Failures while logging are swallowed, so Log can be called from error paths without
        // throwing again.
        try { Directory.CreateDirectory(Dir); File.AppendAllText(ErrorLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {what}{(e == null ? "" : $": {e}")}\n"); }
        catch { }
    }
}

/// <summary>The settings, as kept in config.json.</summary>
public sealed class AppConfig
{
    public List<Profile> Profiles { get; set; } = [];
    /// <summary>
    /// Index into Profiles; Load clamps it into range.
    /// </summary>
    public int ActiveProfile { get; set; }
    /// <summary>
    /// Zero-based index into the active profile's Slots; Load clamps it too.
    /// </summary>
    public int ActiveSlot { get; set; }
    /// <summary>Set once the old app's profiles have been looked for, so they are imported once.</summary>
    public bool ImportedOldProfiles { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>"all", or "selected" for only the apps in Targets.</summary>
    public string ShowIn { get; set; } = "all";
    /// <summary>Lower-case exe names, such as "game.exe".</summary>
    public List<string> Targets { get; set; } = [];
    /// <summary>The friendly name each target was chosen under.</summary>
    public Dictionary<string, string> TargetNames { get; set; } = [];
    /// <summary>
    /// The on/off key. A cleared key is written as null, so that it isn't read back as the
    /// default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? ToggleKey { get; set; } = "f8";
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public bool StartWithWindows { get; set; }
    public bool StartHidden { get; set; }
}
