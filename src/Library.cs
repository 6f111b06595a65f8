/*
 * Plain data shapes for the local wallpaper library and for the downloadable catalog. They have
 * public settable properties and no other logic, so instances can be filled from JSON by the
 * serializer this file imports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace SSWallpaper
{
    // An imported wallpaper.
    public sealed class Item
    {
        /// <summary>
        /// Settings.Wallpaper stores this value and Library.Find looks it up. Next rotates only
        /// items whose Kind is "video" or "image".
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        /// <summary>
        /// Engine.Load URL-escapes File and Poster and appends them to the media base address. An
        /// empty Poster is sent as null.
        /// </summary>
        public string File { get; set; }
        public string Poster { get; set; }
        public string Source { get; set; }
        public string CatalogId { get; set; }
        public bool Portrait { get; set; }
        public long Added { get; set; }
    }

    public sealed class CatalogFile
    {
        public int W { get; set; }
        public int H { get; set; }
        public string Url { get; set; }
        public long Size { get; set; }
    }

    public sealed class CatalogEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> Desc { get; set; }
        public string Poster { get; set; }
        public string Preview { get; set; }
        public string Accent { get; set; }
        public bool Portrait { get; set; }
        public bool Legendary { get; set; }
        public List<CatalogFile> Files { get; set; }
    }

    /// <summary>
    /// Root of the catalog document: a version number plus the list of entries.
    /// </summary>
    sealed class CatalogDoc
    {
        public int Version { get; set; }
        public List<CatalogEntry> Walls { get; set; }
    }
}
