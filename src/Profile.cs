using System.Text.Json;
using System.Text.Json.Serialization;

namespace MKCrosshair;

/// <summary>A named set of up to 15 crosshairs, as kept in config.json and in a .mkc file.</summary>
public sealed class Profile
{
    public string Type { get; set; } = "mk_crosshair_profile";
    public int Version { get; set; } = 2;
    public string Name { get; set; } = "";
    public List<Slot> Slots { get; set; } = [];

    /// <summary>
    /// A deep copy, made through JSON so that every slot and design is new and the original
    /// stays as it was.
    /// </summary>
    public Profile Clone() => JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(this, Json.Options), Json.Options)!;
}

/// <summary>One crosshair of a profile: a design drawn from numbers, or a picture.</summary>
public sealed class Slot
{
    public string Name { get; set; } = "";
    /// <summary>The hotkey's name, as Keys.Name gives it; null for none.</summary>
    public string? Key { get; set; }
    /// <summary>"design" or "image".</summary>
    public string Kind { get; set; } = "design";
    /// <summary>The picture as a base64 PNG, for an image crosshair.</summary>
    public string? Png { get; set; }
    public Design? Design { get; set; }

    [JsonIgnore] public bool IsImage => Kind == "image";
}

/// <summary>A designed crosshair. The defaults draw a plain green cross.</summary>
public sealed class Design
{
    public string Color { get; set; } = "#00ff00";
    public double Opacity { get; set; } = 1;
    public bool Lines { get; set; } = true;
    public double Length { get; set; } = 10;
    public double Thickness { get; set; } = 2;
    public double Gap { get; set; } = 4;
    public bool TStyle { get; set; }
    public bool Dot { get; set; }
    public double DotSize { get; set; } = 4;
    public bool Circle { get; set; }
    public double CircleRadius { get; set; } = 12;
    public double CircleThickness { get; set; } = 2;
    public bool Outline { get; set; }
    public double OutlineThickness { get; set; } = 1;
    public string OutlineColor { get; set; } = "#000000";
    public double Rotation { get; set; }

    /// <summary>
    /// Brings every number into the range of its slider in the designer, and a colour that isn't
    /// #rrggbb back to its default.
    /// </summary>
    public void Clamp()
    {
        Opacity = Math.Clamp(Opacity, 0.1, 1);
        Length = Math.Clamp(Length, 0, 60);
        Thickness = Math.Clamp(Thickness, 1, 12);
        Gap = Math.Clamp(Gap, 0, 40);
        DotSize = Math.Clamp(DotSize, 1, 16);
        CircleRadius = Math.Clamp(CircleRadius, 2, 60);
        CircleThickness = Math.Clamp(CircleThickness, 1, 10);
        OutlineThickness = Math.Clamp(OutlineThickness, 1, 4);
        Rotation = Math.Clamp(Rotation, 0, 90);
        Color = Hex.IsColor(Color) ? Color.ToLowerInvariant() : "#00ff00";
        OutlineColor = Hex.IsColor(OutlineColor) ? OutlineColor.ToLowerInvariant() : "#000000";
    }

    public Design Clone() => (Design)MemberwiseClone();
}

/// <summary>Colours as they are written in profiles: "#rrggbb".</summary>
public static class Hex
{
    public static bool IsColor(string? s) => s is { Length: 7 } && s[0] == '#' && s.Skip(1).All(Uri.IsHexDigit);

    public static System.Windows.Media.Color ToColor(string s) =>
        System.Windows.Media.Color.FromRgb(Convert.ToByte(s[1..3], 16), Convert.ToByte(s[3..5], 16), Convert.ToByte(s[5..7], 16));
}

/// <summary>How config.json and .mkc files are written: camelCase names, indented, nulls left out.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
