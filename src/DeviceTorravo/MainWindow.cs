using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ZenlaLia;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace DeviceTorravo
{
    internal class MainWindow : Form
    {
        /// <summary>
        /// The attribute text is returned with "(c)" as © and " - " as an en dash. It is empty if
        /// the attribute is absent or cannot be read.
        /// </summary>
        internal static string CopyrightText()
        {
            try {
                object[] attributes = typeof(MainWindow).Assembly.GetCustomAttributes(
                    typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length > 0)
                    return (((AssemblyCopyrightAttribute)attributes[0]).Copyright ?? "").Replace("(c)", "©").Replace(" - ", "–");
            } catch { }
            return "";
        }

        // The software's own version, taken from the assembly version so that the title always matches
        // the release without a second place to keep up to date.
        internal static string VersionNumber()
        {
            try
            {
                Version v = typeof(MainWindow).Assembly.GetName().Version;
                // Version.Build is -1 when undefined; the Max turns that into 0, so "1.2" shows as
                // "1.2.0".
                return v.Major.ToString(Inv) + "." + v.Minor.ToString(Inv) + "." + Math.Max(0, v.Build).ToString(Inv);
            }
            catch { return ""; }
        }

        private string WindowTitle()
        {
            string v = VersionNumber();
            return StoreName + (v.Length > 0 ? " " + v : "") + (Elevated ? " – " + Lang.T("Administrator") : "");
        }

        // The color sets: the name of the theme field, its dark value and its light value.

        private static readonly string[,] Colors = new string[26, 3] {
                { "Border", "#0B1220", "#E8ECF1" }, { "Surface", "#111B2B", "#E8ECF1" },
                { "CardSurface", "#0B1220", "#F3F5F8" }, { "Band", "#1B3554", "#CFE2F6" }, { "Line", "#C8A95A", "#5B8AC8" },
                { "Text", "#F2F5FA", "#1B1B1B" }, { "Text2", "#9AABC2", "#555555" }, { "Text3", "#8696B0", "#5C6470" },
                { "Accent", "#5AB4FF", BrandBlue }, { "OnAccent", "#0B1220", "#FFFFFF" }, { "OnState", "#0B1220", "#FFFFFF" },
                { "Ok", "#3DBE6C", "#0F7B0F" }, { "Error", "#E8695C", "#C42B1C" }, { "Warn", "#E7B052", "#8A5300" },
                { "Pending", "#34465F", "#B9C0C9" }, { "Track", "#2A3C5C", "#D0D6DE" }, { "Separator", "#223250", "#D5DAE1" },
                { "Field", "#1A2435", "#FFFFFF" }, { "FieldHover", "#222E42", "#F6F6F6" }, { "FieldBorder", "#2B3749", "#C2C8D0" },
                { "FieldBorderStrong", "#62738F", "#7F8792" }, { "ErrorTint", "#2B2431", "#FDF0EE" }, { "WarnTint", "#2A2B2F", "#FFF6E3" },
                { "OkTint", "#162F33", "#EAF6EA" }, { "TabOff", "#0B1220", "#E6E8EB" }, { "Bar", BrandBlue, BrandBlue } };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static bool SystemDark()
        {
            try
            {
                object value = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", null);
                // Only an integer 0 means dark. A missing value, another type or a registry
                // failure gives light.
                return value is int && ((int)value) == 0;
            }
            catch { return false; }
        }

        private static void SetColors(bool dark)
        {
            Type type = typeof(Theme);
            // Every name in the first column must be a static field of Theme. GetField returns
            // null for a misspelt name and SetValue then throws.
            for (int i = 0; i < Colors.GetLength(0); i++)
                type.GetField(Colors[i, 0]).SetValue(null, ColorTranslator.FromHtml(Colors[i, dark ? 1 : 2]));
            // Dark is set only after all colors, so code reading Theme.Dark sees matching colors.
            Theme.Dark = dark;
        }

        private void ApplyTheme(bool dark)
        {
            // The colors must be set before anything below repaints, since icon, controls and
            // title bar read them.
            SetColors(dark);

            // The window icon depends on the theme, so it is rebuilt as soon as the theme changes.
            if (IsHandleCreated)
                WindowIcon.Set(this, ref iconSmall, ref iconLarge);

            Theme.ApplyTo(this);
            if (views != null)
                foreach (ViewBase v in views) v.Recolor();
            if (IsHandleCreated)
                NativeUi.TitleBar(Handle, Theme.Dark, Theme.Dark ? Theme.Border : Color.Empty, Theme.Dark ? Theme.Line : Color.Empty);
            if (settings != null && !settings.IsDisposed) settings.Recolor();
            Invalidate(true);
        }

        // The theme choice: "auto", "hell" or "dunkel".

        public string ThemeChoice = "auto";

        internal void ChooseTheme(string value)
        {
            ThemeChoice = value;
            // "dunkel" forces dark, "hell" forces light, and any other value follows the system
            // setting.
            bool wanted = value == "dunkel" || (value != "hell" && SystemDark());
            // Nothing is redrawn when the resolved theme equals the current one.
            if (wanted != Theme.Dark) ApplyTheme(wanted);
        }

        internal void OpenSettings()
        {
            // Only one settings dialog exists; a second request brings the open one forward.
            if (settings != null && !settings.IsDisposed) { settings.Activate(); return; }
            settings = new SettingsDialog(this);
            settings.NoActivate = options.CheckMode;
            Center(settings);
            settings.Show(this);
        }

        internal void Center(Form f)
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // The form is centred on this window and then pushed inside the work area of this
            // window's screen. A form wider than the work area is aligned to its left edge,
            // because Math.Max is applied last.
            int x = Left + (Width - f.Width) / 2;
            int y = Top + (Height - f.Height) / 2;
            x = Math.Max(work.Left, Math.Min(x, work.Right - f.Width));
            y = Math.Max(work.Top, Math.Min(y, work.Bottom - f.Height));
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(x, y);
        }

        private SideBar bar;

        private BarButton btnSettings;

        internal const string BrandBlue = "#005EA3";

        private ModeButton[] modes;

        private Panel main;
        public readonly bool Elevated;

        public readonly Stopwatch Clock;

        private ToolTip tip;

        private Icon iconSmall;

        private Icon iconLarge;

        private DeviceView deviceView;

        private DriverView driverView;

        private RestoreView restoreView;

        private ViewBase[] views;

        private string viewName = "geraet";

        private Timer timer;

        private SettingsDialog settings;

        private volatile DeviceFacts pendingFacts;

        private volatile DriverInventory pendingInventory;

        internal BackupResult LastBackup;

        internal string AutopilotFile = "";

        internal string CorporateFile = "";

        // Design sizes at 100 percent; only the scale factor decides the real size.

        private const double DesignWidth = 1180;

        private const double DesignHeight = 820;

        private const double MinWidth = 1040;

        private const double MinHeight = 600;

        private const double BarWidth = 46;

        private const double ModeTop = 12;

        private const double ModeHeight = 32;

        private const double ModeStep = 36;

        // The example folders shown by sample data and check images.

        internal const string SampleBase = "E:\\";

        internal const string SampleProfile = "C:\\Users\\m.mustermann";

        private readonly Options options;

        public MainWindow(Options o)
        {
            Clock = Stopwatch.StartNew();
            options = o;
            double scale = o.Scale;
            // A scale of 0 or less means the system DPI decides. At 144 dpi this gives 1.5. The
            // result is kept within 1..5.
            if (scale <= 0) { try { scale = ZenlaLia.NativeUi.SystemDpi() / 96.0; } catch { scale = 1; } }
            if (scale < 1) scale = 1;
            if (scale > 5) scale = 5;
            Theme.Scale = (float)scale;

            Elevated = Native.Elevated();
            if (o.Theme == "hell" || o.Theme == "dunkel") ThemeChoice = o.Theme;
            bool dark = ThemeChoice == "dunkel" || (ThemeChoice != "hell" && SystemDark());
            SetColors(dark);

            // The items of a selection field are translated with the program's language.

            DropDown.Translate = Lang.T;

            // One tool-tip for the whole window, drawn like every other surface: dark panel, white text, no system blue bubble.

            tip = new ToolTip();
            tip.AutoPopDelay = 20000;
            tip.OwnerDraw = true;
            // The colors are read at draw time, so a theme change applies to the next tip without
            // rebuilding it.
            tip.Draw += delegate(object q, DrawToolTipEventArgs e) {
                using (SolidBrush fill = new SolidBrush(Theme.Field)) e.Graphics.FillRectangle(fill, e.Bounds);
                using (Pen line = new Pen(Theme.FieldBorderStrong)) e.Graphics.DrawRectangle(line, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
                TextRenderer.DrawText(e.Graphics, e.ToolTipText, e.Font, e.Bounds, Theme.Text,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            };
            LineLabel.SharedTip = tip;

            Text = WindowTitle();
            // Automatic scaling is off because every size goes through Theme.S with the scale set
            // above.
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.GetFont(13.5f);
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;

            // The design area depends on the work area. From a certain scale the window is nearly as tall as the screen, so the window may not
            // become larger than the visible area: otherwise the title bar and the side strip are outside the screen and block the title bar buttons.

            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // This first ClientSize is only a probe. Setting it lets the frame (title bar plus
            // borders) be measured as Height minus ClientSize.Height.
            ClientSize = new Size(Theme.S((float)DesignWidth), Theme.S(100));
            int frame = Height - ClientSize.Height;
            // This is the room left for the client area, in design units. With a work area 1040
            // high, a frame of 39 and scale 1.5, fit is about 667.
            double fit = (work.Height - frame) / scale;
            // The design height is limited to 600..820. A value of 667 stays, while a very small
            // screen still gets 600, even though that can exceed the screen.
            double height = Math.Max(MinHeight, Math.Min(DesignHeight, fit));
            ClientSize = new Size(Theme.S((float)DesignWidth), Theme.S((float)height));
            // Clipping to the work area covers the case where the 600 floor or the width still
            // would not fit.
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            // The minimum size is also capped by the work area, so a high scale cannot force a
            // minimum larger than the screen.
            MinimumSize = new Size(
                Math.Min(Theme.S((float)MinWidth), work.Width),
                Math.Min(Theme.S((float)MinHeight) + frame, work.Height));

            // A check run may ask for the minimum width or height, to show the window as on a small screen.

            if (o.CheckMode && o.Narrow) Width = MinimumSize.Width;
            if (o.CheckMode && o.Low) Height = MinimumSize.Height;

            // Both collection paths are fixed here from the store folder at construction.
            AutopilotFile = Path.Combine(AutopilotFolder, CollectionName(true));
            CorporateFile = Path.Combine(AutopilotFolder, CollectionName(false));

            // The views must exist before ApplyTheme recolors them and ShowView selects one.
            Build();
            ApplyTheme(dark);
            ShowView(o.View);

            timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate { Tick(); };
        }

        public Options Options { get { return options; } }

        // The check window stays in the background: no taskbar button and no activation, so no captured image covers the match.

        protected override bool ShowWithoutActivation { get { return options != null && options.CheckMode; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The check window never takes the keyboard from other windows.
                if (options != null && options.CheckMode) cp.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
                return cp;
            }
        }

        private void ToBack()
        {
            // HWND_BOTTOM with no-size, no-move and no-activate flags keeps the check window at
            // the bottom of the z-order. It is called at handle creation, load and first show.
            if (options.CheckMode && IsHandleCreated)
                NativeUi.SetWindowPos(Handle, new IntPtr(1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Custom border and caption colors are given only in dark mode; Color.Empty leaves the
            // light title bar to the system.
            NativeUi.TitleBar(Handle, Theme.Dark, Theme.Dark ? Theme.Border : Color.Empty, Theme.Dark ? Theme.Line : Color.Empty);
            WindowIcon.Set(this, ref iconSmall, ref iconLarge);
            ToBack();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ToBack();

            StartCapture();

            if (options.BackupPath.Length > 0)
            {
                restoreView.Open(options.BackupPath);
            }
            else if (options.Sample && options.CheckMode && !options.Empty
                   && (options.View == "wieder" || options.Dialog == "rueckfrage"))
            {
                // A restore check opens with a sample backup.
                restoreView.OpenSample();
            }

            // The polling timer starts after the capture threads, so their results are collected
            // from the first tick on.
            timer.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ToBack();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.Oemcomma))
            {
                OpenSettings();
                return true;
            }

            if (keyData == (Keys.Control | Keys.D1)) { ShowView("geraet"); return true; }
            if (keyData == (Keys.Control | Keys.D2)) { ShowView("treiber"); return true; }
            if (keyData == (Keys.Control | Keys.D3)) { ShowView("wieder"); return true; }
            if (keyData == Keys.F5) { StartCapture(); return true; }

            // Driver-view keys are offered only while that view is shown. Unhandled keys continue
            // to the focused control.
            if (viewName == "treiber" && driverView.HandleKey(keyData)) return true;

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A pending driver backup is cancelled before the window goes.
            if (driverView != null) driverView.CancelBackup(true);
            if (timer != null) timer.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (timer != null) { timer.Dispose(); timer = null; }
                if (tip != null) { tip.Dispose(); tip = null; }
            }
            base.Dispose(disposing);
            // The icons are released after base.Dispose has destroyed the window handle.
            if (disposing)
                WindowIcon.Drop(ref iconSmall, ref iconLarge);
        }

        // Mode buttons. Every tip carries its own keyboard shortcut.

        private void Build()
        {
            bar = new SideBar();
            bar.Dock = DockStyle.Left;
            bar.Width = Theme.S((float)BarWidth);
            main = new Panel();
            main.Dock = DockStyle.Fill;
            Controls.Add(main);
            Controls.Add(bar);

            // The gap centres the settings button in a band of BandHeight. Its top is measured
            // from the bottom and anchored there, so it stays in place on resize.
            double gap = (ViewBase.BandHeight - ModeHeight) / 2;
            btnSettings = new BarButton();
            btnSettings.Glyph = '\uE713';
            btnSettings.Picture = "settings";
            Ui.Place(btnSettings, 7, 0, ModeHeight, ModeHeight);
            btnSettings.Top = ClientSize.Height - Theme.S((float)(ModeHeight + gap));
            btnSettings.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnSettings.Tip = Lang.T("Einstellungen (Strg+,)");
            btnSettings.Explanation = Lang.T("Sprache und Design");
            btnSettings.Click += delegate { OpenSettings(); };
            bar.CaptionBottom = (float)(ViewBase.BandHeight + 24);
            bar.Controls.Add(btnSettings);

            string[] names = { "geraet", "treiber", "wieder" };
            string[] titles = { Lang.T("Gerät (Computer-Steckbrief)"), Lang.T("Treiber sichern"), Lang.T("Treiber einspielen") };
            char[] glyphs = { '\uE7F8', '\uE762', '\uE81C' };
            string[] pictures = { "model", "batch", "sync" };
            modes = new ModeButton[3];
            for (int i = 0; i < 3; i++)
            {
                ModeButton m = new ModeButton();
                m.Glyph = glyphs[i];
                m.Picture = pictures[i];
                m.Tip = titles[i] + " (" + Lang.T("Strg+{0}", i + 1) + ")";
                // The third button sits 16 design units lower than the even step. Tops are 12, 48
                // and 100.
                Ui.Place(m, 0, ModeTop + i * ModeStep + (i == 2 ? 16 : 0), BarWidth, ModeHeight);
                m.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                // The name is copied per iteration because the delegate would otherwise capture
                // the shared loop variable i. By click time i is 3, which would index past the
                // arrays.
                string name = names[i];
                m.Click += delegate { ShowView(name); };
                m.TabIndex = i;
                bar.Controls.Add(m);
                modes[i] = m;
            }
            btnSettings.TabIndex = 3;

            deviceView = new DeviceView(this);
            driverView = new DriverView(this);
            restoreView = new RestoreView(this);
            views = new ViewBase[] { deviceView, driverView, restoreView };
            foreach (ViewBase v in views)
            {
                v.Visible = false;
                main.Controls.Add(v);
            }
            main.TabIndex = 0;
            bar.TabIndex = 1;
        }

        // Switching modes.

        public void ShowView(string name)
        {
            // Any unknown or empty name falls back to the device view.
            if (name != "treiber" && name != "wieder") name = "geraet";
            viewName = name;

            ViewBase target = name == "treiber" ? (ViewBase)driverView : (name == "wieder" ? (ViewBase)restoreView : (ViewBase)deviceView);
            foreach (ViewBase v in views)
                if (v != target) v.Visible = false;
            target.Visible = true;

            target.Rearrange();
            target.UpdateStatus();

            modes[0].Active = name == "geraet";
            modes[1].Active = name == "treiber";
            modes[2].Active = name == "wieder";
        }

        public string ViewName
        {
            get { return viewName; }
        }

        // Data capture.

        public DeviceFacts Facts;

        public DriverInventory Inventory;

        public bool CapturingFacts;

        public bool CapturingDrivers;

        public void StartCapture()
        {
            // Only one capture runs at a time. F5 during a capture does nothing until Tick has
            // collected both results.
            if (CapturingFacts || CapturingDrivers) return;

            // Sample data is built synchronously. The capturing flags are never set and no thread
            // starts.
            if (options.Sample)
            {
                Facts = DeviceFacts.CreateSample(options.SampleAdmin);
                DriverInventory sample = DriverStore.CreateSample();
                CarrySelection(Inventory, sample);
                Inventory = sample;
                foreach (ViewBase v in views) v.DataChanged();
                return;
            }

            // Both captures run in parallel; the results are collected on the UI thread on Tick.

            CapturingFacts = true;
            CapturingDrivers = true;

            Thread factsThread = new Thread(delegate()
            {
                DeviceFacts f;
                try { f = DeviceFacts.Capture(); }
                catch (Exception ex) { f = new DeviceFacts(); f.Errors.Add(ex.Message); }
                // The facts thread never lets an exception escape. A failure arrives as a
                // DeviceFacts with the message in Errors.
                pendingFacts = f;
            });
            factsThread.SetApartmentState(ApartmentState.STA);
            // Background threads do not keep the process alive when the window closes mid-capture.
            factsThread.IsBackground = true;
            factsThread.Name = "Facts";
            factsThread.Start();

            Thread driversThread = new Thread(delegate()
            {
                pendingInventory = DriverStore.Capture();
            });
            driversThread.IsBackground = true;
            driversThread.Name = "Drivers";
            driversThread.Start();

            foreach (ViewBase v in views) v.UpdateStatus();
        }

        private void Tick()
        {
            bool changed = false;

            // Each volatile slot is read once into a local and then cleared. A result handed over
            // by a capture thread is therefore taken over exactly once, on the UI thread.
            DeviceFacts newFacts = pendingFacts;
            if (newFacts != null)
            {
                pendingFacts = null;
                Facts = newFacts;
                CapturingFacts = false;
                changed = true;
            }

            DriverInventory newInventory = pendingInventory;
            if (newInventory != null)
            {
                pendingInventory = null;
                CarrySelection(Inventory, newInventory);
                Inventory = newInventory;
                CapturingDrivers = false;
                changed = true;
            }

            if (changed)
                foreach (ViewBase v in views) v.DataChanged();

            // Every view ticks every 100 ms, whether visible or not.
            foreach (ViewBase v in views) v.Tick();

            // The check image is taken only once both captures have landed and no restore is busy.
            // imageDone keeps it to a single attempt.
            if (options.CheckMode && !imageDone && !CapturingFacts && !CapturingDrivers && Facts != null && Inventory != null && !restoreView.Busy)
                TakeImage();
        }

        // Selection across a new capture: the recommendation follows the driver service again (otherwise newly added packages would sit without a check mark), but those the user chose or removed himself are kept.

        private static void CarrySelection(DriverInventory old, DriverInventory now)
        {
            // Nothing is carried when either list is missing, both are the same object, sample
            // data meets a real capture, or either side carries an error. The new list then keeps
            // the service's recommendation unchanged.
            if (old == null || now == null || ReferenceEquals(old, now) || old.Sample != now.Sample || old.Error.Length > 0 || now.Error.Length > 0)
                return;

            Dictionary<string, bool> chosen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            foreach (DriverPackage p in old.Packages)
                if (p.Selected != p.Recommended) chosen[PackageKey(p)] = p.Selected;

            foreach (DriverPackage p in now.Packages)
            {
                bool selected;
                if (chosen.TryGetValue(PackageKey(p), out selected)) p.Selected = selected;
            }
        }

        internal static string PackageKey(DriverPackage p)
        {
            // The key joins inbox flag, published name and package name, as "0|" + Published + "|"
            // + PackageName. It must stay stable across captures for CarrySelection to match
            // packages.
            return (p.Inbox ? "1" : "0") + "|" + p.Published + "|" + p.PackageName;
        }

        // Messages from the views.

        public void ReportError(string text)
        {
            foreach (ViewBase v in views)
                if (v.Visible) v.Flash(text, 4);
        }

        // Restarting as administrator: start the program anew with administrator rights and close this window.
        // A refused elevation is reported as a notice, not as an error.

        internal void RestartAsAdministrator()
        {
            try
            {
                // The current theme is handed on as an explicit "hell" or "dunkel", even under
                // "auto". Sample runs hand on no base folder and no OneDrive kind.
                string arguments = Options.Restart(Theme.Dark ? "dunkel" : "hell", viewName, driverView.TargetFolder,
                    restoreView.OpenedPath, options.Sample ? "" : BaseFolder, options.Sample ? "" : OneDrive.Kind);
                ProcessStartInfo start = new ProcessStartInfo(Application.ExecutablePath, arguments);
                start.UseShellExecute = true;
                // The "runas" verb requests elevation, which only works through the shell, hence
                // UseShellExecute.
                start.Verb = "runas";
                start.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
                // Only the start matters, so the process handle is released at once.
                using (Process process = Process.Start(start)) { }
                // The flag is set before Close so that closing code can tell a restart from a
                // normal exit.
                restarting = true;
                Close();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 is the Win32 code for an operation cancelled by the user, which is what a
                // declined elevation prompt returns.
                if (ex.NativeErrorCode == 1223)
                    Notify(Lang.T("Neustart abgebrochen"), 0);
                else
                    ReportError(ex.Message);
            }
            catch (Exception ex)
            {
                ReportError(ex.Message);
            }
        }

        private bool restarting;

        public bool Restarting { get { return restarting; } }

        internal void Notify(string text, int kind)
        {
            foreach (ViewBase v in views)
                if (v.Visible) v.Flash(text, kind);
        }

        // Own dialog and check mode.

        private bool imageDone;

        private void TakeImage()
        {
            // This is set before anything can fail, so a throwing run is not retried on the next
            // 100 ms tick.
            imageDone = true;
            try
            {
                Control target = this;

                if (options.WindowsDrivers) driverView.ShowWindowsDrivers(true);
                if (options.WindowsDrivers || options.Selection.Length > 0) driverView.ChooseForImage(options.Selection);
                if (options.State.Length > 0)
                    foreach (ViewBase v in views) v.ShowStateForImage(options.State);
                // Pending paint messages are processed so the posed selection and states are drawn
                // before the screenshot.
                Application.DoEvents();

                DialogWindow own = null;
                if (options.Dialog == "autopilot" || options.Dialog == "autopilot-eingetragen")
                {
                    AutopilotDialog dlg = new AutopilotDialog(Facts, AutopilotFile, CorporateFile);
                    if (options.Dialog != "autopilot") dlg.PoseListedForImage();
                    own = dlg;
                }
                else if (options.Dialog == "rueckfrage")
                {
                    own = restoreView.CreateConfirmation();
                }
                else if (options.Dialog == "einstellungen")
                {
                    OpenSettings();
                    target = settings;
                }
                else if (options.Dialog == "menue-mehr" || options.Dialog == "menue-auswahl")
                {
                    foreach (ViewBase v in views)
                        if (v.Visible) target = v.OpenMenuForImage(options.Dialog.Substring(6));
                    if (target == null) throw new InvalidOperationException("This menu does not exist in the view: " + options.Dialog);
                }
                else if (options.Dialog.Length > 0)
                {
                    throw new InvalidOperationException("Unknown dialog: " + options.Dialog);
                }

                if (own != null)
                {
                    // The check dialog only shows in the screenshot and then closes it; it may not steal any keystroke from the device window.
                    own.NoActivate = true;
                    Center(own);
                    own.Show(this);
                    target = own;
                }

                Screenshot.Wait();
                Screenshot.Save(target, options.Image);
                // Exit code 0 marks a saved image and 1 any failure. The window closes in both
                // cases.
                ExitCode = 0;
            }
            catch (Exception ex)
            {
                try { Console.Error.WriteLine(ex.ToString()); } catch { }
                ExitCode = 1;
            }
            Close();
        }

        public int ExitCode;

        internal string TargetFolder
        {
            get { return driverView == null ? "" : driverView.TargetFolder; }
        }

        // The basis folder under which every save lies in its store folder.
        // A check image or demo screenshot shows the example folder, so no real profile path lands in an image.
        internal string BaseFolder { get { return BaseFolderOf(options); } }

        // OneDrive and storage: the synchronization of the basis folder is checked where the backup lies.
        internal OneDriveCheck OneDrive
        {
            get { return OneDriveOf(options); }
        }

        // The OneDrive state of the store folder: a check run poses the state it was given, sample data asks nothing,
        // and a store base handed on by a restart keeps its answer unless the folder is plainly synced.
        internal static OneDriveCheck OneDriveOf(Options o, Func<string, OneDriveCheck> decide)
        {
            string place = StoreIn(BaseFolderOf(o));
            // The order decides precedence: a posed fallback, then a posed OneDrive state, then
            // sample data, and only then a real check.
            if (o.CheckMode && o.Fallback.Length > 0) return OneDriveCheck.NotAsked(place, "Rückfall gestellt (-Rueckfall): nicht gefragt");
            if (o.CheckMode && o.OneDrive.Length > 0) return OneDriveCheck.Posed(o.OneDrive);
            if (o.Sample) return OneDriveCheck.NotAsked(place, "Beispieldaten: nicht gefragt");
            OneDriveCheck check = decide(place);
            if (o.StoreBase.Length == 0 || o.StoreOneDrive.Length == 0) return check;
            // A handed-on "variable" answer is kept even when the folder now reports as synced.
            // Any other handed-on answer yields to a plainly synced folder.
            bool variable = check.Kind == "synchronisiert" && o.StoreOneDrive == "variable";
            if (!check.Synced || variable)
                return OneDriveCheck.HandedOn(o.StoreOneDrive, check);
            return check;
        }

        internal static OneDriveCheck OneDriveOf(Options o)
        {
            return OneDriveOf(o, OneDriveCheck.ForStore);
        }

        // Whether two paths name the same folder, regardless of case and a trailing backslash.
        internal static bool SameFolder(string a, string b)
        {
            if (String.IsNullOrEmpty(a) || String.IsNullOrEmpty(b)) return false;
            // Both sides are resolved to full paths and compared without case and trailing
            // backslash, so "C:\Data\" matches "c:\data".
            try { return String.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Whether a path lies inside a folder (or is it).
        internal static bool InFolder(string path, string folder)
        {
            // Both values must pass Options.FullPath before comparing; anything else counts as
            // outside.
            if (!Options.FullPath((path ?? "").Trim()) || !Options.FullPath((folder ?? "").Trim())) return false;
            try { return StoreCheck.Within(Path.GetFullPath(path.Trim()), Path.GetFullPath(folder.Trim())); }
            catch { return false; }
        }

        // The store folder under a base folder.
        internal static string StoreIn(string baseFolder)
        {
            return Path.Combine(baseFolder ?? "", StoreName);
        }

        // The folder of the store folder (or of one of the sub folders).
        internal string StoreFolder { get { return StoreIn(BaseFolder); } }

        // The profile folder of the current Windows user; empty if Windows reports none.
        internal static string ProfileFolder
        {
            get
            {
                try
                {
                    // DoNotVerify returns the path even if the folder does not exist, and creates
                    // nothing.
                    return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify) ?? "";
                }
                catch { return ""; }
            }
        }

        // The documents folder of that user; empty if Windows reports none.
        internal static string DocumentsFolder
        {
            get
            {
                try
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify) ?? "";
                }
                catch { return ""; }
            }
        }

        // The base folder a run writes under: the example folders for a check image or a screenshot (so no real
        // profile path lands in an image), a chosen store base as chosen, and otherwise the folder the store rule beside the program leads to.
        internal static string BaseFolderOf(Options o)
        {
            // The precedence here matches StoreRuleOf and OneDriveOf, so base folder, rule and
            // OneDrive state come from the same branch.
            if (o.CheckMode && o.Fallback.Length > 0) return o.Sample ? SampleProfile : BaseFolderFor(ExeFolder, o.Fallback);
            if (o.CheckMode && o.OneDrive.Length > 0) return OneDriveCheck.SampleBase(o.OneDrive);
            if (o.Sample) return SampleBase;
            if (o.StoreBase.Length > 0)
            {
                return o.StoreBase;
            }
            return BaseFolderFor(false);
        }

        internal static string BaseFolderFor(bool sample)
        {
            return sample ? SampleBase : BaseFolderFor(ExeFolder, BesideExe.Rule);
        }

        // The base folder a store rule leads to from a given exe folder: the exe folder when there is no rule,
        // else the user profile folder, or the exe folder again if the profile is no full path.
        internal static string BaseFolderFor(string exeFolder, string rule)
        {
            // With no rule the exe folder is the base. With a rule it is the profile, for example
            // C:\Users\name, unless that is not a full path.
            if (String.IsNullOrEmpty(rule)) return exeFolder ?? "";
            string profile = ProfileFolder;
            return Options.FullPath(profile) ? profile : (exeFolder ?? "");
        }

        // The store rule for these options: the fallback folder of a check, nothing for a OneDrive-only check or a screenshot,
        // nothing for a chosen base equal to the exe folder, and otherwise the rule decided beside the program.
        internal static string StoreRuleOf(Options o)
        {
            if (o.CheckMode && o.Fallback.Length > 0) return o.Fallback;
            if (o.CheckMode && o.OneDrive.Length > 0) return ""; // a OneDrive-only check poses no store question
            if (o.Sample) return "";
            if (o.StoreBase.Length > 0)
            {
                // A chosen base equal to the exe folder needs no explanation. Any other chosen
                // base keeps the exe rule, or RestartRule when the exe folder itself has no rule.
                if (SameFolder(o.StoreBase, ExeFolder)) return "";
                string rule = BesideExe.Rule;
                return rule.Length > 0 ? rule : RestartRule;
            }
            return BesideExe.Rule;
        }

        // The one line about why the store base is not the exe folder (or empty while the folder is kept beside the program).
        internal static string StoreNoteFor(string rule)
        {
            if (String.IsNullOrEmpty(rule)) return "";
            if (rule == RestartRule) return Lang.T("Ablage im Benutzerprofil wie vor dem Neustart als Administrator");
            if (rule == "voruebergehend") return Lang.T("Neben dem Programm wird nicht gespeichert ({0}) – Ablage im Benutzerprofil", StoreCheck.ReasonText(rule));
            return Lang.T("Neben dem Programm kann nicht gespeichert werden ({0}) – Ablage im Benutzerprofil", StoreCheck.ReasonText(rule));
        }

        internal static string StoreNoteOf(string rule, OneDriveCheck oneDrive)
        {
            string note = StoreNoteFor(rule);
            // A store note takes precedence; the OneDrive note appears only when there is no store
            // rule.
            return note.Length > 0 || oneDrive == null ? note : oneDrive.Note;
        }

        internal string StoreNote
        {
            get { return StoreNoteOf(StoreRuleOf(options), OneDrive); }
        }

        // The tip of the store base in a view; the plain rules carry their own text, while without a rule the OneDrive check gives it.
        internal string StoreTipAt(string place)
        {
            return StoreTipOf(StoreRuleOf(options), OneDrive, StoreFolder, place);
        }

        internal static string StoreTipOf(string rule, OneDriveCheck oneDrive, string storeFolder, string place)
        {
            // A store rule gives the whole tip. The OneDrive check is consulted only when there is
            // none.
            if (!String.IsNullOrEmpty(rule)) return StoreTipFor(rule, storeFolder);
            return oneDrive == null ? "" : oneDrive.TipFor(storeFolder, place);
        }

        internal static string StoreTipFor(string rule, string storeFolder)
        {
            if (String.IsNullOrEmpty(rule)) return "";
            string cause = rule == RestartRule ? Lang.T("Vor dem Neustart als Administrator konnte der Anwender neben dem Programm nicht speichern; die Ablage bleibt bei ihm.") : StoreCheck.ReasonSentence(rule);
            string remedy = StoreCheck.Remedy(rule);
            return cause + "\n" + (remedy.Length > 0 ? remedy + "\n" : "") + Lang.T("Die Ablage liegt deshalb unter {0}. Gemerkt wird nichts; ein anderer Ordner lässt sich jederzeit wählen.", storeFolder);
        }

        // Creates the missing folders of a path from the top down and stops at the first that fails.
        // The created folders are returned deepest first, so RemoveEmpty can take them back.
        internal static List<string> CreateFolder(string folder)
        {
            List<string> missing = new List<string>();
            List<string> created = new List<string>();
            string path;
            try
            {
                // An empty or relative path creates nothing and returns an empty list, so
                // RemoveEmpty has nothing to undo.
                if (String.IsNullOrEmpty(folder) || !System.IO.Path.IsPathRooted(folder)) return created;
                path = System.IO.Path.GetFullPath(folder);
                // The walk climbs from the requested folder to the first existing ancestor and
                // records every missing level. For E:\A\B\C with only E:\A present, missing
                // becomes [E:\A\B\C, E:\A\B].
                while (!String.IsNullOrEmpty(path) && !Directory.Exists(path))
                {
                    missing.Add(path);
                    // The trailing backslash is trimmed because GetDirectoryName of "E:\A\B\"
                    // returns "E:\A\B", the same folder again, which would record it twice.
                    path = Path.GetDirectoryName(path.TrimEnd('\\'));
                }
            }
            catch { return created; }

            // Creation runs from the shallowest missing level down. Inserting at the front keeps
            // the result deepest first: in the example above it is [E:\A\B\C, E:\A\B], or just
            // [E:\A\B] if C cannot be made.
            for (int i = missing.Count - 1; i >= 0; i--)
            {
                try
                {
                    Directory.CreateDirectory(missing[i]);
                    created.Insert(0, missing[i]);
                }
                catch { break; }
            }
            return created;
        }

        // Removes created folders again while they are empty, stopping at the first that is not.
        internal static void RemoveEmpty(List<string> created)
        {
            foreach (string folder in created)
            {
                try
                {
                    // The list is deepest first, so a child is removed before its parent is
                    // checked. Once one folder still holds entries, every folder above it does
                    // too, so the loop stops there.
                    if (!Directory.Exists(folder) || Directory.GetFileSystemEntries(folder).Length > 0) break;
                    Directory.Delete(folder, false);
                }
                catch { break; }
            }
        }

        // The store folder nested into a base folder.
        internal const string StoreName = "Device-TorraVo";

        private const string ProfilesSub = "Steckbriefe";
        private const string DriversSub = "Treiber";
        private const string AutopilotSub = "Autopilot";

        // The sub folders of the store folder: device profiles, driver backups, and the device
        // collections of the autopilot.
        internal string ProfilesFolder { get { return Path.Combine(StoreFolder, ProfilesSub); } }

        internal string DriversFolder { get { return Path.Combine(StoreFolder, DriversSub); } }

        internal string AutopilotFolder { get { return Path.Combine(StoreFolder, AutopilotSub); } }

        // The file names of the two collections: the Autopilot hash list and the list of corporate devices.
        internal static string CollectionName(bool hash) { return hash ? "autopilot-geraete.csv" : "unternehmensgeraete.csv"; }

        internal static string CollectionFileIn(string baseFolder, bool hash) { return Path.Combine(AutopilotIn(baseFolder), CollectionName(hash)); }

        // The sub folders of a store folder by its base, so a caller working with another base shares them.
        internal static string ProfilesIn(string baseFolder) { return Path.Combine(StoreIn(baseFolder), ProfilesSub); }

        internal static string DriversIn(string baseFolder) { return Path.Combine(StoreIn(baseFolder), DriversSub); }

        internal static string AutopilotIn(string baseFolder) { return Path.Combine(StoreIn(baseFolder), AutopilotSub); }

        // The exe folder without the trailing separator; empty when Windows does not provide one.
        internal static string ExeFolder
        {
            get
            {
                try { return Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath)) ?? ""; }
                catch { return ""; }
            }
        }

        // The store decision beside the program, made once per process.
        internal static StoreCheck BesideExe
        {
            get
            {
                lock (besideLock)
                {
                    // The check runs lazily, at most once per process, and is bounded by
                    // CheckWait. The lock makes concurrent callers wait for the one result instead
                    // of checking twice.
                    if (besideExe == null) besideExe = StoreCheck.DecideInTime(ExeFolder, CheckWait);
                    return besideExe;
                }
            }
        }

        private static readonly object besideLock = new object();

        private static StoreCheck besideExe;

        // The rule a restart as administrator hands on, so the refused exe folder is not asked about again.

        internal const string RestartRule = "neustart";

        // How long the store decision beside the program may take, in milliseconds.
        private const int CheckWait = 1500;
    }
}
