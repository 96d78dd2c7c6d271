/*
 * Checks ProfileFormat end to end. It round-trips a profile through Serialize and Parse, and lists
 * input Parse must refuse with InvalidDataException. It checks the limits Clean applies, and the
 * conversion of the older mk_full_profile shape through FromV1Data.
 */
using System.Text.Json.Nodes;

namespace MKCrosshair.Tests;

/// <summary>Profile files: this app's .mkc format and the old app's profiles.</summary>
public class ProfileFormatTests
{
    [Fact]
    public void ExportThenImportKeepsTheProfileAndLeavesTheOriginalAsItWas()
    {
        // Rotation 200 lies outside Design.Clamp's 0 to 90, so the round trip should give 90.
        var design = new Design { Color = "#ff0000", Length = 14, Gap = 3, Thickness = 3, Dot = true, DotSize = 5, Rotation = 200 };
        var original = new Profile
        {
            Name = "  Sniper  ",
            Slots = { new Slot { Name = "Long", Key = "q", Design = design }, new Slot { Name = "Pic", Key = "f2", Kind = "image", Png = "iVBORw0KGgo=" } },
        };

        var back = ProfileFormat.Parse(ProfileFormat.Serialize(original));

        // The padded name comes back trimmed.
        Assert.Equal("Sniper", back.Name);
        Assert.Equal(["q", "f2"], back.Slots.Select(s => s.Key));
        var d = back.Slots[0].Design!;
        Assert.Equal((14.0, 3.0, 3.0, true, 5.0, 90.0), (d.Length, d.Gap, d.Thickness, d.Dot, d.DotSize, d.Rotation));
        Assert.True(back.Slots[1].IsImage);
        Assert.Equal("iVBORw0KGgo=", back.Slots[1].Png);
        // Serialize cleans a copy: the caller's name and numbers stay untouched.
        Assert.Equal("  Sniper  ", original.Name);
        Assert.Equal(200, design.Rotation);
    }

    /// <summary>
    /// Broken JSON, another type, a JSON null, an empty slot list, a top-level array and a
    /// non-array slots field each count as unusable.
    /// </summary>
    [Theory]
    [InlineData("not json {")]
    [InlineData("{\"type\":\"something_else\"}")]
    [InlineData("null")]
    [InlineData("{\"type\":\"mk_crosshair_profile\",\"name\":\"Empty\",\"slots\":[]}")]
    [InlineData("[{\"type\":\"mk_crosshair_profile\"}]")]
    [InlineData("{\"type\":\"mk_crosshair_profile\",\"name\":\"Wrong\",\"slots\":\"none\"}")]
    public void ParseRefusesWhatIsNotAUsableProfile(string text) =>
        Assert.Throws<InvalidDataException>(() => ProfileFormat.Parse(text));

    [Fact]
    public void CleanClampsCutsNamesAndKeepsFifteenCrosshairs()
    {
        // 35 characters exceeds the 30-character slot-name limit. Opacity 5 clamps to 1, Length -3
        // to 0 and Thickness 99 to 12. "red" isn't #rrggbb and falls back to green, while
        // uppercase hex is lowercased.
        var slots = new List<Slot>
        {
            new() { Name = new string('s', 35), Design = new Design { Opacity = 5, Length = -3, Thickness = 99, Color = "red", OutlineColor = "#ABCDEF" } },
            null!,
            new() { Name = " ", Kind = "image" },
        };
        // 3 + 14 gives 17 slots, more than the 15 Clean keeps.
        slots.AddRange(Enumerable.Range(0, 14).Select(i => new Slot { Name = $"Extra {i}" }));
        var p = ProfileFormat.Clean(new Profile { Name = new string('p', 50), Slots = slots });

        // A 50-character profile name is cut to 40.
        Assert.Equal(40, p.Name.Length);
        Assert.Equal("Crosshair profile", ProfileFormat.Clean(new Profile { Name = "  ", Slots = [new Slot()] }).Name);
        // 15 are looked at, and the null among them is dropped.
        Assert.Equal(14, p.Slots.Count);
        Assert.Equal(30, p.Slots[0].Name.Length);
        var d = p.Slots[0].Design!;
        Assert.Equal((1.0, 0.0, 12.0, "#00ff00", "#abcdef"), (d.Opacity, d.Length, d.Thickness, d.Color, d.OutlineColor));
        // A picture with no PNG becomes a design, named by its place once the null is gone.
        Assert.Equal(("Crosshair 2", "design", false), (p.Slots[1].Name, p.Slots[1].Kind, p.Slots[1].Design is null));
    }

    [Fact]
    public void AnOldProfileConvertsItsPresetsAndKeys()
    {
        // The older shape lists active picture numbers, and keybinds are keyed by those numbers as
        // strings.
        var old = JsonNode.Parse("""
            {"type":"mk_full_profile","profile_name":"Old","data":{"color":"blue","active_slots":[1,5,9],
             "keybinds":{"1":"a","5":7},"images":{}}}
            """)!.ToJsonString();

        var p = ProfileFormat.Parse(old);

        Assert.Equal("Old", p.Name);
        // Picture 9 has no image and is skipped; the keybind that isn't a string is no key.
        Assert.Equal([("Skin 1", "a"), ("Skin 5", null)], p.Slots.Select(s => (s.Name, s.Key)));
        // "blue" isn't #rrggbb, so every converted design keeps the default green.
        Assert.All(p.Slots, s => Assert.Equal("#00ff00", s.Design!.Color));
        Assert.Equal((0.0, 45.0), (p.Slots[0].Design!.Gap, p.Slots[1].Design!.Rotation));
        var noColor = ProfileFormat.FromV1Data("No colour", JsonNode.Parse("""{"active_slots":[3]}""")!);
        Assert.Equal("#00ff00", noColor.Slots[0].Design!.Color);
        // A profile whose only picture has no image converts to nothing and is refused.
        Assert.Throws<InvalidDataException>(() => ProfileFormat.FromV1Data("Nothing", JsonNode.Parse("""{"active_slots":[9]}""")!));
    }
}
