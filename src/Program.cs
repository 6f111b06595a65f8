/*
 * The start: creates the Engine, starts it, shows the tray icon and, unless started with --tray,
 * the settings window. SettingsForm is a plain window over the Engine's public surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SSWallpaper
{
    static class Program
    {
        /// <summary>
        /// Windows Forms controls and the WebView2 control need the UI thread to be a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var engine = new Engine();
            SettingsForm form = null;
            // Reuses one settings window while it is open; closing a non-modal form disposes it,
            // so the next call builds a new one over the same engine.
            void ShowSettings()
            {
                if (form == null || form.IsDisposed) form = new SettingsForm(engine);
                form.Show();
                form.Activate();
            }
            var menu = new ContextMenuStrip();
            menu.Items.Add("Settings…", null, (s, e) => ShowSettings());
            menu.Items.Add("Next", null, (s, e) => engine.Next());
            menu.Items.Add("Pause/Resume", null, (s, e) => engine.TogglePause());
            // ExitThread ends the loop started by Application.Run below, after which the tray icon
            // is hidden and the engine disposed.
            menu.Items.Add("Exit", null, (s, e) => Application.ExitThread());
            var tray = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "SS Wallpaper", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += (s, e) => ShowSettings();

            // With no main form, the message loop keeps running while no window is open, and the
            // app lives only in the tray.
            var ctx = new ApplicationContext();
            Application.Idle += Started;
            // Runs on the first Idle, once the message loop is pumping, so awaits inside
            // engine.Start resume on the UI thread; it unhooks itself first so it runs only once.
            async void Started(object s, EventArgs e)
            {
                Application.Idle -= Started;
                await engine.Start();
                Log.Info(DesktopHost.Describe());
                if (!args.Contains("--tray")) ShowSettings();
            }
            Application.Run(ctx);
            // Hiding the icon before exit stops it lingering in the notification area until the
            // mouse passes over it.
            tray.Visible = false;
            engine.Dispose();
        }
    }

    sealed class SettingsForm : Form
    {
        readonly Engine engine;
        readonly ListBox items = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };
        readonly ListBox catalog = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };
        readonly ComboBox displays = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Label reason = new Label { Dock = DockStyle.Top };
        readonly PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill };

        public SettingsForm(Engine engine)
        {
            this.engine = engine;
            Text = "SS Wallpaper";
            Size = new System.Drawing.Size(900, 560);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            // Apply and Delete act on the selected library item; with nothing selected, the click
            // does nothing.
            Button(buttons, "Apply", () => { if (items.SelectedItem is Item i) engine.Apply(i.Id, Device); });
            Button(buttons, "Delete", () => { if (items.SelectedItem is Item i) engine.Delete(i.Id); });
            // The async lambda is taken as an Action, so the click returns at once while the
            // download runs and later applies.
            Button(buttons, "Download and apply", async () =>
            {
                if (catalog.SelectedItem is CatalogEntry c) await engine.ApplyCatalog(c.Id, Device);
            });
            Button(buttons, "Next", engine.Next);
            Button(buttons, "Pause/Resume", engine.TogglePause);
            grid.SelectedObject = engine.Settings;
            // The grid has already written the new value into engine.Settings; Update gets it
            // again as a one-entry dictionary keyed by the property name.
            grid.PropertyValueChanged += (s, e) =>
                engine.Update(new Dictionary<string, object> { [e.ChangedItem.PropertyDescriptor.Name] = e.ChangedItem.Value });
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            for (int i = 0; i < 3; i++) split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            split.Controls.Add(items); split.Controls.Add(catalog); split.Controls.Add(grid);
            Controls.Add(split); Controls.Add(buttons); Controls.Add(displays); Controls.Add(reason);
            // Reload runs whenever the engine's state changes; unhooking it on close keeps the
            // engine from calling into a disposed form.
            engine.StateChanged += Reload;
            FormClosed += (s, e) => engine.StateChanged -= Reload;
            Reload();
        }

        /// <summary>
        /// Index 0, "all displays", and no selection (-1) both map to "*", the shared key in
        /// Settings.Wallpaper; other entries are read through reflection on a property named id, so
        /// each monitor object needs one.
        /// </summary>
        string Device => displays.SelectedIndex > 0 ? (string)displays.SelectedItem.GetType().GetProperty("id").GetValue(displays.SelectedItem) : "*";

        static void Button(Control panel, string text, Action click)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) => click();
            panel.Controls.Add(b);
        }

        /// <summary>
        /// The old display choice is clamped into the rebuilt list: with d = 2 and only one monitor
        /// left (two entries), Min(2, 1) gives 1; the first call has d = -1 and lands on 0.
        /// </summary>
        void Reload()
        {
            int d = displays.SelectedIndex;
            items.DataSource = engine.Library.Items.ToList();
            catalog.DataSource = engine.Library.Catalog.ToList();
            displays.Items.Clear();
            displays.Items.Add("all displays");
            foreach (var m in engine.Monitors()) displays.Items.Add(m);
            displays.SelectedIndex = Math.Max(0, Math.Min(d, displays.Items.Count - 1));
            // An empty PauseReason means nothing is pausing playback.
            reason.Text = engine.PauseReason == "" ? "Playing" : "Paused: " + engine.PauseReason;
            grid.Refresh();
        }
    }
}
