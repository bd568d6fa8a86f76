/*
 * Shows the facts held in Win.Facts on one scrolling page and saves them in two ways. The page has
 * four fact cards in a two-by-two grid, a full-width Autopilot card with the hash, identity and
 * collection-file fields, and an optional card for devices without drivers. DataChanged runs after
 * every change of facts: it fills the fields, refreshes the collection status and the
 * missing-driver bars, then calls UpdateStatus and Rearrange, which leads to Arrange. SaveProfile
 * writes a JSON file, a text file and, when a hash exists, a single-device Autopilot CSV;
 * SaveForIntune runs AutopilotDialog and remembers the format it used. Reference checks against
 * shownFacts and savedFacts decide when an earlier result is cleared and when the main button
 * offers to save again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    /// <summary>
    /// Die Startansicht: der Computer-Steckbrief dieses Geräts auf einen Blick und alles,
    /// was man daraus machen kann. Sie schreibt und erzeugt nichts von allein.
    /// «Computer-Steckbrief speichern…» fragt, wohin die Datei soll, legt ihn dort ab und
    /// erzeugt die Autopilot-Datei gleich mit – nur wenn der Hardware-Hash gelesen werden
    /// konnte, und nur für dieses eine Gerät. Die Sammeldatei für viele Geräte entsteht
    /// über «Für Intune speichern…».
    /// </summary>
    internal class DeviceView : ViewBase
    {
        // Muster für die Vorschau im Aufnahmemodus
        private const int SampleDevices = 3;

        // Höhe einer einzeiligen Anzeige
        private const double StoreLineHeight = 22;

        /// <summary>
        /// Each entry is both the source of a card title and the key that FactRow.Card is matched
        /// against. Card c goes in column c % 2, so cards 0 and 2 sit on the left and cards 1 and 3
        /// on the right.
        /// </summary>
        private static readonly string[] CardNames = new string[] {
            "Gerät", "Windows", "Firmware und Sicherheit", "Hardware"
        };

        private readonly ScrollPanel scroll = new ScrollPanel();
        private readonly Card[] cards = new Card[4];
        /// <summary>
        /// Parallel to cards. The lists are built once in the constructor from the sample rows and
        /// are later filled by position, so the rows of real facts must come in the same order per
        /// card.
        /// </summary>
        private readonly List<Field>[] fields = new List<Field>[4];
        private readonly Card autopilot;
        private readonly Field hash;
        private readonly Field identity;
        private readonly Field collect;
        private readonly Label autopilotNote;
        private readonly UiButton btnIntune;
        private readonly Card missing;
        private readonly Label missingCount;
        /// <summary>
        /// Rebuilt on every ShowMissing call and holds at most four bars.
        /// </summary>
        private readonly List<NoteBar> missingBars = new List<NoteBar>();
        /// <summary>
        /// Null when every device without a driver already has its own bar.
        /// </summary>
        private Label missingMore;
        private readonly Label stampNote;
        private readonly Label devicesNote;
        /// <summary>
        /// Changed only in ShowStoreLine. While true, the Autopilot card grows by StoreLineHeight
        /// and gets one more row.
        /// </summary>
        private bool storeShown;
        private readonly Label storeLine;
        /// <summary>
        /// Folder of the last saved JSON file. ProfileStartFolder falls back to the profiles folder
        /// when this is empty or the folder no longer exists.
        /// </summary>
        private string profileFolder = "";
        /// <summary>
        /// -1 until SaveForIntune has saved something, then 1 for a save with hash and 0 for one
        /// without. While it is 0 or 1, it overrides the hash check in ShowCollection.
        /// </summary>
        private int savedFormat = -1;
        /// <summary>
        /// collectPath, collectState and collectNone are set only by SetCollection and read by
        /// FitCollection, which can run again on every Arrange.
        /// </summary>
        private string collectPath = "";
        private string collectState = "";
        private bool collectNone;
        /// <summary>
        /// The facts instance that was last rendered. It is compared by reference, so a new capture
        /// counts as a change even when its values are equal.
        /// </summary>
        private DeviceFacts shownFacts;
        /// <summary>
        /// The instance that was last saved as a profile. It is dropped as soon as a different
        /// instance is shown, so a recapture returns the button to its first-save text.
        /// </summary>
        private DeviceFacts savedFacts;
        /// <summary>
        /// Taken from a save without hash and used instead of the facts' own values when checking
        /// whether this device is listed.
        /// </summary>
        private string savedManufacturer;
        private string savedModel;
        /// <summary>
        /// Set when a result is shown while a capture is running. The next new facts instance then
        /// keeps that result once instead of clearing it.
        /// </summary>
        private bool keepOnce;
        /// <summary>
        /// Created lazily for screenshot states only. tipAnchor is the control it points to.
        /// </summary>
        private TipPicture tipPicture;
        private Control tipAnchor;
        private readonly UiButton btnAdmin;
        private readonly UiButton btnNext;

        public DeviceView(MainWindow win) : base(win)
        {
            scroll.AutoScroll = true;
            Controls.Add(scroll);

            // Die Felder je Karte stammen aus der gemeinsamen Tabelle: dieselben
            // Titel stehen im gespeicherten Computer-Steckbrief.
            List<FactRow> rows = DeviceFacts.CreateSample(false).Rows();
            for (int c = 0; c < 4; c++)
            {
                cards[c] = NewCard(scroll, Lang.T(CardNames[c]));
                fields[c] = new List<Field>();
                foreach (FactRow r in rows)
                {
                    // Rows that belong to another card are skipped, so each card gets only its own
                    // fields, in table order.
                    if (r.Card != CardNames[c]) continue;
                    Field f = new Field(cards[c], Lang.T(r.Label), true, CopyText);
                    f.Tip = r.Tip.Length > 0 ? Lang.T(r.Tip) : "";
                    fields[c].Add(f);
                }
            }

            // Both notes sit in the title line of their card, to the right of the title; PlaceNote
            // positions them.
            stampNote = NewLabel(cards[0], "", "muted", 13, false);
            devicesNote = NewLabel(cards[3], "", "muted", 13, false);
            autopilot = NewCard(scroll, Lang.T("Autopilot"));
            autopilotNote = NewLabel(autopilot, "", "muted", 13, false);
            hash = new Field(autopilot, Lang.T("Hardware-Hash"), true, CopyText);
            // The field shows HashText, but the copy button uses CopyValue, which DataChanged sets
            // to the full hash.
            hash.Copy.Tip = Lang.T("Ganzen Hardware-Hash kopieren");
            identity = new Field(autopilot, Lang.T("omniDEPLOY"), true, CopyText);
            identity.Copy.Tip = Lang.T("Geräte-Identität für omniDEPLOY als JSON kopieren");
            collect = new Field(autopilot, Lang.T("Sammeldatei"), true, CopyText);
            collect.Tip = Lang.T("Eine Datei für viele Geräte – so nimmt Intune sie beim Import an.");
            storeLine = NewLabel(autopilot, "", "warn", 12.5, false);
            btnIntune = NewButton(autopilot, Lang.T("Für Intune speichern…"), "normal", "",
                delegate(object s, EventArgs a) { SaveForIntune(); });

            missing = NewCard(scroll, Lang.T("Geräte ohne Treiber"));
            missingCount = NewLabel(missing, "", "muted", 13, false);
            // Stays hidden until ShowMissing finds at least one device without a driver.
            missing.Visible = false;

            BuildFoot(Lang.T("Computer-Steckbrief speichern…"), true);
            btnMain.Click += delegate(object s, EventArgs a) { SaveProfile(); };
            AddItem(moreMenu, Lang.T("Alles kopieren (ohne Hardware-Hash und Geräteliste)"),
                delegate(object s, EventArgs a) { if (Win.Facts != null) CopyText(Lang.T("Computer-Steckbrief"), Win.Facts.ToText(false, false)); }, false);
            AddItem(moreMenu, Lang.T("Neu erfassen"), delegate(object s, EventArgs a) { Win.StartCapture(); }, false);
            AddSeparator(moreMenu);
            AddItem(moreMenu, Lang.T("Befehlszeile für den Computer-Steckbrief kopieren"), null, true);
            AddItem(moreMenu, Lang.T("An AssetMan übergeben…"), null, true);

            btnAdmin = AddStatusButton(Lang.T("Als Administrator neu starten"), delegate { Win.RestartAsAdministrator(); });
            AddRevealButton();
            AddRetryButton(delegate { SaveProfile(); });
            btnNext = AddStatusButton(Lang.T("Weiter: Treiber sichern"), delegate { Win.ShowView("treiber"); });
            // Visible from the start. UpdateStatus decides its visibility after every change.
            btnNext.Visible = true;
            GivesWayToResult(btnAdmin);
            GivesWayToResult(btnNext);

            // Must be set before DataChanged. FitCollection and ShowStoreLine only measure text
            // and rearrange once built is true.
            built = true;
            DataChanged();
        }

        protected override void Arrange()
        {
            // Everything below footTop belongs to the foot; the scroll panel may use only the
            // space above it.
            double footTop = H - FootHeight;

            double gap = 12, pad = 12;
            double cardHeight = CardsHeight(gap, pad);
            // If the cards do not fit at a gap and padding of 12, both drop to 8. Example: without
            // the missing card, 12 gives 12 + 2 × (228 + 12) + 138 + 12 = 642, and 8 gives 8 + 2 ×
            // (224 + 8) + 134 + 8 = 614.
            if (cardHeight > footTop) { gap = 8; pad = 8; cardHeight = CardsHeight(gap, pad); }
            double genericH = 216 + pad;
            double autopilotH = 126 + pad + (storeShown ? StoreLineHeight : 0);
            // A 38 title line, 38 per bar, 22 for the overflow label, minus 6, plus padding.
            // Example with two bars, no overflow and pad 12: 38 + 76 − 6 + 12 = 120.
            double missingH = missing.Visible ? (38 + missingBars.Count * 38 + (missingMore != null ? 22 : 0) - 6 + pad) : 0;
            // Scrolls back to the top first, so the top values below are not shifted by an earlier
            // scroll position.
            scroll.AutoScrollPosition = Point.Empty;
            // Collects the vertical span of every title line and field row. CleanEdge receives
            // these together with footTop when the content overflows.
            List<double[]> rows = new List<double[]>();
            // Width is reserved for the vertical scroll bar only when the content overflows. It is
            // divided by Theme.Scale to stay in the same units as the other layout numbers.
            double barAllow = cardHeight > footTop ? (double)SystemInformation.VerticalScrollBarWidth / Theme.Scale : 0;
            double available = W - 48 - barAllow;
            // Two columns with a 12 gap. Example: an available width of 852 gives columns of 420,
            // and the right column starts at 24 + 432 = 456.
            double colWidth = (available - 12) / 2;

            double top = gap;
            for (int c = 0; c < 4; c++)
            {
                double left = 24 + (c % 2) * (colWidth + 12);
                Ui.Place(cards[c], left, top, colWidth, genericH);
                if (c == 0) PlaceNote(cards[c], stampNote, colWidth);
                if (c == 3) PlaceNote(cards[c], devicesNote, colWidth);
                for (int i = 0; i < fields[c].Count; i++)
                {
                    // Rows lie 30 apart, starting at 38 below the card title, with a label column
                    // 104 wide.
                    fields[c][i].Place(16, 38 + i * 30, 104, colWidth - 32 + 4);
                    AddSpan(rows, top + 38 + i * 30, 28);
                }
                AddSpan(rows, top, 34);
                // The top moves down only after a right-hand card, so the four cards make two
                // rows.
                if (c % 2 == 1) top += genericH + gap;
            }

            Ui.Place(autopilot, 24, top, available, autopilotH);
            PlaceNote(autopilot, autopilotNote, available);
            // The Intune button is as wide as its text plus 30. The collection field beside it is
            // shortened by that width plus an 8 gap.
            double storeWidth = TextWidth(btnIntune) + 30;
            hash.Place(16, 38, 104, available - 32 + 4);
            identity.Place(16, 68, 104, available - 32 + 4);
            collect.Place(16, 98, 104, available - 32 - storeWidth - 8 + 4);
            Ui.Place(btnIntune, available - 16 - storeWidth, 98, storeWidth, 28);
            // Must run after collect has its new width, because FitCollection measures text
            // against the field box.
            FitCollection();
            // 120 lines the store line up with the field values, which start after the 16 margin
            // and the 104 label column.
            Ui.Place(storeLine, 120, 127, available - 32 - 104, 20);
            storeLine.Visible = storeShown;
            AddSpan(rows, top, 34);
            AddSpan(rows, top + 38, 28);
            AddSpan(rows, top + 38 + 30, 28);
            AddSpan(rows, top + 38 + 60, 28);
            if (storeShown) AddSpan(rows, top + 38 + 60 + 28 + 1, 20);
            top += autopilotH + gap;

            if (missing.Visible)
            {
                Ui.Place(missing, 24, top, available, missingH);
                Ui.Place(missingCount, 216, 9, available - 32 - 200, 24);
                AddSpan(rows, top, 34);
                double y = 38;
                foreach (NoteBar b in missingBars)
                {
                    Ui.Place(b, 16, y, available - 32, 32);
                    b.Arrange();
                    AddSpan(rows, top + y, 32);
                    y += 38;
                }
                if (missingMore != null)
                {
                    Ui.Place(missingMore, 16, y - 2, available - 32, 20);
                    AddSpan(rows, top + y - 2, 20);
                }
                top += missingH + gap;
            }

            // When everything fits, the panel reaches down to footTop and AutoScrollMinSize of
            // zero leaves it without scrolling.
            Ui.Place(scroll, 0, 0, W, cardHeight > footTop ? CleanEdge(footTop, rows) : footTop);
            scroll.AutoScrollMinSize = new Size(0, cardHeight > footTop ? Theme.S((float)(top - gap + 4)) : 0);
            // The cards may have moved, so the screenshot tip is placed again next to its anchor.
            PlaceTipPicture();
            ArrangeFoot();
        }

        /// <summary>
        /// Repeats the height formulas of Arrange. Both must change together, or the overflow test
        /// and the real layout will disagree.
        /// </summary>
        private double CardsHeight(double gap, double pad)
        {
            double genericH = 216 + pad;
            double autopilotH = 126 + pad + (storeShown ? StoreLineHeight : 0);
            double missingH = missing.Visible ? (38 + missingBars.Count * 38 + (missingMore != null ? 22 : 0) - 6 + pad) : 0;
            return gap + 2 * (genericH + gap) + autopilotH + gap + (missing.Visible ? missingH + gap : 0);
        }

        /// <summary>
        /// Returns no tip when the device list failed. Otherwise it returns the omitted-media text,
        /// plus a second line about the boot medium when one was found.
        /// </summary>
        private static string NoteTip(DeviceFacts f)
        {
            if (f.DevicesFailed) return "";
            string tip = Lang.T(f.MediaOmittedText) + ".";
            if (f.BootMediumText.Length > 0)
                tip = tip + "\n" + Lang.T("{0} – er bleibt als Systemdatenträger im Computer-Steckbrief.", f.BootMediumText);
            return tip;
        }

        private static void PlaceNote(Card card, Label note, double width)
        {
            // The note starts 14 after the end of the title, measured in the bold title font and
            // divided by Theme.Scale. It keeps a width of at least 20 even when the title fills
            // the card.
            double left = 16 + (double)Theme.MeasureWidth(card.Title, Theme.GetFont(card.TitleFontSize, true, false)) / Theme.Scale + 14;
            Ui.Place(note, left, 9, Math.Max(20, width - 16 - left), 24);
        }

        public override void DataChanged()
        {
            DeviceFacts facts = Win.Facts;
            bool changed = !ReferenceEquals(facts, shownFacts);
            if (changed)
            {
                // The first facts ever shown clear nothing. A later new instance clears the
                // previous result unless keepOnce is set; keepOnce is used up by that one skip.
                if (shownFacts != null)
                {
                    if (keepOnce) keepOnce = false;
                    else ClearOutcome();
                }
                shownFacts = facts;
                if (!ReferenceEquals(savedFacts, facts)) savedFacts = null;
            }
            if (facts != null)
            {
                // Rows are matched to fields by their position within each card. Rows beyond the
                // fields that were built are ignored.
                List<FactRow> rows = facts.Rows();
                for (int c = 0; c < 4; c++)
                {
                    int i = 0;
                    foreach (FactRow r in rows)
                    {
                        if (r.Card != CardNames[c] || i >= fields[c].Count) continue;
                        fields[c][i].Set(r.Value, r.Dim);
                        fields[c][i].Tip = r.Tip.Length > 0 ? Lang.T(r.Tip) : "";
                        i++;
                    }
                }
                // With no hash, the field is dimmed and its copy button is locked.
                hash.Set(facts.HashText, facts.Hash.Length == 0);
                hash.CopyValue = facts.Hash;
                hash.Copy.Locked = facts.Hash.Length == 0;
                if (facts.Identity != null)
                {
                    identity.Set(facts.Identity.SummaryText, false);
                    identity.CopyValue = facts.Identity.ToJsonText();
                    identity.Tip = facts.Identity.TipText;
                }
                else
                {
                    identity.Set(Lang.T("nicht erfasst"), true);
                    identity.CopyValue = "";
                    identity.Tip = "";
                }
                stampNote.Text = Lang.T("Computer-Steckbrief · Stand {0}", facts.CapturedText);
                devicesNote.Text = facts.DevicesFailed
                    ? Lang.T("Geräteliste nicht erfasst")
                    : facts.Devices.Count == 1
                        ? Lang.T("1 Gerät im Computer-Steckbrief ({0} angeschlossen)", facts.PresentDevices)
                        : Lang.T("{0} Geräte im Computer-Steckbrief ({1} angeschlossen)", facts.Devices.Count, facts.PresentDevices);
                // Only a LineLabel has a Tip; any other label type keeps the note without one.
                LineLabel notes = devicesNote as LineLabel;
                if (notes != null) notes.Tip = NoteTip(facts);
                // Three cases: the hash was read; it is missing because administrator rights were
                // denied; or it could not be read for another reason.
                autopilotNote.Text = facts.Hash.Length > 0
                    ? Lang.T("der Hardware-Hash steht auch im Computer-Steckbrief · beim Speichern entsteht dazu eine Autopilot-Datei für dieses Gerät")
                    : facts.HashDenied
                        ? Lang.T("ohne Administratorrechte fehlt der Hardware-Hash – auch im Computer-Steckbrief")
                        : Lang.T("der Hardware-Hash ließ sich nicht lesen – er fehlt auch im Computer-Steckbrief");
                // Runs only when a new facts instance arrives, so repeated calls for the same
                // facts keep the collection text, including a screenshot state.
                if (changed) ShowCollection();
                ShowMissing(facts);
            }
            btnIntune.Enabled = facts != null;
            btnMain.Enabled = facts != null;
            UpdateStatus();
            Rearrange();
        }

        private void ShowCollection()
        {
            DeviceFacts facts = Win.Facts;
            if (facts == null) return;
            // After an Intune save, the saved format decides which collection file is inspected;
            // before that, the presence of a hash decides. Example: facts with a hash that were
            // last saved without it use CorporateFile.
            bool withHash = savedFormat >= 0 ? savedFormat == 1 : facts.Hash.Length > 0;
            bool listed = false;
            string path = withHash ? Win.AutopilotFile : Win.CorporateFile;
            // Sample facts that have not been saved through the dialog show the fixed
            // SampleDevices count of 3 instead of checking a file.
            int devices = facts.Sample && savedFormat < 0
                ? SampleDevices
                : Autopilot.Contains(path, withHash, facts.Serial, savedManufacturer ?? facts.Manufacturer, savedModel ?? facts.Model, out listed);
            // The serial counts as known only when DeviceFacts.Placeholder rejects it as a
            // placeholder. Without a known serial, SetCollection leaves out whether this device is
            // listed.
            SetCollection(path, devices, listed, !DeviceFacts.Placeholder(facts.Serial.Trim()));
        }

        private void SetCollection(string path, int devices, bool listed, bool known)
        {
            // A count of 0 means the file does not exist yet, a negative count means an unexpected
            // format, and a positive count is the number of devices. Example: 4 with listed false
            // and a known serial gives the device count followed by the text that this device is
            // still missing.
            collectNone = devices == 0;
            collectPath = path ?? "";
            if (devices == 0)
            {
                collectState = Lang.T("gibt es noch nicht – entsteht beim ersten Speichern für Intune");
            }
            else if (devices < 0)
            {
                collectState = Lang.T("nicht das erwartete Format");
            }
            else
            {
                collectState = (devices == 1 ? Lang.T("1 Gerät") : Lang.T("{0} Geräte", devices))
                    + (!known ? "" : " · " + (listed ? Lang.T("dieses Gerät ist eingetragen") : Lang.T("dieses Gerät fehlt noch")));
            }
            collect.CopyValue = collectPath;
            FitCollection();
            ShowStoreLine();
        }

        private void ShowStoreLine()
        {
            string note = Win.StoreNote;
            // The store line appears only when there is a store note and the collection file lies
            // inside StoreFolder.
            bool show = note.Length > 0 && MainWindow.InFolder(collectPath, Win.StoreFolder);
            string text = show ? note : "";
            string tip = show ? Win.StoreTipAt("sammeldatei") : "";
            if (storeLine.Text != text) storeLine.Text = text;
            LineLabel line = storeLine as LineLabel;
            if (line != null && line.Tip != tip) line.Tip = tip;
            // Rearranges only when visibility changes, because only that changes the card height.
            // Before the constructor finishes, built is false and Arrange runs later anyway.
            if (show == storeShown) return;
            storeShown = show;
            if (built) Rearrange();
        }

        private void FitCollection()
        {
            // Without a path, only the state is shown, dimmed.
            if (collectPath.Length == 0)
            {
                collect.Set(collectState, true);
                return;
            }
            string text = collectPath + " · " + collectState;
            // Width can only be measured once the view is built and has a width. Until then the
            // full path is shown and shortened on a later Arrange.
            if (built && W > 0 && !FitsCollection(text))
            {
                text = Fmt.ShortPath(collectPath) + " · " + collectState;
                // If even the short path does not fit and no file exists yet, a shorter fixed text
                // replaces both.
                if (collectNone && !FitsCollection(text))
                    text = Lang.T("noch keine – entsteht beim ersten Speichern für Intune");
            }
            collect.Set(text, collectNone);
        }

        private bool FitsCollection(string text)
        {
            // The text must fit inside the box minus a margin of Theme.S(24f).
            return Theme.MeasureWidth(text, collect.Box.Font) <= collect.Box.Width - Theme.S(24f);
        }

        private void ShowMissing(DeviceFacts f)
        {
            // The old bars are removed and disposed first, because every call builds the card
            // again from the current facts.
            foreach (NoteBar bar in missingBars)
            {
                missing.Controls.Remove(bar);
                bar.Dispose();
            }
            missingBars.Clear();
            if (missingMore != null)
            {
                missing.Controls.Remove(missingMore);
                missingMore.Dispose();
                missingMore = null;
            }

            bool any = f.WithoutDriver.Count > 0;
            missing.Visible = any;
            if (!any) return;
            missingCount.Text = Lang.T("{0} von {1} angeschlossenen Geräten", f.WithoutDriver.Count, f.DeviceCount);
            // At most four bars are shown and the rest are counted in the label below. Example: 7
            // devices give 4 bars and a label for 3 more.
            int shown = Math.Min(4, f.WithoutDriver.Count);
            for (int i = 0; i < shown; i++)
            {
                MissingDriver driver = f.WithoutDriver[i];
                NoteBar bar = new NoteBar();
                bar.Kind = 3;
                bar.Lead = DeviceFacts.MissingLead(driver);
                bar.Text = DeviceFacts.MissingRest(driver);
                // Copied into a local so that each button's delegate keeps the ID of its own
                // device.
                string id = driver.HardwareId;
                bar.AddButton(Lang.T("Hardware-ID kopieren"), delegate(object s, EventArgs a) { CopyText(Lang.T("Hardware-ID"), id); });
                bar.Recolor();
                missing.Controls.Add(bar);
                missingBars.Add(bar);
            }
            if (f.WithoutDriver.Count > shown)
                missingMore = NewLabel(missing, Lang.T("und {0} weitere – vollständig im gespeicherten Computer-Steckbrief", f.WithoutDriver.Count - shown), "muted", 12.5, false);
        }

        public override void UpdateStatus()
        {
            DeviceFacts facts = Win.Facts;
            bool footChanged = false;
            // This counts as saved only while the saved instance is the one shown.
            bool saved = facts != null && ReferenceEquals(savedFacts, facts);
            string mainText = saved ? Lang.T("Computer-Steckbrief erneut speichern…") : Lang.T("Computer-Steckbrief speichern…");
            if (btnMain.Text != mainText)
            {
                btnMain.Text = mainText;
                footChanged = true;
            }
            // While facts are missing or a capture runs, the admin button is hidden and the next
            // button is shown.
            if (facts == null || Win.CapturingFacts)
            {
                if (SetVisible(btnAdmin, false)) footChanged = true;
                if (SetVisible(btnNext, true)) footChanged = true;
                SetStatus(1, Lang.T("Erfasse…"),
                    facts == null ? Lang.T("Gerät, Windows, Firmware und Hardware werden gelesen") : Lang.T("die Anzeige zeigt noch den vorigen Stand"),
                    "muted", -1);
            }
            else
            {
                // Sample facts always report 64 values instead of their real count.
                int count = facts.Sample ? 64 : facts.ValueCount;
                int withoutAdmin = facts.MissingWithoutAdmin;
                // The admin button needs values that are missing without admin rights, a process
                // that is not elevated, and no failed result.
                if (SetVisible(btnAdmin, withoutAdmin > 0 && !Win.Elevated && !OutcomeFailed)) footChanged = true;
                // The next button is hidden while a result offers a path to reveal or a retry.
                if (SetVisible(btnNext, RevealPath.Length == 0 && !OutcomeRetry)) footChanged = true;
                // The capture summary is built only when ApplyOutcome returns false.
                if (!ApplyOutcome())
                {
                    if (facts.Errors.Count > 0)
                    {
                        // The lines go from the fullest phrasing to shorter ones. Example with
                        // three errors, unsaved: the first error with the 2-more and unsaved
                        // parts, then the first error with the unsaved part, then the unsaved part
                        // followed by the first error.
                        string more = facts.Errors.Count > 1 ? " · " + Lang.T("und {0} weitere", facts.Errors.Count - 1) : "";
                        string unsaved = saved ? "" : " · " + Lang.T("noch nicht gespeichert");
                        List<string> lines = new List<string>();
                        lines.Add(facts.Errors[0] + more + unsaved);
                        if (more.Length > 0) lines.Add(facts.Errors[0] + unsaved);
                        if (unsaved.Length > 0) lines.Add(Lang.T("noch nicht gespeichert") + " · " + facts.Errors[0]);
                        SetStatusChoice(3, Lang.T("Erfasst mit Lücken"), lines, "warn");
                    }
                    else
                    {
                        string adminText = withoutAdmin == 1
                            ? Lang.T("1 Angabe fehlt ohne Administratorrechte")
                            : withoutAdmin > 1 ? Lang.T("{0} Angaben fehlen ohne Administratorrechte", withoutAdmin) : "";
                        string unsaved = saved ? "" : Lang.T("dieser Stand ist noch nicht gespeichert");
                        List<string> lines = new List<string>();
                        // One line is built per count variant: with the duration, formatted to one
                        // decimal with Lang.Numbers; without it; and with no count. Empty parts
                        // are skipped and the rest are joined with " · ".
                        string[] counts = new string[] {
                            Lang.T("{0} Angaben in {1} s", count, facts.Seconds.ToString("0.0", Lang.Numbers)),
                            Lang.T("{0} Angaben", count),
                            ""
                        };
                        foreach (string first in counts)
                        {
                            List<string> parts = new List<string>();
                            foreach (string p in new string[] { first, adminText, unsaved })
                                if (p.Length > 0) parts.Add(p);
                            if (parts.Count > 0) lines.Add(string.Join(" · ", parts.ToArray()));
                        }
                        // When the facts are unsaved and some values need admin rights, two
                        // shorter lines without any count are added at the end.
                        if (unsaved.Length > 0 && adminText.Length > 0)
                        {
                            lines.Add(adminText + " · " + Lang.T("noch nicht gespeichert"));
                            lines.Add((withoutAdmin == 1 ? Lang.T("1 Angabe fehlt") : Lang.T("{0} Angaben fehlen", withoutAdmin)) + " · " + Lang.T("noch nicht gespeichert"));
                        }
                        SetStatusChoice(2, Lang.T("Erfasst"), lines, "muted");
                    }
                }
            }
            // The foot is arranged again only when a button's text or visibility really changed.
            if (footChanged && built && W > 0) ArrangeFoot();
        }

        private void SaveForIntune()
        {
            DeviceFacts facts = Win.Facts;
            if (facts == null) return;
            using (AutopilotDialog dialog = new AutopilotDialog(facts, Win.AutopilotFile, Win.CorporateFile))
            {
                dialog.ShowDialog(Win);
                // An empty SavedPath means nothing was saved, so the stored paths and the status
                // stay as they were.
                if (dialog.SavedPath.Length == 0) return;
                if (dialog.PathHash.Trim().Length > 0) Win.AutopilotFile = dialog.PathHash.Trim();
                if (dialog.PathCorporate.Trim().Length > 0) Win.CorporateFile = dialog.PathCorporate.Trim();
                savedFormat = dialog.SavedHash ? 1 : 0;
                // Manufacturer and model are kept only for a save without hash, because
                // ShowCollection uses them to check the corporate file.
                if (!dialog.SavedHash)
                {
                    savedManufacturer = dialog.SavedManufacturer;
                    savedModel = dialog.SavedModel;
                }
                // The collection status is refreshed first, so it matches the file that was just
                // written before the result is shown.
                ShowCollection();
                ShowCollected(dialog.SavedPath, dialog.SavedCount, dialog.SavedHash, DateTime.Now);
            }
        }

        private void ShowCollected(string path, int devices, bool withHash, DateTime when)
        {
            List<string> lines = new List<string>();
            lines.Add(withHash ? Lang.T("Sammeldatei für Intune") : Lang.T("Datei für die Gerätevorbereitung"));
            lines.Add(Fmt.Clock(when));
            lines.Add(path);
            lines.Add(devices == 1 ? Lang.T("1 Gerät in der Datei") : Lang.T("{0} Geräte in der Datei", devices));
            // Protects this result from the clearing that DataChanged does when the running
            // capture delivers new facts.
            keepOnce = Win.CapturingFacts;
            ShowOutcome(2, Lang.T("Gespeichert"), lines, 3, path);
        }

        internal static string ProfileName(DeviceFacts f)
        {
            string id = ProfileId(f);
            // Example: serial "ABC123" gives "steckbrief-" + the result of Backup.CleanName +
            // ".json". An empty ID gives the name without a suffix.
            return id.Length > 0 ? "steckbrief-" + id + ".json" : "steckbrief.json";
        }

        internal static string AutopilotName(DeviceFacts f)
        {
            string id = ProfileId(f);
            return id.Length > 0 ? "autopilot-" + id + ".csv" : "autopilot.csv";
        }

        private static string ProfileId(DeviceFacts f)
        {
            // The computer name is used only when the serial is a placeholder.
            string id = DeviceFacts.Placeholder(f.Serial.Trim()) ? f.ComputerName.Trim() : f.Serial.Trim();
            return id.Length > 0 ? Backup.CleanName(id, 40) : "";
        }

        internal static string ProfileAutopilotFile(DeviceFacts f, string collectionFile)
        {
            // An empty result means no Autopilot CSV, because there is no hash to write.
            if (f.Hash.Length == 0) return "";
            string folder = "";
            // If the directory cannot be taken from the path, the folder stays empty and
            // Path.Combine returns just the file name.
            try { folder = Path.GetDirectoryName(collectionFile ?? "") ?? ""; }
            catch { }
            return Path.Combine(folder, AutopilotName(f));
        }

        internal static string ProfileAutopilotTarget(DeviceFacts f, string json, string collectionFile, bool sample)
        {
            // Outside sample mode, the CSV goes into the folder of the collection file. In sample
            // mode it goes next to the chosen JSON file.
            if (!sample) return ProfileAutopilotFile(f, collectionFile);
            if (f.Hash.Length == 0) return "";
            string folder = "";
            try { folder = Path.GetDirectoryName(json ?? "") ?? ""; }
            catch { }
            return Path.Combine(folder, AutopilotName(f));
        }

        internal static string CollectionFileFor(string autopilotFile, string autopilotFolder)
        {
            string file = (autopilotFile ?? "").Trim();
            // A setting that Options.FullPath accepts is used as it is. Anything else is replaced
            // by the default collection name inside autopilotFolder.
            if (Options.FullPath(file)) return file;
            return Path.Combine(autopilotFolder ?? "", MainWindow.CollectionName(true));
        }

        private string ProfileCollectionFile()
        {
            return CollectionFileFor(Win.AutopilotFile, Win.AutopilotFolder);
        }

        internal static string ProfileStartFolder(string last, string profilesFolder, bool sample, List<string> created)
        {
            try
            {
                // Order: the last used folder if it still exists; then the profiles folder,
                // created first unless in sample mode; then whatever Native.ExistingFolder
                // returns. Any exception gives "", and the dialog keeps its own start folder.
                if (!string.IsNullOrEmpty(last) && Directory.Exists(last)) return last;
                // Folders created here are recorded in created, so SaveProfile can hand them to
                // MainWindow.RemoveEmpty.
                if (!sample) created.AddRange(MainWindow.CreateFolder(profilesFolder));
                if (Directory.Exists(profilesFolder)) return profilesFolder;
                return Native.ExistingFolder(profilesFolder);
            }
            catch { }
            return "";
        }

        private void SaveProfile()
        {
            DeviceFacts facts = Win.Facts;
            if (facts == null) return;
            // Filled by ProfileStartFolder and handed to MainWindow.RemoveEmpty in the finally
            // block, even when the dialog is cancelled.
            List<string> created = new List<string>();
            try
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = Lang.T("Computer-Steckbrief speichern");
                    dialog.Filter = Lang.T("Computer-Steckbrief") + " (*.json)|*.json";
                    dialog.FileName = ProfileName(facts);
                    string start = ProfileStartFolder(profileFolder, Win.ProfilesFolder, Win.Options.Sample, created);
                    if (start.Length > 0) dialog.InitialDirectory = start;
                    dialog.OverwritePrompt = true;
                    dialog.RestoreDirectory = true;
                    if (dialog.ShowDialog(Win) != DialogResult.OK) return;

                    // Starts as the chosen name, so a failure inside PairName still reports a
                    // path.
                    string json = dialog.FileName;
                    string text = "";
                    bool jsonWritten = false;
                    try
                    {
                        json = PairName(dialog.FileName, ".json", ".txt");
                        text = Path.ChangeExtension(json, ".txt");
                        string csv = ProfileAutopilotTarget(facts, json, ProfileCollectionFile(), Win.Options.Sample);
                        string csvProblem = "";
                        // Each existing file is offered to MayReplace before anything is written.
                        // One refusal cancels the whole save.
                        if (!MayReplace(dialog.Title, dialog.FileName, json, Lang.T("Die JSON-Datei gibt es schon."), Lang.T("Der Computer-Steckbrief wird unter diesem Namen gespeichert:"))) return;
                        if (!MayReplace(dialog.Title, dialog.FileName, text, Lang.T("Die Textfassung gibt es schon."), Lang.T("Neben der JSON-Datei entsteht eine lesbare Fassung mit demselben Namen:"))) return;
                        if (csv.Length > 0)
                        {
                            // An unreadable CSV, or one with several devices, gets no prompt and
                            // is not touched. The JSON and text files are still written and the
                            // problem is shown in the result.
                            csvProblem = ProfileAutopilotProblem(csv);
                            string where = Win.Options.Sample
                                ? Lang.T("Neben dem Computer-Steckbrief entsteht eine Autopilot-Datei nur für dieses Gerät:")
                                : Lang.T("Im Ordner der Sammeldatei entsteht eine Autopilot-Datei nur für dieses Gerät:");
                            if (csvProblem.Length == 0 && !MayReplace(dialog.Title, dialog.FileName, csv, Lang.T("Die Autopilot-Datei gibt es schon."), where)) return;
                        }
                        bool csvWritten = WriteProfile(facts, json, text, csv, ref csvProblem, ref jsonWritten);
                        ShowProfileSaved(facts, json, csv, csvWritten, csvProblem, DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        ShowProfileFailed(facts, json, text, jsonWritten, ex.Message, DateTime.Now);
                    }
                }
            }
            finally
            {
                MainWindow.RemoveEmpty(created);
            }
        }

        internal static string ProfileAutopilotProblem(string csv)
        {
            // A missing file counts as 0 devices. A negative count or more than one device is a
            // problem; 0 or 1 devices may be replaced.
            int devices = File.Exists(csv) ? Autopilot.Existing(csv, true) : 0;
            if (devices < 0) return Lang.T("{0} ist keine lesbare Autopilot-Datei und bleibt unverändert.", csv);
            if (devices > 1) return SeveralDevicesText(csv);
            return "";
        }

        internal static string SeveralDevicesText(string csv)
        {
            return Lang.T("{0} enthält mehrere Geräte und bleibt unverändert.", csv);
        }

        internal static bool WriteProfile(DeviceFacts f, string json, string text, string csv, ref string csvProblem, ref bool jsonWritten)
        {
            // The JSON file is written as UTF-8 without a byte order mark, the text file with one.
            File.WriteAllText(json, f.ToJson(), new System.Text.UTF8Encoding(false));
            // Set right after the JSON is written, so the caller can tell a partial save from a
            // failure where nothing was written.
            jsonWritten = true;
            File.WriteAllText(text, f.ToText(true, true), new System.Text.UTF8Encoding(true));
            // Returns false without writing when there is no CSV target or a problem is already
            // known.
            if (string.IsNullOrEmpty(csv) || csvProblem.Length > 0) return false;
            try
            {
                Autopilot.SaveHash(csv, f.Serial, f.Hash, "", "", false);
                return true;
            }
            catch (Exception ex)
            {
                // A CSV failure does not fail the profile. It becomes csvProblem, with the path
                // removed from the exception message.
                csvProblem = Lang.T("{0}: {1}", csv, WithoutPath(ex.Message, csv));
                return false;
            }
        }

        private void ShowProfileSaved(DeviceFacts f, string json, string csv, bool csvWritten, string csvProblem, DateTime when)
        {
            // Marks this instance as saved, which switches the main button text, and remembers the
            // folder for the next dialog.
            savedFacts = f;
            profileFolder = Path.GetDirectoryName(json) ?? "";
            List<string> lines = new List<string>();
            if (csvProblem.Length > 0)
                lines.Add(Lang.T("Autopilot-Datei nicht geschrieben"));
            else
                lines.Add(f.Hash.Length > 0 ? Lang.T("Computer-Steckbrief mit Hardware-Hash") : Lang.T("Computer-Steckbrief ohne Hardware-Hash"));
            lines.Add(Fmt.Clock(when));
            lines.Add(json);
            if (csvProblem.Length > 0) lines.Add(csvProblem);
            else if (csvWritten) lines.Add(Lang.T("Autopilot-Datei: {0}", csv));
            // shown counts the lines before the optional hash-reason and text-file lines and is
            // passed to ShowOutcome.
            int shown = lines.Count;
            if (csvProblem.Length == 0 && f.Hash.Length == 0) lines.Add(Lang.T(f.HashReason));
            if (csvProblem.Length == 0)
                lines.Add(csvWritten && csv.Length > 0 ? Lang.T("Steckbrief auch als .txt") : Lang.T("dazu .txt"));
            keepOnce = Win.CapturingFacts;
            string shownCsv = csv.Length > 0 && (csvWritten || csvProblem.Length > 0) ? csv : "";
            // Level 3 when the CSV was not written because of a problem, otherwise 2. The CSV path
            // is passed only when it was written or has a problem.
            ShowOutcome(csvProblem.Length > 0 ? 3 : 2,
                csvProblem.Length > 0 ? Lang.T("Computer-Steckbrief gespeichert") : Lang.T("Gespeichert"),
                lines, shown, json, json, false, shownCsv);
        }

        private void ShowProfileFailed(DeviceFacts f, string json, string text, bool jsonWritten, string message, DateTime when)
        {
            List<string> lines = new List<string>();
            lines.Add(Lang.T("Computer-Steckbrief"));
            lines.Add(Fmt.Clock(when));
            lines.Add(json);
            // After the JSON is written, only the text file write can still throw, because CSV
            // errors are caught in WriteProfile. So the message names the text file, and also the
            // Autopilot file when a hash exists.
            if (jsonWritten && f.Hash.Length > 0)
                lines.Add(Lang.T("{0} und Autopilot-Datei nicht gespeichert: {1}", Path.GetFileName(text), WithoutPath(message, text)));
            else if (jsonWritten)
                lines.Add(Lang.T("{0} nicht gespeichert: {1}", Path.GetFileName(text), WithoutPath(message, text)));
            else
                lines.Add(WithoutPath(message, json));
            keepOnce = Win.CapturingFacts;
            // Level 4 either way. A retry is offered only when not even the JSON was written.
            ShowOutcome(4, jsonWritten ? Lang.T("Unvollständig gespeichert") : Lang.T("Nicht gespeichert"),
                lines, lines.Count, json, jsonWritten ? json : "", !jsonWritten);
        }

        public override void ShowStateForImage(string state)
        {
            DeviceFacts facts = Win.Facts;
            if (facts == null) return;
            // A fixed time of day keeps the pictures the same from run to run.
            DateTime when = DateTime.Today.AddHours(14).AddMinutes(32);
            string json = Path.Combine(Win.ProfilesFolder, ProfileName(facts));
            string text = Path.ChangeExtension(json, ".txt");
            string csv = ProfileAutopilotFile(facts, ProfileCollectionFile());
            bool withHash = facts.Hash.Length > 0;
            string collection = withHash ? Win.AutopilotFile : Win.CorporateFile;

            // Each state poses one result or data case. An unknown state changes nothing, apart
            // from the scroll for states that start with "intune".
            if (state == "gespeichert")
            {
                ShowProfileSaved(facts, json, csv, withHash, "", when);
            }
            else if (state == "gespeichert-warnung" && withHash)
            {
                ShowProfileSaved(facts, json, csv, false, SeveralDevicesText(csv), when);
            }
            else if (state == "gespeichert-warnung")
            {
                ShowProfileSaved(facts, json, csv, false, "", when);
            }
            else if (state == "gespeichert-lang")
            {
                // A long network path, used to show how long folder names are displayed.
                string share = "\\\\server\\ablage\\Kunden\\Muster GmbH\\Rollout Notebooks 2026\\Werkzeuge";
                ShowProfileSaved(facts, Path.Combine(MainWindow.ProfilesIn(share), ProfileName(facts)),
                    ProfileAutopilotFile(facts, MainWindow.CollectionFileIn(share, true)), withHash, "", when);
                SetCollection(MainWindow.CollectionFileIn(share, withHash), SampleDevices, false, true);
            }
            else if (state == "gespeichert-teil")
            {
                ShowProfileFailed(facts, json, text, true, Lang.T("Der Zugriff auf den Pfad \"{0}\" wurde verweigert.", text), when);
            }
            else if (state == "gespeichert-fehler")
            {
                ShowProfileFailed(facts, json, text, false, Lang.T("Der Zugriff auf den Pfad \"{0}\" wurde verweigert.", json), when);
            }
            else if (state == "intune")
            {
                SetCollection(collection, 4, true, true);
                ShowCollected(collection, 4, withHash, when.AddMinutes(3));
            }
            else if (state == "intune-neu")
            {
                SetCollection(collection, 0, false, true);
            }
            else if (state == "intune-fremd")
            {
                SetCollection(collection, -1, false, true);
            }
            else if (state == "intune-platzhalter")
            {
                SetCollection(collection, 4, false, false);
            }
            else if (state == "luecken")
            {
                // Adds two errors to the facts and poses a failed device list, then renders the
                // facts again.
                facts.Errors.Add("Geräteliste: Der Zugriff auf den angeforderten Registrierungsschlüssel ist nicht zulässig.");
                facts.Errors.Add("Netzwerk: keine Antwort");
                facts.PoseDevicesFailed();
                DataChanged();
            }
            else if (state == "medien")
            {
                ShowNoteTipForImage();
            }
            else if (state == "sd-start" && facts.Sample)
            {
                facts.PoseSdStart();
                DataChanged();
                ShowNoteTipForImage();
            }
            else if (state == "identitaet")
            {
                scroll.ScrollControlIntoView(autopilot);
                ShowTipForImage(identity.Caption, facts.Identity != null ? facts.Identity.TipText : "");
            }
            else if (state == "ablage-tipp")
            {
                LineLabel line = storeLine as LineLabel;
                scroll.ScrollControlIntoView(autopilot);
                if (line != null && line.Tip.Length > 0) ShowTipForImage(storeLine, line.Tip);
            }
            if (state.StartsWith("intune", StringComparison.Ordinal))
                scroll.ScrollControlIntoView(missing.Visible ? missing : autopilot);
        }

        private void ShowNoteTipForImage()
        {
            if (Win.Facts == null) return;
            ShowTipForImage(devicesNote, NoteTip(Win.Facts));
        }

        private void ShowTipForImage(Control anchor, string text)
        {
            // A single TipPicture is created when first needed and placed inside the scroll panel,
            // so it scrolls with the cards.
            if (tipPicture == null)
            {
                tipPicture = new TipPicture();
                scroll.Controls.Add(tipPicture);
            }
            // The anchor is kept so that Arrange can place the picture again through
            // PlaceTipPicture after the layout changes.
            tipAnchor = anchor;
            tipPicture.Text = text;
            PlaceTipPicture();
        }

        private void PlaceTipPicture()
        {
            // Needs an anchor that sits in a card, because the position is the card's offset plus
            // the anchor's offset.
            if (tipPicture == null || tipAnchor == null || tipAnchor.Parent == null) return;
            tipPicture.Font = Theme.GetFont(12f, false, false);
            Size size = TextRenderer.MeasureText(tipPicture.Text, tipPicture.Font);
            int width = size.Width + Theme.S(14f);
            int height = size.Height + Theme.S(10f);
            Control card = tipAnchor.Parent;
            int left = card.Left + tipAnchor.Left + Theme.S(12f);
            int top = card.Top + tipAnchor.Bottom + Theme.S(6f);
            // Goes 6 below the anchor. It moves above the anchor only if it would overflow the
            // bottom and there is room above.
            if (top + height > scroll.ClientSize.Height && card.Top + tipAnchor.Top - Theme.S(6f) - height >= 0)
                top = card.Top + tipAnchor.Top - Theme.S(6f) - height;
            // Kept within Theme.S(4f) of both side edges of the panel.
            left = Math.Max(Theme.S(4f), Math.Min(left, scroll.ClientSize.Width - width - Theme.S(4f)));
            tipPicture.Bounds = new Rectangle(left, top, width, height);
            tipPicture.BringToFront();
        }

        /// <summary>
        /// The bars and the tip picture take part in recoloring as well.
        /// </summary>
        public override void Recolor()
        {
            base.Recolor();
            scroll.BackColor = Theme.Surface;
            scroll.Redraw();
            foreach (NoteBar bar in missingBars) bar.Recolor();
            if (tipPicture != null) tipPicture.Invalidate();
        }

        /// <summary>
        /// The control paints everything itself: the field background, a strong border, then the
        /// text inset on both sides and centered vertically, with the ampersand prefix turned off.
        /// </summary>
        internal class TipPicture : Control
        {
            public TipPicture()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                using (SolidBrush brush = new SolidBrush(Theme.Field))
                {
                    e.Graphics.FillRectangle(brush, ClientRectangle);
                }
                using (Pen pen = new Pen(Theme.FieldBorderStrong))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                }
                Rectangle box = new Rectangle(Theme.S(7f), 0, Math.Max(1, Width - Theme.S(14f)), Height);
                TextRenderer.DrawText(e.Graphics, Text ?? "", Font, box, Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }
    }
}
