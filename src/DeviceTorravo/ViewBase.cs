using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    /// <summary>
    /// The surface every view sets itself out on: drawn by
    /// ZenlaLia -- cards with a kind colour, text and buttons of the family,
    /// and a foot with the status line and the main action. Anything that could cut off a text is
    /// on Location-stated labels that measure their line themselves.
    /// </summary>
    abstract class ViewBase : Panel
    {
        /// <summary>The base numbers of the layout.</summary>
        public const double R = 24, IN = 16, KA = 12, KT = 38, ROW = 30, FH = 28, PU = 12, LB = 104, SP = 10, BP = 10, LineStep = 22;

        protected readonly MainWindow Win;
        protected Card foot;                   // Status card + copyright line + main and more button
        protected Card statusCard;             // the status line lies on its rounded card itself
        protected StatusBox statusBox;         // the rounded container the status line sits in
        protected Note statusMain;             // the head of the status line: marker + verdict/result
        protected Label statusDetail;          // the rest of the status line: day and time, outcome
        protected Label copyright;
        private Label statusDetail2;           // the carried rest of the status line, a second line
        private bool twoLines;
        protected ProgressLine progress;
        protected UiButton btnMain, btnMore;
        protected ContextMenuStrip moreMenu;
        private long flashUntil;
        private int flashKind;
        private string flash = "";
        private Outcome outcome;               // what the status line reports until it reports something else
        private bool resultLine;
        private bool applying;
        private bool retryWanted;
        private bool announce;
        private bool revealOn, retryOn;

        private sealed class Outcome
        {
            public int Kind;
            public int Keep;
            public bool Retry;
            public DateTime When;
            public string Main = "", Path = "", Path2 = "", Reveal = "";
            public List<string> Parts = new List<string>();
        }
        /// <summary>A button of the result line: opens the folder being shown.</summary>
        protected UiButton btnReveal;
        /// <summary>A button of the result line: shows another folder.</summary>
        protected UiButton btnRetry;

        protected abstract void Arrange();
        public abstract void UpdateStatus();

        /// <summary>The extra line of the status card shows when the wording is carried.</summary>
        public double StatusHeight { get { return 48 + (twoLines ? LineStep : 0); } }
        public static double BandHeight { get { return 48; } }
        public double FootHeight { get { return StatusHeight + 12 + BandHeight; } }

        protected double W, H;
        protected bool built;

        // Buttons belonging to the status text itself -- the result button inside the status card at its right edge
        protected readonly List<UiButton> statusButtons = new List<UiButton>();
        private readonly List<UiButton> yielding = new List<UiButton>(); // make way, when the result needs the width
        protected readonly List<ContextMenuStrip> menus = new List<ContextMenuStrip>();

        protected ViewBase(MainWindow win)
        {
            Win = win;
            Dock = DockStyle.Fill;
            BackColor = Theme.Surface;
            // Double buffering together with painting everything in WM_PAINT keeps the frequent
            // status re-layouts from flickering.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }

        /// <summary>A card in the family design, title placed in its place.</summary>
        protected Card NewCard(Control parent, string title)
        {
            Card c = new Card { TitleTop = 9, Title = title };
            parent.Controls.Add(c);
            return c;
        }

        protected Label NewLabel(Control parent, string text, string role, double px, bool bold)
        {
            Label l = Ui.NewLabel(text, role, px, bold);
            parent.Controls.Add(l);
            return l;
        }

        protected UiButton NewButton(Control parent, string text, string kind, string sign, EventHandler click)
        {
            UiButton b = Ui.NewButton(text, kind, sign);
            // Only the primary kind gets the bold font.
            b.Font = Theme.GetFont(13, kind == "primary");
            if (click != null) b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>Width of a control's text as it is laid out, in layout units.</summary>
		protected static double TextWidth(Control c)
        {
            // The pixel width is divided by Theme.Scale so it can be compared with the layout
            // numbers.
            return Theme.MeasureWidth(c.Text ?? "", c.Font) / Theme.Scale;
        }
        /// <summary>
        /// Right limit for one situation: the limit steps back to the start of every span that
        /// reaches over it, until no span covers it any more.
        /// </summary>
        protected static double CleanEdge(double available, List<double[]> spans)
        {
            // The loop runs again after every step back, because the new limit can land inside a
            // span it had already passed. Example: available 100 with spans [80,120] and [60,90]
            // first steps back to 80, which lies inside [60,90], so the result is 60. A span that
            // only touches the limit within half a unit does not count as covering it. The result
            // is never below 0.
            double r = available;
            bool moved = true;
            while (moved)
            {
                moved = false;
                foreach (double[] s in spans)
                    if (s[0] < r - 0.5 && s[1] > r + 0.5) { r = s[0]; moved = true; }
            }
            return Math.Max(0, r);
        }
        protected static void AddSpan(List<double[]> spans, double top, double height)
        {
            // A span is stored as [top, bottom].
            spans.Add(new double[] { top, top + height });
        }

        protected void BuildFoot(string mainText, bool withMore)
        {
            foot = new Card { Kind = 1, TopLine = false };
            Controls.Add(foot);
            foot.BringToFront();

            statusCard = NewCard(foot, Lang.T("Status"));
            statusCard.TitleTop = 12;
            // the rounded container of the status line
            statusBox = new StatusBox();
            statusCard.Controls.Add(statusBox);
            // head of the status line: marker and verdict
            statusMain = new Note();
            statusMain.Banner = false;
            statusMain.Strong = true;
            statusMain.DotSize = 16;
            statusMain.Announce = true;
            statusMain.Font = Theme.GetFont(13.5f, true);
            statusBox.Controls.Add(statusMain);
            // procedure level, in flow with the text
            progress = new ProgressLine();
            progress.Visible = false;
            progress.Percent = 0;
            statusBox.Controls.Add(progress);
            statusDetail = NewLabel(statusBox, "", "muted", 13, false);
            // carried part of the status line: a label of its own, filled by the layout
            statusDetail2 = NewLabel(statusBox, "", "muted", 13, false);
            statusDetail2.Visible = false;
            copyright = NewLabel(foot, MainWindow.CopyrightText(), "faint", 12, false);

            btnMain = NewButton(foot, mainText, "primary", "", null);
            btnMain.Font = Theme.GetFont(13.5f, true);

            if (withMore)
            {
                moreMenu = NewMenu();
                btnMore = NewButton(foot, Lang.T("Mehr"), "normal", "chevron",
                    delegate { ShowMenu(moreMenu, btnMore, true); });
            }
        }

        // === status line ===

        /// <summary>A button belonging to the status text itself (reveal, retry), laid at its right edge inside the status card.</summary>
        protected UiButton AddStatusButton(string text, EventHandler click)
        {
            UiButton b = NewButton(statusCard, text, "normal", "", click);
            b.Visible = false;
            statusButtons.Add(b);
            return b;
        }
        /// <summary>
        /// Declares a button the result is given width from: when the result does not fit,
        /// the button is hidden to make room.
        /// </summary>
        protected void GivesWayToResult(UiButton k)
        {
            // A button is listed only once. This class only hides yielding buttons and never shows
            // them again.
            if (!yielding.Contains(k)) yielding.Add(k);
        }

        /// <summary>Places the foot: status card and its status line, copyright line, main and more button.</summary>
        protected void ArrangeFoot()
        {
            // The status card spans the width minus R on both sides. The status box starts at a
            // fixed 120 and is IN + LB (120) narrower than rightEdge, so it ends at rightEdge.
            // Example: W 800 gives width 752 and, without status buttons, rightEdge 736 and a box
            // width of 616.
            double width = W - 48;
            Ui.Place(foot, 0, H - FootHeight, W, FootHeight);
            Ui.Place(statusCard, R, 0, width, StatusHeight);
            // buttons belonging to the status text, right to left from the edge
            double rightEdge = width - IN;
            // The buttons are laid right to left, so the last one added sits at the right edge,
            // with 8 units between neighbours.
            for (int i = statusButtons.Count - 1; i >= 0; i--)
            {
                UiButton k = statusButtons[i];
                if (!k.Visible) continue;
                double w = TextWidth(k) + ROW;
                Ui.Place(k, rightEdge - w, 10, w, FH);
                rightEdge -= w + 8;
            }
            // the status box is its own bounded container; with a second line the two lines share it
            Ui.Place(statusBox, 120, 10, Math.Max(60, rightEdge - IN - LB), FH + (twoLines ? LineStep : 0));
            double bandTop = StatusHeight + 12 + BP;
            double mainWidth = Math.Max(170, TextWidth(btnMain) + 48);
            double mainLeft = W - R - mainWidth;
            Ui.Place(btnMain, mainLeft, bandTop, mainWidth, FH);
            if (btnMore != null)
            {
                double w = TextWidth(btnMore) + 50;
                mainLeft -= 8 + w;
                Ui.Place(btnMore, mainLeft, bandTop, w, FH);
            }
            // copyright left of the buttons, under their line
            Ui.Place(copyright, R, (bandTop + FH + 2 - IN), Math.Max(50, mainLeft - R - 12), IN);

            // ArrangeStatus needs the final statusBox width, so it comes last.
            ArrangeStatus();
        }

        private void ArrangeStatus()
        {
            if (statusMain == null) return;
            // Inside the status box, bounds are set in device pixels through Theme.S, not in
            // layout units through Ui.Place.
            int x = Theme.S(8);
            bool hasHead = !string.IsNullOrEmpty(statusMain.Text);
            // The head gets 30 extra pixels (before scaling) when it shows a marker, and 6 without
            // one.
            int headWidth = hasHead ? Theme.MeasureWidth(statusMain.Text, statusMain.Font) + Theme.S(statusMain.Kind != 0 ? 30 : 6) : 0;
            statusMain.SetBounds(x, 1, headWidth, Theme.S(28) - 2);
            if (hasHead) x = statusMain.Right + Theme.S(10);
            if (progress.Visible)
            {
                progress.SetBounds(x, (Theme.S(28) - Theme.S(6)) / 2, Theme.S(220), Theme.S(6));
                x = progress.Right + Theme.S(12);
            }
            // The detail takes the rest of the box up to an 8-pixel right margin, but never less
            // than 20.
            statusDetail.SetBounds(x, 1, Math.Max(Theme.S(20), statusBox.Width - Theme.S(8) - x), Theme.S(28) - 2);
            if (twoLines)
                statusDetail2.SetBounds(Line2Left, Theme.S(22), Line2Room, Theme.S(24));
        }
        /// <summary>Where the second line of the status line begins: under the first label's text, if a marker is in front of it.</summary>
        private int Line2Left
        {
            // The second line is indented by the marker's size plus 7, so it starts under the
            // head's text and not under the marker.
            get { return statusMain.Left + (statusMain.Kind != 0 ? (int)Theme.F(statusMain.DotSize) + Theme.S(7) : 0); }
        }
        private int Line2Room
        {
            get { return Math.Max(Theme.S(20), statusBox.Width - Theme.S(8) - Line2Left); }
        }

        /// <summary>Whether a flash message is still showing.</summary>
        private bool Flashing { get { return flash.Length > 0 && Win.Clock.ElapsedMilliseconds < flashUntil; } }

        public virtual void ShowStateForImage(string state)
        {
        }

        public virtual ContextMenuStrip OpenMenuForImage(string name)
        {
            // Only the "mehr" name opens a menu, and only in a view built with the more button.
            if (name != "mehr" || moreMenu == null) return null;
            ShowMenu(moreMenu, btnMore, true);
            return moreMenu;
        }

        /// <summary>
        /// Status line: status marker + verdict in bold, behind it the detail, and below if needed a second line.
        /// Kind 0 none, 1 idle 2 ok 3 warning 4 error.
        /// </summary>
        protected void SetStatus(int kind, string main, string detail, string role, int progressValue)
        {
            if (statusMain == null) return;
            bool flashing = Flashing;
            if (flashing)
            {
                detail = flash;
                role = flashKind == 4 ? "error" : flashKind == 3 ? "warn" : "muted";
            }
            bool changed = false;
            // The verdict is bold for every kind except 4, the error kind.
            if (statusMain.Strong != (kind != 4)) { statusMain.Strong = kind != 4; statusMain.Invalidate(); }
            string tip = resultLine && !flashing ? resultText : detail;
            if (statusMain.AccessibleDescription != tip) statusMain.AccessibleDescription = tip;
            // Only during ApplyOutcome, and only once after a new outcome, does the head go
            // through ShowState rather than plain property sets.
            if (announce && applying)
            {
                // the first statement of an apply-back goes to the screen readers
                announce = false;
                if (statusMain.Kind != kind || statusMain.Text != main) changed = true;
                statusMain.ShowState(kind, main);
            }
            else
            {
                if (statusMain.Kind != kind) { statusMain.Kind = kind; changed = true; }
                if (statusMain.Text != main) { statusMain.Text = main; changed = true; }
            }
            // the level: a value only while progress is mapped
            bool has = progressValue >= 0;
            if (progress.Visible != has) { progress.Visible = has; changed = true; }
            if (has) progress.Percent = progressValue;
            if (statusDetail.Tag as string != role) Ui.SetRole(statusDetail, role);
            if (statusDetail.Text != detail) statusDetail.Text = detail;
            // a result line keeps its full text as the label's tip
            LineLabel ll = statusDetail as LineLabel;
            string tipText = resultLine && !flashing ? resultText : "";
            if (ll != null && ll.Tip != tipText) ll.Tip = tipText;
            // the result row's two buttons show only with a result; appearing or leaving changes the width, so re-places
            if (btnReveal != null)
            {
                // The reveal button is visible only while a recorded outcome with a reveal path is
                // being applied. Any other status update hides it again.
                bool want = applying && RevealPath.Length > 0;
                if (want != revealOn)
                {
                    revealOn = want;
                    btnReveal.Visible = want;
                    // A button appearing or leaving changes the width left for the status box, so
                    // the foot is placed again at once.
                    if (built && W > 0) ArrangeFoot();
                }
            }
            if (btnRetry != null)
            {
                bool want = resultLine && retryWanted;
                if (want != retryOn)
                {
                    retryOn = want;
                    btnRetry.Visible = want;
                    if (built && W > 0) ArrangeFoot();
                }
            }
            if (changed) ArrangeStatus();
            // Any status that is not a result drops the second line.
            if (!resultLine) { SetLines(false, "", ""); return; }
            // A flash is shown only on one line -- an old carried second line is emptied
            if (flashing && twoLines && statusDetail2.Text.Length > 0) statusDetail2.Text = "";
        }

        private void SetLines(bool two, string text, string role)
        {
            // With two lines the text and role are refreshed on every call. Without them there is
            // nothing to undo unless two lines are currently shown.
            if (two)
            {
                if (statusDetail2.Tag as string != role) Ui.SetRole(statusDetail2, role);
                if (statusDetail2.Text != text) statusDetail2.Text = text;
                LineLabel ll = statusDetail2 as LineLabel;
                if (ll != null && ll.Tip != resultText) ll.Tip = resultText;
            }
            else if (!twoLines) return;
            if (twoLines == two) return;
            twoLines = two;
            statusDetail2.Visible = two;
            if (!two)
            {
                statusDetail2.Text = "";
                LineLabel ll2 = statusDetail2 as LineLabel;
                if (ll2 != null) ll2.Tip = "";
            }
            // Switching between one and two lines changes StatusHeight and FootHeight, so the
            // whole view is placed again, not only the foot.
            if (built && W > 0) { SuspendLayout(); Arrange(); ResumeLayout(); }
        }

        /// <summary>
        /// Hides the buttons that give way to a result.
        /// True only with a change -- then the foot is laid out anew.
        /// </summary>
        private bool MakeRoomForResult()
        {
            bool changed = false;
            foreach (UiButton b in yielding)
                if (b.Visible) { b.Visible = false; changed = true; }
            if (changed) ArrangeFoot();
            return changed;
        }

        /// <summary>Whether the label shows the text as one line within its own placed width.</summary>
        private bool FitsDetail(string text)
        {
            return Theme.MeasureWidth(text ?? "", statusDetail.Font) <= statusDetail.Width;
        }

        /// <summary>How many of the result's parts belong on the first line.</summary>
        private int FirstLineParts(List<string> p)
        {
            // The first part always goes on the first line. Following parts join it while the
            // joined text, with " · " between parts, still fits.
            int n = 1;
            while (n < p.Count)
            {
                List<string> head = p.GetRange(0, n + 1);
                if (!FitsDetail(string.Join(" · ", head.ToArray()))) break;
                n++;
            }
            return n;
        }

        /// <summary>Whether a result laid out like this reads on one line, or on two.</summary>
        private bool FitsLines(List<string> p, bool two)
        {
            if (p.Count == 0) return true;
            if (!two) return FitsDetail(string.Join(" · ", p.ToArray()));
            // FirstLineParts returns at least 1 even when the first part alone is too wide, so
            // that case is checked separately.
            int head = FirstLineParts(p);
            if (!FitsDetail(p[0])) return false;
            int room = Line2Room;
            // The second line starts further right than the detail label, under the head text, so
            // it is measured against Line2Room and not against the label's width.
            return Theme.MeasureWidth(string.Join(" · ", p.GetRange(head, p.Count - head).ToArray()), statusDetail.Font) <= room;
        }

        /// <summary>
        /// The forms of both paths the result can carry: as given first, then their shorter steps,
        /// the longer of the two shortened first.
        /// </summary>
        internal static List<string[]> PathForms(string path, string path2)
        {
            List<string> a = new List<string>();
            List<string> b = new List<string>();
            a.Add(path ?? "");
            if (!string.IsNullOrEmpty(path)) a.AddRange(Fmt.PathSteps(path));
            b.Add(path2 ?? "");
            if (!string.IsNullOrEmpty(path2)) b.AddRange(Fmt.PathSteps(path2));
            List<string[]> forms = new List<string[]>();
            // Each further form shortens one path by one step. Whichever current form is longer is
            // shortened first, and once one list is used up only the other one moves. The forms
            // number 1 + (a.Count-1) + (b.Count-1). An empty path stays "" in every form.
            int i = 0, j = 0;
            forms.Add(new[] { a[0], b[0] });
            while (i < a.Count - 1 || j < b.Count - 1)
            {
                // When the two current forms are the same length, the first path is shortened
                // first.
                if (j >= b.Count - 1 || (i < a.Count - 1 && a[i].Length >= b[j].Length)) i++;
                else j++;
                forms.Add(new[] { a[i], b[j] });
            }
            return forms;
        }

        /// <summary>The parts of the result with the paths swapped for another form of the same place.</summary>
        private static List<string> WithForm(List<string> parts, string path, string path2, string[] form)
        {
            List<string> lines = new List<string>(parts);
            for (int i = 0; i < lines.Count; i++)
            {
                if (!string.IsNullOrEmpty(path) && form[0] != path) lines[i] = lines[i].Replace(path, form[0]);
                if (!string.IsNullOrEmpty(path2) && form[1] != path2) lines[i] = lines[i].Replace(path2, form[1]);
            }
            return lines;
        }

        /// <summary>
        /// The result in the first path form whose protected parts fit, with as many further parts as still fit.
        /// Null when no form fits.
        /// </summary>
        private List<string> FitResult(List<string> parts, int keep, string path, string path2, bool two)
        {
            foreach (string[] form in PathForms(path, path2))
            {
                List<string> lines = WithForm(parts, path, path2, form);
                // keep is clamped to 0..Count. With keep 0 the empty head always fits, so the
                // first form is taken and FitResult never returns null.
                int n = Math.Min(Math.Max(keep, 0), lines.Count);
                if (FitsLines(lines.GetRange(0, n), two))
                    while (n < lines.Count && FitsLines(lines.GetRange(0, n + 1), two)) n++;
                else
                    continue; // even the protected head does not fit with this form
                return lines.GetRange(0, n);
            }
            return null;
        }

        /// <summary>The full wording of the current result, used as the tip of the status labels.</summary>
        private string resultText = "";

        protected void SetStatusChoice(int kind, string main, List<string> wordings, string role)
        {
            for (int i = 0; i < wordings.Count; i++)
            {
                SetStatus(kind, main, wordings[i], role, -1);
                if (!built || W <= 0) return; // nothing placed yet
                // Placement widths depend on the status just set, so the foot is placed once
                // before the first measurement.
                if (i == 0) ArrangeFoot();    // first application only: the width reference is now known
                // Wordings are tried in the given order. If none fits, the last one stays shown.
                // An empty list changes nothing.
                if (FitsDetail(wordings[i])) break;
            }
        }

        protected void SetStatusParts(int kind, string main, List<string> parts, int keep, string role)
        {
            List<string> p = new List<string>(parts);
            SetStatus(kind, main, string.Join(" · ", p.ToArray()), role, -1);
            if (!built || W <= 0) return;
            ArrangeFoot(); // width reference first, then the drop
            // Trailing parts are dropped until the text fits. Never fewer than keep parts remain,
            // and keep at or above the count drops nothing.
            while (p.Count > keep && Theme.MeasureWidth(statusDetail.Text ?? "", statusDetail.Font) > statusDetail.Width)
            {
                p.RemoveAt(p.Count - 1);
                SetStatus(kind, main, string.Join(" · ", p.ToArray()), role, -1);
            }
        }

        /// <summary>
        /// The result line of a finished run. Wording that fits goes on one line, shorter path forms first;
        /// otherwise the result is carried onto the status card's second line, and if that does not fit either,
        /// it breaks inside the protected parts. keep is how many leading parts, at least, are shown.
        /// </summary>
        protected void SetStatusResult(int kind, string main, List<string> parts, int keep, string path, string role)
        {
            SetStatusResult(kind, main, parts, keep, path, role, false);
        }
        protected void SetStatusResult(int kind, string main, List<string> parts, int keep, string path, string role, bool retry)
        {
            SetStatusResult(kind, main, parts, keep, path, role, retry, "");
        }
        protected void SetStatusResult(int kind, string main, List<string> parts, int keep, string path, string role, bool retry, string path2)
        {
            resultText = string.Join(" · ", parts.ToArray());
            resultLine = true;
            retryWanted = retry;
            try
            {
                SetStatus(kind, main, resultText, role, -1);
                // During a flash the detail already shows the flash text, and the fitting is left
                // until the next refresh after the flash ends.
                if (!built || W <= 0 || Flashing) return;
                ArrangeFoot(); // width reference first
                List<string> body = FitResult(parts, keep, path, path2, false);
                // The search is repeated only if some yielding button was actually hidden. Hiding
                // one widens the status box through ArrangeFoot.
                if (body == null && MakeRoomForResult()) body = FitResult(parts, keep, path, path2, false);
                if (body != null)
                {
                    // A second line left over from an earlier result is removed before the
                    // one-line text is set.
                    SetLines(false, "", "");
                    SetStatus(kind, main, string.Join(" · ", body.ToArray()), role, -1);
                    return;
                }
                // one line is not enough: carry the rest onto the second line
                List<string> two = FitResult(parts, keep, path, path2, true);
                string head, tail;
                if (two != null)
                {
                    int n = FirstLineParts(two);
                    head = string.Join(" · ", two.GetRange(0, n).ToArray());
                    tail = string.Join(" · ", two.GetRange(n, two.Count - n).ToArray());
                }
                else
                    BreakResult(parts.GetRange(0, Math.Min(Math.Max(keep, 1), parts.Count)), path, path2, out head, out tail);
                // SetLines comes before SetStatus. A change to two lines changes the card height
                // and the whole layout, and the head is then set against the new placement.
                SetLines(true, tail, role);
                SetStatus(kind, main, head, role, -1);
            }
            finally
            {
                resultLine = false;
                retryWanted = false;
            }
        }

        /// <summary>
        /// The protected parts split over two lines, trying each path form until the second line fits.
        /// If none fits, the first form that keeps the path on the first line is taken.
        /// </summary>
        private void BreakResult(List<string> protectedParts, string path, string path2, out string first, out string second)
        {
            string fallbackFirst = null, fallbackSecond = null;
            first = "";
            second = "";
            foreach (string[] form in PathForms(path, path2))
            {
                List<string> all = WithForm(protectedParts, path, path2, form);
                BreakLine(string.Join(" · ", all.ToArray()), form, out first, out second);
                if (Theme.MeasureWidth(second, statusDetail.Font) <= Line2Room) return;
                // The fallback is the first form whose split keeps the whole first path on the
                // first line, or has no first path. If there is no such form, the split of the
                // last form tried remains.
                if (fallbackFirst == null && (form[0].Length == 0 || first.Contains(form[0])))
                {
                    fallbackFirst = first;
                    fallbackSecond = second;
                }
            }
            if (fallbackFirst != null) { first = fallbackFirst; second = fallbackSecond; }
        }

        /// <summary>
        /// Breaks `text` over two lines at the last blank whose head still fits the first line,
        /// never inside one of the `wholes`. If no blank fits, the text stays on one line.
        /// </summary>
        private void BreakLine(string text, string[] wholes, out string first, out string second)
        {
            first = text;
            second = "";
            if (FitsDetail(text)) return;
            // Each atom is the text range of a path form. A blank inside a path is never a cut
            // point, so a path with spaces stays whole.
            List<int[]> atoms = new List<int[]>();
            foreach (string w in wholes)
            {
                int at = string.IsNullOrEmpty(w) ? -1 : text.IndexOf(w, StringComparison.Ordinal);
                if (at >= 0) atoms.Add(new[] { at, at + w.Length });
            }
            int best = -1;
            for (int cut = text.IndexOf(' '); cut > 0; cut = text.IndexOf(' ', cut + 1))
            {
                bool occupied = false;
                foreach (int[] a in atoms)
                    if (cut > a[0] && cut < a[1]) { occupied = true; break; }
                if (occupied) continue;
                // Heads only get longer as the cut moves right, so once one is too wide no later
                // cut can fit.
                if (!FitsDetail(text.Substring(0, cut))) break; // head too long already, no further split fits the line
                best = cut;
            }
            // best stays -1 when no allowed blank gives a fitting head. The text then stays on one
            // line even though it is too wide.
            if (best <= 0) return;
            first = text.Substring(0, best).TrimEnd();
            second = text.Substring(best + 1).TrimStart();
            // A separator left at the end of one half, without its part behind, belongs to the other half
            if (first.EndsWith(" ·", StringComparison.Ordinal)) first = first.Substring(0, first.Length - 2);
            if (second.StartsWith("· ", StringComparison.Ordinal)) second = second.Substring(2);
        }

        protected void ShowOutcome(int kind, string main, List<string> parts, int keep, string path)
        {
            // The reveal button points at the result's destination -- but not after a failure
            ShowOutcome(kind, main, parts, keep, path, kind == 4 ? "" : path, false);
        }

        protected void ShowOutcome(int kind, string main, List<string> parts, int keep, string path, string reveal, bool retry)
        {
            ShowOutcome(kind, main, parts, keep, path, reveal, retry, "");
        }

        /// <summary>
        /// Records the outcome of a run with its time and refreshes the status line.
        /// </summary>
        protected void ShowOutcome(int kind, string main, List<string> parts, int keep, string path, string reveal, bool retry, string path2)
        {
            outcome = new Outcome
            {
                Kind = kind, Keep = keep,
                Main = main ?? "", Path = path ?? "", Path2 = path2 ?? "", Reveal = reveal ?? "",
                Retry = retry, When = DateTime.Now
            };
            if (parts != null) outcome.Parts.AddRange(parts);
            flash = "";
            // Only the refresh made here announces. The flag is cleared again right after, whether
            // or not SetStatus used it.
            announce = true;            // a new outcome is announced to the screen readers
            UpdateStatus();
            announce = false;
        }

        /// <summary>The message without the quoted path.</summary>
        protected static string WithoutPath(string message, string path)
        {
            string m = message ?? "";
            if (string.IsNullOrEmpty(path)) return m;
            // The path is removed together with the blank in front of it, in each of three quote
            // styles. Any other quoting is left in.
            return m.Replace(" \"" + path + "\"", "").Replace(" '" + path + "'", "").Replace(" „" + path + "“", "");
        }

        protected void ClearOutcome()
        {
            outcome = null;
        }

        protected bool HasOutcome { get { return outcome != null; } }
        protected string RevealPath { get { return outcome == null ? "" : outcome.Reveal; } }
        protected bool OutcomeFailed { get { return outcome != null && outcome.Kind == 4; } }
        protected bool OutcomeRetry { get { return outcome != null && outcome.Retry; } }

        /// <summary>Shows the recorded outcome on the status line -- nothing is run anew.</summary>
        protected bool ApplyOutcome()
        {
            Outcome o = outcome;
            if (o == null) return false;
            List<string> p = o.Parts;
            // once the day has changed, the recorded time of day gives way to the clock form with the date
            string recorded = Fmt.Clock(o.When, o.When), current = Fmt.Clock(o.When);
            if (recorded != current)
            {
                // The list is copied so the replacement does not alter the recorded outcome's
                // parts.
                p = new List<string>(p);
                for (int i = 0; i < p.Count; i++) p[i] = p[i].Replace(recorded, current);
            }
            applying = true;
            // The role follows the kind: 4 error, 3 warn, anything else muted.
            try { SetStatusResult(o.Kind, o.Main, p, o.Keep, o.Path, o.Kind == 4 ? "error" : o.Kind == 3 ? "warn" : "muted", o.Retry, o.Path2); }
            finally { applying = false; }
            return true;
        }

        /// <summary>A button of the result line that opens the folder being shown.</summary>
        protected UiButton AddRevealButton()
        {
            btnReveal = AddStatusButton(Lang.T("Ordner öffnen"),
                delegate(object s, EventArgs a) { Reveal(RevealPath); });
            return btnReveal;
        }

        /// <summary>A button of the result line that lets another folder be chosen.</summary>
        protected UiButton AddRetryButton(EventHandler click)
        {
            btnRetry = AddStatusButton(Lang.T("Anderen Ordner wählen…"), click);
            return btnRetry;
        }

        /// <summary>Shows a result's folder in the file explorer. A path that is no longer there is reported.</summary>
        protected void Reveal(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // An existing file or folder is selected in Explorer. For a missing one its parent
                // folder is opened, and if that is missing too, a warning is flashed.
                bool exists = System.IO.File.Exists(path) || System.IO.Directory.Exists(path);
                string folder = exists ? "" : (System.IO.Path.GetDirectoryName(path) ?? "");
                if (!exists && (folder.Length == 0 || !System.IO.Directory.Exists(folder)))
                {
                    Flash(Lang.T("Der Ordner ist nicht mehr erreichbar: {0}", folder.Length > 0 ? folder : path), 3);
                    return;
                }
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // explorer.exe is started by full path from the Windows folder without the shell.
                // The using block releases the process handle right away.
                var psi = new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(windows, "explorer.exe"),
                    exists ? "/select,\"" + path + "\"" : "\"" + folder + "\"");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = windows;
                using (System.Diagnostics.Process.Start(psi)) { }
            }
            catch (Exception ex) { Flash(ex.Message, 4); }
        }

        /// <summary>A status line for a while, then back to the state of play.</summary>
        public void Flash(string text, int kind)
        {
            flash = text ?? "";
            flashKind = kind;
            // Warnings and errors (kind 3 and up) stay 12 seconds, others 5. Tick clears the flash
            // once the time has passed.
            flashUntil = Win.Clock.ElapsedMilliseconds + (kind >= 3 ? 12000 : 5000);
            UpdateStatus();
        }

        // === menus ===

        /// <summary>Shows or hides a control; true when that changed anything.</summary>
        protected bool SetVisible(Control c, bool visible)
        {
            if (c.Visible == visible) return false;
            c.Visible = visible;
            return true;
        }

        /// <summary>A menu in family style: rounded corners, family renderer.</summary>
        protected ContextMenuStrip NewMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Renderer = new MenuRenderer();
            m.Font = Theme.GetFont(13, false);
            m.ShowImageMargin = false;
            m.ShowCheckMargin = false;
            m.Padding = new Padding(1, 0, 1, 0);
            m.DropShadowEnabled = true;
            m.Opened += delegate { MenuRenderer.RoundCorners(m); };
            menus.Add(m);
            return m;
        }

        /// <summary>
        /// One menu entry; an entry for later is disabled and marked as such.
        /// </summary>
        protected ToolStripMenuItem AddItem(ContextMenuStrip m, string text, EventHandler click, bool later)
        {
            // & is doubled so it shows as text and not as a mnemonic. ShowMenu undoes the doubling
            // before measuring.
            ToolStripMenuItem it = new ToolStripMenuItem(text.Replace("&", "&&"));
            if (click != null) it.Click += click;
            if (later)
            {
                it.Enabled = false; it.ShortcutKeyDisplayString = Lang.T("später"); it.ShowShortcutKeys = true;
            }
            it.Padding = new Padding(Theme.S(14), Theme.S(6), Theme.S(14), Theme.S(6));
            it.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            m.Items.Add(it);
            return it;
        }

        protected void AddSeparator(ContextMenuStrip m)
        {
            m.Items.Add(new ToolStripSeparator());
        }

        /// <summary>
        /// Presents a menu above or below its anchor, right-aligned, sized to its longest entry.
        /// </summary>
        protected void ShowMenu(ContextMenuStrip m, Control anchor, bool above)
        {
            if (m.Items.Count == 0) return;
            // The width is at least 200 scaled pixels, or the longest entry plus 40, plus the
            // shortcut text and 28 where one is shown.
            int width = Theme.S(200);
            int frame = Theme.S(4);
            int h = 2; // system-drawn border
            foreach (ToolStripItem it in m.Items)
            {
                ToolStripMenuItem ti = it as ToolStripMenuItem;
                if (ti == null) continue;
                int w = Theme.MeasureWidth(ti.Text.Replace("&&", "&"), m.Font) + Theme.S(40);
                if (!string.IsNullOrEmpty(ti.ShortcutKeyDisplayString))
                    w += Theme.MeasureWidth(ti.ShortcutKeyDisplayString, Theme.GetFont(12, false)) + Theme.S(28);
                width = Math.Max(width, w);
            }
            // colours before showing
            m.BackColor = Theme.Field;
            m.ForeColor = Theme.Text;
            for (int i = 0; i < m.Items.Count; i++)
            {
                ToolStripItem it = m.Items[i];
                it.BackColor = Theme.Field;
                it.ForeColor = Theme.Text;
                it.AutoSize = false;
                // Only the first item gets the top frame and only the last item gets the bottom
                // frame.
                it.Margin = new Padding(0, i == 0 ? frame : 0, 0, i == m.Items.Count - 1 ? frame : 0);
                if (it is ToolStripSeparator)
                {
                    it.Margin = new Padding(0, Theme.S(3), 0, Theme.S(3));
                    it.Size = new Size(width - 2, Theme.S(9));
                }
                else
                    it.Size = new Size(width - 2, Theme.S(32));
                // The height adds up every item with its margins. AutoSize is turned off so the
                // menu keeps exactly this size.
                h += it.Height + it.Margin.Vertical;
            }
            m.AutoSize = false;
            m.Size = new Size(width, h);
            if (above)
                m.Show(anchor, new Point(anchor.Width - width, -h - Theme.S(4)));
            else
                m.Show(anchor, new Point(anchor.Width - width, anchor.Height + Theme.S(4)));
        }

        // === dialogs ===

        /// <summary>
        /// The destination path with the companion's extension gets the main file's extension instead of having
        /// it added behind; any other name gets the main extension appended.
        /// </summary>
        protected static string PairName(string chosen, string mainExtension, string companionExtension)
        {
            string extension = System.IO.Path.GetExtension(chosen);
            // Example with main ".img" and companion ".idx": "disk.img" stays as it is, "disk.idx"
            // becomes "disk.img", and "disk" becomes "disk.img". The comparison ignores case.
            if (String.Equals(extension, mainExtension, StringComparison.OrdinalIgnoreCase)) return chosen;
            if (String.Equals(extension, companionExtension, StringComparison.OrdinalIgnoreCase))
                return System.IO.Path.ChangeExtension(chosen, mainExtension);
            return chosen + mainExtension;
        }

        /// <summary>
        /// No write goes onto a file that is merely there: an existing file under another name than the one
        /// asked for is replaced only after the person chooses Replace.
        /// </summary>
        protected bool MayReplace(string title, string asked, string path, string question, string explanation)
        {
            // The name that was asked for, or a path with no file, needs no question. Only choice
            // index 1, Replace, allows the write.
            if (String.Equals(path, asked, StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(path)) return true;
            using (QuestionDialog d = new QuestionDialog(title, question, explanation + "\n" + path,
                new string[] { Lang.T("Abbrechen"), Lang.T("Ersetzen") }))
            {
                d.ShowDialog(Win);
                return d.Choice == 1;
            }
        }

        /// <summary>Copies a text to the clipboard and reports it on the status line.</summary>
        protected void CopyText(string what, string value)
        {
            try
            {
                // SetText throws for a null or empty text and when the clipboard is held
                // elsewhere. Both end in an error flash.
                Clipboard.SetText(value);
                Flash(Lang.T("Kopiert: {0}", what), 2);
            }
            catch (Exception ex) { Flash(ex.Message, 4); }
        }

        // === layout ===

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Rearrange();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) Rearrange();
        }

        /// <summary>Places the view anew once it is built and has a size.</summary>
        public void Rearrange()
        {
            if (!built || Width <= 0 || Height <= 0) return;
            // W and H are in layout units. UpdateStatus runs after Arrange because fitting the
            // result measures against the widths just placed.
            W = Width / Theme.Scale;
            H = Height / Theme.Scale;
            SuspendLayout();
            Arrange();
            ResumeLayout();
            UpdateStatus();
        }

        // === life ===

        public virtual void Tick()
        {
            if (flash.Length > 0 && Win.Clock.ElapsedMilliseconds >= flashUntil)
            {
                flash = "";
                UpdateStatus();
            }
        }

        /// <summary>Called when the data behind the view changed.</summary>
        public virtual void DataChanged() { }

        /// <summary>
        /// Whether a procedure is running in this view.
        /// </summary>
        public virtual bool Busy { get { return false; } }

        /// <summary>Applies the Theme colours again after the scheme changed.</summary>
        public virtual void Recolor()
        {
            BackColor = Theme.Surface;
            if (statusBox != null) statusBox.Recolor();
            Invalidate(true);
        }
    }
}
