/*
 * Runs Storage against an empty temporary data folder, so no real settings are read or written.
 * The folder is emptied before each test. The tests cover the first-run defaults, a save and load
 * round trip, recovery from a broken config.json, the clean-up Load applies, and the one-time
 * import of profiles from an mk_config.json placed beside the test binaries.
 */
using System.Runtime.CompilerServices;

namespace MKCrosshair.Tests;

/// <summary>Settings, through Storage, in a fresh folder of their own.</summary>
public class StorageTests
{
    /// <summary>Storage.Dir is read once, so the folder is set before any test touches Storage.</summary>
    [ModuleInitializer]
    internal static void UseATemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("MKC_DATA_DIR", Directory.CreateTempSubdirectory("mkc-data-").FullName);

    static string Config => Path.Combine(Storage.Dir, "config.json");

    /// <summary>
    /// xUnit builds a new instance for each test, so each one starts with no config.json and no
    /// error log.
    /// </summary>
    public StorageTests() { foreach (var f in Directory.GetFiles(Storage.Dir)) File.Delete(f); }

    [Fact]
    public void TheFirstLoadGivesTheDefaultProfile()
    {
        var cfg = Storage.Load();

        var p = Assert.Single(cfg.Profiles);
        Assert.Equal("Default", p.Name);
        Assert.Equal(["Cross", "Gap cross", "Dot", "Circle", "X"], p.Slots.Select(s => s.Name));
        Assert.Equal(["1", "2", "3", "4", "5"], p.Slots.Select(s => s.Key));
        Assert.Equal(("f8", true, "all"), (cfg.ToggleKey, cfg.Enabled, cfg.ShowIn));
    }

    [Fact]
    public void SaveThenLoadGivesTheSameSettingsBack()
    {
        var cfg = Storage.Load();
        cfg.Profiles.Add(new Profile { Name = "Mine", Slots = [new Slot { Name = "Big", Key = "q", Design = new Design { Length = 30 } }] });
        cfg.ActiveProfile = 1;
        cfg.ShowIn = "selected";
        cfg.Targets.Add("game.exe");
        cfg.TargetNames["game.exe"] = "The Game";
        cfg.ToggleKey = null;  // Esc in the editor: no on/off key
        cfg.OffsetX = -12;
        cfg.StartHidden = true;
        Storage.Save(cfg);

        var back = Storage.Load();

        // The saved file matching the reloaded settings, written with Json.Options, shows that
        // Load changed nothing that was saved.
        Assert.Equal(File.ReadAllText(Config), System.Text.Json.JsonSerializer.Serialize(back, Json.Options));
        Assert.Null(back.ToggleKey);
        Assert.Equal((1, "Big", 30.0), (back.ActiveProfile, back.Profiles[1].Slots[0].Name, back.Profiles[1].Slots[0].Design!.Length));
    }

    [Fact]
    public void AnUnreadableConfigGivesFreshSettingsAndKeepsACopy()
    {
        File.WriteAllText(Config, "{ broken");

        var cfg = Storage.Load();

        Assert.Equal("Default", Assert.Single(cfg.Profiles).Name);
        // The unreadable text is kept beside config.json with a .broken suffix before fresh
        // settings replace it.
        Assert.Equal("{ broken", File.ReadAllText(Config + ".broken"));
        Assert.Contains("config.json unreadable", File.ReadAllText(Storage.ErrorLog));
    }

    [Fact]
    public void LoadDropsEmptyProfilesAndClampsTheActiveOnes()
    {
        // ImportedOldProfiles is true, so no old profiles are imported here. ActiveProfile 7 and
        // ActiveSlot 99 are both out of range.
        Storage.Save(new AppConfig
        {
            ImportedOldProfiles = true, ActiveProfile = 7, ActiveSlot = 99,
            Profiles = { new Profile { Name = "Empty" }, Storage.DefaultProfile() },
        });

        var cfg = Storage.Load();

        Assert.Equal("Default", Assert.Single(cfg.Profiles).Name);
        // After "Empty" is dropped one profile is left, so the profile index clamps to 0. The slot
        // clamps to 4, the last of Default's five.
        Assert.Equal((0, 4), (cfg.ActiveProfile, cfg.ActiveSlot));
    }

    [Fact]
    public void TheOldAppsProfilesAreImportedOnce()
    {
        var old = Path.Combine(AppContext.BaseDirectory, "mk_config.json");
        // "Broken" has only picture 9, which FromV1Data refuses, so it is logged and skipped,
        // leaving an import count of 1.
        File.WriteAllText(old, """{"profiles":{"From the old app":{"color":"#ff0000","active_slots":[2]},"Broken":{"active_slots":[9]}}}""");
        try
        {
            var cfg = Storage.Load();
            Assert.Equal("From the old app", Assert.Single(cfg.Profiles).Name);
            Assert.Equal(1, Storage.OldImportCount);
            Assert.Contains("old profile 'Broken' skipped", File.ReadAllText(Storage.ErrorLog));

            // The saved settings record that the import happened, so loading again doesn't add the
            // profile a second time.
            Storage.Save(cfg);
            Assert.Single(Storage.Load().Profiles);
        }
        finally { File.Delete(old); }
    }
}
