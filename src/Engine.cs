/*
 * Keeps one web-page wallpaper window per display in step with the saved Settings, the Library and
 * the state of the desktop. Start and Rebuild create the windows through DesktopHost, then post
 * each one a load message and an effects message. Apply, Next, Delete and Update change Settings,
 * save them, and post JSON messages to the affected windows. A one-second timer runs Watch, which
 * decides play or pause for each display, posts only changes, reattaches the windows, and starts
 * or stops audio capture. System and audio events are marshalled through ui onto the thread that
 * built the Engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SSWallpaper
{
    // Drives one wallpaper window per display. The player inside is a full web
    // page, so video, images, spectrum and animated clocks all go through the same path.
    sealed class Engine : IDisposable
    {
        /// <summary>
        /// Raised after library changes, rebuilds, pause-reason changes, applies and setting
        /// updates, so any listening UI can refresh.
        /// </summary>
        public event Action StateChanged;
        public readonly Settings Settings = Settings.Load();
        public readonly Library Library = new Library();

        /// <summary>
        /// Keyed by Screen.DeviceName. Rebuild clears and refills it.
        /// </summary>
        readonly Dictionary<string, WallpaperWindow> windows = new Dictionary<string, WallpaperWindow>();
        /// <summary>
        /// Holds the last play or pause state posted to each device. A missing entry makes the next
        /// Watch post unconditionally, which is why Rebuild clears it together with windows.
        /// </summary>
        readonly Dictionary<string, bool> pausedNow = new Dictionary<string, bool>();
        readonly Audio audio = new Audio();
        /// <summary>
        /// This is a Windows Forms timer, so Watch runs on the UI thread that owns the windows.
        /// </summary>
        readonly Timer watch = new Timer { Interval = 1000 };
        /// <summary>
        /// ApplyRotation sets its interval before starting it.
        /// </summary>
        readonly Timer rotate = new Timer();
        readonly Control ui = new Control();                 // marshals to the UI thread
        /// <summary>
        /// Time of the last audio frame forwarded. OnAudio compares against it to throttle frames.
        /// </summary>
        DateTime lastAudioPost;
        /// <summary>
        /// Counts Rebuild calls and Dispose. A Rebuild that resumes after it has changed stops: a
        /// newer Rebuild has closed its windows and fills the map itself, or the Engine is disposed.
        /// </summary>
        int rebuilds;
        readonly EventHandler displayChanged;
        readonly PowerModeChangedEventHandler powerChanged;

        /// <summary>
        /// Empty while every display plays. Otherwise it holds the reason of the first paused
        /// window, in dictionary order.
        /// </summary>
        public string PauseReason { get; private set; } = "";

        public Engine()
        {
            // BeginInvoke needs a window handle, so the handle is created here. Its creating
            // thread is where the system-event handlers below are marshalled.
            ui.CreateControl();
            Library.Load();
            Library.Changed += () => StateChanged?.Invoke();
            audio.Frame += OnAudio;

            watch.Tick += (s, e) => Watch();
            rotate.Tick += (s, e) => Next();

            // SystemEvents fire on a separate thread, so both handlers are marshalled to the UI
            // thread. The Task returned by Rebuild is discarded. Dispose removes both handlers.
            SystemEvents.DisplaySettingsChanged += displayChanged = (s, e) => ui.BeginInvoke((Action)(() => Rebuild()));
            SystemEvents.PowerModeChanged += powerChanged = (s, e) => ui.BeginInvoke((Action)Watch);
        }

        // ---------------------------------------------------------- lifecycle

        public async Task Start()
        {
            DesktopHost.Prepare();
            await Rebuild();
            watch.Start();
            ApplyRotation();
            Library.RefreshCatalog();
        }

        async Task Rebuild()
        {
            int rebuild = ++rebuilds;
            // Close errors are swallowed, so one broken window cannot stop the rebuild.
            foreach (var w in windows.Values) try { w.Close(); } catch { }
            windows.Clear();
            pausedNow.Clear();

            // The desktop parent is detected again before any new window exists, so the new
            // windows attach to whatever the shell currently provides.
            DesktopHost.Prepare();

            foreach (var screen in Screen.AllScreens)
            {
                var w = new WallpaperWindow(screen);
                w.Message += OnPlayerMessage;
                windows[screen.DeviceName] = w;
                // A failed start is logged and the window is kept. Load and PushFx still post to
                // it.
                try { await w.Start("player.html"); }
                catch (Exception ex) { Log.Error("window " + screen.DeviceName, ex); }
                if (rebuild != rebuilds) return;
                Load(w);
                PushFx(w);
            }
            Watch();
            StateChanged?.Invoke();
        }

        // ---------------------------------------------------------- state

        public IEnumerable<object> Monitors()
        {
            // Builds anonymous rows for the UI. The index is 1-based, and paused is false for a
            // device that Watch has not yet evaluated.
            return Screen.AllScreens.Select((s, i) => new
            {
                id = s.DeviceName, index = i + 1, primary = s.Primary,
                w = s.Bounds.Width, h = s.Bounds.Height, x = s.Bounds.X, y = s.Bounds.Y,
                wallpaper = Settings.WallpaperFor(s.DeviceName),
                paused = pausedNow.TryGetValue(s.DeviceName, out var p) && p
            });
        }

        // Catalog previews are picked for the widest screen because that is the
        // one that has to be covered edge to edge.
        public int WidestScreen => Screen.AllScreens.Max(s => s.Bounds.Width);

        /// <summary>
        /// Posts an "empty" message when Library.Find returns null. File names are URL-escaped
        /// before being appended to the base address, so "my clip.mp4" becomes "my%20clip.mp4".
        /// </summary>
        void Load(WallpaperWindow w)
        {
            var item = Library.Find(Settings.WallpaperFor(w.Screen.DeviceName) ?? "");
            if (item == null) { w.Post(Settings.ToJson(new { t = "empty" })); return; }
            w.Post(Settings.ToJson(new
            {
                t = "load", id = item.Id, kind = item.Kind,
                src = "https://media.sswallpaper/" + Uri.EscapeDataString(item.File),
                poster = string.IsNullOrEmpty(item.Poster) ? null : "https://media.sswallpaper/" + Uri.EscapeDataString(item.Poster),
                fit = Settings.Fit, portrait = item.Portrait,
                speed = Settings.Speed, volume = Settings.Volume,
                brightness = Settings.Brightness, saturation = Settings.Saturation
            }));
        }

        /// <summary>
        /// Sends the beat, spectrum and clock options together with the resolved language.
        /// </summary>
        void PushFx(WallpaperWindow w)
        {
            w.Post(Settings.ToJson(new
            {
                t = "fx", beat = Settings.Beat, intensity = Settings.BeatIntensity,
                spectrum = Settings.Spectrum, color = Settings.SpectrumColor,
                position = Settings.SpectrumPosition, size = Settings.SpectrumSize,
                clock = Settings.Clock, clockPos = Settings.ClockPosition,
                clock24 = Settings.Clock24, lang = Lang
            }));
        }

        /// <summary>
        /// "auto" resolves to "it" when the UI culture's language is Italian and to "en" otherwise.
        /// Any other setting value passes through unchanged.
        /// </summary>
        public string Lang => Settings.Language != "auto" ? Settings.Language
            : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it" ? "it" : "en";

        // ---------------------------------------------------------- actions

        public void Apply(string itemId, string device = "*")
        {
            // An unknown id is ignored, and nothing is saved or posted.
            if (Library.Find(itemId) == null) return;
            // "*" wipes every per-device entry, so only the shared entry remains. A specific
            // device adds or replaces just its own key.
            if (device == "*") { Settings.Wallpaper.Clear(); Settings.Wallpaper["*"] = itemId; }
            else Settings.Wallpaper[device] = itemId;
            Settings.Save();
            foreach (var w in windows.Values)
                if (device == "*" || w.Screen.DeviceName == device) Load(w);
            StateChanged?.Invoke();
        }

        public async Task ApplyCatalog(string catalogId, string device = "*")
        {
            // Downloads the file variant chosen for the widest screen. Nothing happens if the
            // catalog id is unknown or Download returns null.
            var c = Library.Catalog.FirstOrDefault(x => x.Id == catalogId);
            if (c == null) return;
            var item = await Library.Download(c, WidestScreen);
            if (item != null) Apply(item.Id, device);
        }

        /// <summary>
        /// Advances relative to the primary screen's wallpaper, considering only video and image
        /// items. Apply's default "*" then puts the result on every display.
        /// </summary>
        public void Next()
        {
            var items = Library.Items.Where(i => i.Kind == "video" || i.Kind == "image").ToList();
            if (items.Count == 0) return;
            var cur = Settings.WallpaperFor(Screen.PrimaryScreen.DeviceName);
            Item next;
            if (Settings.RotateShuffle && items.Count > 1)
            {
                var rnd = new Random();
                // Redraws until the pick differs from the current item. The Count > 1 guard keeps
                // a one-item list out of this loop.
                do { next = items[rnd.Next(items.Count)]; } while (next.Id == cur);
            }
            else
            {
                // FindIndex returns -1 when the current item is not in the list, so (-1 + 1) % n
                // starts at the first item. With 3 items and the current one at index 2, (2 + 1) %
                // 3 wraps to 0.
                int idx = items.FindIndex(x => x.Id == cur);
                next = items[(idx + 1) % items.Count];
            }
            Apply(next.Id);
        }

        public void Delete(string itemId)
        {
            // The keys are copied into a list first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (var p in Settings.Wallpaper.Where(p => p.Value == itemId).Select(p => p.Key).ToList())
                Settings.Wallpaper.Remove(p);
            Library.Delete(itemId);
            Settings.Save();
            // Every window reloads, because any device may have pointed at the deleted item. Those
            // windows now receive the empty message.
            foreach (var w in windows.Values) Load(w);
        }

        /// <summary>
        /// Keys are Settings property names. Unknown, read-only and Dictionary&lt;string,
        /// string&gt; properties are skipped silently, and so are values that fail conversion.
        /// </summary>
        public void Update(Dictionary<string, object> d)
        {
            bool needsTune = false, needsFx = false;
            foreach (var kv in d)
            {
                var prop = typeof(Settings).GetProperty(kv.Key);
                if (prop == null || !prop.CanWrite || prop.PropertyType == typeof(Dictionary<string, string>)) continue;
                try
                {
                    // The invariant culture makes the string "0.5" convert to the double 0.5 under
                    // any user locale.
                    object val = Convert.ChangeType(kv.Value, prop.PropertyType,
                                                    System.Globalization.CultureInfo.InvariantCulture);
                    prop.SetValue(Settings, val);
                }
                catch { continue; }
                // Only keys that were actually set reach this switch. Playback keys trigger a tune
                // message, Startup writes the registry, rotation keys reset the timer, and every
                // other key counts as an effect change.
                switch (kv.Key)
                {
                    case "Fit": case "Speed": case "Volume": case "Brightness": case "Saturation":
                        needsTune = true; break;
                    case "Startup": SetStartup(Settings.Startup); break;
                    case "Rotate": case "RotateMinutes": ApplyRotation(); break;
                    default: needsFx = true; break;
                }
            }
            Settings.Save();
            foreach (var w in windows.Values)
            {
                if (needsTune) w.Post(Settings.ToJson(new
                {
                    t = "tune", fit = Settings.Fit, speed = Settings.Speed,
                    volume = Settings.Volume, brightness = Settings.Brightness,
                    saturation = Settings.Saturation
                }));
                if (needsFx || needsTune) PushFx(w);
            }
            // Watch runs at once, so a changed pause option takes effect now instead of on the
            // next tick.
            Watch();
            StateChanged?.Invoke();
        }

        void ApplyRotation()
        {
            rotate.Stop();
            // Each interval has a floor of one minute: RotateMinutes 0 gives 60000 ms and 15 gives
            // 900000 ms. Stopping the timer first restarts the countdown.
            if (Settings.Rotate) { rotate.Interval = Math.Max(1, Settings.RotateMinutes) * 60000; rotate.Start(); }
        }

        public static void SetStartup(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // The executable path is quoted, so a path containing spaces stays a single
                    // argument ahead of --tray. Any failure is caught below and logged.
                    if (on) k.SetValue("SS Wallpaper", "\"" + Application.ExecutablePath + "\" --tray");
                    else k.DeleteValue("SS Wallpaper", false);
                }
            }
            catch (Exception e) { Log.Error("startup", e); }
        }

        public void TogglePause()
        {
            Settings.Paused = !Settings.Paused;
            Settings.Save();
            Watch();
            StateChanged?.Invoke();
        }

        // ---------------------------------------------------------- watch

        void Watch()
        {
            // Global conditions are read once per tick. Every window is then judged against the
            // same snapshot.
            bool battery = Native.BatterySaver();

            // A full-screen Direct3D app or presentation mode counts as full screen
            // on every display.
            Native.SHQueryUserNotificationState(out int qns);
            bool gameMode = qns == 3 || qns == 4;  // QUNS_RUNNING_D3D_FULL_SCREEN / QUNS_PRESENTATION_MODE

            IntPtr fg = Native.GetForegroundWindow();
            // Screen.FromHandle picks the display holding the largest part of the foreground
            // window.
            string fgDev = fg != IntPtr.Zero ? Screen.FromHandle(fg).DeviceName : null;
            // The desktop, the taskbars and this process's own windows are excluded, so clicking
            // the desktop or opening settings never pauses playback.
            bool fgFull = fg != IntPtr.Zero && !IsDesktopish(fg) && CoversScreen(fg);
            bool fgMax  = fg != IntPtr.Zero && !IsDesktopish(fg) && Native.IsZoomed(fg);

            string firstReason = "";
            bool anyRunning = false;
            foreach (var w in windows.Values)
            {
                string dev = w.Screen.DeviceName;
                string why = null;
                // Precedence is manual pause, then battery, then full screen, then maximized, and
                // the first match becomes the reason. gameMode pauses every display; fgFull and
                // fgMax pause only the foreground window's display.
                if (Settings.Paused) why = "paused";
                else if (Settings.PauseBattery && battery) why = "battery";
                else
                {
                    if (Settings.PauseFullscreen && (gameMode || (fgFull && fgDev == dev))) why = "fullscreen";
                    else if (Settings.PauseMaximized && fgMax && fgDev == dev) why = "maximized";
                }
                bool paused = why != null;
                // A message is posted only when the state changes or none is recorded yet. A
                // display that stays paused across ten ticks gets a single pause message.
                if (!pausedNow.TryGetValue(dev, out var was) || was != paused)
                {
                    pausedNow[dev] = paused;
                    w.Post(Settings.ToJson(new { t = paused ? "pause" : "play" }));
                }
                if (paused && firstReason == "") firstReason = why;
                if (!paused) anyRunning = true;

                // Reattach runs on every tick, paused or not. A failure is logged for that window
                // only.
                try { w.Reattach(); } catch (Exception e) { Log.Error("reattach", e); }
            }

            if (firstReason != PauseReason) { PauseReason = firstReason; StateChanged?.Invoke(); }

            // Audio capture runs only while at least one display plays and beat or spectrum is
            // enabled.
            bool wantAudio = anyRunning && (Settings.Beat || Settings.Spectrum);
            if (wantAudio && !audio.Running) audio.Start();
            else if (!wantAudio && audio.Running) audio.Stop();
        }

        static bool IsDesktopish(IntPtr h)
        {
            string cls = Native.ClassOf(h);
            if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd")
                return true;
            Native.GetWindowThreadProcessId(h, out uint pid);
            return (int)pid == Process.GetCurrentProcess().Id;   // never judge our own Settings window
        }

        static bool CoversScreen(IntPtr h)
        {
            if (!Native.GetWindowRect(h, out var r)) return false;
            var b = Screen.FromHandle(h).Bounds;
            // The window must reach every edge. On a 1920x1080 screen at the origin, (-8, -8,
            // 1928, 1088) counts as covering, but (0, 0, 1920, 1040) does not.
            return r.Left <= b.Left && r.Top <= b.Top && r.Right >= b.Right && r.Bottom >= b.Bottom;
        }

        // ---------------------------------------------------------- player bridge

        void OnAudio(float[] bands, float bass, float level)
        {
            // At most one frame passes every 30 ms, roughly 33 per second; frames in between are
            // dropped, not queued.
            var now = DateTime.UtcNow;
            if ((now - lastAudioPost).TotalMilliseconds < 30) return;
            lastAudioPost = now;

            // Bands become whole percentages; the cast truncates, so 0.737 becomes 73.
            var bs = bands.Select(x => (int)(x * 100)).ToArray();
            string msg = Settings.ToJson(new
            {
                t = "audio", b = bs, k = Math.Round(bass, 3), l = Math.Round(level, 3)
            });
            try
            {
                // Posting runs on the UI thread and skips paused displays. Any exception from
                // BeginInvoke is swallowed, dropping that frame.
                ui.BeginInvoke((Action)(() =>
                {
                    foreach (var w in windows.Values)
                        if (!(pausedNow.TryGetValue(w.Screen.DeviceName, out var p) && p))
                            w.Post(msg);
                }));
            }
            catch { }
        }

        /// <summary>
        /// Only messages starting with "error:" are logged. Everything else from the page is
        /// ignored.
        /// </summary>
        void OnPlayerMessage(WallpaperWindow w, string msg)
        {
            // The page reports decode failures and the like. Nothing to do on the
            // wallpaper itself; just make them findable in the log.
            if (msg != null && msg.StartsWith("error:"))
                Log.Info("player " + w.Screen.DeviceName + ": " + msg);
        }

        /// <summary>
        /// The timers stop first, so Watch and Next cannot touch the windows or restart audio
        /// during teardown. The static wallpaper is re-applied last.
        /// </summary>
        public void Dispose()
        {
            watch.Stop(); rotate.Stop();
            SystemEvents.DisplaySettingsChanged -= displayChanged;
            SystemEvents.PowerModeChanged -= powerChanged;
            rebuilds++;
            audio.Stop();
            foreach (var w in windows.Values) try { w.Close(); } catch { }
            windows.Clear();
            DesktopHost.RestoreStaticWallpaper();
        }
    }
}
