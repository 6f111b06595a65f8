/*
 * Plain data shapes for the local wallpaper library and for the downloadable catalog. They have
 * public settable properties and no other logic, so instances can be filled from JSON by the
 * serializer this file imports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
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

    /// <summary>
    /// The imported wallpapers, kept in library.json in the library folder beside their media,
    /// and the downloadable catalog read from the CatalogUrl setting.
    /// </summary>
    sealed class Library
    {
        public static readonly string Folder = Path.Combine(Settings.Folder, "library");
        static string ListPath => Path.Combine(Folder, "library.json");
        static readonly HttpClient http = new HttpClient();

        public event Action Changed;
        public List<Item> Items { get; private set; } = new List<Item>();
        public List<CatalogEntry> Catalog { get; private set; } = new List<CatalogEntry>();

        static Uri CatalogUri => new Uri(System.Configuration.ConfigurationManager.AppSettings["CatalogUrl"]);

        public void Load()
        {
            try { Items = new JavaScriptSerializer().Deserialize<List<Item>>(File.ReadAllText(ListPath)) ?? new List<Item>(); }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { }
            catch (Exception e) { Log.Error("library", e); }
        }

        void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(ListPath, Settings.ToJson(Items));
        }

        public Item Find(string id) => Items.Find(i => i.Id == id);

        public void Delete(string id)
        {
            var item = Find(id);
            if (item == null) return;
            foreach (var f in new[] { item.File, item.Poster })
                if (!string.IsNullOrEmpty(f)) File.Delete(Path.Combine(Folder, f));
            Items.Remove(item);
            Save();
            Changed?.Invoke();
        }

        public async void RefreshCatalog()
        {
            try
            {
                var doc = new JavaScriptSerializer().Deserialize<CatalogDoc>(await http.GetStringAsync(CatalogUri));
                Catalog = doc.Walls ?? new List<CatalogEntry>();
                Changed?.Invoke();
            }
            catch (Exception e) { Log.Error("catalog", e); }
        }

        public async Task<Item> Download(CatalogEntry c, int widest)
        {
            var have = Items.Find(i => i.CatalogId == c.Id);
            if (have != null) return have;
            try
            {
                // The smallest variant at least as wide as the widest screen, else the widest one.
                var file = c.Files.Where(f => f.W >= widest).OrderBy(f => f.W).FirstOrDefault()
                           ?? c.Files.OrderByDescending(f => f.W).First();
                var url = new Uri(CatalogUri, file.Url);
                string ext = Path.GetExtension(url.AbsolutePath).ToLowerInvariant();
                var item = new Item
                {
                    Id = Guid.NewGuid().ToString("N"), Name = c.Name, Source = url.ToString(),
                    Kind = ext == ".mp4" || ext == ".webm" ? "video" : ext == ".png" || ext == ".jpg" || ext == ".jpeg" ? "image" : "web",
                    CatalogId = c.Id, Portrait = c.Portrait, Added = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                item.File = item.Id + ext;
                await Fetch(url, item.File);
                if (!string.IsNullOrEmpty(c.Poster))
                {
                    var poster = new Uri(CatalogUri, c.Poster);
                    item.Poster = item.Id + "-poster" + Path.GetExtension(poster.AbsolutePath);
                    await Fetch(poster, item.Poster);
                }
                Items.Add(item);
                Save();
                Changed?.Invoke();
                return item;
            }
            catch (Exception e) { Log.Error("download " + c.Id, e); return null; }
        }

        static async Task Fetch(Uri url, string name)
        {
            Directory.CreateDirectory(Folder);
            var bytes = await http.GetByteArrayAsync(url);
            File.WriteAllBytes(Path.Combine(Folder, name), bytes);
        }
    }
}
