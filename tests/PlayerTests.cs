/*
 * One NUnit test runs a copy of player.html with scripts injected through headless chromium's
 * --dump-dom, then matches the JSON results the page writes into its title.
 */
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

public class PlayerTests
{
    // The page in headless chromium, with a small window.chrome.webview shim that delivers the
    // messages and records what the page posts back; the outcome lands in the page's title.
    [Test]
    public void ThePageShowsImageAndVideoAndReportsAMissingFile()
    {
        // Media is loaded as file URLs from Home.Catalog instead of through the media virtual
        // host.
        string media = "file://" + Home.Catalog + "/";
        const string shim = "<script>var posted = [], heard = []; window.chrome = window.chrome || {};" +
            "chrome.webview = { addEventListener: function (t, f) { heard.push(f); }, postMessage: function (m) { posted.push(m); } };" +
            "function deliver(m) { heard.forEach(function (f) { f({ data: m }); }); }</script>";
        // Each step polls every 50 ms until the previous media reports its size before sending the
        // next: bars.png, then ocean-320.webm, then a missing image whose error must be posted
        // back, and finally empty, which must clear the stage.
        string driver = "<script>var r = {};" +
            "function wait(ok, then) { var t = setInterval(function () { if (ok()) { clearInterval(t); then(); } }, 50); }" +
            "deliver({ t: 'load', kind: 'image', src: '" + media + "bars.png' });" +
            "wait(function () { return stage.firstChild.naturalWidth; }, function () { r.image = stage.firstChild.naturalWidth;" +
            " deliver({ t: 'load', kind: 'video', src: '" + media + "ocean-320.webm', speed: 1 });" +
            " wait(function () { return stage.firstChild.videoWidth; }, function () { r.video = stage.firstChild.videoWidth;" +
            " deliver({ t: 'load', kind: 'image', src: '" + media + "missing.png' });" +
            " wait(function () { return posted.length; }, function () { r.posted = posted; deliver({ t: 'empty' });" +
            " r.empty = stage.children.length; document.title = JSON.stringify(r); }); }); });</script>";
        // The shim goes straight after <head> so chrome.webview exists before the page's own
        // scripts run; the driver goes just before </body> so it runs after the page's scripts
        // have loaded.
        string page = File.ReadAllText(Path.Combine(TestContext.CurrentContext.TestDirectory, "player.html"))
            .Replace("<head>", "<head>" + shim).Replace("</body>", driver + "</body>");
        string file = Path.Combine(Home.Dir, "player-test.html");
        File.WriteAllText(file, page);
        // --virtual-time-budget lets timers and media loads run up to 60 s of virtual time before
        // the DOM is dumped, and the autoplay policy lets the video start without a user gesture.
        var p = Process.Start(new ProcessStartInfo("chromium",
            "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
            "--disable-component-update --disable-sync --autoplay-policy=no-user-gesture-required " +
            "--user-data-dir=" + Path.Combine(Home.Dir, "chromium") + " --virtual-time-budget=60000 --dump-dom file://" + file)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        p.ErrorDataReceived += (s, e) => { };
        // Standard error is drained asynchronously, so a full stderr pipe cannot stall chromium
        // while standard output is read to its end.
        p.BeginErrorReadLine();
        string dom = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Both media must be 320 pixels wide, the page must post exactly one error naming the
        // missing file, and empty must leave no children on the stage.
        StringAssert.Contains("<title>{\"image\":320,\"video\":320,\"posted\":[\"error: image " + media + "missing.png\"],\"empty\":0}</title>", dom);
    }
}
