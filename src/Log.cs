/*
 * Time-stamped lines appended to log.txt beside the settings file.
 */
using System;
using System.IO;

namespace SSWallpaper
{
    /// <summary>
    /// Lines come from several threads, such as the audio capture callbacks and the UI thread, and
    /// all go through Write.
    /// </summary>
    static class Log
    {
        /// <summary>
        /// Serialises appends within the process so two callers never interleave text inside one
        /// line.
        /// </summary>
        static readonly object gate = new object();

        public static void Error(string what, Exception e) => Write("ERROR " + what + ": " + e);

        public static void Info(string what) => Write("INFO " + what);

        static void Write(string line)
        {
            // Any failure, such as a locked file or an uncreatable folder, is swallowed, so
            // logging never throws into its caller and that line is lost.
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Settings.Folder);
                    File.AppendAllText(Path.Combine(Settings.Folder, "log.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
