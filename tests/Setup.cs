// A temporary home, state file and catalog server for every test, and the Engine as Program starts it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using SSWallpaper;

[SetUpFixture]
public class Home
{
    /// <summary>
    /// Dir is a unique temporary folder per run, Catalog holds the served copy of the stub catalog,
    /// and State is the shell state file.
    /// </summary>
    public static string Dir, State, Catalog;
    Process server;

    [OneTimeSetUp]
    public void Begin()
    {
        Dir = Path.Combine(Path.GetTempPath(), "ssw-tests-" + Guid.NewGuid().ToString("N"));
        // Stubs sit four directories above the test output folder; the catalog files are copied so
        // tests can move them without touching the originals.
        string stubs = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs");
        Catalog = Path.Combine(Dir, "catalog");
        Directory.CreateDirectory(Catalog);
        foreach (var f in Directory.GetFiles(Path.Combine(stubs, "catalog"))) File.Copy(f, Path.Combine(Catalog, Path.GetFileName(f)));
        State = Path.Combine(Dir, "state");
        // Set once before any test runs: configuration and shell state go into Dir, and loopback
        // audio reads the stub wav.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        Environment.SetEnvironmentVariable("SSW_SHELL_STATE", State);
        Environment.SetEnvironmentVariable("SSW_LOOPBACK_WAV", Path.Combine(stubs, "tone.wav"));
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server 8765 --bind 127.0.0.1") { WorkingDirectory = Catalog, UseShellExecute = false, RedirectStandardError = true });
        Thread.Sleep(1000);
    }

    [OneTimeTearDown]
    public void End() { if (!server.HasExited) server.Kill(); }
}

[Apartment(ApartmentState.STA)]
public abstract class EngineTest
{
    internal Engine engine;
    internal StringWriter output;

    [SetUp]
    public void Clean()
    {
        // Each test starts with no settings folder, an empty state file, the Modern layout and a
        // fresh console buffer.
        if (Directory.Exists(Settings.Folder)) Directory.Delete(Settings.Folder, true);
        File.WriteAllText(Home.State, "");
        Environment.SetEnvironmentVariable("SSW_SHELL_LAYOUT", "Modern");
        Console.SetOut(output = new StringWriter());
    }

    [TearDown]
    public void Stop() => engine?.Dispose();

    // Items i0, i1, ... of the given kinds in library.json, then a started Engine.
    internal void Start(params string[] kinds)
    {
        Directory.CreateDirectory(Library.Folder);
        // Example: Start("image", "video") writes empty i0.bin and p0.png for an image item, and
        // i1.bin and p1.png for a video item.
        var items = kinds.Select((k, i) => new Item { Id = "i" + i, Kind = k, File = "i" + i + ".bin", Poster = "p" + i + ".png" }).ToList();
        foreach (var i in items) { File.WriteAllText(Path.Combine(Library.Folder, i.File), ""); File.WriteAllText(Path.Combine(Library.Folder, i.Poster), ""); }
        File.WriteAllText(Path.Combine(Library.Folder, "library.json"), Settings.ToJson(items));
        engine = new Engine();
        var t = engine.Start();
        Pump(() => t.IsCompleted);
    }

    /// <summary>
    /// Polls every 10 ms, running queued window messages, until the condition holds or ms elapses;
    /// a timeout returns quietly and leaves the failure to the next assertion.
    /// </summary>
    internal static void Pump(Func<bool> until, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    internal static string[] Devices => Screen.AllScreens.Select(s => s.DeviceName).ToArray();

    // What each display's page was sent, as the WebView2 stand-in wrote it, since the last Take.
    internal List<string> Take(string device) =>
        output.ToString().Split('\n').Where(l => l.StartsWith("[webview2 " + device + "] post "))
              .Select(l => l.Substring(l.IndexOf(" post ") + 6).Trim()).ToList();

    /// <summary>
    /// After this, Take returns only posts written later.
    /// </summary>
    internal void Forget() => output.GetStringBuilder().Clear();

    internal void Watch() => engine.Update(new Dictionary<string, object>());
}
