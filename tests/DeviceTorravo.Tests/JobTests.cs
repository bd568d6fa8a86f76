/*
 * Drives a real MainWindow the way a user would and checks the results. Open builds the window
 * from parsed options with the sample switch first, shows it and pumps messages. The helpers find
 * views and controls by walking the control tree. Member reads private fields up the base-type
 * chain, and Call invokes non-public methods such as ProcessCmdKey, Save or OnClick. Temp output
 * folders come from NewFolder of TempFolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZenlaLia;

namespace DeviceTorravo.Tests
{
    // The jobs as a user starts them: a MainWindow made as Program makes it, driven through its views.
    // MainWindow sets the global Theme, hence the UI collection.
    [Collection("UI")]
    public class JobTests : TempFolders
    {
        // Shown, so OnLoad captures (sample data is built at once) and the views count as visible.
        static MainWindow Open(params string[] args)
        {
            // -Beispiel always comes first, so every window runs on sample data, and a test's own
            // switches follow it.
            MainWindow win = new MainWindow(Options.Parse(new[] { "-Beispiel" }.Concat(args).ToArray()));
            win.Show();
            // DoEvents handles the pending messages, so loading and the first layout have run
            // before the test looks at any control.
            Application.DoEvents();
            return win;
        }

        static IEnumerable<Control> All(Control c)
        {
            // Depth-first, each parent before its children, through every level of nested
            // containers.
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control d in All(child)) yield return d;
            }
        }

        /// <summary>
        /// Single throws unless exactly one control of the type exists.
        /// </summary>
        static T View<T>(MainWindow win) where T : ViewBase { return All(win).OfType<T>().Single(); }

        static string Texts(Control c) { return string.Join("\n", All(c).Select(x => x.Text)); }

        static object Member(object o, string name)
        {
            // GetField does not return private fields declared on a base class, so each type up
            // the chain is asked in turn. A name found nowhere throws MissingFieldException.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        static object Call(object o, Type type, string name, params object[] args)
        {
            // Only non-public instance methods on the given type are searched. A method declared
            // on a base class, such as Control.OnClick, is reached by passing that base as the
            // type.
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        static bool Key(MainWindow win, Keys key)
        {
            // ProcessCmdKey gets a default Message and the key combination. Its bool result tells
            // whether the window took the key.
            return (bool)Call(win, typeof(MainWindow), "ProcessCmdKey", new Message(), key);
        }

        static void Click(ContextMenuStrip menu, string text)
        {
            // The item text must match exactly, including quotes and ellipsis, and exactly one
            // item may carry it.
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text).PerformClick();
        }

        [Fact]
        public void StartShowsThreeViewsSwitchedByCtrlDigitsAndF5CapturesAnewKeepingTheUsersChoice()
        {
            using (MainWindow win = Open())
            {
                // All three views exist at the same time, but only one is visible.
                ViewBase[] views = All(win).OfType<ViewBase>().ToArray();
                Assert.Equal(3, views.Length);
                Assert.IsType<DeviceView>(views.Single(v => v.Visible));
                // Ctrl+2 is handled and shows the driver view. The mode buttons then mark the
                // second one as active.
                Assert.True(Key(win, Keys.Control | Keys.D2));
                Assert.IsType<DriverView>(views.Single(v => v.Visible));
                Assert.Equal(new[] { false, true, false }, All(win).OfType<ModeButton>().Select(m => m.Active));
                Key(win, Keys.Control | Keys.D3);
                Assert.IsType<RestoreView>(views.Single(v => v.Visible));
                Key(win, Keys.Control | Keys.D1);
                Assert.Equal("geraet", win.ViewName);

                DeviceFacts facts = win.Facts;
                DriverInventory inventory = win.Inventory;
                // One recommended package is unticked by hand before F5 starts a new capture.
                DriverPackage dropped = inventory.Packages.First(p => p.Recommended);
                dropped.Selected = false;
                Assert.True(Key(win, Keys.F5));
                // F5 replaces both Facts and Inventory with new objects instead of updating the
                // old ones.
                Assert.NotSame(facts, win.Facts);
                Assert.NotSame(inventory, win.Inventory);
                // A package the user took out stays out after the new capture; the others follow the recommendation.
                Assert.False(win.Inventory.Packages.Single(p => MainWindow.PackageKey(p) == MainWindow.PackageKey(dropped)).Selected);
                // The selected count equals that of the old inventory, which already had the one
                // manual removal.
                Assert.Equal(inventory.Packages.Count(p => p.Selected), win.Inventory.Packages.Count(p => p.Selected));
            }
        }

        [Fact]
        public void DeviceViewShowsTheSampleProfile()
        {
            using (MainWindow win = Open())
            {
                // Collects the text of every field in the device view. Each row value of the facts
                // must be among them, as must the serial and HashText.
                HashSet<string> shown = new HashSet<string>(All(View<DeviceView>(win)).OfType<TextField>().Select(t => t.Text));
                Assert.All(win.Facts.Rows(), r => Assert.Contains(r.Value, shown));
                Assert.Contains("PF4XK2A9", shown);
                Assert.Contains(win.Facts.HashText, shown);
            }
        }

        [Fact]
        public void SavingTheProfileWritesJsonTextAndTheAutopilotFileOfThisDevice()
        {
            // The folder stays empty until WriteProfile runs, so the file list checked afterwards
            // holds only what it wrote.
            string dir = NewFolder();
            using (MainWindow win = Open("-BeispielAdmin"))
            {
                // SaveProfile after its SaveFileDialog: the names it derives, then WriteProfile.
                DeviceFacts f = win.Facts;
                string json = Path.Combine(dir, DeviceView.ProfileName(f));
                string text = Path.ChangeExtension(json, ".txt");
                // The Autopilot target depends on the facts, the JSON path, the collection file
                // resolved from the window's file and folder settings, and sample mode.
                string csv = DeviceView.ProfileAutopilotTarget(f, json, DeviceView.CollectionFileFor(win.AutopilotFile, win.AutopilotFolder), win.Options.Sample);
                string problem = DeviceView.ProfileAutopilotProblem(csv);
                // WriteProfile reports through problem and jsonWritten, passed by reference, while
                // its return value says whether it succeeded.
                bool jsonWritten = false;
                Assert.True(DeviceView.WriteProfile(f, json, text, csv, ref problem, ref jsonWritten));

                // Ordinal order puts autopilot before steckbrief, and exactly these three files
                // are written.
                Assert.Equal(new[] { "autopilot-PF4XK2A9.csv", "steckbrief-PF4XK2A9.json", "steckbrief-PF4XK2A9.txt" },
                    Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Dictionary<string, object> d = Json.Parse(File.ReadAllText(json));
                Assert.Equal(DeviceFacts.Schema, Json.Str(d, "schema"));
                Assert.Equal("PF4XK2A9", Json.Str((Dictionary<string, object>)d["hardware"], "wmiSerial"));
                Assert.Contains("PF4XK2A9", File.ReadAllText(text));
                string[] lines = File.ReadAllLines(csv);
                Assert.Equal(Autopilot.Header, lines[0]);
                Assert.StartsWith("PF4XK2A9,", lines[1]);
                // The header plus one line for this device: a file for the single device, not an
                // appended collection.
                Assert.Equal(2, lines.Length);
            }
        }

        [Fact]
        public void SavingForIntuneWritesTheCollectionTheDialogNames()
        {
            string dir = NewFolder();
            using (MainWindow win = Open("-BeispielAdmin"))
            {
                // This is the collection file the dialog is expected to write into.
                win.AutopilotFile = Path.Combine(dir, "autopilot-geraete.csv");
                DeviceView view = View<DeviceView>(win);
                // The dialog is modal: a timer presses its save button (Save) and, should it stay open, closes it.
                int ticks = 0;
                using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    // The handler runs on the UI thread inside the dialog's modal loop. ticks
                    // counts the Save calls, and after 20 ticks a dialog still open is closed, so
                    // the test cannot hang.
                    timer.Tick += delegate
                    {
                        foreach (AutopilotDialog dialog in Application.OpenForms.OfType<AutopilotDialog>().ToList())
                            if (++ticks < 20) Call(dialog, typeof(AutopilotDialog), "Save"); else dialog.Close();
                    };
                    timer.Start();
                    All(view).OfType<UiButton>().Single(b => b.Text == "Für Intune speichern…").PerformClick();
                }
                // Exactly one tick with a dialog open means the first Save already closed it.
                Assert.Equal(1, ticks);
                string[] lines = File.ReadAllLines(win.AutopilotFile);
                Assert.Equal(Autopilot.Header, lines[0]);
                // The second line is built by HashLine from the serial and the padded hash, with
                // empty strings for the remaining two arguments.
                Assert.Equal(Autopilot.HashLine("PF4XK2A9", Autopilot.PadHash(win.Facts.Hash), "", ""), lines[1]);
                Assert.Contains("Sammeldatei für Intune", Texts(view));
            }
            // The list of corporate devices, the dialog's other kind.
            string corporate = Path.Combine(dir, "unternehmensgeraete.csv");
            using (MainWindow win = Open())
            using (AutopilotDialog dialog = new AutopilotDialog(win.Facts, "", corporate))
            {
                Call(dialog, typeof(AutopilotDialog), "Save");
                Assert.False(dialog.SavedHash);
                Assert.Equal(new[] { "LENOVO,21ML0031GE,PF4XK2A9" }, File.ReadAllLines(corporate));
            }
            // A hash wrapped over lines is saved as one line; a user outside code page 1252 is refused, nothing written.
            using (MainWindow win = Open("-BeispielAdmin"))
            {
                string hash = win.Facts.Hash, wrapped = Path.Combine(dir, "umbrochen.csv"), cyrillic = Path.Combine(dir, "kyrillisch.csv");
                // The hash is broken after 40 characters with CR LF and a space. Save must write
                // the unbroken hash as one line.
                win.Facts.Hash = hash.Substring(0, 40) + "\r\n " + hash.Substring(40);
                using (AutopilotDialog dialog = new AutopilotDialog(win.Facts, wrapped, ""))
                    Call(dialog, typeof(AutopilotDialog), "Save");
                Assert.Equal(new[] { Autopilot.Header, Autopilot.HashLine("PF4XK2A9", Autopilot.PadHash(hash), "", "") }, File.ReadAllLines(wrapped));
                using (AutopilotDialog dialog = new AutopilotDialog(win.Facts, cyrillic, ""))
                {
                    ((Control)Member(dialog, "txtUser")).Text = "иван@contoso.de";
                    // txtUser is given a Cyrillic address, which code page 1252 cannot represent.
                    // Save then counts nothing saved and creates no file.
                    Call(dialog, typeof(AutopilotDialog), "Save");
                    Assert.Equal(0, dialog.SavedCount);
                }
                Assert.False(File.Exists(cyrillic));
            }
        }

        [Fact]
        public void CopyPutsTheWholeProfileOrTheFullHashOnTheClipboard()
        {
            using (MainWindow win = Open("-BeispielAdmin"))
            {
                DeviceView view = View<DeviceView>(win);
                // The item text states what the copy leaves out. The clipboard must equal
                // ToText(false, false) once line endings are normalised.
                Click((ContextMenuStrip)Member(view, "moreMenu"), "Alles kopieren (ohne Hardware-Hash und Geräteliste)");
                Assert.Equal(win.Facts.ToText(false, false).Replace("\r\n", "\n"), Clipboard.GetText().Replace("\r\n", "\n"));
                Assert.Contains("Kopiert: Computer-Steckbrief", Texts(view));
                // The hash field shows a short form; its copy glyph copies the whole hash.
                GlyphButton glyph = ((Field)Member(view, "hash")).Copy;
                // OnClick is invoked through Control, where it is declared, to raise Click as a
                // real click would.
                Call(glyph, typeof(Control), "OnClick", EventArgs.Empty);
                Assert.Equal(win.Facts.Hash, Clipboard.GetText());
            }
        }

        [Fact]
        public void DriverViewFiltersSortsShowsWindowsDriversAndChoosesFromTheMenu()
        {
            // -Ansicht treiber opens the window directly on the driver view.
            using (MainWindow win = Open("-Ansicht", "treiber"))
            {
                DriverView view = View<DriverView>(win);
                PackageGrid grid = (PackageGrid)Member(view, "grid");
                ContextMenuStrip menu = (ContextMenuStrip)Member(view, "selectMenu");
                // Reads the package behind each grid row through RowAt(i).Tag, in display order.
                Func<List<DriverPackage>> shown = () => Enumerable.Range(0, grid.Rows.Count).Select(i => (DriverPackage)grid.RowAt(i).Tag).ToList();
                List<DriverPackage> all = win.Inventory.Packages;
                // At first only packages that are not Inbox are listed, in inventory order.
                Assert.Equal(all.Where(p => !p.Inbox), shown());

                ((TextField)Member(view, "filter")).Text = "realtek";
                // Setting the filter text filters at once, and the lowercase filter matches
                // capitalised device names.
                Assert.Equal(new[] { "Realtek High Definition Audio", "Realtek USB GbE Family Controller" }, shown().Select(p => p.DeviceName));
                // A click on the size header sorts the largest first, a second click reverses.
                var e = new DataGridViewCellMouseEventArgs(7, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                // Row index -1 is the header row, and column 7 is the one sorted by SizeBytes
                // here. Two clicks give descending, then ascending order.
                Call(grid, typeof(PackageGrid), "OnColumnHeaderMouseClick", e);
                Assert.Equal(shown().OrderByDescending(p => p.SizeBytes), shown());
                Call(grid, typeof(PackageGrid), "OnColumnHeaderMouseClick", e);
                Assert.Equal(shown().OrderBy(p => p.SizeBytes), shown());

                // This item selects exactly the filtered rows and ticks each of them.
                Click(menu, "Alle angezeigten (nach Filter, etwa ein Anbieter)");
                // Compared in ascending SizeBytes order because the grid is still sorted that way.
                Assert.Equal(shown(), all.Where(p => p.Selected).OrderBy(p => p.SizeBytes));
                Assert.All(Enumerable.Range(0, grid.Rows.Count), i => Assert.True(grid.RowAt(i).Checked));

                // Windows' own drivers, shown by the toggle, join "all shown"; hidden again they leave the selection.
                ((TextField)Member(view, "filter")).Text = "";
                // With Windows' own drivers shown and no filter, the grid lists every package.
                view.ShowWindowsDrivers(true);
                Assert.Equal(all.Count, shown().Count);
                Click(menu, "Alle angezeigten (nach Filter, etwa ein Anbieter)");
                Assert.All(all, p => Assert.True(p.Selected));
                // Hiding them again removes them from the selection, leaving only the non-inbox
                // packages selected.
                view.ShowWindowsDrivers(false);
                Assert.Equal(all.Where(p => !p.Inbox), all.Where(p => p.Selected));
                Click(menu, "Keine");
                Assert.DoesNotContain(all, p => p.Selected);
            }
        }

        [Fact]
        public void ChoosingWindowsDriversShowsAndSelectsThem()
        {
            using (MainWindow win = Open("-Ansicht", "treiber"))
            {
                DriverView view = View<DriverView>(win);
                // This item both shows the inbox packages and selects them, so the grid then lists
                // every package.
                Click((ContextMenuStrip)Member(view, "selectMenu"), "In Windows enthaltene dazunehmen");
                Assert.Equal(win.Inventory.Packages.Count, ((PackageGrid)Member(view, "grid")).Rows.Count);
                Assert.All(win.Inventory.Packages.Where(p => p.Inbox), p => Assert.True(p.Selected));
            }
        }

        [Fact]
        public void CheckImagePosesTheStateAndFailsOnlyInScreenshotSave()
        {
            string dir = NewFolder();
            string png = Path.Combine(dir, "bild.png");
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            // -Bild makes this a check-image run. It opens on the driver view, poses the backed-up
            // state with Windows drivers shown, writes the png and closes the window itself.
            using (MainWindow win = new MainWindow(Options.Parse(new[] { "-Beispiel", "-Bild", png, "-Ansicht", "treiber", "-Zustand", "gesichert", "-WindowsTreiber" })))
            {
                // Console.Error is redirected to capture the exception report. finally restores it
                // even if showing the window throws.
                Console.SetError(log);
                try
                {
                    win.Show();
                    // Pumps messages in 10 ms steps, for about 5 seconds at most, until the window
                    // is disposed or hidden.
                    for (int i = 0; i < 500 && !win.IsDisposed && win.Visible; i++) { Application.DoEvents(); Thread.Sleep(10); }
                }
                finally { Console.SetError(error); }
                Assert.True(win.IsDisposed || !win.Visible);
                Assert.Equal("treiber", win.ViewName);
                Assert.NotNull(win.LastBackup);
                // The posed backup covers exactly the selected packages.
                Assert.Equal(win.Inventory.Packages.Count(p => p.Selected), win.LastBackup.Packages);
                // ExitCode is 0 when the png exists and 1 when no screenshot could be saved.
                Assert.Equal(File.Exists(png) ? 0 : 1, win.ExitCode);
                // Here the exception comes from Screenshot.Save (no PrintWindow); nothing before it threw, nothing is left.
                if (win.ExitCode == 1) Assert.Contains("Screenshot.Save", log.ToString());
                // The png is the only file a run may leave, so a failed run leaves the folder
                // empty.
                Assert.Equal(File.Exists(png) ? 1 : 0, Directory.GetFiles(dir).Length);
            }
        }
    }
}
