/*
 * One borderless window per display holding a WebView2 that fills it. Start attaches the window
 * into the desktop shell and loads the player page; Post sends the page JSON messages, queued
 * until the page has loaded; the page's own messages come back through Message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SSWallpaper
{
    sealed class WallpaperWindow : Form
    {
        public Screen Screen { get; }
        public event Action<WallpaperWindow, string> Message;
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Messages posted before navigation completes, kept in order and flushed once.
        /// </summary>
        readonly List<string> queue = new List<string>();
        /// <summary>
        /// Neither ready nor queue has a lock, so Post and the flush both rely on running on the UI
        /// thread.
        /// </summary>
        bool ready;

        public WallpaperWindow(Screen screen)
        {
            Screen = screen;
            Text = screen.DeviceName;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen.Bounds;
            Controls.Add(web);
        }

        /// <summary>
        /// Attach gets the handle of the window Show has just created. NavigationCompleted is
        /// hooked and both hosts are mapped before Navigate, so the first requests resolve and a
        /// completion is never missed.
        /// </summary>
        public async Task Start(string page)
        {
            Show();
            DesktopHost.Attach(Handle, Screen.Bounds);
            await web.EnsureCoreWebView2Async();
            var core = web.CoreWebView2;
            Directory.CreateDirectory(Library.Folder);
            core.SetVirtualHostNameToFolderMapping("media.sswallpaper", Library.Folder, CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping("app.sswallpaper", AppDomain.CurrentDomain.BaseDirectory, CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += (s, e) => Message?.Invoke(this, e.TryGetWebMessageAsString());
            // ready is set on every completion without reading IsSuccess, and later posts go
            // straight to the page.
            core.NavigationCompleted += (s, e) =>
            {
                ready = true;
                foreach (var json in queue) core.PostWebMessageAsJson(json);
                queue.Clear();
            };
            core.Navigate("https://app.sswallpaper/" + page);
        }

        public void Post(string json)
        {
            if (ready) web.CoreWebView2.PostWebMessageAsJson(json);
            else queue.Add(json);
        }

        /// <summary>
        /// Does nothing while the window still sits in the desktop shell; once IsStale reports it
        /// detached, the shell is prepared again and the window reattached at its display's bounds.
        /// </summary>
        public void Reattach()
        {
            if (!DesktopHost.IsStale(Handle)) return;
            DesktopHost.Prepare();
            DesktopHost.Attach(Handle, Screen.Bounds);
        }
    }
}
