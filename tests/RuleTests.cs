/*
 * Exercises library, settings and audio rules against the temporary home, catalog folder and local
 * server that Setup.cs prepares. Each test builds its objects directly, without a started Engine,
 * and waits for background work with Pump before asserting.
 */
using System;
using System.IO;
using System.Linq;
using NUnit.Framework;
using SSWallpaper;

public class RuleTests : EngineTest
{
    /// <summary>
    /// Starts a catalog refresh and pumps for up to five seconds until at least one entry has
    /// arrived.
    /// </summary>
    Library Refreshed()
    {
        var library = new Library();
        library.RefreshCatalog();
        Pump(() => library.Catalog.Count > 0);
        return library;
    }

    [Test]
    public void DownloadPicksTheSmallestWideEnoughFileOnceAndFailsToNull()
    {
        var library = Refreshed();
        int changed = 0;
        library.Changed += () => changed++;
        var ocean = library.Catalog.First(c => c.Id == "ocean");
        // With a requested width of 300, the expected pick is ocean-320.webm, the narrowest file
        // at least that wide, and Changed must fire exactly once.
        var t = library.Download(ocean, 300);
        Pump(() => t.IsCompleted);
        StringAssert.EndsWith("ocean-320.webm", t.Result.Source);
        Assert.That(changed, Is.EqualTo(1));
        // A repeat request for the same entry must return the identical item rather than a second
        // download.
        Assert.That(library.Download(ocean, 300).Result, Is.SameAs(t.Result));

        var bars = library.Download(library.Catalog.First(c => c.Id == "bars"), 300);
        Pump(() => bars.IsCompleted);
        Assert.That(bars.Result.Kind, Is.EqualTo("image"));

        // The entry's only file is absent from the server, so the result must be null and Items
        // must still hold just the two earlier downloads.
        var broken = new CatalogEntry { Id = "gone", Files = new System.Collections.Generic.List<CatalogFile> { new CatalogFile { W = 1, Url = "missing.webm" } } };
        var failed = library.Download(broken, 300);
        Pump(() => failed.IsCompleted);
        Assert.That(failed.Result, Is.Null);
        Assert.That(library.Items.Count, Is.EqualTo(2));
    }

    [Test]
    public void AFailedCatalogRefreshKeepsTheCatalog()
    {
        var library = Refreshed();
        // Moving catalog.json off the server makes the next refresh fail; the finally block moves
        // it back so later tests still find the catalog.
        File.Move(Path.Combine(Home.Catalog, "catalog.json"), Path.Combine(Home.Catalog, "moved.json"));
        try
        {
            library.RefreshCatalog();
            Pump(() => File.Exists(Path.Combine(Settings.Folder, "log.txt")));
            StringAssert.Contains("ERROR catalog", File.ReadAllText(Path.Combine(Settings.Folder, "log.txt")));
            Assert.That(library.Catalog.Count, Is.EqualTo(3));
        }
        finally { File.Move(Path.Combine(Home.Catalog, "moved.json"), Path.Combine(Home.Catalog, "catalog.json")); }
    }

    [Test]
    public void SettingsFallBackToTheSharedEntryAndToDefaults()
    {
        var s = new Settings();
        // An entry for the display's own name wins over the "*" entry, and with neither present
        // the result is null.
        s.Wallpaper["*"] = "shared";
        s.Wallpaper["two"] = "own";
        Assert.That(s.WallpaperFor("two"), Is.EqualTo("own"));
        Assert.That(s.WallpaperFor("one"), Is.EqualTo("shared"));
        Assert.That(new Settings().WallpaperFor("one"), Is.Null);

        Directory.CreateDirectory(Settings.Folder);
        File.WriteAllText(Path.Combine(Settings.Folder, "settings.json"), "{ broken");
        Assert.That(Settings.Load().Language, Is.EqualTo("auto"));
    }

    [Test]
    public void AudioThatCannotCaptureStaysStopped()
    {
        var wav = Environment.GetEnvironmentVariable("SSW_LOOPBACK_WAV");
        Environment.SetEnvironmentVariable("SSW_LOOPBACK_WAV", Path.Combine(Home.Dir, "none.wav"));
        try
        {
            var audio = new Audio();
            audio.Start();
            Assert.That(audio.Running, Is.False);
        }
        finally { Environment.SetEnvironmentVariable("SSW_LOOPBACK_WAV", wav); }
    }
}
