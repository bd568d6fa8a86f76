/*
 * Builds the driver-backup page: a filterable, sortable grid whose check column is the package
 * selection, detail fields for the current row, notes about inbox drivers, devices without a
 * driver and chosen firmware, and a target card with folder, format and two extras. DataChanged
 * pulls the inventory and device facts from the main window, refreshes notes and the default
 * folder, then runs FillGrid, UpdateStatus and Rearrange in that order. Selection edits go through
 * Choose, the grid's check event or ShowWindowsDrivers, and then SelectionChanged, which drops any
 * stale result. StartBackup hands the selected packages to Backup.Start and keeps the run; Tick
 * polls it and turns its end into a result, a failure or a cancellation that UpdateStatus shows in
 * the foot. The quiet flag marks control changes made by code so their handlers do not treat them
 * as user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    // Driver Backup: the packages listed greyed-to-strong by whether a device
    // uses them, with Recommended preselected. The trouble-shooter's job is to
    // carry drivers to a second machine, so the primary action is a package,
    // not a device.
    internal class DriverView : ViewBase
    {
        /// <summary>
        /// Grid height, in rows, below which the inbox and missing notes fold into the single
        /// compact noteShort line in Arrange.
        /// </summary>
        private const int MinRows = 8;
        /// <summary>
        /// Grid height, in rows, the frame never goes below; under it Arrange pins the frame at
        /// this height and lets the scroll panel scroll instead.
        /// </summary>
        private const int FewestRows = 4;
        // Only the provider column gives space back when there is none; the
        // others know what they are for.
        private const int ProviderColumn = 3;
        /// <summary>
        /// ProviderWidth is also the provider column's width in the Define call, so FitColumns can
        /// put it back exactly; ProviderMinimum is the floor it narrows to.
        /// </summary>
        private const int ProviderWidth = 140, ProviderMinimum = 90;
        /// <summary>
        /// Set once FitColumns has shrunk the provider column; only then does it widen it again, so
        /// a width the column got some other way is left alone.
        /// </summary>
        private bool narrowed;

        /// <summary>
        /// The list card holds the notes, toolbar, grid and detail fields and lives inside the
        /// scroll panel; the target card is added to the view itself and stays outside it.
        /// </summary>
        private readonly ZenlaLia.Card list;
        private readonly ZenlaLia.Card target;
        private readonly Label subtitle;
        private readonly Label lblToggle, lblFolder, lblFormat, storeNote;
        /// <summary>
        /// noteShort stands in for noteInbox and noteMissing together when Arrange chooses the
        /// compact layout; noteFirmware and noteCopy sit below the detail fields.
        /// </summary>
        private readonly NoteBar noteInbox, noteMissing, noteShort, noteFirmware, noteCopy;
        private readonly ZenlaLia.UiButton btnShortShow, btnShortDevice;
        private readonly ZenlaLia.TextField filter;
        private readonly ZenlaLia.TextField folder;
        private readonly ZenlaLia.Segments usage, format;
        private readonly ZenlaLia.ToggleSwitch toggle;
        private readonly ZenlaLia.UiButton btnSelect, btnBrowse, btnCancel, btnOpen;
        private readonly ContextMenuStrip selectMenu;
        private readonly ListFrame frame;
        private readonly PackageGrid grid;
        private readonly Field fInf, fIds, fSigner, fUsedBy, fFolder;
        /// <summary>
        /// profile and command feed BackupOptions.Profile and BackupOptions.CommandFile in
        /// StartBackup; changing either invalidates the current result.
        /// </summary>
        private readonly CheckLabel profile, command;

        // Whether the inbox packages are shown and included in the selection.
        private bool showInbox;
        // Whether the user changed the folder by hand. Until then it follows the
        // model, so a device that arrives later still lands where its own store
        // is; a past capture must not pin it.
        private bool folderEdited;
        // While code fills the controls.
        private bool quiet;
        /// <summary>
        /// Set in DataChanged when the inventory has inbox packages; Arrange reserves note space
        /// from this flag rather than from the note's Visible.
        /// </summary>
        private bool hasInbox;
        /// <summary>
        /// Set in DataChanged when the device facts list devices without a driver.
        /// </summary>
        private bool hasMissing;
        // Number of selected opt-in firmware packages.
        private int firmwareChosen;
        // Sorting: a column click sorts ascending, sizes largest first; a
        // second click on the same column reverses it.
        private int sortColumn = -1;
        private bool sortDescending;
        /// <summary>
        /// -1 until UpdateStatus has counted the selection once; DataChanged skips its stale-result
        /// check until then and compares against chosenCount and chosenBytes afterwards.
        /// </summary>
        private int chosenCount = -1;
        private long chosenBytes;

        /// <summary>
        /// Non-null from StartBackup until Tick sees the run done; Busy, the running status and the
        /// disabled main button all depend on it.
        /// </summary>
        private BackupRun run;
        private BackupResult result;
        // The path the open button reveals.
        private string openPath = "";
        // Whether the result could still be pointing at what the backup wrote:
        // it is, right after one finishes, and while no setting has changed
        // since. Changing the folder or the format does not change any package,
        // but it changes where something would land if you pressed the button.
        private bool resultCurrent;
        // A change came while a backup was running.
        private bool touched;
        /// <summary>
        /// A non-empty failure means the last backup failed; SetFailure fills these four fields
        /// together and UpdateStatus reads them for the error line.
        /// </summary>
        private string failure = "";
        private string failureTarget = "";
        private DateTime failureAt;
        private int failureCount;
        /// <summary>
        /// Recorded at StartBackup, so a later failure names the folder and count that were
        /// actually attempted even if the fields changed during the run.
        /// </summary>
        private string runTarget = "";
        private int runCount;

        // The package whose details are shown.
        private DriverPackage current;
        /// <summary>
        /// Created on first use by ShowStoreTipForImage; null until then, which PlaceTipPicture
        /// checks.
        /// </summary>
        private DeviceView.TipPicture tipPicture;

        /// <summary>
        /// Scrolls the list card when the window is too low for FewestRows; the target card is not
        /// inside it.
        /// </summary>
        private readonly ZenlaLia.ScrollPanel scroll = new ZenlaLia.ScrollPanel();

        /// <summary>
        /// Frame heights for the two row thresholds, taken from PackageGrid so they match how the
        /// grid itself measures rows.
        /// </summary>
        private static double MinFrame { get { return PackageGrid.FrameHeight(MinRows); } }
        private static double FewestFrame { get { return PackageGrid.FrameHeight(FewestRows); } }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Empty strings replace nulls so Path.Combine gets no null argument; for example
        /// "C:\\Backups" and "ModelA" give "C:\\Backups\\ModelA", and an empty model key leaves
        /// just the drivers folder.
        /// </summary>
        static internal string DefaultTarget(string driversFolder, string modelKey)
        {
            return Path.Combine(driversFolder ?? "", modelKey ?? "");
        }

        /// <summary>
        /// Builds every control once; built is set only at the end, so UpdateStatus may arrange the
        /// foot from then on.
        /// </summary>
        public DriverView(MainWindow win) : base(win)
        {
            scroll.AutoScroll = true;
            Controls.Add(scroll);

            // Inbox note, above the packages: the count, and the way up to turn
            // the drivers that belong to the OS back on in the selection.
            list = NewCard(scroll, Lang.T("Treiber"));
            subtitle = NewLabel(list, "", "muted", 13, false);
            noteInbox = new NoteBar();
            noteInbox.Kind = 1;
            noteInbox.Visible = false;
            list.Controls.Add(noteInbox);
            // ShowWindowsDrivers(true) also switches the toggle on, so note button and toggle stay
            // in step.
            noteInbox.AddButton(Lang.T("Anzeigen"), delegate(object sender, EventArgs ee) { ShowWindowsDrivers(true); });

            // Note, also above the packages: the devices for which Windows has
            // no driver at all.
            noteMissing = new NoteBar();
            noteMissing.Kind = 3;
            noteMissing.Visible = false;
            list.Controls.Add(noteMissing);
            noteMissing.AddButton(Lang.T("Zum Gerät"), delegate(object sender, EventArgs ee) { Win.ShowView("geraet"); });

            // Both notes do not fit a window whose packages no longer fit a full
            // frame: they alone would eat a quarter of it.
            noteShort = new NoteBar();
            noteShort.Visible = false;
            list.Controls.Add(noteShort);
            btnShortShow = noteShort.AddButton(Lang.T("Anzeigen"), delegate(object sender, EventArgs ee) { ShowWindowsDrivers(true); });
            btnShortDevice = noteShort.AddButton(Lang.T("Zum Gerät"), delegate(object sender, EventArgs ee) { Win.ShowView("geraet"); });

            filter = Ui.NewField(false, false);
            filter.Font = Theme.GetFont(13f, false, false);
            filter.Placeholder = Lang.T("Filtern (Strg+F)");
            filter.AccessibleName = Lang.T("Filtern");
            // Every keystroke refilters and rebuilds the grid through FillGrid.
            filter.TextChanged += delegate(object sender, EventArgs ee) { FillGrid(); };
            list.Controls.Add(filter);

            usage = Ui.NewSegments(12.5);
            // Items keep fixed keys while Labels carry the translated text; Shown tests
            // SelectedIndex, so the order 0 all, 1 used, 2 not used must stay as it is.
            usage.Items.Add("Alle");
            usage.Items.Add("Verwendet");
            usage.Items.Add("Nicht verwendet");
            usage.Labels = new string[] { Lang.T("Alle"), Lang.T("Verwendet"), Lang.T("Nicht verwendet") };
            usage.AccessibleName = Lang.T("Verwendung");
            usage.SelectedIndex = 0;
            usage.SelectedIndexChanged += delegate(object sender, EventArgs ee) { FillGrid(); };
            list.Controls.Add(usage);

            toggle = new ZenlaLia.ToggleSwitch();
            // Turning the switch off deselects every inbox package, through ShowWindowsDrivers.
            toggle.Toggled += delegate { ShowWindowsDrivers(toggle.On); };
            list.Controls.Add(toggle);
            lblToggle = NewLabel(list, Lang.T("In Windows enthaltene anzeigen"), "text", 13, false);
            toggle.AccessibleName = lblToggle.Text;

            selectMenu = NewMenu();
            // Each entry passes a keyword to Choose, which switches on the exact string, so a new
            // entry needs a matching branch there.
            AddItem(selectMenu, Lang.T("Empfehlung: verwendet und nicht angeschlossen"), delegate(object sender, EventArgs ee) { Choose("empfehlung"); }, false);
            AddItem(selectMenu, Lang.T("Nur verwendete"), delegate(object sender, EventArgs ee) { Choose("verwendet"); }, false);
            AddItem(selectMenu, Lang.T("Alle Treiberpakete (auch Firmware und ältere Versionen)"), delegate(object sender, EventArgs ee) { Choose("alle"); }, false);
            AddItem(selectMenu, Lang.T("Alle angezeigten (nach Filter, etwa ein Anbieter)"), delegate(object sender, EventArgs ee) { Choose("angezeigt"); }, false);
            AddItem(selectMenu, Lang.T("In Windows enthaltene dazunehmen"), delegate(object sender, EventArgs ee) { Choose("windows"); }, false);
            AddItem(selectMenu, Lang.T("Keine"), delegate(object sender, EventArgs ee) { Choose("keine"); }, false);
            AddSeparator(selectMenu);
            AddItem(selectMenu, Lang.T("Auswahl umkehren"), delegate(object sender, EventArgs ee) { Choose("umkehren"); }, false);
            btnSelect = NewButton(list, Lang.T("Auswählen"), "normal", "chevron", null);
            btnSelect.Click += delegate { ShowMenu(selectMenu, btnSelect, false); };

            frame = new ListFrame();
            grid = new PackageGrid();
            grid.Dock = DockStyle.Fill;
            // The check column, then the device it is for, class, provider,
            // driver version and date, usage and size.
            grid.Define(new string[] { "", Lang.T("Gerät"), Lang.T("Klasse"), Lang.T("Anbieter"), Lang.T("Version"), Lang.T("Datum"), Lang.T("Verwendung"), Lang.T("Größe") },
                new int[] { 30, 0, 126, ProviderWidth, 124, 98, 168, 78 }, 7);
            // Column 6 is the usage column, so the status dot from Dot sits beside the usage text.
            grid.DotColumn = 6;
            grid.AccessibleName = Lang.T("Treiberpakete");
            // The selection lives on the packages, not in the grid: the check is written into
            // DriverPackage.Selected and then SelectionChanged updates notes, result and status.
            grid.CheckChanged += delegate(GridRow r)
            {
                DriverPackage p = r.Tag as DriverPackage;
                if (p != null) { p.Selected = r.Checked; SelectionChanged(); }
            };
            grid.SortRequested += SortBy;
            // Both events fire while FillGrid refills the grid; quiet suppresses them there, and
            // FillGrid calls ShowDetails once itself afterwards.
            grid.SelectionChanged += delegate { if (!quiet) ShowDetails(); };
            grid.CurrentCellChanged += delegate { if (!quiet) ShowDetails(); };
            frame.Controls.Add(grid);
            list.Controls.Add(frame);

            // Each detail field gets CopyText as its copy action; ShowDetails fills all five.
            fInf = new Field(list, Lang.T("INF-Datei"), true, CopyText);
            fIds = new Field(list, Lang.T("Hardware-IDs"), true, CopyText);
            fSigner = new Field(list, Lang.T("Signiert von"), true, CopyText);
            fUsedBy = new Field(list, Lang.T("Verwendet von"), true, CopyText);
            fFolder = new Field(list, Lang.T("In der Sicherung"), true, CopyText);
            fFolder.Tip = Lang.T("So heißt der Ordner in der Sicherung. Die INF-Datei behält ihren ursprünglichen Namen.");

            // Firmware is opt-in in the selection and never preselected. The
            // backup only copies it; nothing on the machine changes. Restoring
            // it writes the device's own memory and cannot be undone, which the
            // restore script says itself.
            noteFirmware = new NoteBar();
            noteFirmware.Kind = 3;
            noteFirmware.Visible = false;
            noteFirmware.AddButton(Lang.T("Firmware abwählen"), delegate(object sender, EventArgs ee) { DeselectFirmware(); });
            list.Controls.Add(noteFirmware);

            // Shown whenever any inbox package is selected; DataChanged and SelectionChanged keep
            // that in step.
            noteCopy = new NoteBar();
            noteCopy.Kind = 1;
            noteCopy.Visible = false;
            noteCopy.Text = Lang.T("In Windows enthaltene Treiber werden als Dateien kopiert und getrennt abgelegt. Ob sie sich auf einem anderen Windows einspielen lassen, ist nicht gesichert.");
            list.Controls.Add(noteCopy);

            target = NewCard(this, Lang.T("Ziel"));
            storeNote = NewLabel(target, "", "warn", 13, false);
            lblFolder = NewLabel(target, Lang.T("Ordner"), "muted", 13, false);
            folder = Ui.NewField(false, false);
            folder.Font = Theme.GetFont(13f, false, false);
            folder.AccessibleName = Lang.T("Ordner");
            // A change made by the user marks the folder as edited and drops the result, since a
            // new backup would land elsewhere; code fills it under quiet and only the store note
            // is refreshed.
            folder.TextChanged += delegate(object sender, EventArgs ee)
            {
                if (!quiet) { folderEdited = true; ClearResult(); }
                ShowStoreNote();
            };
            target.Controls.Add(folder);
            btnBrowse = NewButton(target, Lang.T("Durchsuchen…"), "normal", "", delegate { Browse(); });

            lblFormat = NewLabel(target, Lang.T("Speichern als"), "muted", 13, false);
            format = Ui.NewSegments(12.5);
            format.Items.Add("ZIP-Datei");
            format.Items.Add("Ordner");
            format.Labels = new string[] { Lang.T("ZIP-Datei"), Lang.T("Ordner") };
            format.AccessibleName = Lang.T("Speichern als");
            format.SelectedIndex = 0;
            // A different format changes the name a backup would write, so the shown result no
            // longer matches.
            format.SelectedIndexChanged += delegate { ClearResult(); };
            target.Controls.Add(format);

            profile = new CheckLabel();
            profile.Text = Lang.T("Computer-Steckbrief beilegen (ohne Hardware-Hash)");
            profile.Tip = Lang.T("Legt den Computer-Steckbrief dieses Geräts bei (steckbrief.json, steckbrief.txt): mit Seriennummer, Rechnername und Geräteliste.\nDer Autopilot-Hardware-Hash und die Geräte-Identität für omniDEPLOY sind darin nie enthalten, auch nicht mit Administratorrechten.\nDer Computer-Steckbrief beschreibt genau dieses eine Gerät – mit ihm beschreibt die Sicherung nicht mehr nur das Modell.\nDas Treiber-Manifest (manifest.json) und die Prüfsummen (MANIFEST.sha256) liegen immer bei; sie nennen kein einzelnes Gerät.");
            profile.Changed += delegate { ClearResult(); };
            target.Controls.Add(profile);
            command = new CheckLabel();
            command.Text = Lang.T("Befehlsdatei zum Einspielen beilegen");
            command.Checked = true;
            command.Tip = Lang.T("Legt Treiber-einspielen.cmd bei. Sie spielt die ganze Sicherung ohne dieses Programm ein (als Administrator starten) – auch Firmware, nach einer eigenen Warnung.");
            command.Changed += delegate { ClearResult(); };
            target.Controls.Add(command);

            BuildFoot(Lang.T("Treiberpakete sichern"), true);
            btnMain.Click += delegate { StartBackup(); };

            AddItem(moreMenu, Lang.T("Liste speichern… (CSV und JSON)"), delegate(object sender, EventArgs ee) { SaveList(); }, false);
            AddItem(moreMenu, Lang.T("Mit früherer Sicherung vergleichen…"), null, true);
            AddSeparator(moreMenu);
            AddItem(moreMenu, Lang.T("Anderes Windows öffnen… (nicht gestartet)"), null, true);
            AddItem(moreMenu, Lang.T("Befehlszeile für diese Auswahl kopieren"), null, true);
            // Cancel only sets the run's flag; the run ends later and Tick reports it.
            btnCancel = AddStatusButton(Lang.T("Abbrechen"), delegate(object sender, EventArgs ee) { CancelBackup(false); });
            btnOpen = AddStatusButton(Lang.T("Ordner öffnen"), delegate(object sender, EventArgs ee) { Reveal(openPath); });
            // The retry button serves two outcomes: after a failed backup it opens the folder
            // picker, otherwise it repeats the list export.
            AddRetryButton(delegate(object sender, EventArgs ee) { if (failure.Length > 0) Browse(); else SaveList(); });

            grid.EmptyText = Lang.T("Die Treiberpakete werden gelesen…");
            // A folder given in the options is filled quietly and then marked as edited, so
            // DataChanged will not replace it with the model's default folder.
            if (Win.Options.TargetFolder.Length > 0)
            {
                quiet = true;
                folder.Text = Win.Options.TargetFolder;
                quiet = false;
                folderEdited = true;
            }
            built = true;
            UpdateStatus();
        }

        /// <summary>
        /// Works out heights first and places controls afterwards: the fixed part of the list card,
        /// the notes and the target card come off the height above the foot and the grid gets the
        /// rest. When that rest falls below MinFrame the notes go compact; when it falls below
        /// FewestFrame the grid keeps that height and the scroll panel scrolls. Every placed band
        /// is also recorded in spans for CleanEdge.
        /// </summary>
        protected override void Arrange()
        {
            double footTop = H - FootHeight;
            scroll.AutoScrollPosition = Point.Empty;
            // inner leaves 24 on each side of the view; text leaves another 16 on each side inside
            // a card.
            double inner = W - 48, text = inner - 32;
            // targetHeight fits the target card: the title row ends at 38, the format row ends at
            // 96 (68 + 28), and 12 of padding follow.
            double top = 12, targetHeight = 108, detailsHeight = 88;
            double copyHeight = noteCopy.Visible ? 40 : 0;
            // The firmware note wraps; its height follows the width.
            bool firmwareNoteShown = firmwareChosen > 0;
            double firmwareHeight = firmwareNoteShown
                ? noteFirmware.HeightFor(Theme.S((float)text)) / Theme.Scale
                : 0;

            // Note heights are measured at the text width and divided by Theme.Scale to get back
            // to layout units.
            double inboxNoteHeight = hasInbox ? noteInbox.HeightFor(Theme.S((float)text)) / Theme.Scale : 0;
            double missingNoteHeight = hasMissing ? noteMissing.HeightFor(Theme.S((float)text)) / Theme.Scale : 0;
            // Each shown note adds its own height plus a gap of 6.
            double notes = (hasInbox ? inboxNoteHeight + 6 : 0)
                + (hasMissing ? missingNoteHeight + 6 : 0);
            // The columns must be fitted before HorizontalBar runs, because whether the bar
            // appears depends on the provider column's width after narrowing.
            FitColumns(text);
            double barHeight = HorizontalBar(text);

            // The fixed part of the list card. 86 is the title row (38), the toolbar row (38) and
            // the gap under the grid (10). detailsHeight is the three detail rows, 30 + 30 + 28 = 88. The
            // firmware note adds its gap of 8, the copy note adds 40 (a gap of 8 plus 32), then
            // come 12 of padding and the horizontal bar if the columns overflow.
            double contentHeight = 86 + detailsHeight + (firmwareNoteShown ? firmwareHeight + 8 : 0) + copyHeight + 12 + barHeight;
            // Height for the list card: from the foot's top take three gaps of top and the target
            // card; with a foot top of 700 that is 700 - 36 - 108 = 556.
            double listHeight = footTop - 3 * top - targetHeight;
            // Two notes against a frame below MinFrame would take too much of
            // the window: there they become one line with its buttons.
            bool compact = listHeight - contentHeight - notes < MinFrame;
            // In the compact layout both notes become one line of 32 plus its gap of 6, and the
            // gaps shrink from 12 to 8, which gives the grid a little more height.
            if (compact)
            {
                top = 8;
                notes = hasInbox || hasMissing ? 38 : 0;
                listHeight = footTop - 3 * top - targetHeight;
            }
            // The grid gets whatever is left of the list card after the fixed content and the
            // notes.
            double gridHeight = PackageGrid.WholeRows(listHeight - contentHeight - notes);
            // Below FewestFrame the frame keeps that height and the view scrolls.
            bool tooShort = gridHeight < FewestFrame - 0.01;
            if (tooShort)
            {
                gridHeight = FewestFrame;
                // Once the panel scrolls, its vertical scrollbar takes width, so the columns, the
                // firmware note and the horizontal bar are measured again at the narrower width
                // and contentHeight is corrected by the differences.
                inner -= (double)SystemInformation.VerticalScrollBarWidth / Theme.Scale;
                text = inner - 32;
                FitColumns(text);
                double firmwareShort = firmwareNoteShown
                    ? noteFirmware.HeightFor(Theme.S((float)text)) / Theme.Scale
                    : 0;
                double barShort = HorizontalBar(text);
                contentHeight += firmwareShort - firmwareHeight + barShort - barHeight;
                firmwareHeight = firmwareShort;
                barHeight = barShort;
            }
            // The card height is rebuilt from its parts, so it fits the grid height that was
            // actually chosen.
            listHeight = contentHeight + notes + gridHeight;

            // A minimum scroll size is set only when the view is too short; a height of 0
            // otherwise leaves the panel without a scroll range. The 4 adds a little room below
            // the card.
            scroll.AutoScrollMinSize = new Size(0, tooShort ? Theme.S((float)(top + listHeight + 4)) : 0);
            SetVisible(noteInbox, hasInbox && !compact);
            SetVisible(noteMissing, hasMissing && !compact);
            SetVisible(noteShort, compact && (hasInbox || hasMissing));
            SetVisible(noteFirmware, firmwareNoteShown);

            // Each entry is a vertical band (top, height) where content sits; CleanEdge uses them
            // to choose where the scroll panel ends when the view scrolls.
            List<double[]> spans = new List<double[]>();
            Ui.Place(list, 24, top, inner, listHeight);
            double titleW = (double)Theme.MeasureWidth(list.Title, Theme.GetFont(list.TitleFontSize, true, false)) / Theme.Scale;
            // The subtitle starts 14 after the measured title and takes the rest of the title row.
            Ui.Place(subtitle, 16 + titleW + 14, 9, inner - 32 - titleW - 14, 24);
            double y = 38;
            // The title row as a band, in the scroll panel's coordinates (top is added to each y).
            AddSpan(spans, top, 34);

            if (compact)
            {
                if (hasInbox || hasMissing)
                {
                    Ui.Place(noteShort, 16, y, text, 32);
                    // place it before WidthFor measures the text: a control
                    // still at size 0 would wrap both buttons away
                    noteShort.Arrange();
                    AddSpan(spans, top + y, 32);
                    y += 38;
                }
            }
            else
            {
                if (hasInbox)
                {
                    Ui.Place(noteInbox, 16, y, text, inboxNoteHeight);
                    noteInbox.Arrange();
                    AddSpan(spans, top + y, inboxNoteHeight);
                    y += inboxNoteHeight + 6;
                }
                if (hasMissing)
                {
                    Ui.Place(noteMissing, 16, y, text, missingNoteHeight);
                    noteMissing.Arrange();
                    AddSpan(spans, top + y, missingNoteHeight);
                    y += missingNoteHeight + 6;
                }
            }
            double selectWidth = TextWidth(btnSelect) + 50;
            Ui.Place(filter, 16, y, 200, 28);
            // 226 places the segments 10 to the right of the filter, which starts at 16 and is 200
            // wide.
            usage.SetBounds(Theme.S(226), Theme.S((float)y), usage.PreferredWidth(), Theme.S(28));
            // The segment's right edge is in pixels, so it is divided by Theme.Scale before the
            // toggle is placed 14 further on.
            double toggleLeft = (double)usage.Right / Theme.Scale + 14;
            Ui.Place(toggle, toggleLeft, y + 2, 44, 24);
            // The toggle label gets the width between the toggle and the select button, with 40 as
            // the floor when the row is tight.
            double labelWidth = Math.Max(40, inner - 16 - selectWidth - 12 - toggleLeft - 52);
            Ui.Place(lblToggle, toggleLeft + 52, y, labelWidth, 28);
            Ui.Place(btnSelect, inner - 16 - selectWidth, y, selectWidth, 28);
            AddSpan(spans, top + y, 28);
            y += 38;

            // The frame is taller than the grid by the horizontal scrollbar, so the bar never
            // covers the last whole row.
            Ui.Place(frame, 16, y, text, gridHeight + barHeight);
            // One band per grid row, so CleanEdge can end the scroll panel between rows.
            PackageGrid.AddRowSpans(spans, top + y, gridHeight);
            if (barHeight > 0)
                AddSpan(spans, top + y + gridHeight - 1, barHeight + 1);
            y += gridHeight + barHeight + 10;

            // Two detail columns with a gap of 12 between them share the text width.
            double half = (text - 12) / 2;
            fInf.Place(16, y, 104, half + 2);
            fIds.Place(16 + half + 12, y, 104, half + 2);
            AddSpan(spans, top + y, 28);
            y += 30;
            fSigner.Place(16, y, 104, half + 2);
            fUsedBy.Place(16 + half + 12, y, 104, half + 2);
            AddSpan(spans, top + y, 28);
            y += 30;
            fFolder.Place(16, y, 104, text + 2);
            AddSpan(spans, top + y, 28);
            // The last detail row advances 28 rather than 30, matching detailsHeight = 30 + 30 +
            // 28.
            y += 28;

            if (firmwareNoteShown)
            {
                Ui.Place(noteFirmware, 16, y + 8, text, firmwareHeight);
                noteFirmware.Arrange();
                AddSpan(spans, top + y + 8, firmwareHeight);
                y += firmwareHeight + 8;
            }
            if (noteCopy.Visible)
            {
                Ui.Place(noteCopy, 16, y + 8, text, 32);
                noteCopy.Arrange();
                AddSpan(spans, top + y + 8, 32);
            }
            double targetTop;
            // When the view scrolls, the target card sits directly above the foot and the scroll
            // panel ends above it at a height CleanEdge picks from the spans; otherwise the panel
            // is as tall as the list card and the target card follows below it.
            if (tooShort)
            {
                targetTop = footTop - targetHeight - top;
                Ui.Place(scroll, 0, 0, W, CleanEdge(targetTop - top, spans));
            }
            else
            {
                Ui.Place(scroll, 0, 0, W, top + listHeight);
                // The panel is never shorter than the list card's bottom.
                if (scroll.Height < list.Bottom) scroll.Height = list.Bottom;
                targetTop = (double)scroll.Height / Theme.Scale + top;
            }

            Ui.Place(target, 24, targetTop, inner, targetHeight);
            // The note about the Driver Store, beside the card title.
            double targetTitleW = (double)Theme.MeasureWidth(target.Title, Theme.GetFont(target.TitleFontSize, true, false)) / Theme.Scale;
            Ui.Place(storeNote, 16 + targetTitleW + 14, 9, Math.Max(20, inner - 32 - targetTitleW - 14), 24);
            double browseWidth = TextWidth(btnBrowse) + 30;
            Ui.Place(lblFolder, 16, 38, 98, 28);
            // The folder field fills the row between its label and the browse button, 8 apart.
            Ui.Place(folder, 120, 38, text - 104 - browseWidth - 8, 28);
            Ui.Place(btnBrowse, inner - 16 - browseWidth, 38, browseWidth, 28);
            Ui.Place(lblFormat, 16, 68, 98, 28);
            // The segments take their preferred width, so translated labels fit.
            format.SetBounds(Theme.S(120), Theme.S(68), format.PreferredWidth(), Theme.S(28));
            // The check boxes follow the format segments with gaps of 18; each takes its wished
            // width but no more than remains before the card's right edge, and never less than 10.
            int gx = format.Right + Theme.S(18), gy = Theme.S(68);
            int gh = Theme.S(28), barW = Theme.S((float)(inner - 16));
            profile.SetBounds(gx, gy, Math.Min(profile.WishWidth(), Math.Max(10, barW - gx)), gh);
            gx = profile.Right + Theme.S(18);
            command.SetBounds(gx, gy, Math.Min(command.WishWidth(), Math.Max(10, barW - gx)), gh);
            // Hidden rather than clipped: half a checkbox a pixel off the edge
            // reads as a mistake.
            command.Visible = barW - gx > Theme.S(60);

            // The tip picture is placed relative to the target card, which may just have moved.
            PlaceTipPicture();
            ArrangeFoot();
        }

        // When the columns no longer fit, the provider column gives width back
        // down to its minimum, with everything else at its own width; once there
        // is room again it returns to its normal width.
        private void FitColumns(double inner)
        {
            // fixedWidth counts the grid's vertical scrollbar, 2 more, every column but the
            // provider at its width, and the name column at its minimum because it takes up
            // leftover space.
            int barWidth = SystemInformation.VerticalScrollBarWidth;
            int fixedWidth = 2 + barWidth;
            for (int i = 0; i < grid.Columns.Count; i++)
                if (i != ProviderColumn) fixedWidth += i == grid.NameColumn ? grid.Columns[i].MinimumWidth : grid.Columns[i].Width;
            int free = Theme.S((float)inner) - fixedWidth;

            // For example, if free is 120 at a normal width of 140, the provider column becomes
            // 120; if free is only 60, it stops at ProviderMinimum and the grid scrolls sideways,
            // which HorizontalBar then reports.
            if (free < Theme.S(ProviderWidth))
            {
                grid.Columns[ProviderColumn].Width = Math.Max(Theme.S(ProviderMinimum), free);
                narrowed = true;
            }
            // Only back to the width chosen here, and only where the grid gave it
            // away before.
            else if (narrowed)
            {
                grid.Columns[ProviderColumn].Width = Theme.S(ProviderWidth);
                narrowed = false;
            }
        }

        // The height of the horizontal scrollbar the grid shows once its
        // columns no longer fit the width.
        private double HorizontalBar(double inner)
        {
            int barWidth = SystemInformation.VerticalScrollBarWidth;
            int fixedWidth = 2 + barWidth;
            // Unlike FitColumns this includes the provider column at its current width, so it
            // measures the total after any narrowing.
            for (int i = 0; i < grid.Columns.Count; i++)
                fixedWidth += i == grid.NameColumn ? grid.Columns[i].MinimumWidth : grid.Columns[i].Width;
            return Theme.S((float)inner) >= fixedWidth
                ? 0
                : (double)SystemInformation.HorizontalScrollBarHeight / Theme.Scale;
        }

        private List<DriverPackage> Packages
        {
            // Without an inventory each call returns a new empty list, so filtering, choosing and
            // counting all work on nothing.
            get { return Win.Inventory != null ? Win.Inventory.Packages : new List<DriverPackage>(); }
        }

        private void ShowStoreNote()
        {
            string note = Win.StoreNote;
            // The store note appears only when a store note exists and the target folder lies
            // inside the store folder, as MainWindow.InFolder decides.
            bool shown = note.Length > 0 && MainWindow.InFolder(folder.Text, Win.StoreFolder);
            string text = shown ? note : "";
            string tip = shown ? Win.StoreTipAt("ziel") : "";
            // Text and tip are assigned only when they differ, so an unchanged note is not set
            // again on every folder edit.
            if (storeNote.Text != text) storeNote.Text = text;
            LineLabel line = storeNote as LineLabel;
            if (line != null && line.Tip != tip) line.Tip = tip;
        }

        public override void DataChanged()
        {
            DriverInventory inv = Win.Inventory;
            DeviceFacts facts = Win.Facts;
            // Until the user edits the folder it follows the current model; quiet keeps the
            // TextChanged handler from marking this fill as an edit.
            if (facts != null && !folderEdited)
            {
                quiet = true;
                folder.Text = DefaultTarget(Win.DriversFolder, facts.ModelKey);
                quiet = false;
            }
            ShowStoreNote();
            List<string> summary = new List<string>();
            if (inv != null)
            {
                // A read error takes the grid's empty text, so an empty grid explains itself.
                grid.EmptyText = inv.Error.Length > 0 ? inv.Error : Lang.T("Kein Treiberpaket passt zum Filter.");
                subtitle.Text = Lang.T("{0} Treiberpakete im Treiberspeicher · {1} verwendet · {2} in Windows enthaltene Treiber wichtiger Geräte",
                    inv.ThirdParty, inv.UsedCount, inv.InboxCount);
                int inboxCount = inv.InboxCount;
                List<string> classes = new List<string>();
                // Distinct display classes of the inbox packages, in inventory order; five
                // classes, for example, become "A, B, C, …".
                foreach (DriverPackage pack in inv.Packages)
                    if (pack.Inbox && !classes.Contains(pack.ClassDisplay)) classes.Add(pack.ClassDisplay);
                string inboxClasses = classes.Count <= 3
                    ? string.Join(", ", classes.ToArray())
                    : string.Join(", ", classes.GetRange(0, 3).ToArray()) + ", …";
                hasInbox = inboxCount > 0;
                noteInbox.Text = inboxCount == 1
                    ? Lang.T("1 in Windows enthaltener Treiber läuft an wichtigen Geräten ({0}). Er ist nicht vorgewählt, lässt sich aber mitsichern; auf einem älteren Windows kann er fehlen.", inboxClasses)
                    : Lang.T("{0} in Windows enthaltene Treiber laufen an wichtigen Geräten ({1}). Sie sind nicht vorgewählt, lassen sich aber mitsichern; auf einem älteren Windows können sie fehlen.", inboxCount, inboxClasses);
                // summary collects the short forms of both notes for noteShort.
                if (hasInbox) summary.Add(inboxCount == 1 ? Lang.T("1 in Windows enthaltener Treiber läuft an wichtigen Geräten (nicht vorgewählt)") : Lang.T("{0} in Windows enthaltene Treiber laufen an wichtigen Geräten (nicht vorgewählt)", inboxCount));
            }
            else hasInbox = false;
            if (facts != null && facts.AllWithoutDriver.Count > 0)
            {
                // Two names at most; the count says the rest.
                List<string> shown = new List<string>();
                foreach (MissingDriver device in facts.AllWithoutDriver)
                    if (shown.Count < 2) shown.Add(device.Name.Length > 0 ? device.Name : device.HardwareId);
                string names = string.Join(", ", shown.ToArray()) + (facts.AllWithoutDriver.Count > 2 ? ", …" : "");
                // Whole sentences, not a number with a trailing noun.
                noteMissing.Text = facts.AllWithoutDriver.Count == 1
                    ? Lang.T("1 Gerät hat keinen Treiber ({0}). Dafür gibt es nichts zu sichern.", names)
                    : Lang.T("{0} Geräte haben keinen Treiber ({1}). Dafür gibt es nichts zu sichern.", facts.AllWithoutDriver.Count, names);
                hasMissing = true;
                // Devices without a driver are put first in the short line.
                summary.Insert(0, facts.AllWithoutDriver.Count == 1 ? Lang.T("1 Gerät hat keinen Treiber") : Lang.T("{0} Geräte haben keinen Treiber", facts.AllWithoutDriver.Count));
            }
            else
                hasMissing = false;
            // The short form of both notes, for a window too low for them.
            noteShort.Kind = hasMissing ? 3 : 1;
            noteShort.Text = string.Join(" · ", summary.ToArray());
            noteShort.ShowButton(btnShortShow, hasInbox);
            noteShort.ShowButton(btnShortDevice, hasMissing);
            noteInbox.Recolor();
            noteMissing.Recolor();
            noteShort.Recolor();
            // A selection that differs in count or size from the one counted
            // last makes the last result stale.
            if (inv != null && chosenCount >= 0)
            {
                // A count or size different from the last one UpdateStatus recorded means the
                // selection changed: during a run only touched is set, otherwise the result stops
                // being current.
                if (run != null || resultCurrent)
                {
                    int selected = 0;
                    long bytes = 0;
                    foreach (DriverPackage pack in inv.Packages)
                        if (pack.Selected) { selected++; bytes += pack.SizeBytes; }
                    if (selected != chosenCount || bytes != chosenBytes)
                    {
                        if (run != null) touched = true;
                        else { resultCurrent = false; }
                    }
                }
            }
            // After a new capture the package objects are new, so the shown package is found again
            // by MainWindow.PackageKey, ignoring case; it becomes null if no package has that key.
            if (current != null && !Packages.Contains(current))
            {
                string key = MainWindow.PackageKey(current);
                current = Packages.Find(delegate(DriverPackage p) { return string.Equals(MainWindow.PackageKey(p), key, StringComparison.OrdinalIgnoreCase); });
            }
            noteCopy.Visible = Packages.Exists(delegate(DriverPackage p) { return p.Inbox && p.Selected; });
            noteCopy.Recolor();
            SyncFirmwareNote();

            // FillGrid, UpdateStatus and Rearrange run last because they read the note flags and
            // texts set above.
            FillGrid();
            UpdateStatus();
            Rearrange();
        }

        private bool Shown(DriverPackage p)
        {
            // Inbox packages are hidden unless the toggle is on; "not used" also drops inbox
            // packages, even when the toggle is on.
            if (p.Inbox && !showInbox) return false;
            if (usage.SelectedIndex == 1 && p.Usage != Usage.Used) return false;
            if (usage.SelectedIndex == 2 && (p.Usage == Usage.Used || p.Inbox)) return false;
            // The filter splits on spaces, and every word must appear somewhere in the package's
            // text; for example "audio 2023" keeps a package whose class contains "audio" and
            // whose version or date contains "2023".
            string[] words = (filter.Text ?? "").ToLower(Lang.Numbers).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            string haystack = (p.DeviceName + " " + p.ClassDisplay + " " + p.ClassName + " " + p.Provider + " "
                + p.Version + " " + p.Date + " " + p.UsageText + " " + p.OriginalInf + " " + p.Published + " " + p.Signer
                + (p.BootCritical ? " startkritisch" : "") + " "
                + string.Join(" ", p.HardwareIds.ToArray())).ToLower(Lang.Numbers);
            // Matching is ordinal on text lowercased with Lang.Numbers, so it is a plain substring
            // test.
            foreach (string word in words) if (haystack.IndexOf(word, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        private static string Dot(DriverPackage p)
        {
            // Maps the usage to a colour key for the dot; every usage not listed shows as pending.
            switch (p.Usage)
            {
                case Usage.Used: return "ok";
                case Usage.Absent: return "strong";
                case Usage.Older: return "warn";
                default: return "pending";
            }
        }

        // Rebuilt on selection changes too, because the check column is the
        // selection.
        private void FillGrid()
        {
            List<DriverPackage> shownPackages = Packages.FindAll(Shown);
            // sortColumn of -1 (never sorted) leaves the inventory's order; column 0, the check
            // column, is not handled as a sort key.
            if (sortColumn > 0)
            {
                int col = sortColumn;
                bool desc = sortDescending;
                shownPackages.Sort(delegate(DriverPackage a, DriverPackage b)
                {
                    int result;
                    switch (col)
                    {
                        case 2: result = string.Compare(a.ClassDisplay, b.ClassDisplay, true, Lang.Numbers); break;
                        case 3: result = string.Compare(a.Provider, b.Provider, true, Lang.Numbers); break;
                        case 4: result = DriverStore.CompareVersions(a.Version, b.Version); break;
                        // Dates are compared ordinally as text.
                        case 5: result = string.CompareOrdinal(a.Date, b.Date); break;
                        case 6: result = a.Usage.CompareTo(b.Usage); break;
                        case 7: result = a.SizeBytes.CompareTo(b.SizeBytes); break;
                        default: result = string.Compare(a.DeviceName, b.DeviceName, true, Lang.Numbers); break;
                    }
                    // Ties fall back to the device name, and desc reverses the whole comparison,
                    // tie-break included.
                    if (result == 0) result = string.Compare(a.DeviceName, b.DeviceName, true, Lang.Numbers);
                    return desc ? -result : result;
                });
            }
            List<GridRow> rows = new List<GridRow>();
            foreach (DriverPackage package in shownPackages)
            {
                GridRow row = new GridRow();
                row.Tag = package;
                row.Checked = package.Selected;
                row.Dim = package.Inbox;
                row.Dot = Dot(package);
                row.Cells = new string[] { "", package.DeviceName, package.ClassDisplay, package.Provider,
                    package.Version, package.Date, package.UsageText, Fmt.Size(package.SizeBytes) };
                List<string> badges = new List<string>();
                // One badge at most: firmware wins over boot-critical.
                if (package.Firmware) badges.Add(Lang.T("Firmware"));
                else if (package.BootCritical) badges.Add(Lang.T("startkritisch"));
                row.Badges = badges.ToArray();
                rows.Add(row);
            }
            // quiet covers Fill and the glyph updates, so the grid's selection events do not call
            // ShowDetails many times over.
            quiet = true;
            grid.Fill(rows, current);
            // Only the sorted column gets a glyph; the check column at index 0 is skipped.
            for (int i = 1; i < grid.Columns.Count; i++)
            {
                grid.Columns[i].HeaderCell.SortGlyphDirection = i == sortColumn
                    ? sortDescending ? SortOrder.Descending : SortOrder.Ascending
                    : SortOrder.None;
            }
            quiet = false;
            ShowDetails();
        }

        // A click on the sorted column reverses it; another column starts
        // ascending.
        private void SortBy(int column)
        {
            // For example, a first click on the size column (7) sorts largest first, a second
            // click smallest first, and a click on the class column (2) then starts ascending.
            if (sortColumn == column) sortDescending = !sortDescending;
            else
            {
                sortColumn = column;
                sortDescending = column == 7; // sizes open on the largest
            }
            FillGrid();
        }

        private void ShowDetails()
        {
            // current follows the grid's current row, so DataChanged and FillGrid can restore it
            // after a refill.
            GridRow row = grid.CurrentGridRow;
            DriverPackage p = row == null ? null : row.Tag as DriverPackage;
            current = p;
            if (p == null)
            {
                // With no current row every field is emptied rather than left showing the previous
                // package.
                foreach (Field field in new Field[] { fInf, fIds, fSigner, fUsedBy, fFolder }) field.Set("", false);
                return;
            }
            fInf.Set(p.InfText, false);
            fIds.Set(p.HardwareIdText, false);
            // The raw lines, so each one can be copied on its own.
            fIds.CopyValue = p.HardwareIds.Count > 0 ? string.Join("\r\n", p.HardwareIds.ToArray()) : null;
            fSigner.Set(p.SignerText, false);
            fUsedBy.Set(p.UsedByText, false);
            // The backup folder plus the INF's original name, as the package will appear in the
            // backup.
            fFolder.Set(p.BackupFolder + "\\" + p.OriginalInf, false);
        }

        public void ShowWindowsDrivers(bool on)
        {
            showInbox = on;
            // SetOn keeps the switch in step when the call comes from a note button rather than
            // the switch itself.
            toggle.SetOn(on);
            if (!on)
            {
                // Hidden packages keep a selection nobody can see or change; they
                // go with the display (the same as clicking the toggle).
                foreach (DriverPackage p in Packages) if (p.Inbox) p.Selected = false;
            }
            FillGrid();
            SelectionChanged();
        }

        private void Choose(string what)
        {
            // Each keyword sets Selected on every package in the inventory, shown or not, except
            // "umkehren" and "windows", which leave the other group untouched; an unknown keyword
            // only refills the grid.
            List<DriverPackage> all = Packages;
            if (what == "empfehlung")
                foreach (DriverPackage p in all) p.Selected = p.Recommended;
            else if (what == "verwendet")
                // Not Firmware either: it is never preselected elsewhere.
                foreach (DriverPackage p in all) p.Selected = !p.Inbox && !p.Firmware && p.Usage == Usage.Used;
            else if (what == "alle")
                foreach (DriverPackage p in all) p.Selected = !p.Inbox;
            else if (what == "angezeigt")
                foreach (DriverPackage p in all) p.Selected = Shown(p);
            else if (what == "keine")
                foreach (DriverPackage p in all) p.Selected = false;
            else if (what == "umkehren")
                { foreach (DriverPackage p in all) if (!p.Inbox) p.Selected = !p.Selected; }
            else if (what == "windows")
            {
                showInbox = true;
                toggle.SetOn(true);
                // Adds the inbox packages and shows them, leaving every other package as it was.
                foreach (DriverPackage p in all) if (p.Inbox) p.Selected = true;
            }
            FillGrid();
            SelectionChanged();
        }

        private void SelectionChanged()
        {
            // The result goes first, so the status below describes the new selection.
            ClearResult();
            bool copy = Packages.Exists(delegate(DriverPackage p) { return p.Inbox && p.Selected; });
            // Rearrange is called only when the firmware note's visibility or height, or the copy
            // note's visibility, actually changed.
            bool relayout = SyncFirmwareNote();
            if (noteCopy.Visible != copy)
            {
                noteCopy.Visible = copy;
                noteCopy.Recolor();
                relayout = true;
            }
            if (relayout) Rearrange();
            UpdateStatus();
        }

        // Once a setting or the selection changes, the last result no longer
        // describes what a backup would write now; during a run the change is
        // only noted.
        private void ClearResult()
        {
            if (run != null) { touched = true; return; }
            // Nothing to clear when there is no current result, no failure and no outcome from the
            // base view, which saves a status update.
            if (!resultCurrent && failure.Length == 0 && !HasOutcome) return;
            resultCurrent = false;
            failure = "";
            ClearOutcome();
            UpdateStatus();
        }

        // Firmware is the opt-in part of the selection; this keeps a note and a
        // count of what the foot line mentions right.
        private bool SyncFirmwareNote()
        {
            // Counts selected firmware outside the inbox; an unchanged count returns false without
            // touching the note.
            int count = 0;
            foreach (DriverPackage p in Packages)
                if (p.Firmware && !p.Inbox && p.Selected) count++;
            if (count == firmwareChosen) return false;
            bool was = firmwareChosen > 0;
            // Measured before the text changes, so a new count that wraps the note onto another
            // line still reports a layout change.
            int heightBefore = noteFirmware.HeightFor(noteFirmware.Width);
            firmwareChosen = count;
            if (count == 1) noteFirmware.Text = Lang.T("1 Firmware-Paket ist gewählt (BIOS, Embedded Controller oder Ähnliches). Sichern ändert nichts. Eingespielte Firmware lässt sich aber nicht zurücknehmen: Im Programm ist sie beim Einspielen nie vorgewählt, die Befehlsdatei warnt eigens.");
            else if (count > 1) noteFirmware.Text = Lang.T("{0} Firmware-Pakete sind gewählt (BIOS, Embedded Controller und Ähnliches). Sichern ändert nichts. Eingespielte Firmware lässt sich aber nicht zurücknehmen: Im Programm ist sie beim Einspielen nie vorgewählt, die Befehlsdatei warnt eigens.", count);
            noteFirmware.Visible = count > 0;
            noteFirmware.Recolor();
            // True when the note appeared, disappeared or changed height; the caller then lays the
            // view out again.
            return was != count > 0 || heightBefore != noteFirmware.HeightFor(noteFirmware.Width);
        }

        private void DeselectFirmware()
        {
            // Only non-inbox firmware is deselected, the same set SyncFirmwareNote counts.
            foreach (DriverPackage p in Packages)
                if (p.Firmware && !p.Inbox) p.Selected = false;
            FillGrid();
            SelectionChanged();
        }

        // Ctrl+F focuses the filter, Esc empties it.
        public bool HandleKey(Keys key)
        {
            if (key == (Keys.F | Keys.Control))
            {
                filter.Focus();
                filter.SelectAll();
                return true;
            }
            // Esc is consumed only when the filter has text; otherwise it passes on to whoever
            // handles it next.
            if (key == Keys.Escape && filter.TextLength > 0)
            {
                bool had = filter.Focused;
                filter.Text = "";
                // When Esc came from elsewhere, focus moves to the grid.
                if (!had) grid.Focus();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The number is formatted with the invariant culture; for example Plural(3, "Treiber",
        /// "Treiber") gives "3 Treiber" and Plural(1, ...) gives "1 Treiber".
        /// </summary>
        static private string Plural(int n, string one, string many) { return n == 1 ? "1 " + one : n.ToString(Inv) + " " + many; }
        static private string Holds(BackupResult r)
        {
            // For example 12 packages with 2 firmware give "12 Treiber" followed by the translated
            // ", darunter 2 Firmware".
            return Plural(r.Packages, "Treiber", "Treiber")
                + (r.FirmwarePackages > 0 ? Lang.T(", darunter {0} Firmware", r.FirmwarePackages) : "");
        }

        public override void UpdateStatus()
        {
            // Four states in order: a backup running, capture still under way, a read error, and
            // ready, which shows failure, outcome, result or the selection summary.
            DriverInventory inv = Win.Inventory;
            bool working = run != null;
            string path = result != null ? result.Path : "";
            if (working)
            {
                // The step is clamped to the count, with 1 as its lowest; Index 4 of Count 10
                // shows "5 von 10" at 40 percent, and a Count of 0 shows step 1 at 0 percent.
                int step = Math.Min(run.Index + 1, Math.Max(1, run.Count));
                if (run.Verifying)
                    SetStatus(1, Lang.T("Prüfe Prüfsummen…"), Lang.T("das Geschriebene wird noch einmal gelesen"), "muted", 100);
                else
                    SetStatus(1, Lang.T("Sichere {0} von {1}", step, run.Count), run.Current, "muted",
                        run.Count == 0 ? 0 : (int)Math.Round(run.Index * 100.0 / run.Count));
                btnMain.Text = Lang.T("Sicherung läuft…");
                btnMain.Enabled = false;
            }
            else if (inv == null || Win.CapturingDrivers || Win.Facts == null)
            {
                SetStatus(1, Lang.T("Erfasse…"), inv == null
                    ? Lang.T("Treiberspeicher und Geräte werden gelesen")
                    : Win.CapturingDrivers
                        ? Lang.T("die Liste zeigt noch den vorigen Stand")
                        : Lang.T("der Computer-Steckbrief wird noch gelesen"), "muted", -1);
                btnMain.Text = Lang.T("Treiberpakete sichern");
                btnMain.Enabled = false;
            }
            else if (inv.Error.Length > 0)
            {
                SetStatus(4, Lang.T("Fehler beim Lesen"), inv.Error, "error", -1);
                btnMain.Enabled = false;
            }
            else
            {
                // Selected packages are counted by size and as inbox or firmware; each unselected
                // one lands in a single bucket, firmware before older before unused, for the
                // "nicht dabei" list.
                int chosen = 0, chosenInbox = 0, chosenFirmware = 0, older = 0, firmware = 0, unused = 0;
                long bytes = 0;
                foreach (DriverPackage p in inv.Packages)
                {
                    if (p.Selected)
                    {
                        chosen++;
                        bytes += p.SizeBytes;
                        if (p.Inbox) chosenInbox++;
                        else if (p.Firmware) chosenFirmware++;
                    }
                    else if (p.Firmware && !p.Inbox) firmware++;
                    else if (p.Usage == Usage.Older) older++;
                    else if (p.Usage == Usage.Unused) unused++;
                }
                // Stored so DataChanged can tell whether a later selection differs from this one.
                chosenCount = chosen;
                chosenBytes = bytes;
                // A reveal path from the base view replaces the result's path when there is no
                // failure.
                if (failure.Length == 0 && RevealPath.Length > 0) path = RevealPath;
                SetVisible(btnCancel, false);
                SetVisible(btnOpen, path.Length > 0);
                if (failure.Length > 0)
                {
                    // The quoted path is pulled out of the message so it is shown once as the
                    // folder and then removed from the message text; without one the target of the
                    // run stands in.
                    string readable = QuotedPath(failure);
                    string failedFolder = readable.Length > 0 ? readable : failureTarget;
                    List<string> taken = new List<string>();
                    taken.Add(Plural(failureCount, "Treiber", "Treiber"));
                    taken.Add(Fmt.Clock(failureAt));
                    if (failedFolder.Length > 0) taken.Add(failedFolder);
                    taken.Add(readable.Length > 0 ? WithoutPath(failure, readable) : failure);
                    SetStatusResult(4, Lang.T("Sicherung fehlgeschlagen"), taken, taken.Count, failedFolder, "error", true);
                }
                else if (!ApplyOutcome())
                {
                    // The saved summary is shown only while the result still matches the settings;
                    // otherwise the selection summary shows and mentions the last backup as a
                    // part.
                    if (result != null && resultCurrent)
                    {
                        List<string> taken = new List<string>();
                        taken.Add(Holds(result));
                        taken.Add(Fmt.Clock(result.Finished));
                        taken.Add(result.Path + (result.Zip ? "" : " " + Lang.T("(Ordner)")));
                        taken.Add(Fmt.Size(result.Bytes));
                        taken.Add(Lang.T(result.ChecksumsOk ? "Prüfsummen stimmen" : "Prüfsummen stimmen nicht"));
                        SetStatusResult(2, Lang.T("Gesichert"), taken, 3, result.Path, "muted");
                    }
                    else
                    {
                        List<string> omitted = new List<string>();
                        if (older > 0) omitted.Add(Plural(older, "ältere Version", "ältere Versionen"));
                        if (firmware > 0) omitted.Add(firmware.ToString(Inv) + " Firmware");
                        if (unused > 0) omitted.Add(unused.ToString(Inv) + " nicht verwendet");
                        List<string> parts = new List<string>();
                        if (chosenFirmware > 0) parts.Add(Lang.T("darunter {0} Firmware", chosenFirmware));
                        if (chosenInbox > 0) parts.Add(Lang.T("dazu {0} in Windows enthaltene", chosenInbox));
                        parts.Add(Lang.T("etwa {0}", Fmt.Size(bytes)));
                        if (result != null) parts.Add(Lang.T("zuletzt gesichert {0} ({1})", Fmt.Clock(result.Finished), Plural(result.Packages, "Treiber", "Treiber")));
                        // keep counts the parts about the selection itself, before the omitted
                        // list and the note about administrator rights.
                        int keep = parts.Count;
                        if (omitted.Count > 0) parts.Add(Lang.T("nicht dabei: {0}", string.Join(", ", omitted.ToArray())));
                        // The restriction goes last: it does not belong to the
                        // selection.
                        if (!Win.Elevated) parts.Add(Lang.T("Sichern geht ohne Administratorrechte"));
                        // Inbox packages are not counted against the store's
                        // own packages.
                        SetStatusParts(0, Lang.T("{0} von {1} Treiberpaketen gewählt", chosen - chosenInbox, inv.ThirdParty), parts, keep, "muted");
                    }
                }
                // "erneut" appears only while the last result still matches the settings and
                // nothing changed during the run.
                if (result != null && resultCurrent && !touched)
                    btnMain.Text = chosen == 0 ? Lang.T("Treiberpakete sichern")
                        : chosenInbox > 0 ? Lang.T("{0} Treiber erneut sichern", chosen)
                        : chosen == 1 ? Lang.T("1 Treiberpaket erneut sichern") : Lang.T("{0} Treiberpakete erneut sichern", chosen);
                else
                    btnMain.Text = chosen == 0 ? Lang.T("Treiberpakete sichern")
                        : chosenInbox > 0 ? Lang.T("{0} Treiber sichern", chosen)
                        : chosen == 1 ? Lang.T("1 Treiberpaket sichern") : Lang.T("{0} Treiberpakete sichern", chosen);
                btnMain.Enabled = chosen > 0;
            }
            SetVisible(btnCancel, working);
            SetVisible(btnOpen, !working && path.Length > 0);
            // While running there is nothing to open.
            openPath = working ? "" : path;
            // The foot's text may have changed; before the first layout W is
            // still 0.
            if (built && W > 0) ArrangeFoot();
        }

        // The first quoted path in a message, so the status line can show it
        // apart from the rest of the text.
        static private string QuotedPath(string message)
        {
            // Accepts three quote styles and returns the first quoted text that contains a
            // backslash; in 'Access to "C:\x\y.zip" denied' that is C:\x\y.zip, a quoted word
            // without a backslash is skipped, and no match gives an empty string.
            MatchCollection quoted = Regex.Matches(message ?? "", "\"([^\"]+)\"|„([^“]+)“|'([^']+)'");
            foreach (Match match in quoted)
            {
                string content = match.Groups[1].Success ? match.Groups[1].Value
                    : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
                if (content.IndexOf('\\') >= 0) return content;
            }
            return "";
        }

        public override ContextMenuStrip OpenMenuForImage(string name)
        {
            // "auswahl" opens the selection menu; every other name goes to the base view.
            if (name == "auswahl") { ShowMenu(selectMenu, btnSelect, false); return selectMenu; }
            return base.OpenMenuForImage(name);
        }

        // States for the screenshots; "unterzeichner" blanks the signer of the
        // current package.
        public override void ShowStateForImage(string state)
        {
            if (state == "steckbrief") { profile.Checked = true; return; }
            if (state == "ablage-tipp") { ShowStoreTipForImage(); return; }
            // Every state beyond the first two needs a selection to build from; with none nothing
            // changes.
            List<DriverPackage> chosen = Packages.FindAll(delegate(DriverPackage p) { return p.Selected; });
            if (chosen.Count == 0) return;
            // 14:32 today, so the pictures show a steady time.
            DateTime now = DateTime.Today.AddHours(14).AddMinutes(32);
            if (state == "laeuft")
            {
                // The run's step comes from the selection: Index is 4, or the last package when
                // fewer than five are selected, so three selected show step 3 of 3.
                BackupRun sampleRun = new BackupRun();
                sampleRun.Count = chosen.Count;
                sampleRun.Index = Math.Min(4, chosen.Count - 1);
                sampleRun.Current = chosen[sampleRun.Index].DeviceName;
                run = sampleRun;
            }
            else if (state == "gesichert" || state == "gesichert-ordner" || state == "zuletzt" || state == "meldung")
            {
                // The folder state switches the format to folder and then proceeds as "gesichert",
                // so the result has no ".zip" extension.
                if (state == "gesichert-ordner") { format.SelectedIndex = 1; state = "gesichert"; }
                BackupResult sampleResult = new BackupResult();
                sampleResult.Zip = format.SelectedIndex == 0;
                sampleResult.Finished = now;
                sampleResult.Packages = chosen.Count;
                sampleResult.ChecksumsOk = true;
                // The name is "treiber-" with the date as yyyy-MM-dd, plus ".zip" in ZIP format,
                // inside the current target folder.
                sampleResult.Name = "treiber-" + now.ToString("yyyy-MM-dd", Inv) + (sampleResult.Zip ? ".zip" : "");
                sampleResult.Path = Path.Combine(folder.Text, sampleResult.Name);
                foreach (DriverPackage p in chosen) { sampleResult.Bytes += p.SizeBytes; if (p.Firmware && !p.Inbox) sampleResult.FirmwarePackages++; }
                if (state == "meldung")
                {
                    // Only the notification, as after a backup that finished
                    // while another view was shown.
                    if (!Visible) Win.Notify(DoneMessage(sampleResult), 2);
                    return;
                }
                result = sampleResult;
                // "zuletzt" keeps the result but marks it not current, so the status shows the
                // selection with the last backup as a part.
                resultCurrent = state != "zuletzt";
                touched = false;
                Win.LastBackup = sampleResult;
            }
            else if (state == "fehlgeschlagen")
                SetFailure(Lang.T("Der Zugriff auf den Pfad \"{0}\" wurde verweigert.",
                    Path.Combine(folder.Text, "treiber-" + now.ToString("yyyy-MM-dd", Inv) + ".zip")), chosen.Count, folder.Text, now);
            else if (state == "fehlgeschlagen-lang")
            {
                // A long path, to show how the status line shortens it.
                string longFolder = "\\\\server\\ablage\\Kunden\\Muster GmbH\\Treiber\\" + Path.GetFileName(folder.Text.TrimEnd('\\'));
                SetFailure(Lang.T("Der Prozess kann nicht auf die Datei \"{0}\" zugreifen, da sie von einem anderen Prozess verwendet wird.",
                    longFolder + "\\~teil-12345\\Treiber\\Netzwerk\\Intel Wi-Fi 6E AX211 160MHz 23.60.1.2 (netwtw6e)\\Netwtw6e.sys"), chosen.Count, longFolder, now);
            }
            else if (state == "abgebrochen")
                ShowCancelled(now.AddMinutes(-1));
            else if (state == "liste" || state == "liste-teil" || state == "liste-fehler")
            {
                // A placeholder path, never written.
                string exportCsv = "E:\\Kunde\\treiberliste.csv";
                string exportJson = ListExport.JsonPath(exportCsv);
                if (state == "liste")
                    ShowListSaved(exportCsv, exportJson, Packages.FindAll(Shown).Count, now.AddMinutes(8));
                else
                    ShowListFailed(exportCsv, exportJson, state == "liste-teil",
                        Lang.T("Der Zugriff auf den Pfad \"{0}\" wurde verweigert.", state == "liste-teil" ? exportJson : exportCsv),
                        now.AddMinutes(8));
            }
            else
            {
                // Unknown states and "unterzeichner" return without a status update.
                if (state == "unterzeichner")
                {
                    if (current == null) return;
                    current.Signer = "";
                    current.SignerNote = Lang.T("keine Katalogdatei im Paketordner");
                    ShowDetails();
                }
                return;
            }
            UpdateStatus();
        }

        // For the screenshots: "+"-joined choices, each through Choose; then
        // the first inbox row, or the first selected firmware row, is scrolled
        // into view.
        public void ChooseForImage(string what)
        {
            foreach (string part in what.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
                Choose(part);
            // With inbox packages shown the first inbox row is brought into view; with them
            // hidden, the first selected non-inbox firmware row; otherwise nothing moves.
            bool firmware = !showInbox && firmwareChosen > 0;
            if (!showInbox && !firmware) return;
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                GridRow row = grid.RowAt(i);
                DriverPackage p = row == null ? null : row.Tag as DriverPackage;
                if (p == null || (firmware ? !(p.Firmware && !p.Inbox && p.Selected) : !p.Inbox)) continue;
                try
                {
                    grid.CurrentCell = grid.Rows[i].Cells[1];
                    // Three rows stay above the found row; exceptions from setting the current
                    // cell or scroll position are ignored.
                    grid.FirstDisplayedScrollingRowIndex = Math.Max(0, i - 3);
                }
                catch { }
                break;
            }
        }

        private void Browse()
        {
            // The dialog starts at what Native.ExistingFolder makes of the current text; an empty
            // result means the user cancelled.
            string picked = Native.PickFolder(Win, Lang.T("Ordner, in dem die Sicherung abgelegt wird"), Native.ExistingFolder(folder.Text));
            // Setting the text outside quiet counts as a user edit: folderEdited is set and the
            // result cleared.
            if (picked.Length > 0) folder.Text = picked;
        }

        public string TargetFolder { get { return folder.Text.Trim(); } }

        private void StartBackup()
        {
            DriverInventory inv = Win.Inventory;
            // No backup while capture is unfinished or another run is going.
            if (inv == null || run != null || Win.Facts == null) return;
            if (inv.Sample)
            {
                Flash(Lang.T("Die Beispieldaten lassen sich nicht sichern – dahinter stehen keine Treiberdateien."), 3);
                return;
            }
            List<DriverPackage> chosen = inv.Packages.FindAll(delegate(DriverPackage p) { return p.Selected; });
            if (chosen.Count == 0) return;
            string targetFolder = folder.Text.Trim();
            try
            {
                // A relative path such as "Backups" is rejected; Path.GetFullPath throws on
                // malformed rooted paths, which then get the same message.
                if (targetFolder.Length == 0 || !Path.IsPathRooted(targetFolder)) throw new ArgumentException();
                Path.GetFullPath(targetFolder);
            }
            catch
            {
                Flash(Lang.T("Bitte einen Zielordner mit vollem Pfad angeben."), 3);
                return;
            }
            // One package without a store folder blocks the whole run; the message names the first
            // such package.
            List<DriverPackage> unreachable = chosen.FindAll(delegate(DriverPackage p) { return p.FolderPath.Length == 0; });
            if (unreachable.Count > 0)
            {
                Flash(Lang.T("{0} gewählte Pakete haben keinen Ordner im Treiberspeicher und lassen sich nicht sichern (z. B. {1}).", unreachable.Count, unreachable[0].Published), 3);
                return;
            }
            BackupOptions options = new BackupOptions();
            options.TargetFolder = targetFolder;
            options.Zip = format.SelectedIndex == 0;
            options.Profile = profile.Checked;
            options.CommandFile = command.Checked;
            // Old result, failure and outcome are cleared before the run starts, so the running
            // status is not mixed with them.
            result = null;
            resultCurrent = false;
            touched = false;
            failure = "";
            runCount = chosen.Count;
            runTarget = targetFolder;
            ClearOutcome();
            run = Backup.Start(chosen, Win.Facts, options);
            UpdateStatus();
        }

        // wait is for shutdown: the worker gets up to 15 seconds to finish.
        public void CancelBackup(bool wait)
        {
            // Copied to a local so a run that Tick clears meanwhile is not read twice; the flag is
            // left for the run to notice.
            BackupRun running = run;
            if (running == null) return;
            running.Cancel = true;
            if (wait && running.Worker != null)
            {
                // Join gives the worker up to 15 seconds; exceptions from it are ignored.
                try { running.Worker.Join(15000); } catch { }
            }
        }

        public override bool Busy { get { return run != null; } }

        public override void Tick()
        {
            base.Tick();
            if (run == null) return;
            // While the run is going, each tick refreshes the progress line.
            if (!run.Done) { UpdateStatus(); return; }
            BackupRun finished = run;
            // run is cleared first, so UpdateStatus and Busy already see the view as idle.
            run = null;
            ClearOutcome();
            if (finished.Cancelled)
            {
                // A cancellation returns here without calling UpdateStatus.
                ShowCancelled(DateTime.Now);
                return;
            }
            if (finished.Error.Length > 0)
            {
                // The reason is remembered; the flash on another view was over
                // before it could be read.
                SetFailure(finished.Error, runCount, runTarget, DateTime.Now);
                if (!Visible) Win.Notify(Lang.T("Treibersicherung fehlgeschlagen – Einzelheiten unter „Treiber sichern“"), 4);
            }
            else
            {
                result = finished.Result;
                // The new result is current and becomes the window's last backup; when this view
                // is hidden a notification announces it.
                resultCurrent = true;
                Win.LastBackup = result;
                if (!Visible) Win.Notify(DoneMessage(result), 2);
            }
            UpdateStatus();
        }

        static private string DoneMessage(BackupResult r)
        {
            // Joins "Treibersicherung fertig", the package count, size and clock time with " · ".
            return Lang.T("Treibersicherung fertig") + " · " + Plural(r.Packages, "Treiber", "Treiber") + " · " + Fmt.Size(r.Bytes) + " · " + Fmt.Clock(r.Finished);
        }

        // What a failed backup leaves on record for the status line.
        private void SetFailure(string message, int packages, string folder, DateTime when)
        {
            // Nulls become empty strings, so the status code can test Length directly.
            failure = message ?? "";
            failureCount = packages;
            failureTarget = folder ?? "";
            failureAt = when;
        }

        // What a stopped backup leaves in the status line.
        private void ShowCancelled(DateTime when)
        {
            // Two parts: the time of cancelling and that the unfinished files were removed.
            List<string> taken = new List<string>();
            taken.Add(Lang.T("Sicherung um {0} abgebrochen", Fmt.Clock(when)));
            taken.Add(Lang.T("das Unfertige ist entfernt"));
            ShowOutcome(3, Lang.T("Abgebrochen"), taken, taken.Count, "");
        }

        private void SaveList()
        {
            // Only the packages the filter, usage and toggle currently show are exported.
            List<DriverPackage> shownPackages = Packages.FindAll(Shown);
            if (shownPackages.Count == 0) { Flash(Lang.T("Die Liste ist leer."), 3); return; }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Lang.T("Liste speichern");
                dialog.Filter = Lang.T("CSV für Excel, dazu JSON") + " (*.csv)|*.csv";
                dialog.FileName = "treiberliste.csv";
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(Win) != DialogResult.OK) return;
                // csv starts as the chosen file, so a failure before PairName still names it.
                string csv = dialog.FileName, json = "";
                bool csvWritten = false;
                try
                {
                    csv = PairName(dialog.FileName, ".csv", ".json");
                    json = ListExport.JsonPath(csv);
                    // Either existing file may stop the export when MayReplace returns false; the
                    // JSON file sits beside the CSV under the same name.
                    if (!MayReplace(dialog.Title, dialog.FileName, csv, Lang.T("Die CSV-Datei gibt es schon."), Lang.T("Die Liste wird unter diesem Namen gespeichert:"))) return;
                    if (!MayReplace(dialog.Title, dialog.FileName, json, Lang.T("Die JSON-Fassung gibt es schon."), Lang.T("Neben der CSV-Datei entsteht eine JSON-Fassung mit demselben Namen:"))) return;
                    // csvWritten is an out parameter, so the catch block knows whether the CSV was
                    // already on disk when the JSON failed.
                    ListExport.Save(csv, shownPackages, Win.Facts, out csvWritten);
                    ShowListSaved(csv, json, shownPackages.Count, DateTime.Now);
                }
                catch (Exception ex) { ShowListFailed(csv, json, csvWritten, ex.Message, DateTime.Now); }
            }
        }

        private void ShowListSaved(string csv, string json, int entries, DateTime when)
        {
            List<string> parts = new List<string>();
            parts.Add(Lang.T("Treiberliste"));
            parts.Add(Fmt.Clock(when));
            parts.Add(csv);
            parts.Add(Lang.T("dazu {0}", Path.GetFileName(json)));
            parts.Add(Plural(entries, "Eintrag", "Einträge"));
            // The CSV path is shown and revealed; no retry after success.
            ShowListOutcome(2, Lang.T("Gespeichert"), parts, 3, csv, csv, false);
        }

        // Whether the CSV was written before the JSON failed decides which
        // path may be revealed.
        private void ShowListFailed(string csv, string json, bool csvWritten, string message, DateTime when)
        {
            List<string> parts = new List<string>();
            parts.Add(Lang.T("Treiberliste"));
            parts.Add(Fmt.Clock(when));
            parts.Add(csv);
            parts.Add(csvWritten
                ? Lang.T("{0} nicht gespeichert: {1}", Path.GetFileName(json), WithoutPath(message, json))
                : WithoutPath(message, csv));
            // Retry is offered only when the CSV itself was not written; a half-written export
            // reveals the CSV.
            ShowListOutcome(4, Lang.T(csvWritten ? "Unvollständig gespeichert" : "Nicht gespeichert"),
                parts, parts.Count, csv, csvWritten ? csv : "", !csvWritten);
        }

        // While the status line shows a run, a failure or the capture, the
        // outcome of the list export flashes as well.
        private void ShowListOutcome(int kind, string main, List<string> parts, int keep, string path, string reveal, bool retry)
        {
            ShowOutcome(kind, main, parts, keep, path, reveal, retry);
            if (run != null || failure.Length > 0 || Win.Inventory == null || Win.CapturingDrivers || Win.Facts == null)
                Flash(main + " · " + string.Join(" · ", parts.ToArray()), kind);
        }

        // For the screenshot: the store note's tooltip as a picture that stays.
        private void ShowStoreTipForImage()
        {
            LineLabel line = storeNote as LineLabel;
            // Nothing is shown when the store note has no tip, which is the case whenever the
            // target folder lies outside the store.
            if (line == null || line.Tip.Length == 0) return;
            // Created once and added to the view itself, so it can lie over both cards.
            if (tipPicture == null)
            {
                tipPicture = new DeviceView.TipPicture();
                Controls.Add(tipPicture);
            }
            tipPicture.Text = line.Tip;
            PlaceTipPicture();
        }

        private void PlaceTipPicture()
        {
            if (tipPicture == null) return;
            tipPicture.Font = Theme.GetFont(12f, false, false);
            Size text = TextRenderer.MeasureText(tipPicture.Text, tipPicture.Font);
            // The tip's text size plus 14 across and 10 down of padding.
            int width = text.Width + Theme.S(14);
            int height = text.Height + Theme.S(10);
            // Below the note, or above it when there is no room below.
            int left = target.Left + storeNote.Left + Theme.S(12);
            int top = target.Top + storeNote.Bottom + Theme.S(6);
            if (top + height > ClientSize.Height && target.Top + storeNote.Top - Theme.S(6) - height >= 0)
                top = target.Top + storeNote.Top - Theme.S(6) - height;
            // Kept at least 4 from either side of the view.
            left = Math.Max(Theme.S(4), Math.Min(left, ClientSize.Width - width - Theme.S(4)));
            tipPicture.Bounds = new Rectangle(left, top, width, height);
            // Brought to the front so cards placed later do not hide it.
            tipPicture.BringToFront();
        }

        public override void Recolor()
        {
            // Passes the theme on to the controls this view owns; the tip picture only when it
            // exists.
            base.Recolor();
            scroll.BackColor = Theme.Surface;
            scroll.Redraw();
            grid.Recolor();
            frame.Invalidate();
            noteInbox.Recolor();
            noteMissing.Recolor();
            noteShort.Recolor();
            noteFirmware.Recolor();
            noteCopy.Recolor();
            if (tipPicture != null) tipPicture.Invalidate();
        }
    }
}
