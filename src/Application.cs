using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MKCrosshair;

/// Registry wiring: the mkcrosshair:// protocol, import-on-double-click, start with Windows.
static class Integration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string ExePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "CALNELIA Crosshair.exe");

    public static void Register()
    {
        try
        {
            // Quoting the path keeps a path with spaces as one argument in the shell commands
            // below.
            var exe = "\"" + ExePath + "\"";
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\mkcrosshair"))
            {
                k.SetValue("", "URL:CALNELIA Crosshair");
                k.SetValue("URL Protocol", "");
                using (var i = k.CreateSubKey("DefaultIcon")) i.SetValue("", exe + ",0");
                // "%1" receives the clicked link or file path, quoted so that spaces in it
                // survive.
                using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", exe + " \"%1\"");
            }
            // Maps the .mkc extension to the ProgID below, which holds the icon and open command
            // for profiles.
            using (var e = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.mkc"))
                e.SetValue("", "MKCrosshair.Profile");
            using (var p = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MKCrosshair.Profile"))
            {
                p.SetValue("", "CALNELIA Crosshair profile");
                using (var i = p.CreateSubKey("DefaultIcon")) i.SetValue("", exe + ",0");
                using (var c = p.CreateSubKey(@"shell\open\command")) c.SetValue("", exe + " \"%1\"");
            }
        }
        catch (Exception ex) { Storage.Log("registering mkcrosshair:// failed", ex); }
    }

    public static void SetStartWithWindows(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // --hidden marks a launch made by Windows at sign-in.
            if (on) k.SetValue("CALNELIA Crosshair", "\"" + ExePath + "\" --hidden");
            else k.DeleteValue("CALNELIA Crosshair", false);
        }
        catch (Exception ex) { Storage.Log("start with Windows failed", ex); }
    }
}

/// The crosshair gallery website, read over its public JSON API.
static class Website
{
    /// <summary>
    /// MKC_SITE overrides the gallery address; trimming '/' keeps the later "/api" and
    /// "/crosshairs" joins from doubling the slash.
    /// </summary>
    public static readonly string Site =
        (Environment.GetEnvironmentVariable("MKC_SITE") ?? "https://crosshairs.example").TrimEnd('/');
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static Website() => http.DefaultRequestHeaders.UserAgent.ParseAdd("MKCrosshair/2.0");

    /// Up to 100 shared crosshairs in the given `sort` order, filtered by `q`.
    public static async Task<List<Item>> List(string sort, string q)
    {
        var url = $"{Site}/api/crosshairs?sort={Uri.EscapeDataString(sort)}&limit=100&q={Uri.EscapeDataString(q)}";
        // A missing or non-array "items" gives an empty list rather than an error.
        var j = JsonNode.Parse(await http.GetStringAsync(url))?["items"] as JsonArray ?? new JsonArray();
        // Every item must carry a string "id"; other fields default to empty or 0. A relative
        // preview path is prefixed with Site.
        return j.Select(x => new Item(
            Id: x!["id"]!.GetValue<string>(),
            Name: x["name"]?.GetValue<string>() ?? "",
            Description: x["description"]?.GetValue<string>() ?? "",
            Author: x["author"]?.GetValue<string>() ?? "",
            Slots: x["slots"]?.GetValue<int>() ?? 0,
            Downloads: x["downloads"]?.GetValue<int>() ?? 0,
            Preview: x["preview"]?.GetValue<string>() is string p ? Site + p : null))
          .ToList();
    }

    /// Downloads one shared crosshair.
    public static async Task<Profile> Download(string id)
    {
        // The id is placed in the URL path, so only 4–40 letters, digits, '_' and '-' are
        // accepted.
        if (!Regex.IsMatch(id, @"^[A-Za-z0-9_-]{4,40}$")) throw new InvalidDataException("That link isn't valid.");
        return ProfileFormat.Parse(await http.GetStringAsync($"{Site}/crosshairs/{id}/download"));
    }

    public static Task<byte[]> Bytes(string url) => http.GetByteArrayAsync(url);

    public record Item(string Id, string Name, string Description, string Author, int Slots, int Downloads,
        string? Preview);
}
