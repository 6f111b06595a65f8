/*
 * Finds a window inside the desktop shell that can act as parent for the per-display wallpaper
 * windows, so they draw behind the desktop icons, then reparents and positions those windows.
 * Prepare picks the layout and stores Parent and the icon-view handle in static state. Attach and
 * Place read that state, so Prepare must run before them, and again once IsStale reports the
 * parent gone or changed. RestoreStaticWallpaper re-applies the user's registry wallpaper.
 * CaptureDesktop and Describe read the desktop back, as an image or as a one-line summary of the
 * parent's child windows.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SSWallpaper
{
    // Why we live in Progman's child list.
    //
    // On Windows 11 the desktop icons and Win+Tab draw on DirectComposition surfaces.
    // A window placed inside Progman, right after SHELLDLL_DefView, sits below the
    // icons but above the static wallpaper.
    //
    // On Win10, and whenever that layout is unavailable, we fall back to
    // the old layout: a WorkerW behind the desktop icons.
    internal static class DesktopHost
    {
        /// <summary>
        /// None means Prepare found no Progman window. Classic parents windows to a WorkerW. Modern
        /// parents them to Progman itself.
        /// </summary>
        public enum Layout { None, Classic, Modern }

        /// <summary>
        /// Written only by Prepare. Place reads it to decide whether a window is slotted in right
        /// after the icon view in z-order.
        /// </summary>
        public static Layout Current { get; private set; } = Layout.None;

        public static IntPtr Parent { get; private set; }

        /// <summary>
        /// In the Modern layout this holds Progman's SHELLDLL_DefView child, which Place uses as
        /// the z-order anchor. In Classic it is zero.
        /// </summary>
        static IntPtr defView;

        /// <summary>
        /// Returns true when a usable parent was recorded. It tries three layouts in turn: Modern
        /// when Progman has both the icon view and the no-redirection style; then Classic when any
        /// WorkerW is found; otherwise Modern on Progman, even with no icon view.
        /// </summary>
        public static bool Prepare()
        {
            var progman = Native.FindWindow("Progman", null);
            if (progman == IntPtr.Zero) { Current = Layout.None; return false; }

            // Idempotent; on Windows 10 this is what brings the worker into being.
            Native.SendMessageTimeout(progman, 0x052c, (IntPtr)13, (IntPtr)1, 0, 1000, out _);
            // Like the send above, this waits at most 1000 ms, so an unresponsive shell window
            // delays Prepare by about a second per send instead of hanging it.
            Native.SendMessageTimeout(progman, 0x052c, IntPtr.Zero, IntPtr.Zero, 0, 1000, out _);

            var ex = Native.GetWindowLong(progman, Native.GWL_EXSTYLE);
            var defview = Native.FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            // The style bit is tested directly. For example, an extended style of 0x00200008 has
            // the bit set and counts as true; 0x00000008 counts as false.
            bool noRedirect = (ex & 0x00200000) != 0;   // WS_EX_NOREDIRECTIONBITMAP

            // Try the child first whenever we can see it, not only when WorkerW
            // is absent. Losing that race is recoverable: the watcher calls
            // Reattach when the parent goes stale or a z-order action disturbs the
            // child stack.
            if (defview != IntPtr.Zero && noRedirect)
            {
                Current = Layout.Modern;
                Parent = progman;
                defView = defview;
                return true;
            }

            IntPtr worker = IntPtr.Zero;
            // Visits every top-level window. For each one that owns a SHELLDLL_DefView, it takes
            // the next WorkerW that follows it in top-level order. Later matches overwrite earlier
            // ones, and the callback always returns true so the walk never stops early.
            Native.EnumWindows((top, _) =>
            {
                if (Native.FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                    worker = Native.FindWindowEx(IntPtr.Zero, top, "WorkerW", null);
                return true;
            }, IntPtr.Zero);
            // Falls back to a WorkerW nested inside Progman itself.
            if (worker == IntPtr.Zero)
                worker = Native.FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);

            if (worker != IntPtr.Zero)
            {
                Current = Layout.Classic;
                Parent = worker;
                defView = IntPtr.Zero;
                return true;
            }

            // New layout, parent not found: prefer Progman so the desktop keeps its
            // icons even though the video loses to a focused window.
            Current = Layout.Modern;
            Parent = progman;
            defView = defview;
            // Parent is still set to Progman here, so Attach has somewhere to put windows. The
            // false result only tells the caller that no icon view was found.
            return defview != IntPtr.Zero;
        }

        // Hand a window off to the desktop. Call once per window.
        public static void Attach(IntPtr hwnd, Rectangle screenBounds)
        {
            // Parent must already be set by Prepare. The style must become WS_CHILD before
            // SetParent, so the window is embedded as a child rather than kept as an owned popup.
            var s = Native.GetWindowLong(hwnd, Native.GWL_STYLE);
            // Drop WS_POPUP, the caption and the sizing frame; become a WS_CHILD.
            s = (s & ~unchecked((int)0x80C40000)) | 0x40000000;
            Native.SetWindowLong(hwnd, Native.GWL_STYLE, s);

            var ex = Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
            // WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE on, WS_EX_APPWINDOW off.
            ex = (ex | 0x80 | 0x08000000) & ~0x40000;
            Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, ex);

            // Reparenting has to come before Place, because Place maps coordinates into Parent's
            // client area.
            Native.SetParent(hwnd, Parent);
            Place(hwnd, screenBounds);
        }

        /// <summary>
        /// Also called on its own to reposition a window that is already attached, for example
        /// after Reattach.
        /// </summary>
        public static void Place(IntPtr hwnd, Rectangle screenBounds)
        {
            // Convert the screen bounds into the parent's client coordinates.
            var r = new Native.RECT
            {
                Left = screenBounds.Left, Top = screenBounds.Top,
                Right = screenBounds.Right, Bottom = screenBounds.Bottom
            };
            // A count of 2 treats the RECT as two points. If the parent's client origin sits at
            // screen (-1920, 0), a screen at (-1920, 0)-(0, 1080) maps to (0, 0)-(1920, 1080).
            Native.MapWindowPoints(IntPtr.Zero, Parent, ref r, 2);

            // Without an anchor, SWP_NOZORDER is added, because a zero insert-after handle would
            // otherwise raise the window to the top of its siblings.
            IntPtr after = Current == Layout.Modern && defView != IntPtr.Zero ? defView : IntPtr.Zero;
            uint f = 0x0010 | 0x0020 | 0x0040;   // SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_SHOWWINDOW
            if (after == IntPtr.Zero) f |= 0x0004;   // SWP_NOZORDER
            Native.SetWindowPos(hwnd, after, r.Left, r.Top, r.Width, r.Height, f);
        }

        // These are plain Win32 handles with no reference to Process. The engine
        // must keep working across an explorer restart, so it asks here rather
        // than holding an object that starts throwing InvalidOperationException.
        public static bool IsStale(IntPtr hwnd)
        {
            // True when no parent was recorded, when the parent window no longer exists, or when
            // this window now has some other parent. Any of these means Prepare and Attach have to
            // run again.
            return Parent == IntPtr.Zero ||
                   !Native.IsWindow(Parent) ||
                   Native.GetParent(hwnd) != Parent;
        }

        public static void RestoreStaticWallpaper()
        {
            // Tell Windows to re-apply the wallpaper path from the registry. Our
            // WebViews disappear with us.
            var path = GetWallpaperPath();
            // A flags value of 0 re-applies the path without writing it back to the user profile
            // or broadcasting the change. When the registry read fails, the path passed is an
            // empty string.
            Native.SystemParametersInfo(20 /* SPI_SETDESKWALLPAPER */, 0, path, 0);
        }

        /// <summary>
        /// Returns an empty string when the key is missing, when the value is not a string, or when
        /// the read throws.
        /// </summary>
        static string GetWallpaperPath()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
                    return k?.GetValue("WallPaper") as string ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The caller owns the returned bitmap and must dispose it. Each dimension is clamped to at
        /// least 1, because Bitmap rejects a width or height of zero.
        /// </summary>
        public static Bitmap CaptureDesktop()
        {
            var progman = Native.FindWindow("Progman", null);
            Native.GetWindowRect(progman, out var r);
            var bmp = new Bitmap(Math.Max(1, r.Width), Math.Max(1, r.Height),
                                 System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                // GDI+ drawing on g is not allowed while the HDC is held, and the HDC must be
                // released before the Graphics is disposed.
                var hdc = g.GetHdc();
                Native.PrintWindow(progman, hdc, Native.PW_RENDERFULLCONTENT);
                g.ReleaseHdc(hdc);
            }
            return bmp;
        }

        /// <summary>
        /// Produces one line: the layout, the parent's class, then each child's class from the top
        /// of the z-order down, found by following GW_CHILD and then GW_HWNDNEXT.
        /// </summary>
        public static string Describe()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("layout=").Append(Current)
              .Append(" parent=").Append(Native.ClassOf(Parent));
            if (Parent != IntPtr.Zero)
            {
                sb.Append(" children:");
                for (var c = Native.GetWindow(Parent, Native.GW_CHILD); c != IntPtr.Zero; c = Native.GetWindow(c, Native.GW_HWNDNEXT))
                    sb.Append(' ').Append(Native.ClassOf(c));
            }
            return sb.ToString();
        }
    }
}
