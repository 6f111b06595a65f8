/*
 * The user's options, saved as JSON under the application data folder. Engine reads the
 * properties and changes them through Update (by property name), Apply and TogglePause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace SSWallpaper
{
    /// <summary>
    /// JavaScriptSerializer builds the object with the defaults below and then overwrites only the
    /// keys present in the file, so options missing from an older file keep these values.
    /// </summary>
    sealed class Settings
    {
        /// <summary>
        /// Per-user application data folder; Log writes log.txt into the same folder.
        /// </summary>
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SSWallpaper");
        static string FilePath => Path.Combine(Folder, "settings.json");

        /// <summary>
        /// Item id per Screen.DeviceName; "*" is the entry shared by every display.
        /// </summary>
        public Dictionary<string, string> Wallpaper { get; set; } = new Dictionary<string, string>();
        public string Fit { get; set; } = "cover";
        public double Speed { get; set; } = 1;
        public double Volume { get; set; } = 0;
        public double Brightness { get; set; } = 1;
        public double Saturation { get; set; } = 1;
        public bool Beat { get; set; }
        public double BeatIntensity { get; set; } = 0.5;
        public bool Spectrum { get; set; }
        public string SpectrumColor { get; set; } = "#ffffff";
        public string SpectrumPosition { get; set; } = "bottom";
        public double SpectrumSize { get; set; } = 0.25;
        public bool Clock { get; set; }
        public string ClockPosition { get; set; } = "center";
        public bool Clock24 { get; set; } = true;
        public string Language { get; set; } = "auto";
        public bool RotateShuffle { get; set; }
        public bool Rotate { get; set; }
        public int RotateMinutes { get; set; } = 15;
        public bool Startup { get; set; }
        public bool Paused { get; set; }
        public bool PauseBattery { get; set; } = true;
        public bool PauseFullscreen { get; set; } = true;
        public bool PauseMaximized { get; set; }

        /// <summary>
        /// A missing file or folder gives defaults quietly; any other failure, such as malformed
        /// JSON, is logged and also gives defaults, so Load never throws. A file holding just null
        /// deserializes to null, hence the ??.
        /// </summary>
        public static Settings Load()
        {
            try { return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { return new Settings(); }
            catch (Exception e) { Log.Error("settings", e); return new Settings(); }
        }

        /// <summary>
        /// Rewrites the whole file each time; unlike Load, it lets I/O errors reach the caller.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, ToJson(this));
        }

        /// <summary>
        /// A display's own entry wins over the shared "*" entry, and with neither the result is
        /// null: for {"*":"i1", B:"i0"}, display B gets i0 and every other display gets i1.
        /// </summary>
        public string WallpaperFor(string device) =>
            Wallpaper.TryGetValue(device, out var id) || Wallpaper.TryGetValue("*", out id) ? id : null;

        public static string ToJson(object o) => new JavaScriptSerializer().Serialize(o);
    }
}
