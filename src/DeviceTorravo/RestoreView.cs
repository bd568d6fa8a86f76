using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    // Treiber einspielen: a backup is opened (its folder, the ZIP, its manifest.json or the
    // folder around one), its checksums are checked and its packages are set against this
    // computer, the missing ones ticked. While none is open the view looks for one to suggest.
    // Installing is not part of this version: the main button leads up to the confirmation,
    // whose install button stays disabled.
    internal class RestoreView : ViewBase
    {
        /// <summary>
        /// Where a backup to suggest is looked for, and what Look found there.
        /// </summary>
        internal class Search
        {
            // The drivers folder of the store, the model key, and the bases of the earlier places:
            // the exe folder, the root of its drive, the user profile and the documents folder.
            public string Store = "", Key = "", Exe = "", Root = "", Profile = "", Documents = "";
            // The backup made in this session, if any.
            public string Last = "";
            // Set last, once Path and Session are final; the view polls it from the UI thread.
            public volatile bool Done;
            // Whether Path is the backup of this session.
            public bool Session;
            // The backup found, "" if none.
            public string Path = "";
        }

        /// <summary>
        /// Finds the backup to suggest: this session's own, else the newest under the store's
        /// model folder, and only when there is none the newest under the earlier places. Reads
        /// only; no folder is created.
        /// </summary>
        internal static void Look(Search s)
        {
            s.Session = false;
            s.Path = "";
            if (s.Last.Length > 0 && (File.Exists(s.Last) || Directory.Exists(s.Last)))
            {
                s.Path = s.Last;
                s.Session = true;
            }
            else
            {
                // The store wins even over newer backups elsewhere: that is where this program
                // puts them now.
                s.Path = Newest(new List<string> { Path.Combine(s.Store, s.Key) });
                if (s.Path.Length == 0)
                {
                    List<string> folders = new List<string>();
                    foreach (string place in OldPlaces(s)) folders.Add(Path.Combine(place, s.Key));
                    s.Path = Newest(folders);
                }
            }
            s.Done = true;
        }

        /// <summary>
        /// The drivers folders of earlier versions: "Treiber" beside the program, in the root of
        /// its drive and in the profile (up to 46.12.3), the store in the documents (46.12.4), and
        /// the store beside the program and in the profile. Each once, and never the store itself.
        /// </summary>
        internal static List<string> OldPlaces(Search s)
        {
            List<string> places = new List<string>();
            string[] candidates = {
                Beneath(s.Exe, "Treiber"), Beneath(s.Root, "Treiber"), Beneath(s.Profile, "Treiber"),
                DriversOf(s.Documents), DriversOf(s.Exe), DriversOf(s.Profile)
            };
            foreach (string c in candidates)
            {
                if (c.Length == 0 || MainWindow.SameFolder(c, s.Store)) continue;
                if (places.Exists(delegate(string p) { return MainWindow.SameFolder(p, c); })) continue;
                places.Add(c);
            }
            return places;
        }

        private static string Beneath(string folder, string name)
        {
            return string.IsNullOrEmpty(folder) ? "" : Path.Combine(folder, name);
        }

        private static string DriversOf(string folder)
        {
            return string.IsNullOrEmpty(folder) ? "" : MainWindow.DriversIn(folder);
        }

        /// <summary>
        /// The newest backup by write time directly in these folders: a treiber-*.zip, or a
        /// treiber-* folder with its manifest.json. "" when there is none.
        /// </summary>
        private static string Newest(List<string> folders)
        {
            string best = "";
            DateTime bestTime = DateTime.MinValue;
            foreach (string folder in folders)
            {
                try
                {
                    if (!Directory.Exists(folder)) continue;
                    foreach (string entry in Directory.GetFileSystemEntries(folder, "treiber-*"))
                    {
                        DateTime time;
                        string manifest = Path.Combine(entry, "manifest.json");
                        if (File.Exists(entry) && entry.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                            time = File.GetLastWriteTime(entry);
                        else if (File.Exists(manifest))
                            time = File.GetLastWriteTime(manifest);
                        else
                            continue;
                        if (time > bestTime) { best = entry; bestTime = time; }
                    }
                }
                catch { }   // an unreadable place offers nothing
            }
            return best;
        }

        // Opening runs in the background: reading a ZIP and checking every checksum takes a while.
        private sealed class Opening
        {
            public string Path = "";
            public BackupContent Content;
            public string Error = "";
            public volatile bool Done;
        }

        private readonly Card head, list;
        private readonly Label subtitle;
        private readonly Field fSource, fOrigin, fSaved, fChecksums;
        private readonly UiButton btnFolder, btnFile, btnSuggest;
        private readonly NoteBar note;
        private readonly ListFrame frame;
        private readonly PackageGrid grid;

        // The open backup, null while none is.
        private BackupContent content;
        // The open backup is the sample: no file behind it, its states posed.
        private bool sample;
        private int sampleFiles;
        // Whether the open backup was set against this computer yet; the first time ticks.
        private bool compared;
        private Opening opening;
        private Search search;
        // Whether the note shows the finished search.
        private bool searchShown;
        // What the last search was for: model key and this session's backup.
        private string searchFor = "";

        public RestoreView(MainWindow win) : base(win)
        {
            head = NewCard(this, Lang.T("Sicherung"));
            fSource = new Field(head, Lang.T("Ort"), true, CopyText);
            btnFolder = NewButton(head, Lang.T("Ordner wählen…"), "normal", "", delegate { PickFolder(); });
            btnFile = NewButton(head, Lang.T("Datei wählen…"), "normal", "", delegate { PickFile(); });
            fOrigin = new Field(head, Lang.T("Herkunft"), true, CopyText);
            fSaved = new Field(head, Lang.T("Gesichert am"), true, CopyText);
            fChecksums = new Field(head, Lang.T("Prüfsummen"), true, CopyText);
            fChecksums.Tip = Lang.T("Jede Datei der Sicherung wird mit der Liste MANIFEST.sha256 verglichen.");
            note = new NoteBar();
            note.Visible = false;
            btnSuggest = note.AddButton(Lang.T("Öffnen"), delegate { if (search != null && search.Path.Length > 0) Open(search.Path); });
            head.Controls.Add(note);

            list = NewCard(this, Lang.T("Treiber in der Sicherung"));
            subtitle = NewLabel(list, "", "muted", 13, false);
            frame = new ListFrame();
            grid = new PackageGrid();
            grid.Dock = DockStyle.Fill;
            // The check column, then the device, class, provider and version of the package, its
            // state on this computer and what installing it would do.
            grid.Define(new string[] { "", Lang.T("Gerät"), Lang.T("Klasse"), Lang.T("Anbieter"), Lang.T("Version"), Lang.T("Auf diesem Rechner"), Lang.T("Einspielen") },
                new int[] { 30, 0, 110, 120, 110, 220, 200 }, -1);
            grid.DotColumn = 5;
            grid.AccessibleName = Lang.T("Treiberpakete der Sicherung");
            grid.EmptyText = Lang.T("Keine Sicherung geöffnet.");
            // The check writes straight into the item, which holds the selection.
            grid.CheckChanged += delegate(GridRow r)
            {
                BackupItem item = r.Tag as BackupItem;
                if (item == null) return;
                item.Selected = r.Checked;
                ClearOutcome();
                UpdateStatus();
            };
            frame.Controls.Add(grid);
            list.Controls.Add(frame);

            BuildFoot(Lang.T("Treiber einspielen…"), false);
            btnMain.Click += delegate
            {
                if (content == null) return;
                using (DialogWindow d = CreateConfirmation()) d.ShowDialog(Win);
            };
            AddRetryButton(delegate { PickFolder(); });

            built = true;
            ShowContent();
        }

        protected override void Arrange()
        {
            double footTop = H - FootHeight;
            double inner = W - 48, text = inner - 32;
            // The note under the fields wraps; its height follows the width.
            double noteHeight = note.Visible ? note.HeightFor(Theme.S((float)text)) / Theme.Scale : 0;
            // Title 38, three rows of 30 less the last gap, the note with a gap of 6, padding 12.
            double headHeight = 38 + 88 + (note.Visible ? 6 + noteHeight : 0) + 12;
            Ui.Place(head, 24, 12, inner, headHeight);
            double fileWidth = TextWidth(btnFile) + 30, folderWidth = TextWidth(btnFolder) + 30;
            fSource.Place(16, 38, 104, text - folderWidth - fileWidth - 16 + 2);
            Ui.Place(btnFolder, inner - 16 - fileWidth - 8 - folderWidth, 38, folderWidth, 28);
            Ui.Place(btnFile, inner - 16 - fileWidth, 38, fileWidth, 28);
            fOrigin.Place(16, 68, 104, text + 2);
            double half = (text - 12) / 2;
            fSaved.Place(16, 98, 104, half + 2);
            fChecksums.Place(16 + half + 12, 98, 104, half + 2);
            if (note.Visible)
            {
                Ui.Place(note, 16, 132, text, noteHeight);
                note.Arrange();
            }

            // The list takes the rest above the foot, in whole rows, but never fewer than four.
            double top = 12 + headHeight + 12;
            double gridHeight = Math.Max(PackageGrid.FrameHeight(4), PackageGrid.WholeRows(footTop - 12 - top - 38 - 12));
            Ui.Place(list, 24, top, inner, 38 + gridHeight + 12);
            double titleWidth = (double)Theme.MeasureWidth(list.Title, Theme.GetFont(list.TitleFontSize, true, false)) / Theme.Scale;
            Ui.Place(subtitle, 16 + titleWidth + 14, 9, Math.Max(20, text - titleWidth - 14), 24);
            Ui.Place(frame, 16, 38, text, gridHeight);
            ArrangeFoot();
        }

        /// <summary>The opened backup, "" while none is (or the sample is shown).</summary>
        public string OpenedPath
        {
            get { return content != null && !sample ? content.Source : ""; }
        }

        public override bool Busy
        {
            get { return opening != null || (search != null && !search.Done); }
        }

        /// <summary>
        /// Opens a backup in the background; Tick shows it once read and checked, or why it
        /// cannot be opened. The backup shown so far stays until then.
        /// </summary>
        public void Open(string path)
        {
            if (opening != null) return;
            Opening o = new Opening();
            o.Path = path;
            opening = o;
            ClearOutcome();
            Thread t = new Thread(delegate()
            {
                try
                {
                    BackupContent c = BackupContent.Open(o.Path);
                    c.Verify();
                    o.Content = c;
                }
                catch (Exception ex) { o.Error = ex.Message; }
                o.Done = true;
            });
            t.IsBackground = true;
            t.Name = "Restore";
            t.Start();
            UpdateStatus();
        }

        /// <summary>
        /// A made-up backup of the sample computer for check images. Its packages are those of
        /// the sample driver set, their states posed from the sample usage: used ones are there
        /// already, absent and unused ones are missing, the older twin is newer here.
        /// </summary>
        public void OpenSample()
        {
            DeviceFacts facts = Win.Facts;
            BackupContent c = new BackupContent();
            c.Source = BackupContent.SamplePathIn(Win.DriversFolder);
            c.SavedAt = "2026-12-05 09:41";
            c.Origin = (facts.Manufacturer + " " + facts.Model).Trim() + Lang.T(" · mit Computer-Steckbrief von {0}", facts.ComputerName);
            c.Checksums = 1;
            foreach (DriverPackage p in DriverStore.CreateSample().Packages)
            {
                if (p.Inbox) continue;
                BackupItem item = new BackupItem();
                item.Package = p;
                item.State = p.Usage == Usage.Used ? "same" : p.Usage == Usage.Absent ? "missingAbsent" : p.Usage == Usage.Older ? "newer" : "missing";
                item.LocalVersion = p.Usage == Usage.Older ? p.NewerVersion : item.State == "same" ? p.Version : "";
                item.Selected = !p.Firmware && item.Missing;
                c.Items.Add(item);
            }
            // Each package's folder, plus manifest, profile, command file and the list itself.
            sampleFiles = c.Items.Count * 3 + 4;
            content = c;
            sample = true;
            compared = true;
            ClearOutcome();
            ShowContent();
        }

        /// <summary>The confirmation before installing the ticked packages, not yet shown.</summary>
        public DialogWindow CreateConfirmation()
        {
            List<BackupItem> chosen = content == null ? new List<BackupItem>()
                : content.Items.FindAll(delegate(BackupItem i) { return i.Selected; });
            // No restore point in this version; the BitLocker note goes with an encrypted system.
            return new InstallConfirmDialog(chosen, false, Win.Facts != null && Win.Facts.Encryption == "an");
        }

        private void Opened(Opening o)
        {
            if (o.Content == null)
            {
                // Locate's message says what is wrong with the path: none, several, not there. The
                // path goes in front where the message does not name it.
                List<string> parts = new List<string> { o.Error };
                if (o.Error.IndexOf(o.Path, StringComparison.OrdinalIgnoreCase) < 0) parts.Insert(0, o.Path);
                ShowOutcome(4, Lang.T("Nicht geöffnet"), parts, parts.Count, o.Path, "", true);
                return;
            }
            content = o.Content;
            sample = false;
            compared = false;
            ClearOutcome();
            Compare();
            ShowContent();
        }

        // Sets the backup against this computer once its drivers are read; the first time the
        // missing packages get ticked, later captures keep the ticks.
        private void Compare()
        {
            if (content == null || sample || Win.Inventory == null || Win.Facts == null) return;
            content.Compare(Win.Inventory, Win.Facts, !compared);
            compared = true;
        }

        public override void DataChanged()
        {
            Compare();
            ShowContent();
        }

        public override void Tick()
        {
            base.Tick();
            if (opening != null && opening.Done)
            {
                Opening o = opening;
                opening = null;
                Opened(o);
            }
            if (search != null && search.Done && !searchShown)
            {
                searchShown = true;
                ShowNote();
                UpdateStatus();
            }
            LookAround();
        }

        // While no backup is open, a search runs for the model shown and again after a backup
        // of this session.
        private void LookAround()
        {
            DeviceFacts facts = Win.Facts;
            if (content != null || opening != null || facts == null || Busy) return;
            string last = Win.LastBackup != null ? Win.LastBackup.Path : "";
            string wanted = facts.ModelKey + "|" + last;
            if (search != null && wanted == searchFor) return;
            searchFor = wanted;
            Search s = new Search();
            s.Store = Win.DriversFolder;
            s.Key = facts.ModelKey;
            s.Exe = MainWindow.ExeFolder;
            s.Root = Native.RootOf(s.Exe);
            s.Profile = MainWindow.ProfileFolder;
            s.Documents = MainWindow.DocumentsFolder;
            s.Last = last;
            search = s;
            searchShown = false;
            Thread t = new Thread(delegate()
            {
                try { Look(s); }
                catch { s.Done = true; }
            });
            t.IsBackground = true;
            t.Name = "Search";
            t.Start();
            ShowNote();
            UpdateStatus();
        }

        private string ChecksumLine
        {
            get { return sample ? Lang.T("Prüfsummen stimmen ({0} Dateien)", sampleFiles) : content.ChecksumText; }
        }

        private void ShowContent()
        {
            if (content == null)
            {
                fSource.Set(Lang.T("keine Sicherung geöffnet"), true);
                fOrigin.Set("", true);
                fSaved.Set("", true);
                fChecksums.Set("", true);
                subtitle.Text = "";
            }
            else
            {
                fSource.Set(content.Source, false);
                fOrigin.Set(content.Origin, false);
                fSaved.Set(content.SavedAt, false);
                fChecksums.Set(ChecksumLine, false);
                int missing = content.Items.FindAll(delegate(BackupItem i) { return i.Missing; }).Count;
                int firmware = content.FirmwareCount;
                subtitle.Text = Lang.T("{0} Treiberpakete · {1} fehlen auf diesem Rechner", content.Items.Count, missing)
                    + (firmware > 0 ? " · " + Lang.T("darunter {0} Firmware, nie vorgewählt", firmware) : "");
                grid.EmptyText = Lang.T("Die Sicherung enthält keine Treiberpakete.");
            }
            FillGrid();
            ShowNote();
            UpdateStatus();
            Rearrange();
        }

        private static string Dot(BackupItem item)
        {
            switch (item.State)
            {
                case "same": return "ok";
                case "older": return "warn";
                case "newer": return "pending";
                default: return "strong";
            }
        }

        private void FillGrid()
        {
            List<GridRow> rows = new List<GridRow>();
            if (content != null)
            {
                foreach (BackupItem item in content.Items)
                {
                    GridRow row = new GridRow();
                    row.Tag = item;
                    row.Checked = item.Selected;
                    // What is there already is greyed: installing it changes nothing.
                    row.Dim = item.State == "same";
                    row.Dot = Dot(item);
                    row.Cells = new string[] { "", item.Package.DeviceName, item.Package.ClassDisplay.Length > 0 ? item.Package.ClassDisplay : item.Package.ClassName,
                        item.Package.Provider, item.Package.Version, item.StateText, item.Effect };
                    // The columns cut long names and effects; the tip has them whole.
                    row.Tip = item.Package.DeviceName + "\n" + item.StateText + " – " + item.Effect;
                    if (item.Package.Firmware) row.Badges = new string[] { Lang.T("Firmware") };
                    rows.Add(row);
                }
            }
            GridRow current = grid.CurrentGridRow;
            grid.Fill(rows, current == null ? null : current.Tag);
        }

        // The note under the fields: what is wrong with the open backup, or, while none is open,
        // the search and its suggestion.
        private void ShowNote()
        {
            string lead = "", text = "";
            int kind = 1;
            bool suggest = false;
            if (content != null)
            {
                if (content.Checksums == 2)
                {
                    kind = 4;
                    text = content.BadFiles == 1
                        ? Lang.T("1 Datei weicht von der Prüfsummenliste ab. Die Sicherung ist beschädigt oder wurde verändert.")
                        : Lang.T("{0} Dateien weichen von der Prüfsummenliste ab. Die Sicherung ist beschädigt oder wurde verändert.", content.BadFiles);
                }
                else if (!content.SameModel && !sample && compared)
                {
                    kind = 3;
                    text = Lang.T("Die Sicherung stammt von einem anderen Modell als dieser Rechner. Ihre Treiber passen nur zu Geräten, die auch hier eingebaut sind.");
                }
            }
            else if (search != null && !search.Done)
            {
                text = Lang.T("Suche eine Sicherung für dieses Modell …");
            }
            else if (search != null && search.Path.Length > 0)
            {
                kind = 2;
                // The text follows the bold lead directly.
                lead = search.Session ? Lang.T("Die Sicherung von eben:") : Lang.T("Gefunden:");
                text = " " + search.Path;
                suggest = true;
            }
            else if (search != null)
            {
                text = Lang.T("Keine Sicherung für dieses Modell gefunden, weder in der Ablage noch an früheren Orten. Den Ordner der Sicherung oder ihre ZIP-Datei wählen.");
            }
            bool show = text.Length > 0;
            bool changed = note.Visible != show || note.Text != text || note.Kind != kind;
            note.Kind = kind;
            note.Lead = lead;
            note.Text = text;
            note.ShowButton(btnSuggest, suggest);
            note.Visible = show;
            note.Recolor();
            if (changed) Rearrange();
        }

        private void PickFolder()
        {
            string picked = Native.PickFolder(Win, Lang.T("Ordner der Treibersicherung"), StartFolder());
            // An empty result means the picker was cancelled.
            if (picked.Length > 0) Open(picked);
        }

        private void PickFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = Lang.T("Treibersicherung öffnen");
                dialog.Filter = Lang.T("Treibersicherung") + " (*.zip, manifest.json)|*.zip;manifest.json";
                string start = StartFolder();
                if (start.Length > 0) dialog.InitialDirectory = start;
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(Win) != DialogResult.OK) return;
                Open(dialog.FileName);
            }
        }

        // The pickers start at the open backup, else at the suggestion, else at the store's
        // folder for this model, or the nearest folder above that exists.
        private string StartFolder()
        {
            string from = OpenedPath.Length > 0 ? OpenedPath
                : search != null && search.Path.Length > 0 ? search.Path
                : DriverView.DefaultTarget(Win.DriversFolder, Win.Facts != null ? Win.Facts.ModelKey : "");
            return Native.ExistingFolder(from);
        }

        public override void UpdateStatus()
        {
            int chosen = 0, firmware = 0;
            if (content != null)
                foreach (BackupItem item in content.Items)
                    if (item.Selected) { chosen++; if (item.Package.Firmware) firmware++; }
            if (opening != null)
                SetStatus(1, Lang.T("Öffne…"), Lang.T("{0} wird gelesen und geprüft", opening.Path), "muted", -1);
            else if (!ApplyOutcome())
            {
                if (content == null)
                {
                    if (search != null && !search.Done)
                        SetStatus(1, Lang.T("Suche…"), Lang.T("eine Sicherung für dieses Modell"), "muted", -1);
                    else
                        SetStatus(0, Lang.T("Keine Sicherung geöffnet"), Lang.T("den Ordner der Sicherung, ihre ZIP-Datei oder manifest.json wählen"), "muted", -1);
                }
                else if (!compared)
                    SetStatus(1, Lang.T("Erfasse…"), Lang.T("die Treiber dieses Rechners werden gelesen"), "muted", -1);
                else
                {
                    List<string> parts = new List<string>();
                    if (firmware > 0) parts.Add(Lang.T("darunter {0} Firmware", firmware));
                    parts.Add(ChecksumLine);
                    int keep = parts.Count;
                    parts.Add(Lang.T("in dieser Version wird nichts eingespielt"));
                    SetStatusParts(content.Checksums == 2 ? 3 : 0, Lang.T("{0} von {1} Treiberpaketen gewählt", chosen, content.Items.Count),
                        parts, keep, content.Checksums == 2 ? "warn" : "muted");
                }
            }
            btnMain.Text = chosen == 0 ? Lang.T("Treiber einspielen…")
                : chosen == 1 ? Lang.T("1 Treiber einspielen…") : Lang.T("{0} Treiber einspielen…", chosen);
            btnMain.Enabled = content != null && opening == null && chosen > 0;
            if (built && W > 0) ArrangeFoot();
        }

        public override void Recolor()
        {
            base.Recolor();
            grid.Recolor();
            frame.Invalidate();
            note.Recolor();
        }
    }
}
