/*
 * NUnit tests that drive Engine on two displays and read back, per display, the JSON messages its
 * page was sent. As the tests use the EngineTest helpers, Start seeds the library with items of
 * the given kinds (ids i0, i1, … in that order) and starts the engine, Take lists a display's
 * messages since the last Forget, Pump runs the UI loop until a condition holds or time runs out,
 * and Watch runs one desktop-state check. Desktop state is scripted by writing key=value lines to
 * Home.State, and private members such as Rebuild, the rotate field and Timer.OnTick are reached
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using SSWallpaper;

public class EngineTests : EngineTest
{
    [Test]
    public void StartLoadsThePlayerOnEveryDisplay()
    {
        // With no wallpaper saved yet, each page is first told to show nothing and then sent the
        // effect settings.
        Start("video");
        Assert.That(Devices.Length, Is.EqualTo(2));
        foreach (var d in Devices)
        {
            StringAssert.Contains("[webview2 " + d + "] navigate https://app.sswallpaper/player.html", output.ToString());
            var sent = Take(d);
            StringAssert.StartsWith("{\"t\":\"empty\"}", sent[0]);
            StringAssert.StartsWith("{\"t\":\"fx\"", sent[1]);
        }
        // The catalog arrives asynchronously, so the loop is pumped until all three entries are
        // in.
        Pump(() => engine.Library.Catalog.Count == 3);
        Assert.That(engine.Library.Catalog.Count, Is.EqualTo(3));

        // Two display changes in quick succession leave one window per display.
        var rebuild = typeof(Engine).GetMethod("Rebuild", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // Rebuild is private and returns a Task; both are started before either is awaited, so the
        // two runs overlap.
        var first = (System.Threading.Tasks.Task)rebuild.Invoke(engine, null);
        var second = (System.Threading.Tasks.Task)rebuild.Invoke(engine, null);
        Pump(() => first.IsCompleted && second.IsCompleted);
        Assert.That(Application.OpenForms.OfType<WallpaperWindow>().Count(), Is.EqualTo(2));
    }

    [Test]
    public void ApplyToAllThenOneDisplay()
    {
        Start("video", "image");
        // With no device given, Apply sets the shared "*" entry, so every display gets i1.
        engine.Apply("i1");
        foreach (var d in Devices) StringAssert.Contains("\"id\":\"i1\"", Take(d).Last());
        Forget();
        // Only Devices[1] gets a message, and its src points at the item's file under the media
        // virtual host.
        engine.Apply("i0", Devices[1]);
        Assert.That(Take(Devices[0]), Is.Empty);
        StringAssert.Contains("\"src\":\"https://media.sswallpaper/i0.bin\"", Take(Devices[1]).Single());
        // Reading the saved file shows the change was persisted: Devices[0] falls back to "*"
        // (i1), while Devices[1] has its own entry (i0).
        var saved = Settings.Load();
        Assert.That(saved.WallpaperFor(Devices[0]), Is.EqualTo("i1"));
        Assert.That(saved.WallpaperFor(Devices[1]), Is.EqualTo("i0"));

        Forget();
        // An id that is not in the library sends nothing and leaves the shared entry unchanged.
        engine.Apply("unknown");
        Assert.That(Take(Devices[0]), Is.Empty);
        Assert.That(engine.Settings.Wallpaper["*"], Is.EqualTo("i1"));
    }

    [Test]
    public void ApplyCatalogDownloadsTheWidestFitAndApplies()
    {
        Start();
        Pump(() => engine.Library.Catalog.Count > 0);
        // The expected result is the 640-wide video variant, with both the media file and its
        // poster written into Library.Folder.
        var t = engine.ApplyCatalog("ocean");
        Pump(() => t.IsCompleted);
        var item = engine.Library.Items.Single();
        Assert.That(item.Kind, Is.EqualTo("video"));
        StringAssert.EndsWith("ocean-640.webm", item.Source);
        Assert.That(File.Exists(Path.Combine(Library.Folder, item.File)) && File.Exists(Path.Combine(Library.Folder, item.Poster)));
        StringAssert.Contains("\"id\":\"" + item.Id + "\"", Take(Devices[0]).Last());
    }

    [Test]
    public void NextWrapsOverVideoAndImageItemsAndByRotation()
    {
        // Items are i0 video, i1 web, i2 image, i3 video; from i3, Next wraps to i0, then passes
        // over i1, the web item, to land on i2.
        Start("video", "web", "image", "video");
        engine.Apply("i3");
        engine.Next();
        Assert.That(engine.Settings.WallpaperFor(Devices[0]), Is.EqualTo("i0"));
        engine.Next();
        Assert.That(engine.Settings.WallpaperFor(Devices[0]), Is.EqualTo("i2"));

        // With shuffle on, each of ten Next calls must pick an item other than the current one.
        engine.Update(new Dictionary<string, object> { ["RotateShuffle"] = true });
        for (int i = 0; i < 10; i++)
        {
            var before = engine.Settings.WallpaperFor(Devices[0]);
            engine.Next();
            Assert.That(engine.Settings.WallpaperFor(Devices[0]), Is.Not.EqualTo(before));
        }

        // RotateMinutes 0 must still give a one-minute interval of 60000 ms.
        engine.Update(new Dictionary<string, object> { ["Rotate"] = true, ["RotateMinutes"] = 0 });
        var rotate = (Timer)typeof(Engine).GetField("rotate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(engine);
        Assert.That(rotate.Enabled && rotate.Interval == 60000);
        var current = engine.Settings.WallpaperFor(Devices[0]);
        // OnTick is protected on Timer; invoking it raises Tick at once instead of waiting a
        // minute.
        typeof(Timer).GetMethod("OnTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(rotate, new object[] { EventArgs.Empty });
        Assert.That(engine.Settings.WallpaperFor(Devices[0]), Is.Not.EqualTo(current));
    }

    [Test]
    public void DeleteRemovesFilesAndSettingsAndEmptiesWindows()
    {
        Start("video", "image");
        engine.Apply("i0");
        engine.Apply("i1", Devices[1]);
        Forget();
        // i0 is the shared "*" wallpaper: its file i0.bin and poster p0.png must go, saved
        // settings must drop it, Devices[0] must be told to show nothing, and Devices[1] must be
        // sent i1 once.
        engine.Delete("i0");
        Assert.That(File.Exists(Path.Combine(Library.Folder, "i0.bin")) || File.Exists(Path.Combine(Library.Folder, "p0.png")), Is.False);
        Assert.That(Settings.Load().Wallpaper.ContainsValue("i0"), Is.False);
        Assert.That(Take(Devices[0]).Single(), Is.EqualTo("{\"t\":\"empty\"}"));
        StringAssert.Contains("\"id\":\"i1\"", Take(Devices[1]).Single());
        // A fresh Library loaded from disk confirms the deletion was written out, not just made in
        // memory.
        var reloaded = new Library();
        reloaded.Load();
        Assert.That(reloaded.Items.Select(i => i.Id), Is.EqualTo(new[] { "i1" }));
    }

    [Test]
    public void UpdateTunesSkipsBadValuesAndWritesStartup()
    {
        Start("video");
        Forget();
        // The string "1.5" must be converted and saved, while "loud" cannot become a double and
        // leaves Volume at 0; the unknown key and the null value must not stop the valid change,
        // which yields a tune message and then fx.
        engine.Update(new Dictionary<string, object> { ["Speed"] = "1.5", ["Volume"] = "loud", ["Bogus"] = 1, ["Wallpaper"] = null });
        var sent = Take(Devices[0]);
        StringAssert.Contains("\"t\":\"tune\"", sent[0]);
        StringAssert.Contains("\"speed\":1.5", sent[0]);
        StringAssert.Contains("\"t\":\"fx\"", sent[1]);
        Assert.That(Settings.Load().Speed, Is.EqualTo(1.5));
        Assert.That(engine.Settings.Volume, Is.EqualTo(0));

        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // The Run key is created first so OpenSubKey finds it; the value written must end in
        // --tray, the argument that keeps Program from opening the settings window.
        Registry.CurrentUser.CreateSubKey(run).Dispose();
        engine.Update(new Dictionary<string, object> { ["Startup"] = true });
        StringAssert.EndsWith("\" --tray", (string)Registry.CurrentUser.OpenSubKey(run).GetValue("SS Wallpaper"));
        engine.Update(new Dictionary<string, object> { ["Startup"] = false });
        Assert.That(Registry.CurrentUser.OpenSubKey(run).GetValue("SS Wallpaper"), Is.Null);
    }

    [Test]
    public void PauseByHandAndByTheDesktopState()
    {
        Start("video");
        // A manual pause gives the reason "paused" and sends pause to every display.
        engine.TogglePause();
        Assert.That(engine.PauseReason, Is.EqualTo("paused"));
        foreach (var d in Devices) Assert.That(Take(d).Last(), Is.EqualTo("{\"t\":\"pause\"}"));
        engine.TogglePause();
        Assert.That(engine.PauseReason, Is.EqualTo(""));

        Forget();
        File.WriteAllText(Home.State, "foreground=1\ncovers=1\n");
        // Two checks in a row over the same state send pause once, and only to Devices[0], the
        // display the foreground window covers.
        Watch(); Watch();
        Assert.That(engine.PauseReason, Is.EqualTo("fullscreen"));
        Assert.That(Take(Devices[0]).Count(m => m == "{\"t\":\"pause\"}"), Is.EqualTo(1));
        Assert.That(Take(Devices[1]).Count(m => m == "{\"t\":\"pause\"}"), Is.EqualTo(0));

        // Battery outranks fullscreen as the reason and also pauses Devices[1].
        File.WriteAllText(Home.State, "foreground=1\ncovers=1\nbattery=1\n");
        Watch();
        Assert.That(engine.PauseReason, Is.EqualTo("battery"));
        Assert.That(Take(Devices[1]).Last(), Is.EqualTo("{\"t\":\"pause\"}"));

        File.WriteAllText(Home.State, "foreground=1\nmaximized=1\n");
        // Update re-checks the state itself, without a Watch, and PauseMaximized now lets the
        // maximized window count.
        engine.Update(new Dictionary<string, object> { ["PauseMaximized"] = true });
        Assert.That(engine.PauseReason, Is.EqualTo("maximized"));

        // A notification state on its own is also reported as fullscreen and pauses Devices[1].
        File.WriteAllText(Home.State, "notification=3\n");
        Watch();
        Assert.That(engine.PauseReason, Is.EqualTo("fullscreen"));
        Assert.That(Take(Devices[1]).Last(), Is.EqualTo("{\"t\":\"pause\"}"));

        // An empty state clears every reason, and every display is sent play.
        File.WriteAllText(Home.State, "");
        Watch();
        Assert.That(engine.PauseReason, Is.EqualTo(""));
        foreach (var d in Devices) Assert.That(Take(d).Last(), Is.EqualTo("{\"t\":\"play\"}"));
    }

    [Test]
    public void AudioFramesFollowTheSoundAndStopWhilePaused()
    {
        Start("video");
        engine.Update(new Dictionary<string, object> { ["Spectrum"] = true });
        // Turning Spectrum on starts audio frames; the loop is pumped until more than five have
        // reached the page.
        Pump(() => Take(Devices[0]).Count(m => m.Contains("\"t\":\"audio\"")) > 5);
        var frame = Take(Devices[0]).Last(m => m.Contains("\"t\":\"audio\""));
        // The integer bands in b must be bass-heavy: the first four, the ones Audio takes its bass
        // value from, must exceed 20, and bands 8 onward must stay under a quarter of that peak.
        var b = ((object[])((Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(frame))["b"]).Select(Convert.ToInt32).ToArray();
        Assert.That(b.Take(4).Max(), Is.GreaterThan(20));
        Assert.That(b.Skip(8).Max(), Is.LessThan(b.Take(4).Max() / 4));

        engine.TogglePause();
        // 200 ms of pumping lets frames already on their way arrive before Forget, so the next 300
        // ms must bring none.
        Pump(() => false, 200);
        Forget();
        Pump(() => false, 300);
        Assert.That(Take(Devices[0]).Any(m => m.Contains("audio")), Is.False);
        engine.TogglePause();
        Pump(() => Take(Devices[0]).Any(m => m.Contains("audio")));
        Assert.That(Take(Devices[0]).Any(m => m.Contains("audio")));
    }

    [Test]
    public void DisposeClosesWindowsAndRestoresTheStaticWallpaper()
    {
        Start("video");
        // Sets the static wallpaper path in the registry; after Dispose, the state file must show
        // that this path was applied again.
        using (var k = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop")) k.SetValue("WallPaper", "/home/me/sea.jpg");
        var windows = Application.OpenForms.OfType<WallpaperWindow>().ToList();
        engine.Dispose();
        engine = null;
        Assert.That(windows.All(w => w.IsDisposed));
        StringAssert.Contains("wallpaper=/home/me/sea.jpg", File.ReadAllText(Home.State));
    }

    [Test]
    public void ShellLayoutsDescribeAndReattach()
    {
        Start("video");
        // Describe gives the layout, the parent's class and its children's classes: under Modern,
        // the parent is Progman and its children are SHELLDLL_DefView, one WinForms window per
        // display, and finally WorkerW.
        StringAssert.StartsWith("layout=Modern parent=Progman children: SHELLDLL_DefView WindowsForms10.Window WindowsForms10.Window", DesktopHost.Describe());
        StringAssert.EndsWith(" WorkerW", DesktopHost.Describe());
        using (var shot = DesktopHost.CaptureDesktop()) Assert.That(shot.Width, Is.EqualTo(1920));
        Assert.That(engine.Monitors().Count(), Is.EqualTo(2));

        var w = Application.OpenForms.OfType<WallpaperWindow>().First();
        // Detaching a window by hand makes it stale, and a single Watch must reattach it.
        Native.SetParent(w.Handle, IntPtr.Zero);
        Assert.That(DesktopHost.IsStale(w.Handle));
        Watch();
        Assert.That(DesktopHost.IsStale(w.Handle), Is.False);

        // SSW_SHELL_LAYOUT switches the scripted shell layout; under Classic, Watch must rehost
        // both windows under WorkerW.
        Environment.SetEnvironmentVariable("SSW_SHELL_LAYOUT", "Classic");
        Watch();
        Assert.That(DesktopHost.Describe(), Is.EqualTo("layout=Classic parent=WorkerW children: WindowsForms10.Window WindowsForms10.Window"));

        Environment.SetEnvironmentVariable("SSW_SHELL_LAYOUT", "None");
        // With layout None, Prepare fails and Current reports Layout.None.
        Assert.That(DesktopHost.Prepare(), Is.False);
        Assert.That(DesktopHost.Current, Is.EqualTo(DesktopHost.Layout.None));
    }
}
