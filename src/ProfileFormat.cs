using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

namespace MKCrosshair;

/// <summary>Profiles travel as small .mkc files, one profile each.</summary>
public static class ProfileFormat
{
    // ---- the old app's preset skins, as design specs ----
    private static Design OldPreset(int n, string color) => n switch
    {
        1 => new() { Color = color, Lines = true, Length = 10, Gap = 0, Thickness = 2 },
        2 => new() { Color = color, Lines = true, Length = 10, Gap = 5, Thickness = 2, Dot = true, DotSize = 4 },
        3 => new() { Color = color, Lines = false, Dot = true, DotSize = 6 },
        4 => new() { Color = color, Lines = false, Circle = true, CircleRadius = 12, CircleThickness = 2, Dot = true, DotSize = 4 },
        _ => new() { Color = color, Lines = true, Length = 11, Gap = 0, Thickness = 2, Rotation = 45 },
    };

    /// <summary>Parses a .mkc file — either this app's own format, or a profile saved by the old app.</summary>
    public static Profile Parse(string text)
    {
        // A parse failure of any kind becomes one InvalidDataException, so callers only need to
        // catch that type.
        JsonNode root;
        try { root = JsonNode.Parse(text)!; }
        catch { throw new InvalidDataException("That file isn't a crosshair profile (.mkc)."); }

        // JSON of the wrong shape (an array, a field of the wrong type, an old profile missing a
        // part) fails below with other exceptions, which become the same InvalidDataException.
        try
        {
            // A missing "type" gives null here, which falls through to the rejection below rather than
            // throwing.
            var type = (string?)root?["type"];
            // Files saved by the old app carry "mk_full_profile" and are converted instead of
            // deserialized.
            if (type == "mk_full_profile") return FromV1(root!);
            if (type != "mk_crosshair_profile") throw new InvalidDataException("That file isn't an CALNELIA Crosshair profile (.mkc).");
            // The JSON literal null deserializes to null, which is reported as an empty profile.
            var p = root!.Deserialize<Profile>(Json.Options) ?? throw new InvalidDataException("That profile is empty.");
            return Clean(p);
        }
        catch (Exception e) when (e is not InvalidDataException) { throw new InvalidDataException("That file isn't a crosshair profile (.mkc).", e); }
    }

    /// <summary>Makes a profile safe & sane: known shapes, clamped numbers, at most 15 crosshairs.
    /// An image crosshair forgets any leftover design, so its PNG is all there is.</summary>
    public static Profile Clean(Profile p)
    {
        // Type and version are overwritten on every clean, so a parsed or imported profile always
        // leaves in this app's own format.
        p.Type = "mk_crosshair_profile";
        p.Version = 2;
        // The name is trimmed and then cut to 40 characters; a blank name gets a stock one.
        p.Name = string.IsNullOrWhiteSpace(p.Name) ? "Crosshair profile" : p.Name.Trim()[..Math.Min(40, p.Name.Trim().Length)];
        // Only the first 15 entries are looked at, and nulls are dropped after that cut, so a list
        // with nulls can end up shorter than 15.
        p.Slots = (p.Slots ?? []).Take(15).Where(s => s != null).Select((s, i) =>
        {
            // The fallback number comes from the position after nulls are removed, so names stay
            // 1, 2, 3 with no gaps.
            s.Name = string.IsNullOrWhiteSpace(s.Name) ? $"Crosshair {i + 1}" : s.Name.Trim()[..Math.Min(30, s.Name.Trim().Length)];
            // An image slot with no PNG falls back to a default design, so every slot keeps
            // exactly one of Png or Design.
            if (s.Kind == "image" && !string.IsNullOrEmpty(s.Png)) s.Design = null;
            else { s.Kind = "design"; s.Png = null; (s.Design ??= new Design()).Clamp(); }
            return s;
        }).ToList();
        // A profile must keep at least one crosshair; callers rely on Slots[0] existing.
        if (p.Slots.Count == 0) throw new InvalidDataException("This profile has no crosshairs in it.");
        return p;
    }

    // ---- profiles from the old app ----

