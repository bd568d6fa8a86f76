/*
 * Four owner-drawn WinForms controls: an action tile, a symbol-only button, a status chip and a
 * tab strip. Each paints its whole client area itself: the background from Theme.Background first,
 * then shapes with antialiasing on, then text with it off. Tooltips go through the shared
 * LineLabel.SharedTip, which is touched only once a handle exists and is re-applied in
 * OnHandleCreated. The tile and the button treat a control as usable only when it is Enabled and
 * not Locked; clicking an unusable one, or pressing Space or Enter on it, raises Rejected instead
 * of Click. The tab strip rebuilds its tab rectangles from the item text on every paint, hit test
 * and accessible Bounds query, so nothing about its layout is cached.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    // A tile that runs an action: a pictogram above a wrapped label, with an optional
    // administrator shield in the corner. A locked tile raises Rejected instead of Click.
    public class ActionTile : Control
    {
        /// <summary>
        /// With UserPaint and AllPaintingInWmPaint set, OnPaint draws everything, including the
        /// background. Selectable together with TabStop lets the tile take focus, which the Space
        /// and Enter handling relies on.
        /// </summary>
        public ActionTile()
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
        }

        /// <summary>
        /// The setters turn null into "", so the Length checks in TipText and OnPaint never see
        /// null.
        /// </summary>
        private string picture = "", reason = "", shield = "";
        public string Picture { get { return picture; } set { picture = value ?? ""; Invalidate(); } }

        // 3 draws the pictogram in the error colour, 4 in the accent colour.
        private int kind;
        /// <summary>
        /// Any value other than 3 or 4 draws the pictogram in the plain text colour. Kind 3 also
        /// changes the hover fill to the error tint.
        /// </summary>
        public int Kind { get { return kind; } set { kind = value; Invalidate(); } }

        /// <summary>
        /// These flags only drive painting. pressed is set only on a left press while usable, and
        /// mouse-up or mouse-leave clears it.
        /// </summary>
        private bool hover, pressed, locked;

        public bool Locked
        {
            get { return locked; }
            set
            {
                // The early return means assigning the same value causes no repaint and no
                // StateChange event. The event is sent only once a handle exists, and child id -1
                // refers to the control itself.
                if (locked == value) return;
                locked = value;
                Cursor = Usable ? Cursors.Hand : Cursors.Default;
                Invalidate();
                if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            }
        }

        // Why the tile is locked; shown as the tooltip and the accessible description.
        public string Reason
        {
            get { return reason; }
            set { reason = value ?? ""; UpdateTip(); }
        }

        // Text explaining the shield; used as the tooltip when there is no lock reason.
        public string Shield
        {
            get { return shield; }
            set { shield = value ?? ""; UpdateTip(); Invalidate(); }
        }

        public event EventHandler Rejected;

        private string TipText
        {
            // Reason takes priority. With Reason "Needs network" and Shield "Runs elevated", the
            // tooltip shows "Needs network"; clearing Reason brings back the shield text.
            get { return reason.Length > 0 ? reason : shield; }
        }

        /// <summary>
        /// AccessibleDescription is updated on every call, but the tooltip only when the shared
        /// tooltip and this handle both exist. Empty text passes null so the tooltip is removed.
        /// Exceptions from SetToolTip are swallowed.
        /// </summary>
        private void UpdateTip()
        {
            AccessibleDescription = TipText;
            if (LineLabel.SharedTip != null && IsHandleCreated)
                try { LineLabel.SharedTip.SetToolTip(this, TipText.Length == 0 ? null : TipText); }
                catch { }
        }

        private bool Usable { get { return Enabled && !locked; } }

        /// <summary>
        /// Applies a tooltip whose text was set before the handle existed, since UpdateTip skipped
        /// the tooltip then.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (TipText.Length > 0 && LineLabel.SharedTip != null)
                try { LineLabel.SharedTip.SetToolTip(this, TipText); } catch { }
        }
        protected override AccessibleObject CreateAccessibilityInstance() { return new AccessibleView(this); }
        private void RaiseRejected() { if (Rejected != null) Rejected(this, EventArgs.Empty); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; pressed = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken on any left press, even on a locked tile. The pressed look appears
            // only when the tile is usable.
            if (e.Button == MouseButtons.Left) { Focus(); if (Usable) { pressed = true; Invalidate(); } }
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
        protected override void OnClick(EventArgs e)
        {
            // An unusable tile returns here before base.OnClick, so Click handlers do not run.
            // This applies to mouse clicks and to the key-up path below.
            if (!Usable) { RaiseRejected(); return; }
            base.OnClick(e);
        }
        /// <summary>
        /// Returning true makes Space and Enter reach the key handlers as input rather than being
        /// handled as dialog keys by the form.
        /// </summary>
        protected override bool IsInputKey(Keys k) { return k == Keys.Space || k == Keys.Enter || base.IsInputKey(k); }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Activation happens on key-up, so a held key gives one activation when it is
            // released. OnClick is called directly so the usable check applies exactly as for the
            // mouse.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) OnClick(EventArgs.Empty);
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Usable ? Cursors.Hand : Cursors.Default; Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }

        /// <summary>
        /// Layout example, if Theme.S and Theme.F return their argument: for w=120, h=90,
        /// innerW=108, labelTop=30, availH=56. A 15 px label with a 15 px font counts as one line,
        /// so the 22 px pictogram sits at x=49, y=12. The label rectangle starts at
        /// y=30+(56-15)/2=50.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; int w = Width, h = Height;
            Color backdrop = Theme.Background(this);
            using (SolidBrush b = new SolidBrush(backdrop)) g.FillRectangle(b, 0, 0, w, h);

            Color fill = Theme.Field, stroke = Theme.FieldBorder, ink = Theme.Text;
            Color accent = kind == 4 ? Theme.Accent : kind == 3 ? Theme.Error : Theme.Text;
            if (Usable)
            {
                // Pressed darkens the fill 6% toward black. Hover applies only when not pressed,
                // and it also strengthens the border.
                if (pressed) fill = Theme.Mix(fill, Color.Black, 0.06f);
                else if (hover) { fill = kind == 3 ? Theme.ErrorTint : Theme.FieldHover; stroke = Theme.FieldBorderStrong; }
            }
            else
            {
                // Fill is reassigned before ink, so the disabled text colour is worked out against
                // the disabled fill. Accent follows ink so the pictogram greys out with the label.
                fill = Disabled.Surface(fill, backdrop);
                stroke = Disabled.Surface(stroke, backdrop);
                ink = Disabled.Foreground(ink, fill);
                accent = ink;
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset puts the 1 px antialiased outline on pixel centres so it stays
            // crisp.
            RectangleF r = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            Theme.Fill(g, r, Theme.F(6), fill);
            Theme.Outline(g, r, Theme.F(6), stroke, 1f);
            if (Focused && ShowFocusCues)
                Disabled.FocusRing(g, new RectangleF(2.5f, 2.5f, w - 5, h - 5), Theme.F(4));

            string lbl = Text ?? "";
            TextFormatFlags tff = TextFormatFlags.HorizontalCenter |
                                  TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix |
                                  TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            // Math.Max(1, …) keeps the measuring and drawing sizes positive on very small tiles.
            int innerW = Math.Max(1, w - Theme.S(12));
            int glyphSize = Theme.S(30);
            int labelTop = glyphSize;
            int availH = Math.Max(1, h - labelTop - Theme.S(4));
            int labelH = lbl.Length > 0
                ? Math.Min(availH, TextRenderer.MeasureText(g, lbl, Font, new Size(innerW, availH), tff).Height)
                : 0;
            // A one-line label lets the pictogram sit lower; longer labels push it up.
            bool oneLine = labelH <= Font.Height + 2;
            float glyphBox = Theme.F(22);
            if (picture.Length > 0)
            {
                // The pictogram sits 12 px down under a one-line label and 6 px down otherwise.
                // Its stroke width never drops below 1.3.
                Pictogram.Draw(g, picture,
                    new RectangleF((w - glyphBox) / 2f, Theme.F(oneLine ? 12 : 6), glyphBox, glyphBox),
                    accent, Math.Max(1.3f, Theme.F(1.6f)));
            }
            if (shield.Length > 0)
            {
                // The shield sits in the top right corner, 6 px in.
                int s = Theme.S(14);
                UacShield.Draw(g, new Rectangle(w - s - Theme.S(6), Theme.S(6), s, s));
            }

            // Antialiasing is turned off before the label is drawn; only the shapes above use it.
            g.SmoothingMode = SmoothingMode.None;
            if (lbl.Length > 0)
                TextRenderer.DrawText(g, lbl, Font,
                    new Rectangle(Theme.S(6), labelTop + (availH - labelH) / 2, innerW, labelH), ink, tff);
        }

        /// <summary>
        /// Adds Unavailable to the reported state whenever the tile is not usable. Assistive tools
        /// therefore see a locked tile as unavailable even while Enabled is true.
        /// </summary>
        private class AccessibleView : ControlAccessibleObject
        {
            private readonly ActionTile o;
            public AccessibleView(ActionTile o) : base(o) { this.o = o; }
            public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
            public override AccessibleStates State { get { return base.State | (o.Usable ? AccessibleStates.None : AccessibleStates.Unavailable); } }
        }
    }

    // A symbol-only button. `Tip` is the accessible name and, with `Explanation`,
    // the tooltip.
    public class GlyphButton : Control
    {
        public event EventHandler Rejected;

        /// <summary>
        /// Same paint and focus styles as the tile. This button has no pressed state, only hover.
        /// </summary>
        public GlyphButton()
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                ControlStyles.Selectable, true);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }
        private bool hover, locked, shield;
        private char glyph;
        private string picture = "", tip = "", explanation = "";
        protected override AccessibleObject CreateAccessibilityInstance() { return new AccessibleView(this); }
        /// <summary>
        /// UpdateTip runs unconditionally here; it removes the tooltip itself when TipText is
        /// empty.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateTip(); }

        // The pictogram drawn when no system glyph is set or available.
        public string Picture { get { return picture; } set { picture = value ?? ""; Invalidate(); } }

        // A system glyph drawn in place of the pictogram when available.
        public char Glyph { get { return glyph; } set { glyph = value; Invalidate(); } }
        public bool Shield { get { return shield; } set { shield = value; Invalidate(); } }

        /// <summary>
        /// Tip is also the accessible name, and Explanation becomes the accessible description.
        /// </summary>
        public string Tip { get { return tip; } set { tip = value ?? ""; AccessibleName = tip; UpdateTip(); } }
        public string Explanation { get { return explanation; } set { explanation = value ?? ""; AccessibleDescription = explanation; UpdateTip(); } }
        /// <summary>
        /// With no Tip there is no tooltip, even if Explanation is set. Tip "Refresh" with
        /// Explanation "Reloads the list" gives "Refresh\nReloads the list".
        /// </summary>
        private string TipText { get { return tip.Length == 0 ? "" : explanation.Length == 0 ? tip : tip + "\n" + explanation; } }
        private void UpdateTip()
        {
            if (LineLabel.SharedTip != null && IsHandleCreated)
                try { LineLabel.SharedTip.SetToolTip(this, TipText.Length == 0 ? null : TipText); } catch { }
        }

        public bool Locked
        {
            get { return locked; }
            // Changes the cursor and repaints. Unlike the tile, it sends no accessibility event.
            set { if (locked != value) { locked = value; Cursor = Usable ? Cursors.Hand : Cursors.Default; Invalidate(); } }
        }

        private bool Usable { get { return Enabled && !locked; } }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) Focus();
        }
        protected override void OnClick(EventArgs e)
        {
            // Same rule as the tile: an unusable button raises Rejected and skips Click handlers.
            if (!Usable) { if (Rejected != null) Rejected(this, EventArgs.Empty); return; }
            base.OnClick(e);
        }
        protected override bool IsInputKey(Keys k) { return k == Keys.Space || k == Keys.Enter || base.IsInputKey(k); }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) OnClick(EventArgs.Empty);
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Usable ? Cursors.Hand : Cursors.Default; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color backdrop = Theme.Background(this);
            using (SolidBrush b = new SolidBrush(backdrop)) g.FillRectangle(b, 0, 0, Width, Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // No border, just a rounded hover fill.
            if (hover && Usable) Theme.Fill(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.F(4), Theme.FieldHover);
            if (Focused && ShowFocusCues)
                Disabled.FocusRing(g, new RectangleF(1.5f, 1.5f, Width - 3, Height - 3), Theme.F(4));

            float box = Theme.F(18);
            // Grey when unusable, the accent colour on hover, and the secondary text colour
            // otherwise.
            Color ink = !Usable ? Disabled.Foreground(Theme.Text, backdrop) : (hover ? Theme.Accent : Theme.Text2);

            // A zero Glyph means none is set. If SystemGlyphs reports it is unavailable, the
            // Picture pictogram is drawn instead, centred in an 18 px box.
            if (glyph != 0 && SystemGlyphs.Available)
            {
                // The system glyph is drawn with antialiasing off, across the whole client
                // rectangle.
                g.SmoothingMode = SmoothingMode.None;
                SystemGlyphs.Draw(g, glyph, new Rectangle(0, 0, Width, Height), ink, Theme.S(16));
            }
            else
                Pictogram.Draw(g, picture, new RectangleF((Width - box) / 2f, (Height - box) / 2f, box, box),
                               ink, Math.Max(1.2f, Theme.F(1.4f)));

            if (shield)
            {
                int s = Theme.S(12);
                // The shield overlaps the bottom-right corner of the centred glyph box, pushed 3
                // px outward. Unscaled, Width 32 with box 18 gives x = 25 − 12 + 3 = 16.
                UacShield.Draw(g, new Rectangle((int)((Width + box) / 2f) - s + Theme.S(3),
                    (int)((Height + box) / 2f) - s + Theme.S(3), s, s));
            }
        }

        private class AccessibleView : ControlAccessibleObject
        {
            private readonly GlyphButton o;
            public AccessibleView(GlyphButton o) : base(o) { this.o = o; }
            public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
            public override AccessibleStates State { get { return base.State | (o.Usable ? AccessibleStates.None : AccessibleStates.Unavailable); } }
        }
    }

    // A status chip: text on a rounded tile; kind 2 gets the "ok" tint and border.
    // The text is also the accessible name.
    public class Badge : Control
    {
        /// <summary>
        /// Neither selectable nor a tab stop: the chip only displays text, exposed as static text.
        /// </summary>
        public Badge()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
        }

        private int kind;
        /// <summary>
        /// Only kind 2 looks different; every other value draws the neutral surface, border and
        /// secondary text colour.
        /// </summary>
        public int Kind { get { return kind; } set { if (kind != value) { kind = value; Invalidate(); } } }

        private string tip = "";
        public string Tip { get { return tip; } set { tip = value ?? ""; AccessibleDescription = tip; UpdateTip(); } }

        // The width the chip needs for its text, with 8px room on each side.
        public int PreferredWidth()
        {
            return Theme.MeasureWidth(Text ?? "", Font) + 2 * Theme.S(8);
        }
        private void UpdateTip()
        {
            if (LineLabel.SharedTip != null && IsHandleCreated)
                try { LineLabel.SharedTip.SetToolTip(this, tip.Length == 0 ? null : tip); } catch { }
        }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateTip(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; int w = Width, h = Height;
            using (SolidBrush bg = new SolidBrush(Theme.Background(this))) g.FillRectangle(bg, 0, 0, w, h);

            Color fill = kind == 2 ? Theme.OkTint : Theme.Surface;
            // The kind-2 border is the ok tint mixed 45% toward the ok colour.
            Color border = kind == 2 ? Theme.Mix(Theme.OkTint, Theme.Ok, 0.45f) : Theme.FieldBorder;
            Color ink = kind == 2 ? Theme.Text : Theme.Text2;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            Theme.Fill(g, r, Theme.F(4), fill);
            Theme.Outline(g, r, Theme.F(4), border, 1f);
            g.SmoothingMode = SmoothingMode.None;
            Theme.DrawText(g, Text ?? "", Font, new Rectangle(0, 0, w, h), ink, false, true);
        }
    }
    // A page switch drawn by the control itself: an accent bar under the chosen tab,
    // each tab its own AccessibleObject at its own rectangle. Left and Right arrows
    // move the selection.
    public class TabStrip : Control
    {
        /// <summary>
        /// Selectable with TabStop lets the strip take focus, so the arrow keys reach it.
        /// </summary>
        public TabStrip()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.PageTabList;
        }

        /// <summary>
        /// Entries are shown through Convert.ToString at paint, hit test and accessibility time, so
        /// any object can be an item. The strip receives no notice when the list changes; edits
        /// show on the next repaint or query.
        /// </summary>
        public System.Collections.ArrayList Items = new System.Collections.ArrayList();
        /// <summary>
        /// Read by TabFont every time tabs are measured or drawn.
        /// </summary>
        public float FontSize = 14f;

        /// <summary>
        /// -1 means no tab is selected or hovered.
        /// </summary>
        private int index = -1, hover = -1;
        public int SelectedIndex
        {
            get { return index; }
            set
            {
                // Out-of-range values become -1. With 3 items, 5 clears the selection; if it is
                // already -1, nothing happens and no event fires.
                int d = value < 0 || value >= Items.Count ? -1 : value;
                if (d == index) return;
                index = d; Invalidate();
                // The strip's accessible name follows the selected tab's text. Notifications are
                // sent only once a handle exists; the Selection event carries the new index as the
                // child id.
                AccessibleName = index < 0 ? "" : Convert.ToString(Items[index]);
                if (IsHandleCreated)
                {
                    AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
                    AccessibilityNotifyClients(AccessibleEvents.Selection, index);
                }
                // Fires after the index, repaint request and notifications are done, so handlers
                // read the new state.
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler SelectedIndexChanged;
        protected override AccessibleObject CreateAccessibilityInstance() { return new AccessibleView(this); }

        private Font TabFont { get { return Theme.GetFont(FontSize, false, false); } }

        /// <summary>
        /// Tabs are laid out left to right at full height, each its text width plus 16 px on each
        /// side, with 4 px gaps. Unscaled, texts of 50 and 70 px give x=0 w=82 and x=86 w=102. Tabs
        /// are neither wrapped nor clipped to the control width.
        /// </summary>
        private Rectangle[] TabRects()
        {
            Rectangle[] r = new Rectangle[Items.Count];
            int x = 0, h = Height;
            for (int i = 0; i < r.Length; i++)
            {
                int tw = Theme.MeasureWidth(Convert.ToString(Items[i]), TabFont) + 2 * Theme.S(16);
                r[i] = new Rectangle(x, 0, tw, h);
                x += tw + Theme.S(4);
            }
            return r;
        }

        /// <summary>
        /// Points in the gaps between tabs, or past the last tab, return -1.
        /// </summary>
        private int HitTab(Point p)
        {
            Rectangle[] r = TabRects();
            for (int i = 0; i < r.Length; i++) if (r[i].Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = HitTab(e.Location);
            // Repaints and changes the cursor only when the hovered tab changes, not on every
            // mouse move.
            if (h != hover) { hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            int i = HitTab(e.Location);
            // Clicking the already selected tab does nothing, because the setter returns early.
            if (i >= 0) SelectedIndex = i;
        }
        protected override bool IsInputKey(Keys k) { return k == Keys.Left || k == Keys.Right || base.IsInputKey(k); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // The arrows stop at the ends and do not wrap. With no selection, Left does nothing
            // and Right selects tab 0.
            if (e.KeyCode == Keys.Left && index > 0) { SelectedIndex = index - 1; }
            else if (e.KeyCode == Keys.Right && index < Items.Count - 1) { SelectedIndex = index + 1; }
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        /// <summary>
        /// Two passes: hover fills, the accent bar and the focus ring first with antialiasing, then
        /// all labels with it off.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; int w = Width, h = Height;
            using (SolidBrush bg = new SolidBrush(Theme.Background(this))) g.FillRectangle(bg, 0, 0, w, h);
            Rectangle[] r = TabRects();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float thick = Math.Max(2f, Theme.F(3f));
            float half = Theme.F(6.5f);
            for (int i = 0; i < r.Length; i++)
            {
                bool on = i == index;
                // The hover tile starts 4 px down and is 10 px shorter than the tab, leaving room
                // for the bar underneath.
                RectangleF tile = new RectangleF(r[i].X + 0.5f, r[i].Y + Theme.F(4) + 0.5f, r[i].Width - 1, r[i].Height - Theme.F(10) - 1);
                if (i == hover && !on) Theme.Fill(g, tile, Theme.F(4), Theme.FieldHover);
                if (on)
                {
                    // The selected tab gets a short, round-capped accent bar centred under it.
                    float cx = r[i].X + r[i].Width / 2f, by = h - thick / 2f - Theme.F(2);
                    using (Pen pen = new Pen(Theme.Accent, thick))
                    {
                        pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                        g.DrawLine(pen, cx - half, by, cx + half, by);
                    }
                }
                // Only the selected tab gets the focus ring, so focus with no selection draws no
                // ring.
                if (on && Focused && ShowFocusCues) Disabled.FocusRing(g, tile, Theme.F(4));
            }
            g.SmoothingMode = SmoothingMode.None;
            for (int i = 0; i < r.Length; i++)
            {
                bool on = i == index;
                // The text area is 6 px shorter at the bottom so the labels sit above the accent
                // bar.
                Rectangle textArea = new Rectangle(r[i].X, r[i].Y, r[i].Width, r[i].Height - Theme.S(6));
                Theme.DrawText(g, Convert.ToString(Items[i]), TabFont, textArea, on || i == hover ? Theme.Text : Theme.Text2, false, true);
            }
        }

        private class AccessibleView : ControlAccessibleObject
        {
            private readonly TabStrip strip;
            public AccessibleView(TabStrip strip) : base(strip) { this.strip = strip; }
            public override AccessibleRole Role { get { return AccessibleRole.PageTabList; } }
            /// <summary>
            /// A new TabAccessible is created on each GetChild call.
            /// </summary>
            public override int GetChildCount() { return strip.Items.Count; }
            public override AccessibleObject GetChild(int i)
            {
                if (i < 0 || i >= strip.Items.Count) return null;
                return new TabAccessible(strip, i);
            }
        }
        /// <summary>
        /// Reads the strip live, so name, state and bounds follow the current items and selection.
        /// Name ignores assignment.
        /// </summary>
        private class TabAccessible : AccessibleObject
        {
            private readonly TabStrip strip; private readonly int i;
            public TabAccessible(TabStrip strip, int i) { this.strip = strip; this.i = i; }
            public override string Name { get { return Convert.ToString(strip.Items[i]); } set { } }
            public override AccessibleRole Role { get { return AccessibleRole.PageTab; } }
            public override AccessibleStates State
            {
                get { return AccessibleStates.Selectable | (strip.index == i ? AccessibleStates.Selected : AccessibleStates.None); }
            }
            public override Rectangle Bounds
            {
                get
                {
                    Rectangle[] rr = strip.TabRects();
                    // Bounds are in screen coordinates. They are empty when the index is past the
                    // current tab count or the strip has no handle.
                    return i < rr.Length && strip.IsHandleCreated ? strip.RectangleToScreen(rr[i]) : Rectangle.Empty;
                }
            }
            public override AccessibleObject Parent { get { return strip.AccessibilityObject; } }
            public override string DefaultAction { get { return "Select"; } }
            /// <summary>
            /// Selecting through accessibility uses the same setter as a click or an arrow key.
            /// </summary>
            public override void DoDefaultAction() { strip.SelectedIndex = i; }
        }
    }
}
