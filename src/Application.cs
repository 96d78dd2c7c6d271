using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using WForms = System.Windows.Forms;

namespace MKCrosshair;

/// <summary>
/// The program's start: the hidden self-test, one running instance that later starts hand their
/// links and files to, the tray icon, and the main window.
/// </summary>
public partial class App
{
    /// <summary>Per user, so that another user's running instance is never handed a start.</summary>
    static readonly string PipeName = "MKCrosshair.Start." + Environment.UserName;

    /// <summary>Held while this instance runs, so that a later start knows to hand on.</summary>
    Mutex? running;
    Engine? engine;
    MainWindow? main;
    WForms.NotifyIcon? tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        if (args.Length >= 2 && args[0] == "--selftest")
        {
            SelfTest.Run(args[1], args.Length > 2 ? args[2] : null);
            Shutdown();
            return;
        }

        running = new Mutex(true, PipeName, out bool first);
        if (!first)
        {
            HandOn(args);
            Shutdown();
            return;
        }

        var cfg = Storage.Load();
        Integration.Register();
        engine = new Engine(cfg);

        var menu = new WForms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowMain());
        menu.Items.Add("Exit", null, (_, _) => Shutdown());
        tray = new WForms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Integration.ExePath),
            Text = typeof(App).Assembly.GetName().Name,
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => ShowMain();

        Open(args);
        if (Storage.OldImportCount > 0)
            main?.Toast($"Imported {Storage.OldImportCount} profile{(Storage.OldImportCount == 1 ? "" : "s")} from the old app.");
        Listen();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Saves a pending change, takes the overlay and hooks down, and takes the icon off the tray.
        engine?.Dispose();
        tray?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Shows the main window, unless Windows started the program at sign-in ("--hidden") and it
    /// is set to start hidden, then adds every link or file among the arguments.
    /// </summary>
    void Open(string[] args)
    {
        if (!(args.Contains("--hidden") && engine!.Cfg.StartHidden)) ShowMain();
        foreach (var arg in args.Where(a => a != "--hidden")) Add(arg);
    }

    /// <summary>Adds a profile from a mkcrosshair:// link (its last path segment is the id) or a .mkc file.</summary>
    async void Add(string arg)
    {
        bool link = arg.StartsWith("mkcrosshair:", StringComparison.OrdinalIgnoreCase);
        try
        {
            var p = engine!.AddProfile(link
                ? await Website.Download(arg.TrimEnd('/').Split('/')[^1])
                : ProfileFormat.Parse(File.ReadAllText(arg)));
            var w = ShowMain();
            w.Reload();
            w.Toast($"Added “{p.Name}” and switched to it.");
        }
        catch (Exception ex)
        {
            ShowMain().Toast(ex is InvalidDataException ? ex.Message
                : link ? "That crosshair couldn't be downloaded." : "That file couldn't be opened.", bad: true);
        }
    }

    /// <summary>Shows the main window, making a new one when the last one was closed.</summary>
    MainWindow ShowMain()
    {
        if (main == null)
        {
            var w = new MainWindow(engine!);
            // Closing the window leaves the crosshair running in the tray.
            w.Closed += (_, _) => main = null;
            main = w;
        }
        main.Show();
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Activate();
        return main;
    }

    /// <summary>Hands this start's arguments, one a line, to the running instance.</summary>
    static void HandOn(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            foreach (var arg in args) writer.WriteLine(arg);
        }
        catch (Exception ex) { Storage.Log("handing the start to the running instance failed", ex); }
    }

    /// <summary>
    /// Takes what later starts hand on. The awaits come back on the UI thread, so each start is
    /// handled there.
    /// </summary>
    async void Listen()
    {
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                var args = new List<string>();
                while (await reader.ReadLineAsync() is { } line) args.Add(line);
                Open(args.ToArray());
            }
            catch (IOException ex) { Storage.Log("a later start couldn't be read", ex); }
        }
    }
}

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
