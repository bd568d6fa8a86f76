/*
 * Draws themed ToolStrip menus and provides a segmented single-choice control. MenuRenderer
 * replaces the professional renderer's painting: a flat field background, a rounded hairline
 * border, item rows with an inset hover swatch, a chosen bar and a keyboard focus ring, text with
 * a shared glyph gutter, and hairline separators. A MenuEntry in an item's Tag decides list-row,
 * chosen, picture, glyph and shield drawing. DropDownList tracks KeyboardUsed, which the renderer
 * reads to decide on the focus ring. Segments lays out its items once per call in ItemRects, which
 * hit-testing, tooltips, painting and accessibility all share, and every selection change goes
 * through the SelectedIndex setter.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    // Rounded hairline menu border; hover as a filled rounded swatch inset four pixels; a selection
    // bar; the chosen menu item lit like a hover.
    public class MenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// These sizes are unscaled. Integer ones go through Theme.S and float ones through Theme.F
        /// where they are used.
        /// </summary>
        public const int GlyphColumn = 28;             // px
        public const int Inset = 16;                   // px
        public const float Corner = 8f;                // px
        public const float SideTextSize = 12f;         // pt

        /// <summary>
        /// RoundedEdges is off because the border is drawn in OnRenderToolStripBorder and the
        /// window shape comes from RoundCorners.
        /// </summary>
        public MenuRenderer()
            : base(new MenuColors()) { RoundedEdges = false; }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(Theme.Field)) { e.Graphics.FillRectangle(b, e.AffectedBounds); }
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // The outline sits half a pixel in and is one pixel smaller, so the hairline falls on
            // pixel centers inside the strip.
            Theme.Smooth(e.Graphics);
            Theme.Outline(e.Graphics,
                new RectangleF(0.5f, 0.5f, e.ToolStrip.Width - 1f, e.ToolStrip.Height - 1f),
                Theme.F(Corner), Theme.FieldBorderStrong);
            // Antialiasing and offset are reset so later drawing on the same Graphics starts from
            // the defaults.
            e.Graphics.SmoothingMode = SmoothingMode.None;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.None;
        }

        // Corners as the window region.
        public static void RoundCorners(ToolStripDropDown m)
        {
            // Returns without change when there is no handle or the size is zero, so this must run
            // again once the drop-down has a handle and a real size.
            if (!m.IsHandleCreated || m.Width <= 0 || m.Height <= 0) return;
            using (var p = Theme.RoundRect(new RectangleF(0, 0, m.Width, m.Height), Theme.F(Corner)))
            {
                // The new region is assigned before the old one is disposed, so the control never
                // holds a disposed region.
                var old = m.Region;
                m.Region = new Region(p);
                if (old != null) old.Dispose();
            }
        }

        /// <summary>
        /// Left empty so that the base class's image-margin band is not painted.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var g = e.Graphics;
            // The row is cleared to the field color here because the base background pass is never
            // called.
            using (var b = new SolidBrush(Theme.Field)) g.FillRectangle(b, 0, 0, e.Item.Width, e.Item.Height);
            var me = e.Item.Tag as MenuEntry;
            // For a list row, the chosen entry stays lit without hover and gets the bar. For any
            // other item the bar follows the hover. A hovered list row that is not chosen gets the
            // swatch only.
            var listItem = me != null && me.ListItem;
            var highlighted = e.Item.Selected || (listItem && me.Chosen);
            if (!highlighted) return;
            var current = listItem ? me.Chosen : e.Item.Selected;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Pixel-center lists so the rounded hover and the chosen bar never cross a half boundary.
            if (listItem) g.PixelOffsetMode = PixelOffsetMode.Half;
            // Inset/4 puts the swatch 4 px in from the left, and the width loses Inset/2 (8 px),
            // which leaves 4 px on each side. It also leaves 1 px above and below.
            Theme.Fill(g, new RectangleF(Theme.F(Inset / 4f), 1f, e.Item.Width - Theme.F(Inset / 2f), e.Item.Height - 2f),
                Theme.F(4f), Theme.FieldHover);
            if (current)
            {
                // The bar is 16 px tall, 3 px wide, and sits 6 px from the left, centered
                // vertically. For a 24 px row, ty is 4. It turns Text3 when the item is disabled.
                var tick = Theme.F(16f);
                var ty = (e.Item.Height - tick) / 2f;
                Theme.Fill(g, new RectangleF(Theme.F(6f), ty, Theme.F(3f), tick), Theme.F(1.5f), e.Item.Enabled ? Theme.Accent : Theme.Text3);
            }
            // A list row gets a focus ring while the keyboard is in use.
            var dropDownList = e.ToolStrip as DropDownList;
            // The ring appears only on the hovered list row of a DropDownList whose KeyboardUsed
            // flag is set.
            if (listItem && e.Item.Selected && dropDownList != null && dropDownList.KeyboardUsed)
            {
                var ring = 2f;
                // The rectangle is pulled in by half the 2 px stroke on every side, so the whole
                // ring stays inside the row, F(2) from each side.
                Theme.Outline(g, new RectangleF(Theme.F(2f) + ring / 2, ring / 2, e.Item.Width - 2 * Theme.F(2f) - ring, e.Item.Height - ring),
                    Theme.F(5f), Theme.Text, ring);
            }
            // Both modes are restored because the list-row path changed the offset mode on the
            // shared Graphics.
            g.PixelOffsetMode = PixelOffsetMode.None;
            g.SmoothingMode = SmoothingMode.None;
        }

        /// <summary>
        /// Left empty so no check mark is drawn. The chosen state shows as the bar instead.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) { }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using (var b = new SolidBrush(Theme.Field)) e.Graphics.FillRectangle(b, 0, 0, e.Item.Width, e.Item.Height);
            // A one-pixel line across the full width at the vertical middle of the separator item.
            var y = e.Item.Height / 2;
            using (var p = new Pen(Theme.Separator)) e.Graphics.DrawLine(p, 0, y, e.Item.Width, y);
        }

        // True when any item of the strip has a picture or an available glyph; every row then
        // shares a left gutter for it.
        public static bool HasGlyphs(ToolStrip m)
        {
            foreach (ToolStripItem it in m.Items)
            {
                var me = it.Tag as MenuEntry;
                // A glyph counts only while SystemGlyphs.Available is true, so glyph-only menus
                // reserve no gutter when glyphs cannot be drawn.
                if (me != null && (me.Picture != null || (me.Glyph != 0 && SystemGlyphs.Available))) return true;
            }
            return false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Right-aligned text is treated as the side reading, which gets no gutter, a smaller
            // font and secondary ink.
            var side = (e.TextFormat & TextFormatFlags.Right) != 0;
            // Every row's text starts at the item padding, and any glyph occupies the first gutter
            // column. No separate picture pass.
            var lx = Theme.S(Inset) + (!side && e.ToolStrip != null && HasGlyphs(e.ToolStrip) ? Theme.S(GlyphColumn) : 0);
            // Symmetric inset: width - Inset - lx, clamped to at least 1px.
            var rect = new Rectangle(lx, 0, Math.Max(1, e.Item.Width - Theme.S(Inset) - lx), e.Item.Height);
            var font = side ? Theme.GetFont(SideTextSize, false, false) : e.TextFont;
            // Disabled ink is blended against the row's actual backdrop: the hover color when the
            // row is selected, otherwise the field color.
            var ink = side ? Theme.Text2
                : !e.Item.Enabled
                  ? Disabled.Foreground(Theme.Text, e.Item.Selected ? Theme.FieldHover : Theme.Field)
                  : Theme.Text;
            // HidePrefix keeps ampersand mnemonic underlines from showing.
            TextRenderer.DrawText(e.Graphics, e.Text, font, rect, ink, (side ? TextFormatFlags.Right : TextFormatFlags.Left) | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.HidePrefix);
            var me = e.Item.Tag as MenuEntry;
            // Icon and picture paint in the first gutter column. A side reading is never iconned.
            if (!side && me != null)
            {
                if (me.Picture != null)
                {
                    // A picture that is exactly 16 px after scaling is drawn unscaled. Any other
                    // size is resampled into that square, and the bicubic mode stays set on the
                    // Graphics.
                    var px = Theme.S(16);
                    if (me.Picture.Width == px && me.Picture.Height == px)
                        e.Graphics.DrawImageUnscaled(me.Picture, Theme.S(Inset), (e.Item.Height - px) / 2);
                    else
                    {
                        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        e.Graphics.DrawImage(me.Picture, new Rectangle(Theme.S(Inset), (e.Item.Height - px) / 2, px, px));
                    }
                }
                else if (me.Glyph != 0) SystemGlyphs.Draw(e.Graphics, me.Glyph,
                    new Rectangle(Theme.S(Inset), 0, Theme.S(16), e.Item.Height), ink, Theme.S(16));
            }
            if (!side && me != null && me.Shield)
            {
                var s = Theme.S(16);
                // The shield is a 16 px square, 14 px in from the right edge and centered
                // vertically.
                UacShield.Draw(e.Graphics, new Rectangle(e.Item.Width - Theme.S(14) - s, (e.Item.Height - s) / 2, s, s));
            }
        }

        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
        {
            // The image keeps its own size and the X the base layout gave it, and is centered
            // vertically in the row.
            if (e.Image == null) return;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(e.Image, new Rectangle(e.ImageRectangle.X,
                (e.Item.Height - e.Image.Height) / 2, e.Image.Width, e.Image.Height));
        }

        // The shared themed monochrome icon for a name and state color at an exact pixel size.
        public static Bitmap PictogramBitmap(string name, Color c, int px)
        {
            return Pictogram.ToBitmap(name, c, px);
        }
    }

    // A context menu strip that remembers whether the keyboard is in use.
    public class DropDownList : ContextMenuStrip
    {
        /// <summary>
        /// Set by the first dialog key and cleared by real mouse movement. The renderer reads it to
        /// decide whether to draw the focus ring.
        /// </summary>
        public bool KeyboardUsed;
        protected override bool ProcessDialogKey(Keys k)
        {
            // Invalidates only on the change from false to true, so the ring appears once and
            // repeated keys cause no repaints.
            if (!KeyboardUsed) { KeyboardUsed = true; Invalidate(); }
            return base.ProcessDialogKey(k);
        }
        // Genuine mouse movement releases keyboard emphasis. The first message at the hand-off
        // position only records it.
        Point lastMouse = new Point(int.MinValue, 0);
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // A move to the same point as before is ignored. The first recorded point never clears
            // the flag, but any later different point clears it and repaints.
            if (e.Location != lastMouse)
            {
                if (lastMouse.X != int.MinValue && KeyboardUsed) { KeyboardUsed = false; Invalidate(); }
                lastMouse = e.Location;
            }
            base.OnMouseMove(e);
        }
    }

    // Segmented choice control: one selected item out of a row of labelled or iconed items.
    public class Segments : Control
    {
        public string[] Labels;   // null -> the item's text is its label.
        public string[] Tips;     // per-item tooltip.
        public string[] Icons;    // per item image: "sun" | "moon"; null -> text label.
        public int FixedItemWidth; // >0 -> every item the SAME width; 0 -> each item sized to its content.
        public event EventHandler SelectedIndexChanged;
        /// <summary>
        /// Labels, Tips, Icons, layout and selection all index into this list by position.
        /// </summary>
        public ArrayList Items = new ArrayList();
        /// <summary>
        /// -1 means no item is selected or no item is under the mouse.
        /// </summary>
        int index = -1, hover = -1;

        /// <summary>
        /// Selectable and TabStop let the control take focus for the arrow keys and the tooltip.
        /// </summary>
        public Segments() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true); TabStop = true; }

        string shownTip = "";
        ToolTip ownTip = new ToolTip();
        /// <summary>
        /// Only ownTip is disposed here. LineLabel.SharedTip is used instead whenever it is set.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && ownTip != null) { ownTip.Dispose(); ownTip = null; } base.Dispose(disposing); }
        public int SelectedIndex
        {
            get { return index; }
            set
            {
                // Out-of-range values become -1. With three items, setting 5 clears the selection,
                // and setting the current value raises no event.
                int v = value < 0 || value >= Items.Count ? -1 : value;
                if (v == index) return;
                index = v; Invalidate();
                // Accessibility events are sent only once a handle exists.
                if (IsHandleCreated)
                {
                    AccessibilityNotifyClients(AccessibleEvents.Selection, index);
                    AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
                }
                if (Focused) ShowTip();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
        void ShowTip()
        {
            // The tip shows only with keyboard focus cues and a non-empty tip for the selected
            // item.
            if (!Focused || !ShowFocusCues || Tips == null || index < 0 || index >= Tips.Length || string.IsNullOrEmpty(Tips[index])) return;
            var ir = ItemRects();
            if (index >= ir.Length) return;
            // Shown below the control at the item's left edge for 20 seconds. Any exception from
            // the tooltip is swallowed.
            try { (LineLabel.SharedTip ?? ownTip).Show(Tips[index], this, ir[index].X, Height + Theme.S(4), 20000); } catch { }
        }
        void HideTip() { try { (LineLabel.SharedTip ?? ownTip).Hide(this); } catch { } }

        // The control is a list whose items are exposed as radio buttons.
        protected override AccessibleObject CreateAccessibilityInstance() { return new SegmentsAccessible(this); }

        public object SelectedItem
        {
            get { return index < 0 || index >= Items.Count ? null : Items[index]; }
            // A null or unknown value leaves the current selection as it is.
            set { int i = value == null ? -1 : Items.IndexOf(value); if (i >= 0) SelectedIndex = i; }
        }
        /// <summary>
        /// A missing or null label falls back to the item's string form.
        /// </summary>
        string LabelOf(int i) { return Labels == null || i >= Labels.Length || Labels[i] == null ? Convert.ToString(Items[i]) : Labels[i]; }
        string IconOf(int i) { return Icons == null || i >= Icons.Length || Icons[i] == null ? "" : Icons[i]; }

        int ContentWidth(int i) { return IconOf(i).Length > 0 ? Theme.S(16) : Theme.MeasureWidth(LabelOf(i), Font); }
        // FixedItemWidth is unscaled; Theme.S applies DPI.
        int WidthOf(int i) { return FixedItemWidth > 0 ? Theme.S(FixedItemWidth) : ContentWidth(i) + 2 * Theme.S(16); }

        Rectangle[] ItemRects()
        {
            var r = new Rectangle[Items.Count];
            int x = Theme.S(2);
            // Items start 2 px in, with 2 px gaps between them and 2 px above and below. Widths 72
            // and 60 give X values of 2 and 76.
            for (int i = 0; i < r.Length; i++) { var w = WidthOf(i); r[i] = new Rectangle(x, Theme.S(2), w, Height - Theme.S(4)); x += w + Theme.S(2); }
            return r;
        }
        // The width the items need, for the containing panel to size this control.
        public int PreferredWidth()
        {
            // Uses the same arithmetic as ItemRects: 2 + (72 + 2) + (60 + 2) = 138.
            int w = Theme.S(2);
            for (int i = 0; i < Items.Count; i++) w += WidthOf(i) + Theme.S(2);
            return w;
        }
        /// <summary>
        /// Returns -1 in gaps and margins.
        /// </summary>
        int HitItem(Point p) { var r = ItemRects(); for (int i = 0; i < r.Length; i++) if (r[i].Contains(p)) return i; return -1; }

        /// <summary>
        /// Repaints and updates the tooltip only when the hovered item changes. SetToolTip is
        /// called only when the text differs from the last text set.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int h = HitItem(e.Location); if (h != hover) { hover = h; Invalidate(); var t = h >= 0 && Tips != null && h < Tips.Length && Tips[h] != null ? Tips[h] : ""; if (t != shownTip) { shownTip = t; (LineLabel.SharedTip ?? ownTip).SetToolTip(this, t); } } }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Disabled controls and buttons other than the left one are ignored. A click in a gap
            // focuses the control without changing the selection.
            if (!Enabled || e.Button != MouseButtons.Left) return;
            Focus();
            int h = HitItem(e.Location);
            if (h >= 0) SelectedIndex = h;
        }
        /// <summary>
        /// The arrows are made input keys so that they reach OnKeyDown instead of moving focus.
        /// </summary>
        protected override bool IsInputKey(Keys k) { switch (k) { case Keys.Left: case Keys.Right: return true; } return base.IsInputKey(k); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // There is no wrap-around. With nothing selected, Left does nothing and Right selects
            // item 0.
            if (e.KeyCode == Keys.Left && index > 0) SelectedIndex = index - 1;
            else if (e.KeyCode == Keys.Right && index < Items.Count - 1) SelectedIndex = index + 1;
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); ShowTip(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); HideTip(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clears to the container's background so that the rounded corners blend in.
            using (var b = new SolidBrush(Theme.Background(this))) g.FillRectangle(b, 0, 0, Width, Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var outer = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            var backdrop = Theme.Background(this);
            Theme.Fill(g, outer, Theme.F(4f), Enabled ? Theme.Field : Disabled.Surface(Theme.Field, backdrop));
            bool cued = Focused && ShowFocusCues && Enabled;
            // When focus is cued, the border becomes an accent ring of width Disabled.Ring.
            // Otherwise it is a 1 px hairline.
            Theme.Outline(g, outer, Theme.F(4f), !Enabled ? Disabled.Surface(Theme.FieldBorder, backdrop) : (cued ? Theme.Accent : Theme.FieldBorder), cued ? Disabled.Ring : 1);
            var rects = ItemRects();
            for (int i = 0; i < rects.Length; i++)
            {
                if (i == index)
                {
                    Theme.Fill(g, rects[i], Theme.F(3f), Enabled ? Theme.Band : Disabled.Surface(Theme.Track, backdrop));
                    // Rounded underline centered under the selected item.
                    var cx = rects[i].X + rects[i].Width / 2f;
                    // The underline is 13 px long before its round caps, at least 2 px thick, and
                    // centered on the item's bottom edge.
                    var half = Theme.F(6.5f);
                    var thick = Math.Max(2f, Theme.F(3f));
                    var uy = rects[i].Bottom - thick / 2f;
                    using (var p = new Pen(Enabled ? Theme.Accent : Theme.Text3, thick))
                    {
                        p.StartCap = LineCap.Round;
                        p.EndCap = LineCap.Round;
                        g.DrawLine(p, cx - half, uy, cx + half, uy);
                    }
                }
                else if (i == hover && Enabled) Theme.Fill(g, rects[i], Theme.F(3f), Theme.FieldHover);
            }
            // Icons are drawn in an antialiased pass. Text follows after smoothing is switched
            // off.
            for (int i = 0; i < rects.Length; i++)
            {
                var fg = !Enabled ? (i == index ? Theme.Text3 : Disabled.Foreground(Theme.Text, Disabled.Surface(Theme.Field, backdrop))) : (i == index ? Theme.Text : Theme.Text2);
                var ic = IconOf(i);
                if (ic.Length > 0)
                {
                    var iw = Theme.F(16f);
                    var ir = new RectangleF(rects[i].X + (rects[i].Width - iw) / 2f, rects[i].Y + (rects[i].Height - iw) / 2f, iw, iw);
                    if (ic == "sun") Glyphs.Sun(g, ir, fg, Theme.F(1.5f));
                    else if (ic == "moon") Glyphs.Moon(g, ir, fg, Theme.F(1.5f));
                }
            }
            g.SmoothingMode = SmoothingMode.None;
            for (int i = 0; i < rects.Length; i++)
            {
                if (IconOf(i).Length == 0)
                {
                    var fg = !Enabled ? (i == index ? Theme.Text3 : Disabled.Foreground(Theme.Text, Disabled.Surface(Theme.Field, backdrop))) : (i == index ? Theme.Text : Theme.Text2);
                    // The text box loses 4 px at the bottom so labels clear the underline.
                    Theme.DrawText(g, LabelOf(i), Font, new Rectangle(rects[i].X, rects[i].Y, rects[i].Width, rects[i].Height - Theme.S(4)), fg, false, true);
                }
            }
        }

        class SegmentsAccessible : ControlAccessibleObject
        {
            readonly Segments s;
            public SegmentsAccessible(Segments s) : base(s) { this.s = s; }
            public override AccessibleRole Role { get { return AccessibleRole.List; } }
            /// <summary>
            /// The label of the selected item, or an empty string when none is selected.
            /// </summary>
            public override string Value { get { return s.index < 0 || s.index >= s.Items.Count ? "" : s.LabelOf(s.index); } set { } }
            public override int GetChildCount() { return s.Items.Count; }
            /// <summary>
            /// A new child object is returned on each call.
            /// </summary>
            public override AccessibleObject GetChild(int i) { return i < 0 || i >= s.Items.Count ? null : new ItemAccessible(s, i); }
        }
        class ItemAccessible : AccessibleObject
        {
            readonly Segments s; readonly int i;
            public ItemAccessible(Segments s, int i) { this.s = s; this.i = i; }
            public override string Name { get { return s.LabelOf(i); } set { } }
            // The tooltip is the accessible description.
            public override string Description { get { return s.Tips != null && i < s.Tips.Length && s.Tips[i] != null ? s.Tips[i] : ""; } }
            public override AccessibleRole Role { get { return AccessibleRole.RadioButton; } }
            public override AccessibleStates State { get { return AccessibleStates.Selectable | (s.index == i ? AccessibleStates.Selected | AccessibleStates.Checked : AccessibleStates.None) | (s.Enabled ? AccessibleStates.None : AccessibleStates.Unavailable); } }
            /// <summary>
            /// Screen coordinates of the item, or an empty rectangle when there is no handle.
            /// </summary>
            public override Rectangle Bounds { get { var r = s.ItemRects(); return i >= r.Length || !s.IsHandleCreated ? Rectangle.Empty : s.RectangleToScreen(r[i]); } }
            public override AccessibleObject Parent { get { return s.AccessibilityObject; } }
            public override string DefaultAction { get { return "Select"; } }
            /// <summary>
            /// The default action selects the item only while the control is enabled.
            /// </summary>
            public override void DoDefaultAction() { if (s.Enabled) s.SelectedIndex = i; }
        }
    }
}
