/*
 * Stand-in for the WebView2 browser control (a browser does not run under Mono), with only the
 * members src/WallpaperWindow.cs uses. It records the virtual host mappings and the navigation
 * and writes every posted message as a line to standard output, so a run shows what each
 * display's page was sent. It raises no web messages of its own.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        // Like the real control, it finishes later on the UI thread, not within the call.
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            await Task.Yield();
            CoreWebView2 = new CoreWebView2(this);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment { }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        public CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control owner;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal CoreWebView2(Control owner) { this.owner = owner; }

        void Write(string what) => Console.WriteLine("[webview2 " + owner.FindForm()?.Text + "] " + what);

        public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind kind) =>
            Write("map " + host + " " + folder);

        public void Navigate(string uri)
        {
            Write("navigate " + uri);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
        }

        public void PostWebMessageAsJson(string json) => Write("post " + json);
    }
}