    public static Profile FromV1(JsonNode root) =>
        FromV1Data(root["profile_name"]?.GetValue<string>() ?? "Imported profile", root["data"]);

    public static Profile FromV1Data(string name, JsonNode data)
    {
        // A missing or malformed colour becomes green, and it is lowercased so equal colours
        // compare equal.
        var color = data["color"]?.GetValue<string>() ?? "#00ff00";
        if (!Hex.IsColor(color)) color = "#00ff00";
        color = color.ToLowerInvariant();
        var keybinds = data["keybinds"] as JsonObject;
        var images = data["images"] as JsonObject; // {"8": base64 PNG, ...}
        var profile = new Profile { Name = name };
        var active = data["active_slots"] as JsonArray ?? [];
        // A non-integer entry in active_slots throws here and stops the whole profile.
        foreach (var idx in active.Select(x => x!.GetValue<int>()))
        {
            string? key = null;
            // A keybind that isn't a string is treated as no key instead of failing the import.
            try { key = keybinds?[idx.ToString()]?.GetValue<string>(); } catch { }
            // Numbers 5 and below are preset skins (anything other than 1–4 draws the X); higher
            // numbers are pictures, and one with no stored image is skipped.
            if (idx <= 5)
                profile.Slots.Add(new Slot { Name = $"Skin {idx}", Key = key, Design = OldPreset(idx, color) });
            else if (images?[idx.ToString()]?.GetValue<string>() is { } png)
                profile.Slots.Add(new Slot { Name = $"Custom {idx}", Key = key, Kind = "image", Png = BlackToTransparent(png) });
        }
        // Cleaning throws if no slot survived, so an old profile with nothing usable is rejected.
        return Clean(profile);
    }

    /// <summary>The old pictures have a black background, so pure black pixels are turned
    /// transparent, keeping the crosshair's own colours.</summary>
    public static string BlackToTransparent(string b64)
    {
        // Invalid base64 throws FormatException out of this method.
        var src = DecodePng(b64);
        var conv = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Bgra32 takes 4 bytes per pixel with no padding, so a 30-pixel-wide image has a 120-byte
        // stride.
        int w = conv.PixelWidth, h = conv.PixelHeight, stride = w * 4;
        var px = new byte[h * stride];
        conv.CopyPixels(px, stride, 0);
        // Bytes run B, G, R, A, so only exact 0,0,0 is cleared; near-black anti-aliased edges keep
        // their alpha.
        for (int i = 0; i < px.Length; i += 4)
            if (px[i] == 0 && px[i + 1] == 0 && px[i + 2] == 0) px[i + 3] = 0; // black → fully clear
        return EncodePng(BitmapSource.Create(w, h, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, px, stride));
    }

    public static BitmapSource DecodePng(string b64)
    {
        using var ms = new MemoryStream(Convert.FromBase64String(b64));
        var frame = BitmapDecoder.Create(ms,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        // Frozen, the bitmap can be used from other threads; OnLoad has already read the stream,
        // so disposing it afterwards is fine.
        frame.Freeze();
        return frame;
    }

    public static string EncodePng(BitmapSource bmp)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// A clone is cleaned so that saving never changes the caller's profile.
    /// </summary>
    public static string Serialize(Profile p) => JsonSerializer.Serialize(Clean(p.Clone()), Json.Options);

    /// <summary>Turns a user picture (PNG/JPG/BMP/GIF) into a small transparent-capable PNG.</summary>
    public static string PictureToPng(string path)
    {
        BitmapSource src = BitmapDecoder.Create(new Uri(path),
            BitmapCreateOptions.None,
            BitmapCacheOption.OnLoad).Frames[0];
        // The longer side is scaled down to 200 pixels and never up, e.g. 800×400 gives k = 0.25
        // and becomes 200×100.
        double k = Math.Min(1.0, 200.0 / Math.Max(src.PixelWidth, src.PixelHeight));
        if (k < 1) src = new TransformedBitmap(src, new System.Windows.Media.ScaleTransform(k, k));
        return EncodePng(new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0));
    }
}
