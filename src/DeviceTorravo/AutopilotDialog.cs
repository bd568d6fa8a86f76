using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    /// <summary>
    /// Datenblatt „Für Intune speichern“ – erzeugt eine CSV-Datei, die man in
    /// Intune importiert: entweder die Autopilot-Liste mit Hardware-Hash oder
    /// die Bezeichner von Unternehmensgeräten (Hersteller, Modell, Seriennummer).
    /// </summary>
    internal class AutopilotDialog : DialogWindow
    {
        private const double LB = 130;                              // Breite Beschriftungsspalte
        private const int NONE = 0, SUCCESS = 2, WARNING = 3, DANGER = 4;   // Art der Meldung bzw. des Feldrahmens
        private readonly DeviceFacts facts;
        private readonly Segments kind;
        private readonly Field serial, hash;                        // Festwerte
        private readonly Field manufacturer, model;
        private readonly Field file;
        private readonly Label lblTag, lblUser, lblPreview, lblNote;
        private readonly TextField txtTag, txtUser, preview;
        private readonly UiButton btnCopy, btnBrowse, btnSave;
        private readonly CheckLabel append;
        private readonly Note message;                              // Meldung unten links
        private readonly FootNote hint;                             // Steht an Stelle der Meldung, solange keine da ist
        private string pathHash, pathCorporate;
        private bool quiet;                                         // Während Werte vorbelegt werden
        private bool poseListed;                                    // Steht das Gerät schon in der Datei?
        public string PathHash { get { return pathHash; } }
        public string PathCorporate { get { return pathCorporate; } }
        public int SavedCount;                                      // Geräte in der Datei nach dem Speichern
        public bool SavedHash;                                      // Welche Fassung wurde gespeichert
        public string SavedPath = "";
        public string SavedManufacturer = "";
        public string SavedModel = "";

        private bool HashMode { get { return kind.SelectedIndex == 0; } }

        public AutopilotDialog(DeviceFacts f, string hashPath, string corporatePath)
            : base(Title(Lang.T("Für Intune speichern")), 720)
        {
            facts = f;
            pathHash = hashPath ?? "";
            pathCorporate = corporatePath ?? "";

            // --- Art der Datei ---------------------------------------------
            // Vorgabe: mit vorhandenem Hardware-Hash die Autopilot-Liste, sonst
            // die Fassung ohne Administratorrechte.
            kind = Ui.NewSegments(12.5);
            kind.Items.Add("Autopilot (Hardware-Hash)");
            kind.Items.Add("Gerätevorbereitung (Hersteller, Modell, Seriennummer)");
            kind.Labels = new[] { Lang.T("Autopilot (Hardware-Hash)"),
                Lang.T("Gerätevorbereitung (Hersteller, Modell, Seriennummer)") };
            // Ohne Administratorrechte gibt es keinen Hardware-Hash.
            kind.Tips = new[] { f.Hash.Length > 0 ? "" : Lang.T("Den Hardware-Hash gibt Windows nur mit Administratorrechten heraus"),
                Lang.T("Braucht keine Administratorrechte") };
            kind.AccessibleName = Lang.T("Format");
            // The change handler is attached only afterwards, so the preselection does not run
            // KindChosen.
            quiet = true;
            // The hash list is the default only when a hash exists.
            kind.SelectedIndex = f.Hash.Length > 0 ? 0 : 1;
            quiet = false;
            kind.SelectedIndexChanged += delegate { KindChosen(); };
            Controls.Add(kind);

            // --- Festwerte des Geräts ---------------------------------------
            serial = new Field(this, Lang.T("Seriennummer"), false);
            hash = new Field(this, Lang.T("Hardware-Hash"), false);
            hash.Box.Font = Theme.GetFont(12, false, true);         // Der lange Festwert: ruhige Zahlschrift
            btnCopy = SideButton(Lang.T("Kopieren"), delegate            // Nur der Hash hat eine Kopiertaste
            {
                // This copies the full hash, while the field shows only f.HashShort. Clipboard
                // failures appear as an error message.
                try { System.Windows.Forms.Clipboard.SetText(facts.Hash); Say(SUCCESS, Lang.T("Hardware-Hash kopiert")); }
                catch (Exception ex) { Say(DANGER, ex.Message); }
            });

            // --- Was man selbst einträgt -------------------------------------
            lblTag = Ui.NewLabel(Lang.T("Gruppentag"), "muted", 13, false, false, false);
            Controls.Add(lblTag);
            txtTag = Input(Lang.T("optional"));
            lblUser = Ui.NewLabel(Lang.T("Benutzer"), "muted", 13, false, false, false);
            Controls.Add(lblUser);
            txtUser = Input(Lang.T("optional, Anmeldename (UPN) des zugewiesenen Benutzers"));
            manufacturer = new Field(this, Lang.T("Hersteller"), false);    // Bearbeitbare Werte
            manufacturer.Box.ReadOnly = false; manufacturer.Box.IsValue = false; manufacturer.Box.TabStop = true;
            model = new Field(this, Lang.T("Modell"), false);
            model.Box.ReadOnly = false; model.Box.IsValue = false; model.Box.TabStop = true;

            // --- Datei + Anhängen --------------------------------------------
            file = new Field(this, Lang.T("Datei"), false);
            file.Box.ReadOnly = false; file.Box.IsValue = false; file.Box.TabStop = true;
            file.Box.TextChanged += new EventHandler(delegate
            {
                // Skipped while Arrange fills in the path. A typed path is stored for the current
                // kind only, so each kind keeps its own file.
                if (quiet) return;
                if (HashMode) pathHash = file.Box.Text; else pathCorporate = file.Box.Text;
                RefreshFromInput();
            });
            btnBrowse = SideButton(Lang.T("Durchsuchen…"), new EventHandler(delegate { Browse(); }));
            append = new CheckLabel();
            append.Checked = true;                                      // Standard: anhängen
            append.Changed += new EventHandler(delegate { RefreshFromInput(); });
            Controls.Add(append);

            // --- So steht es in der Datei: alles schreibgeschützt ----------
            lblPreview = Ui.NewLabel(Lang.T("So steht es in der Datei:"), "muted", 12.5);
            Controls.Add(lblPreview);
            preview = Ui.NewField(true, true);
            preview.ReadOnly = true; preview.IsValue = true; preview.WordWrap = false; preview.TabStop = false;
            preview.Font = Theme.GetFont(12, false, true);          // Schaubild: ruhige Zahlschrift.
            Controls.Add(preview);

            // --- Hinweis zum Format -------------------------------------------
            lblNote = new Label();
            lblNote.AutoSize = false; lblNote.UseMnemonic = false; lblNote.BackColor = Color.Transparent;
            lblNote.Font = Theme.GetFont(12.5f, false, false);
            Ui.SetRole(lblNote, "muted");
            Controls.Add(lblNote);

            // --- Schaltflächen unten: die Fußzeile des Datenblatts -----------
            message = new Note();
            message.Banner = false;
            message.Strong = true;
            message.Announce = true;
            message.Font = Theme.GetFont(12f, false, false);
            double saveWidth = ButtonWidth(Lang.T("CSV speichern"), true);
            double cancelWidth = ButtonWidth(Lang.T("Abbrechen"), false);
            // The message gets the footer width minus margins, both buttons and gaps. For example,
            // W 720 with buttons 130 and 100 leaves 446.
            Ui.Place(message, 20, 21, W - 40 - saveWidth - cancelWidth - 24, 22);
            foot.Controls.Add(message);
            hint = new FootNote();
            hint.Font = message.Font;
            hint.Visible = false;
            // The hint uses the same slot, placed higher and taller than the message line.
            Ui.Place(hint, 20, 14, W - 40 - saveWidth - cancelWidth - 24, 36);
            foot.Controls.Add(hint);
            btnSave = FootButton(Lang.T("CSV speichern"), "primary", 0, saveWidth, delegate { Save(); });
            FootButton(Lang.T("Abbrechen"), "normal", saveWidth + 8, cancelWidth, delegate { Close(); });

            // --- Werte eintragen ----------------------------------------------
            serial.Set(f.Serial, false);
            hash.Set(f.HashShort, false);
            manufacturer.Box.Text = f.Manufacturer;
            model.Box.Text = f.Model;
            manufacturer.Box.TextChanged += new EventHandler(delegate { RefreshFromInput(); });
            model.Box.TextChanged += new EventHandler(delegate { RefreshFromInput(); });
            txtTag.TextChanged += new EventHandler(delegate { RefreshFromInput(); });
            txtUser.TextChanged += new EventHandler(delegate { RefreshFromInput(); });
            // Arrange must come first: it fills the file path that RefreshFromInput reads through FilePath.
            Arrange();          // Dateipfade laden und Dialoghöhe setzen
            RefreshFromInput();         // Zeilenanzahl, Schaubild, Schaltfläche: auch beim ersten Anzeigen
            ActiveControl = btnSave;    // „Speichern“ hat beim Öffnen den Fokus
        }

        /// <summary>Schaltfläche neben einem Feld.</summary>
        private UiButton SideButton(string text, EventHandler click)
        {
            UiButton b = Ui.NewButton(text, "normal", "");
            b.Font = Theme.GetFont(12.5f, false, false);
            b.Click += click;
            Controls.Add(b);
            return b;
        }

        private TextField Input(string placeholder)
        {
            TextField t = Ui.NewField(false, false);
            t.Font = Theme.GetFont(13, false, false);
            t.Placeholder = placeholder;
            Controls.Add(t);
            return t;
        }

        // --- Höhen/Plätze je Art: Autopilot mit Hash, Gruppentag und Benutzer,
        // die Gerätevorbereitung mit Hersteller und Modell.
        private void Arrange()
        {
            double w = W - 40, y = 20;
            bool h = HashMode;
            // A placeholder width is set, then the control is widened to its preferred width.
            Ui.Place(kind, 20, y, 10, 28); kind.Width = kind.PreferredWidth(); y += 42;

            // The width leaves room for a 116-wide side button plus an 8 gap, so all rows end at
            // the same edge.
            serial.Place(20, y, LB, w - 116 - 8); y += 34;
            hash.Visible = h; btnCopy.Visible = h; lblTag.Visible = h; txtTag.Visible = h; lblUser.Visible = h; txtUser.Visible = h;
            manufacturer.Visible = !h; model.Visible = !h;
            if (h) { hash.Place(20, y, LB, w - 116 - 8);
                Ui.Place(btnCopy, 20 + w - 116, y, 116, 28); y += 34;
                // The input starts at 150, which is 20 + LB.
                Ui.Place(lblTag, 20, y, LB - 6, 28); Ui.Place(txtTag, 150, y, w - LB - 116 - 8, 28); y += 34;
                Ui.Place(lblUser, 20, y, LB - 6, 28); Ui.Place(txtUser, 150, y, w - LB - 116 - 8, 28); y += 34; }
            else { manufacturer.Place(20, y, LB, w - 116 - 8); y += 34;
                model.Place(20, y, LB, w - 116 - 8); y += 34; }

            file.Place(20, y, LB, w - 116 - 8);
            Ui.Place(btnBrowse, 20 + w - 116, y, 116, 28); y += 34;
            Ui.Place(append, 150, y, w - LB, 26); y += 38;
            Ui.Place(lblPreview, 20, y, w, 20); y += 24;
            // The hash preview is taller than the corporate one.
            double previewHeight = h ? 74 : 56;
            Ui.Place(preview, 20, y, w, previewHeight); y += previewHeight + 10;

            lblNote.Text = h ? Lang.T("Für „Geräte › Registrierung › Windows Autopilot › Geräte › Importieren“. Text im ANSI-Format, Komma als Trennzeichen, keine Anführungszeichen, Kopfzeile genau wie von Microsoft vorgegeben; die Produkt-ID bleibt leer.")
                : Lang.T("Für Windows Autopilot-Gerätevorbereitung („Bezeichner von Unternehmensgeräten“): ohne Kopfzeile, je Zeile Hersteller, Modell, Seriennummer. Braucht keine Administratorrechte.");
            // The note is measured wrapped at the scaled width. Its pixel height is divided by
            // Theme.Scale to return to layout units. For example, 34 px at scale 1 gives height 36
            // and moves y by 52.
            Size sz = TextRenderer.MeasureText(lblNote.Text, lblNote.Font, new Size(Theme.S((float)w), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            Ui.Place(lblNote, 20, y, w, 10);
            lblNote.Height = sz.Height + Theme.S(2); y += lblNote.Height / Theme.Scale + 20 - 4;

            SetHeight(y);
            Theme.ApplyTo(this);
            // Quiet stops TextChanged from storing the path again and refreshing; callers refresh
            // after Arrange.
            quiet = true;
            file.Box.Text = h ? pathHash : pathCorporate;                // Gespeicherten Pfad dieser Art eintragen
            quiet = false;
        }

        /// <summary>Art gewählt: das Datenblatt wird für die gewählte Art mit
        /// der dort gültigen Datei neu aufgebaut.</summary>
        private void KindChosen()
        {
            if (quiet) return;
            if (HashMode && facts.Hash.Length == 0)         // Ohne Hash gibt es keine Liste mit Hardware-Hash
            {
                // The selection is set back quietly, so this handler is not re-entered.
                quiet = true; kind.SelectedIndex = 1; quiet = false;
                Say(WARNING, Lang.T("Den Hardware-Hash gibt Windows nur mit Administratorrechten heraus"));
                return;
            }
            Say(NONE, "");                // Eine Meldung der anderen Art gilt hier nicht
            Arrange();
            RefreshFromInput();
        }

        /// <summary>
        /// The path is trimmed; an empty result disables saving.
        /// </summary>
        private string FilePath { get { return (file.Box.Text ?? "").Trim(); } }

        /// <summary>Zeigt eine Meldung unten links; eine Erfolgsmeldung verdrängt
        /// einen stehenden Hinweis nicht.</summary>
        private void Say(int kind, string text)
        {
            // A success message does not replace the line while a hint is set. ShowHint then
            // decides which line is visible.
            if (kind != SUCCESS || hint.Text.Length <= 0)
                message.ShowState(kind, text);
            ShowHint();
        }

        /// <summary>Hinweiszeile und Meldungszeile sind nie zugleich zu sehen:
        /// der Hinweis steht nur, solange keine Meldung da ist.</summary>
        private void ShowHint()
        {
            // Unless there is hint text and the message is empty, the message line is the one
            // shown, even when it is empty.
            bool show = hint.Text.Length > 0 && string.IsNullOrEmpty(message.Text);
            hint.Visible = show;
            message.Visible = !show;
        }

        /// <summary>Das Gerät als schon in der Datei stehend behandeln.</summary>
        public void PoseListedForImage()
        {
            // This only takes effect with facts.Sample set, because in every other case Contains
            // overwrites listed in RefreshFromInput.
            poseListed = true;
            RefreshFromInput();
        }

        /// <summary>Alles, was vom eingetragenen Text abhängt: Anzahl in der Datei,
        /// Schaubild, Prüfung, Feldrahmen und die Schaltfläche.</summary>
        private void RefreshFromInput()
        {
            if (quiet) return;
            bool h = HashMode; bool listed = poseListed;
            // With facts.Sample set the file is not read: the count is fixed at 3 and listed keeps
            // the poseListed value. Otherwise Contains sets listed itself. A negative count means
            // the file is not in the expected format.
            int n = facts.Sample ? 3 : Autopilot.Contains(FilePath, h, facts.Serial, manufacturer.Box.Text, model.Box.Text, out listed);
            // The limit is 500 for the hash list and 5000 for the corporate list. A dot group
            // separator becomes a space, so "5.000" reads "5 000".
            string max = (h ? Autopilot.MaxHash : Autopilot.MaxCorporate).ToString("#,0", Lang.Numbers).Replace('.', ' ');
            if (n > 0) append.Text = Lang.T("An die vorhandene Datei anhängen (enthält {0}, höchstens {1} je Datei)", n == 1 ? Lang.T("1 Gerät") : Lang.T("{0} Geräte", n), max);
            else if (n < 0) append.Text = Lang.T("An die vorhandene Datei anhängen (die Datei hat nicht das erwartete Format)");
            else append.Text = Lang.T("An die vorhandene Datei anhängen (höchstens {0} Geräte je Datei)", max);

            // A malformed file (negative n) is passed as zero devices.
            preview.Text = Autopilot.Preview(h, facts, manufacturer.Box.Text, model.Box.Text,
                txtTag.Text, txtUser.Text, append.Checked, Math.Max(0, n), listed);

            // Prüfung, die Speichern verbietet.
            string msg;
            // Checks run in order and the first failing one wins: tag or manufacturer, then user
            // or model, then serial.
            if (h) msg = Autopilot.CheckValue(Lang.T("Der Gruppentag"), txtTag.Text);
            else msg = Autopilot.CheckValue(Lang.T("Der Hersteller"), manufacturer.Box.Text);
            if (msg.Length == 0) msg = h ? Autopilot.CheckValue(Lang.T("Der Benutzer"), txtUser.Text)
                                         : Autopilot.CheckValue(Lang.T("Das Modell"), model.Box.Text);
            if (msg.Length == 0) msg = Autopilot.CheckValue(Lang.T("Die Seriennummer"), facts.Serial);

            // Eine Platzhalter-Seriennummer sperrt das Speichern bei der
            // Gerätevorbereitung oder wenn sie leer ist; sonst nur ein Hinweis.
            string corporateWarn = Autopilot.CorporateSerialError(facts.Serial);
            string info = "";
            // A placeholder serial blocks saving for the corporate list, and in hash mode only
            // when the serial is empty or whitespace. A non-empty placeholder in hash mode only
            // raises the info warning.
            bool serialBlocks = corporateWarn.Length > 0 && (!h || facts.Serial.Trim().Length == 0);
            if (msg.Length == 0 && serialBlocks) msg = corporateWarn;
            else if (msg.Length == 0 && corporateWarn.Length > 0)
                info = Lang.T("Seriennummer ist ein Platzhalter – ersetzt keine vorhandene Zeile.");
            // Feldrahmen: Fehler rot, Platzhalter-Seriennummer als Warnung.
            txtTag.Status = h && Autopilot.CheckValue("", txtTag.Text).Length > 0 ? DANGER : NONE;
            txtUser.Status = h && Autopilot.CheckValue("", txtUser.Text).Length > 0 ? DANGER : NONE;
            manufacturer.Box.Status = !h && Autopilot.CheckValue("", manufacturer.Box.Text).Length > 0 ? DANGER : NONE;
            model.Box.Status = !h && Autopilot.CheckValue("", model.Box.Text).Length > 0 ? DANGER : NONE;
            serial.Box.Status = serialBlocks || Autopilot.CheckValue("", facts.Serial).Length > 0 ? DANGER
                : corporateWarn.Length > 0 ? WARNING : NONE;

            // Rückmeldung unten links.
            string soft = "";
            // The replace hint appears only when nothing more important is shown, appending is on
            // and the file already holds devices.
            if (msg.Length == 0 && info.Length == 0 && append.Checked && n > 0)
            {
                if (listed) soft = h ? Lang.T("Dieses Gerät steht schon in der Datei – seine Zeile wird ersetzt, samt Gruppentag und Benutzer.")
                    : Lang.T("Dieses Gerät steht schon in der Datei – seine Zeile wird ersetzt.");
            }
            if (hint.Text != soft) hint.Text = soft;

            // Errors are always shown. The placeholder warning is shown again only if it differs.
            // Otherwise a stale error is cleared, and so is a success or warning whenever a soft
            // hint exists, because ShowHint shows the hint only while the message is empty.
            if (msg.Length > 0) message.ShowState(DANGER, msg);
            else if (info.Length > 0) { if (message.Kind != WARNING || message.Text != info) message.ShowState(WARNING, info); }
            else if (message.Kind == DANGER || ((message.Kind == SUCCESS || message.Kind == WARNING) && soft.Length > 0))
                message.ShowState(NONE, "");
            ShowHint();

            // Saving needs no blocking message and a non-empty path. When appending, the file must
            // also have the expected format (n >= 0). Replacing a file is allowed whatever its
            // format.
            btnSave.Enabled = msg.Length == 0 && FilePath.Length > 0 && (!append.Checked || n >= 0);
        }

        /// <summary>Datei wählen; ob sie überschrieben wird, entscheidet Save().</summary>
        private void Browse()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = Lang.T("Für Intune speichern");
                dlg.Filter = Lang.T("CSV-Datei") + " (*.csv)|*.csv";
                dlg.OverwritePrompt = false;    // Entscheidung liegt in Save()
                dlg.RestoreDirectory = true;
                // An empty or invalid path can throw here. The dialog then opens without a preset.
                try { dlg.InitialDirectory = Path.GetDirectoryName(FilePath); dlg.FileName = Path.GetFileName(FilePath); }
                catch { }
                if (dlg.ShowDialog(this) == DialogResult.OK) file.Box.Text = dlg.FileName;
            }
        }

        /// <summary>Speichert die Datei; ohne „Anhängen“ wird vor dem Ersetzen
        /// einer vorhandenen Datei gefragt.</summary>
        private void Save()
        {
            try
            {
                string path = FilePath;
                bool h = HashMode;
                // The question is asked only when an existing file would be replaced; appending
                // keeps it.
                if (!append.Checked && File.Exists(path))
                {
                    using (QuestionDialog q = new QuestionDialog(Lang.T("Für Intune speichern"),
                        Lang.T("Die Datei gibt es schon."),
                        Lang.T("Ohne „An die vorhandene Datei anhängen“ wird sie durch eine neue Datei mit nur diesem Gerät ersetzt.") + "\n" + path,
                        new[] { Lang.T("Abbrechen"), Lang.T("Ersetzen") }))
                    { q.ShowDialog(this); if (q.Choice != 1) return; }
                }
                int count = h ? Autopilot.SaveHash(path, facts.Serial, facts.Hash, txtTag.Text, txtUser.Text, append.Checked)
                              : Autopilot.SaveCorporate(path, manufacturer.Box.Text, model.Box.Text, facts.Serial, append.Checked);
                // The full path is stored only after a successful save, for the kind that was
                // saved. The caller reads the Saved fields.
                string full = Path.GetFullPath(path);
                if (h) pathHash = full; else pathCorporate = full;
                SavedCount = count; SavedHash = h; SavedManufacturer = manufacturer.Box.Text.Trim();
                SavedModel = model.Box.Text.Trim(); SavedPath = full;
                Close();
            }
            catch (Exception ex) { Say(DANGER, ex.Message); }     // Nicht gespeichert: Dialog bleibt zum Berichtigen offen
        }
    }
}
