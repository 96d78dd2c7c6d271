// Stands in for the crosshair gallery website, which can't be had here. It serves the same JSON
// API, downloads and upload page, keeping the shared crosshairs in memory, starting from
// crosshairs.json.
using System.Net;
using System.Text.Json.Nodes;

namespace Gallery;

/// <summary>One shared profile: its .mkc text and what the list shows of it.</summary>
sealed class Entry
{
    public required string Id, Name, Description, Author, Mkc;
    public required int Slots, Downloads;
    /// <summary>The first crosshair's PNG, when that crosshair is a picture.</summary>
    public byte[]? Png;
}

/// <summary>The gallery server.</summary>
public static class Server
{
    // Oldest first, so "new" reads the list backwards. Guarded by locking the list itself.
    static readonly List<Entry> Entries = Load();

    public static void Main(string[] args)
    {
        var i = Array.IndexOf(args, "--urls");
        Start(i >= 0 && i + 1 < args.Length ? args[i + 1] : "http://127.0.0.1:5080").WaitForShutdown();
    }

    /// <summary>
    /// Builds and starts the site on `url`; with port 0 a free port is taken, and app.Urls gives
    /// the address actually bound.
    /// </summary>
    public static WebApplication Start(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        app.MapGet("/api/crosshairs", (string? sort, int? limit, string? q) =>
        {
            lock (Entries)
            {
                var found = Entries.Where(e => string.IsNullOrEmpty(q) ||
                    new[] { e.Name, e.Description, e.Author }.Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase)));
                found = sort == "new" ? found.Reverse() : found.OrderByDescending(e => e.Downloads);
                return Results.Json(new
                {
                    items = found.Take(limit ?? int.MaxValue).Select(e => new
                    {
                        e.Id, e.Name, e.Description, e.Author, e.Slots, e.Downloads,
                        Preview = e.Png == null ? null : $"/crosshairs/{e.Id}/preview.png",
                    }).ToList(),
                });
            }
        });

        app.MapGet("/crosshairs/{id}/preview.png", (string id) =>
            Find(id)?.Png is { } png ? Results.Bytes(png, "image/png") : Results.NotFound());

        app.MapGet("/crosshairs/{id}/download", (string id) =>
        {
            lock (Entries)
            {
                if (Find(id) is not { } e) return Results.NotFound();
                e.Downloads++;
                return Results.Text(e.Mkc, "application/json");
            }
        });

        app.MapGet("/", Page);
        app.MapGet("/crosshairs/upload", Page);

        app.MapPost("/crosshairs/upload", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            if (form.Files["file"] is not { } file) return Results.Text("No file was sent.", statusCode: 400);
            using var reader = new StreamReader(file.OpenReadStream());
            var e = Make(Guid.NewGuid().ToString("N")[..12], await reader.ReadToEndAsync(),
                form["author"].ToString(), form["description"].ToString(), 0);
            if (e == null) return Results.Text("That file isn't a crosshair profile (.mkc).", statusCode: 400);
            lock (Entries) Entries.Add(e);
            return Results.Redirect("/");
        });

        app.Start();
        return app;
    }

    static Entry? Find(string id)
    {
        lock (Entries) return Entries.Find(e => e.Id == id);
    }

    /// <summary>The one HTML page: the shared crosshairs, then the upload form.</summary>
    static IResult Page()
    {
        static string H(string s) => WebUtility.HtmlEncode(s);
        string rows;
        lock (Entries)
            rows = string.Concat(Entries.AsEnumerable().Reverse().Select(e =>
                $"<li><a href=\"/crosshairs/{H(e.Id)}/download\">{H(e.Name)}</a> by {H(e.Author)}: " +
                $"{H(e.Description)} ({e.Slots} crosshairs, {e.Downloads} downloads)</li>\n"));
        return Results.Content($"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>Crosshair gallery</title></head><body>
            <h1>Shared crosshairs</h1>
            <ul>
            {rows}</ul>
            <h2>Share yours</h2>
            <form method="post" action="/crosshairs/upload" enctype="multipart/form-data">
            <p><input type="file" name="file" accept=".mkc" required></p>
            <p><input name="author" placeholder="Author"></p>
            <p><input name="description" placeholder="Description"></p>
            <p><button>Upload</button></p>
            </form>
            </body></html>
            """, "text/html; charset=utf-8");
    }

    /// <summary>An entry for `mkc`, or null when it isn't JSON of type mk_crosshair_profile.</summary>
    static Entry? Make(string id, string mkc, string author, string description, int downloads)
    {
        try
        {
            var root = JsonNode.Parse(mkc);
            if ((string?)root?["type"] != "mk_crosshair_profile") return null;
            var slots = root["slots"] as JsonArray ?? [];
            var first = slots.FirstOrDefault();
            return new Entry
            {
                Id = id, Name = (string?)root["name"] ?? "", Description = description, Author = author, Mkc = mkc,
                Slots = slots.Count, Downloads = downloads,
                Png = (string?)first?["kind"] == "image" && (string?)first["png"] is { } b64 ? Convert.FromBase64String(b64) : null,
            };
        }
        // Wrong JSON, a field of the wrong kind, or a PNG that isn't base64.
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    static List<Entry> Load() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "crosshairs.json")))!.AsArray()
            .Select(e => Make((string)e!["id"]!, e["profile"]!.ToJsonString(), (string)e["author"]!,
                (string)e["description"]!, (int)e["downloads"]!)!)
            .ToList();
}
