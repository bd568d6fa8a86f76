using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.Automation;

namespace ZenlaLia
{
    // A Label that carries an optional tooltip and, when AutoEllipsis cuts
    // its text off, shows the full text as the tooltip.
    public class LineLabel : Label
    {
        /// <summary>
        /// One tool tip for all labels. Until it is assigned, labels show no tip.
        /// </summary>
        public static ToolTip SharedTip;

        string tip = "";
        string shown = "";

        public string Tip
        {
            get { return tip; }
            // Null is stored as empty, so the Length checks never see null.
            set { tip = value ?? ""; UpdateTip(); }
        }

        void UpdateTip()
        {
            // Nothing is applied until a shared tip exists and the handle is created.
            // OnHandleCreated retries then.
            if (SharedTip == null || !IsHandleCreated || IsDisposed) return;
            string wanted = tip;
            // AutoEllipsis hides the tail of a label that does not fit; the
            // full line is the useful tooltip, even with no explicit one.
            if (wanted.Length == 0 && AutoEllipsis && Text.Length > 0
                && Theme.MeasureWidth(Text, Font) > Width)
                wanted = Text;
            // Identical tips are skipped. Passing null to SetToolTip removes the tip.
            if (wanted == shown) return;
            shown = wanted;
            // The form-level tool tip may already have been destroyed.
            try { SharedTip.SetToolTip(this, wanted.Length == 0 ? null : wanted); }
            catch { }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdateTip();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            UpdateTip();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateTip(); // truncation may appear or vanish
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateTip();
        }

        protected override void Dispose(bool disposing)
        {
            // A shown tip is removed from the shared tool tip while the
            // owning form is still alive.
            Form f = disposing ? FindForm() : null;
            if (disposing && shown.Length > 0 && SharedTip != null && f != null
                && !f.Disposing && !f.IsDisposed)
            {
                try { SharedTip.SetToolTip(this, null); } catch { }
            }
            // This clears the record, so no later call assumes a tip is still set.
            if (disposing) shown = "";
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!AutoEllipsis)
            {
                base.OnPaint(e);
                return;
            }
            // With AutoEllipsis the text is drawn by the theme, honouring
            // right and centre alignment.
            var a = TextAlign;
            // Any other alignment draws left-aligned.
            bool right = a == ContentAlignment.MiddleRight
                         || a == ContentAlignment.TopRight
                         || a == ContentAlignment.BottomRight;
            bool center = a == ContentAlignment.MiddleCenter
                          || a == ContentAlignment.TopCenter
                          || a == ContentAlignment.BottomCenter;
            Theme.DrawText(e.Graphics, Text ?? "", Font, ClientRectangle,
                           ForeColor, right, center);
        }
    }

    // An inline link: a text line that reads as a link and carries the
    // pointing-hand cursor, with an underline under the text on hover.
    public class LinkLine : LineLabel
    {
        bool hover;
        bool clickable = true;

        public bool Clickable
        {
            get { return clickable; }
            set
            {
                clickable = value;
                // TabStop follows Clickable, so a non-clickable link leaves the tab order.
                Cursor = value ? Cursors.Hand : Cursors.Default;
                TabStop = value;
                Invalidate();
            }
        }

        public LinkLine()
        {
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.Link;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }

        // Clicking also moves keyboard focus to the link.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && clickable) Focus();
        }

        // A link that is not clickable raises no Click, by mouse or by key.
        protected override void OnClick(EventArgs e)
        {
            if (clickable) base.OnClick(e);
        }

        protected override bool IsInputKey(Keys k)
        {
            // Enter and Space are the link's own activation keys.
            if (k == Keys.Enter || k == Keys.Space) return true;
            return base.IsInputKey(k);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Activation happens on key release, so a held key fires once.
            if (clickable && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space))
                OnClick(EventArgs.Empty);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // As the base LineLabel paint, with the accent color and an
            // underline while hovered.
            var a = TextAlign;
            bool right = a == ContentAlignment.MiddleRight
                         || a == ContentAlignment.TopRight
                         || a == ContentAlignment.BottomRight;
            bool hot = hover && clickable;
            var c = hot ? Theme.Accent : ForeColor;
            string s = Text ?? "";
            Theme.DrawText(e.Graphics, s, Font, ClientRectangle, c, right, false);
            // Empty text gets neither underline nor focus ring.
            if (s.Length == 0) return;
            // The underline spans only the drawn text.
            int tw = Math.Min(Width, Theme.MeasureWidth(s, Font));
            int x0 = right ? Width - tw : 0;
            // This is the text's bottom edge less one unit. For example, with Height 24 and
            // Font.Height 16, the line sits at 20 − S(1).
            int uy = (Height + Font.Height) / 2 - Theme.S(1);
            if (hot)
                using (var p = new Pen(c))
                    e.Graphics.DrawLine(p, x0, uy, x0 + tw, uy);
            if (Focused && ShowFocusCues)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Disabled.FocusRing(e.Graphics,
                    new RectangleF(x0 - Theme.F(4) + 0.5f, 1.5f, tw + Theme.F(8) - 1,
                                   Height - 3), Theme.F(4));
            }
        }
    }

    // A borderless TextBox that draws its own rounded frame in the
    // non-client area, colored by status, with a placeholder and an
    // ellipsis for text that does not fit.
    public class TextField : TextBox
    {
        const int WM_NCCALCSIZE = 0x0083, WM_NCHITTEST = 0x0084, WM_NCPAINT = 0x0085;
        const int WM_PAINT = 0x000F, WM_PRINT = 0x0317, WM_PRINTCLIENT = 0x0318;
        const int WM_SETFOCUS = 0x0007, WM_KILLFOCUS = 0x0008, WM_ENABLE = 0x000A;

        /// <summary>
        /// Status 1 is never special-cased. It draws like 0, except that it keeps the
        /// FieldBorderStrong bottom line without focus.
        /// </summary>
        int status;               // 0 default, 2 ok, 3 warn, 4 error
        public bool IsValue;       // a profile value box, not a field
        string placeholder = "";
        public Font PlaceholderFont;
        public bool PlaceholderAccent;
        public int SingleLineHeight; // client height for a decoration-free single line
        bool empty = true;

        public int Status { get { return status; } set { if (status != value) { status = value; Redraw(); } } }

        public string Placeholder
        {
            get { return placeholder; }
            set { placeholder = value ?? ""; if (IsHandleCreated) Invalidate(); }
        }

        /// <summary>
        /// An empty value box or a disabled field draws flat: card surface and separator edge.
        /// </summary>
        bool IsFlat { get { return (IsValue && TextLength == 0) || !Enabled; } }

        public void ApplyColors()
        {
            // Read-only fields and flat value boxes take the card surface.
            bool ro = ReadOnly && !IsValue;
            var bg = ro || IsFlat ? Theme.CardSurface : Theme.Field;
            var fg = ro ? Theme.Text2 : Theme.Text;
            if (BackColor != bg) BackColor = bg;
            if (ForeColor != fg) ForeColor = fg;
        }

        public TextField()
        {
            BorderStyle = BorderStyle.None;
            AutoSize = false; // height by design, never by metrics
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            bool now = TextLength == 0;
            // Colors and placeholder are touched only when emptiness flips, not on every
            // keystroke.
            if (now != empty)
            {
                empty = now;
                // Emptiness decides IsFlat for value boxes, so both colors and frame change with
                // it.
                if (IsValue) { ApplyColors(); Redraw(); }
                if (IsHandleCreated && placeholder.Length > 0) Invalidate();
            }
        }

        // Only borderless boxes draw their own frame.
        bool OwnFrame { get { return BorderStyle == BorderStyle.None; } }

        // Widths of the native scroll bars a multiline edit shows.
        int VScrollWidth
        {
            get
            {
                if (!Multiline || (ScrollBars != ScrollBars.Vertical && ScrollBars != ScrollBars.Both)) return 0;
                return SystemInformation.VerticalScrollBarWidth;
            }
        }
        int HScrollHeight
        {
            get
            {
                // A horizontal bar counts only when WordWrap is off, since a wrapping edit shows
                // none.
                if (!Multiline || WordWrap || (ScrollBars != ScrollBars.Horizontal && ScrollBars != ScrollBars.Both)) return 0;
                return SystemInformation.HorizontalScrollBarHeight;
            }
        }

        // Client area for a given control size: one centred line band, or
        // the padded area of a multiline edit with room for its scroll bars.
        Rectangle ClientArea(int w, int h)
        {
            if (!Multiline)
            {
                int th = FontHeight;
                // The top inset is at least 1, even when the control is shorter than a line. The
                // band is capped at h − 1 − py. For example, with h = 30, FontHeight 16 and S(8) =
                // 8: py = 7, the band height is min(22, 16) = 16, and the rect is (8, 7, w − 16,
                // 16).
                int py = Math.Max(1, (h - th) / 2), px = Theme.S(8);
                return new Rectangle(px, py,
                                     Math.Max(1, w - 2 * px),
                                     Math.Max(1, Math.Min(h - 1 - py, th)));
            }
            // Padding 6/3 scaled on each side. With the single-line height
            // recorded and no scroll bars, the top inset centres the first
            // line as a single-line field would.
            int sb = VScrollWidth, hb = HScrollHeight;
            int left = Theme.S(6) + 1, top = Theme.S(3) + 1;
            if (SingleLineHeight > 0 && sb + hb == 0)
                top = Math.Max(1, (SingleLineHeight - FontHeight) / 2);
            int right = sb > 0 ? sb + 1 : (Theme.S(6) + 1);
            int bottom = hb > 0 ? hb + 1 : (Theme.S(3) + 1);
            // Width and height never drop below 1, even for a control smaller than its padding.
            return new Rectangle(left, top,
                                 Math.Max(1, w - left - right),
                                 Math.Max(1, h - top - bottom));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // SWP_FRAMECHANGED makes the edit recalculate its non-client area.
            NativeUi.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0020 | 0x0010);
            if (Multiline) NativeUi.ThemeScrollBars(Handle, Theme.Dark);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The client area depends on the font height; recalculate it now.
            if (IsHandleCreated)
                NativeUi.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0020 | 0x0010);
        }

        public void Redraw()
        {
            if (!IsHandleCreated) return;
            if (Multiline) NativeUi.ThemeScrollBars(Handle, Theme.Dark);
            // RDW_FRAME also sends WM_NCPAINT, so the drawn frame repaints along with the client.
            NativeUi.RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero,
                                  0x0001 /*INVALIDATE*/ | 0x0400 /*FRAME*/);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCCALCSIZE && OwnFrame)
            {
                // The lParam RECT holds the proposed window rectangle in parent coordinates. The
                // client area is cut from it using offsets from ClientArea. For example, with
                // L=100, T=50, a 200×30 window and a single-line area of (8, 7, 184, 16), the
                // client becomes 108, 57, 292, 73.
                var rc = (NativeUi.RECT)Marshal.PtrToStructure(m.LParam, typeof(NativeUi.RECT));
                if (Multiline && VScrollWidth + HScrollHeight > 0)
                {
                    base.WndProc(ref m); // let native margins fit around
                                         // the scroll bars first
                }
                var area = ClientArea(rc.R - rc.L, rc.B - rc.T);
                // Right and bottom are set before left and top, because both are offsets from the
                // original rc.L and rc.T. Shifting L or T first would move the far edges twice.
                rc.R = rc.L + area.Right;
                rc.B = rc.T + area.Bottom;
                rc.L = rc.L + area.X;
                rc.T = rc.T + area.Y;
                Marshal.StructureToPtr(rc, m.LParam, false);
                // Returning zero keeps the client area's contents where they are. It also means
                // the rectangle written back is taken as the new client rectangle.
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg == WM_NCHITTEST && OwnFrame)
            {
                // Nowhere and border hits count as client, so the drawn frame
                // acts as part of the field.
                base.WndProc(ref m);
                long r = (long)m.Result;
                if (r == 0 || r == 18 /*HTBORDER*/) m.Result = (IntPtr)1; // HTCLIENT
                return;
            }
            if (m.Msg == WM_NCPAINT && OwnFrame)
            {
                // Every non-client repaint of this control draws our frame in the
                // same pass, over whatever the default handling painted there.
                base.WndProc(ref m);
                IntPtr dc = NativeUi.GetWindowDC(Handle);
                try { using (var g = Graphics.FromHdc(dc)) DrawFrame(g); }
                finally { NativeUi.ReleaseDC(Handle, dc); }
                m.Result = IntPtr.Zero;
                return;
            }

            // The DC handle is read before the base call, which may alter m. For WM_PRINTCLIENT
            // the wParam is the target DC.
            IntPtr dcIn = m.WParam;
            base.WndProc(ref m);

            // The placeholder and ellipsis are drawn after the native paint, so they land on top
            // of the edit's own text. The ellipsis is skipped while focused, so the caret and the
            // scrolled text stay visible.
            if (m.Msg == WM_PAINT && !Multiline)
            {
                NativeUi.DrawPlaceholder(Handle, IntPtr.Zero, placeholder,
                    PlaceholderFont ?? Font, PlaceholderAccent ? Theme.Accent : Theme.Text3);
                if (!Focused) NativeUi.DrawEllipsis(Handle, IntPtr.Zero, Text, Font, BackColor, ForeColor);
            }
            else if (m.Msg == WM_PRINTCLIENT && !Multiline && dcIn != IntPtr.Zero)
            {
                NativeUi.DrawPlaceholder(Handle, dcIn, placeholder,
                    PlaceholderFont ?? Font, PlaceholderAccent ? Theme.Accent : Theme.Text3);
                if (!Focused) NativeUi.DrawEllipsis(Handle, dcIn, Text, Font, BackColor, ForeColor);
            }
            // Bit 2 of lParam is PRF_NONCLIENT. The frame is only added when the caller asked for
            // the non-client area.
            if (m.Msg == WM_PRINT && OwnFrame && ((long)m.LParam & 2) != 0)
            {
                // The native edit would paint its classic frame into a capture DC.
                using (var g = Graphics.FromHdc(m.WParam)) DrawFrame(g);
            }
            else if (m.Msg == WM_SETFOCUS || m.Msg == WM_KILLFOCUS || m.Msg == WM_ENABLE)
            {
                // IsFlat and the colors depend on Enabled, so they are reapplied before the frame
                // repaints.
                if (m.Msg == WM_ENABLE) ApplyColors();
                Redraw(); // focus and enabled state change the frame
            }
        }

        void DrawFrame(Graphics g)
        {
            int w = Width, h = Height;
            bool interactive = Enabled && !ReadOnly;
            Color edge =
                status == 4 ? Theme.Error
                : status == 3 ? Theme.Warn
                : status == 2 ? Theme.Ok
                : IsFlat ? Theme.Separator
                : interactive ? Theme.FieldBorderStrong : Theme.FieldBorder;
            int pw = VScrollWidth + HScrollHeight;

            // The client area and scroll bars are left to the edit itself.
            var area = ClientArea(w, h);
            Region clip = g.Clip;
            // The excluded rectangle includes the scroll-bar strips, so the fill below never
            // paints over the native bars.
            g.ExcludeClip(new Rectangle(area.X, area.Y, area.Width + VScrollWidth, area.Height + HScrollHeight));

            // A multiline edit with scroll bars gets a square frame, because the native bars sit
            // flush against the edge. The frame is accent-colored while focused and editable.
            if (Multiline && pw > 0)
            {
                using (var b = new SolidBrush(BackColor))
                    g.FillRectangle(b, 0, 0, w, h);
                using (var p = new Pen(Focused && !ReadOnly ? Theme.Accent : edge))
                    g.DrawRectangle(p, 0, 0, w - 1, h - 1);
                // Restoring the clip before disposing matters: the Clip getter returns a copy, and
                // this method owns it.
                g.Clip = clip;
                clip.Dispose();
                return;
            }

            // The corners outside the rounded body show the parent's background.
            using (var b = new SolidBrush(Theme.Background(this)))
                g.FillRectangle(b, 0, 0, w, h);
            var oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            Theme.Fill(g, r, Theme.F(4), BackColor);
            Theme.Outline(g, r, Theme.F(4), edge);
            // Bottom line: the status color, or the accent while focused.
            Color baseColor = status >= 2 ? edge
                : Focused ? Theme.Accent : Theme.FieldBorderStrong;
            if (interactive)
            {
                // double the pen width when the control has focus
                float lineWidth = Focused ? Math.Max(2f, Theme.F(1.6f)) : 1;
                using (var p = new Pen(baseColor, lineWidth))
                    g.DrawLine(p, Theme.F(3), h - 0.5f - lineWidth / 2,
                               w - Theme.F(3), h - 0.5f - lineWidth / 2);
            }
            g.SmoothingMode = oldMode;
            g.Clip = clip;
            clip.Dispose();
        }
    }

    // A flat, owner-drawn button with an optional glyph.
    // Kind: 0 toolbar, 1 primary, 2 quiet, 3 danger, 4 section, 5 accent outline.
    public class UiButton : Button
    {
        int kind;    // 0 toolbar, 1 primary, 2 quiet, 3 danger, 4 section, 5 accent outline
        int glyph;   // optional mark: 1 folder, 2 key, 3 eye, 6 copy,
                     // 7 question, drawn before the text; 4/5 are the section
                     // disclosure chevron after the text, pointing right
                     // (collapsed) or down (expanded)
        bool hover, pressed;

        public int Kind { get { return kind; } set { kind = value; Invalidate(); } }
        public int Glyph { get { return glyph; } set { glyph = value; Invalidate(); } }

        public UiButton()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            FlatStyle = FlatStyle.Flat;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        /// <summary>
        /// Leaving the button drops the pressed look, even if the mouse is still down.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; pressed = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = true; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            int w = Width, h = Height;
            var bg = Theme.Background(this);
            using (var b = new SolidBrush(bg)) g.FillRectangle(b, 0, 0, w, h);
            // Filled kinds darken more when pressed, lighten on hover, and ring focus in their
            // text color.
            bool filled = kind == 1 || kind == 3 || (kind == 4 && Enabled);
            bool accent = kind == 5 && Enabled;
            Color fill, border, text;
            if (kind == 1) { fill = Theme.Accent; border = Theme.Accent; text = Theme.OnAccent; }
            else if (kind == 3) { fill = Theme.Error; border = Theme.Error; text = Theme.OnState; }
            else if (kind == 4 && Enabled) { fill = Theme.Bar; border = Theme.Bar; text = Color.White; }
            else if (kind == 2) { fill = bg; border = bg; text = Theme.Text2; }
            else if (accent) { fill = Theme.Field; border = Theme.Mix(Theme.Field, Theme.Accent, Theme.Dark ? 0.5f : 0.55f); text = Theme.Accent; }
            else { fill = Theme.Field; border = Theme.FieldBorder; text = Theme.Text; }
            if (Enabled)
            {
                if (pressed)
                    fill = accent ? Theme.Mix(Theme.Field, Theme.Accent, 0.12f)
                                  : Theme.Mix(fill, Color.Black, filled ? 0.14f : 0.06f);
                else if (hover)
                    fill = filled ? Theme.Mix(fill, Color.White, 0.12f)
                          : kind == 2 ? Theme.Band
                          : accent ? Theme.Mix(Theme.Field, Theme.Accent, Theme.Dark ? 0.08f : 0.06f)
                          : Theme.FieldHover;
                if (hover && kind == 2) { text = Theme.Accent; border = fill; }
                if ((hover || pressed) && accent) border = Theme.Accent;
            }
            else
            {
                // A disabled button blends 55% toward the background, and its text fades toward
                // that fill.
                fill = Theme.Mix(fill, bg, 0.55f);
                border = Theme.Mix(border, bg, 0.55f);
                text = Theme.Mix(text, fill, Theme.Dark ? 0.62f : 0.5f);
            }

            // A rounded antialiased body, a shadow line under toolbar
            // buttons and a focus ring inside the edge.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            Theme.Fill(g, rc, Theme.F(4), fill);
            Theme.Outline(g, rc, Theme.F(4), border);
            if (kind == 0 && Enabled)
                using (var shadow = new Pen(Theme.FieldBorderStrong))
                    g.DrawLine(shadow, Theme.F(3), h - 1, w - Theme.F(3), h - 1);
            if (Focused && ShowFocusCues)
                Theme.Outline(g, new RectangleF(2.5f, 2.5f, w - 5, h - 5),
                              Theme.F(3), filled ? text : Theme.Text, Disabled.Ring);

            // Glyph and text are centred together.
            float si = Theme.F(16);
            float gp = Math.Max(1.2f, Theme.F(1.4f));
            string s = Text ?? "";
            int tw = s.Length > 0 ? Theme.MeasureWidth(s, Font) : 0;
            // Glyph, gap and text are measured together. For example, with scale 1, a 16 glyph, an
            // 8 gap and 60 text: total 84, so ox = 8 in a 100-wide button.
            float total = (glyph > 0 ? si : 0) + (glyph > 0 && tw > 0 ? Theme.F(8) : 0) + tw;
            float ox = (w - total) / 2;
            bool section = glyph == 4 || glyph == 5;
            if (section)
            {
                // A smaller chevron, placed after the title.
                si = Theme.F(10);
                // Section buttons centre text, gap and the 10-unit chevron, with the chevron
                // placed after the text.
                ox = (w - tw - Theme.F(8) - si) / 2;
            }
            if (glyph > 0 && !section)
            {
                var ri = new RectangleF(ox, (h - si) / 2, si, si);
                if (glyph == 1) Glyphs.Folder(g, ri, text, gp);
                else if (glyph == 2) Glyphs.Key(g, ri, text, gp);
                else if (glyph == 3) Glyphs.Eye(g, ri, text, gp);
                else if (glyph == 6) Glyphs.Copy(g, ri, text, gp);
                else if (glyph == 7) Glyphs.Question(g, ri, text, gp);
                // The gap after the glyph applies only when there is text.
                ox += si + (tw > 0 ? Theme.F(8) : 0);
            }
            g.SmoothingMode = SmoothingMode.None;
            if (tw > 0) Theme.DrawText(g, s, Font,
                new Rectangle((int)Math.Round(ox), 0, tw + 2, h - 1), text, false, false);
            if (section)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Glyphs.Chevron(g, new RectangleF(ox + tw + Theme.F(8), (h - si) / 2, si, si), text, gp, glyph == 5);
            }
        }
    }

    // A card or section. Kind 0: a GroupBox replacement with the surface
    // fill, hairline and bold inset title. Kind 1: the command bar and band
    // chrome, drawn as a flat block with an optional top separator.
    public class Card : Panel
    {
        string title = "";
        public float TitleTop = 10f, TitleFontSize = 15f;
        int kind;
        bool topLine = true;
        bool highlighted;
        public string Title { get { return title; } set { title = value ?? ""; Invalidate(); } }
        public int Kind { get { return kind; } set { kind = value; Invalidate(); } }
        public bool TopLine
        {
            get { return topLine; }
            set
            {
                if (topLine == value) return;
                topLine = value; Invalidate();
            }
        }
        public bool Highlighted
        {
            get { return highlighted; }
            set { if (highlighted == value) return; highlighted = value; Invalidate(); }
        }

        public Card()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Kind 0 paints the parent background under its rounded corners. Kind 1 fills with its
            // own BackColor.
            Color bg = kind == 0 ? Theme.Background(this) : BackColor;
            using (var b = new SolidBrush(bg)) e.Graphics.FillRectangle(b, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            if (kind != 0)
            {
                if (topLine)
                    using (var p = new Pen(Theme.Separator))
                        g.DrawLine(p, 0, 0, Width, 0);
                return;
            }
            // Rounded card with an 8-unit corner: a dashed accent edge when
            // highlighted, otherwise a separator hairline.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Theme.Fill(g, rc, Theme.F(8), BackColor);
            if (highlighted)
            {
                using (var p = Theme.RoundRect(rc, Theme.F(8)))
                using (var pen = new Pen(Theme.Accent, Math.Max(1, Theme.F(1))))
                {
                    // Dash lengths are in multiples of the pen width.
                    pen.DashPattern = new float[] { 4, 3 };
                    g.DrawPath(pen, p);
                }
            }
            else Theme.Outline(g, rc, Theme.F(8), Theme.Separator);
            g.SmoothingMode = SmoothingMode.None;
            if (title.Length > 0)
            {
                var f = Theme.GetFont(TitleFontSize, true);
                int tw = Theme.MeasureWidth(title, f);
                // TitleTop is scaled like other layout units. The title rect is exactly as wide as
                // the text plus 2.
                Theme.DrawText(g, title, f, new Rectangle(Theme.S(16), Theme.S(TitleTop),
                               tw + 2, Theme.S(24)), Theme.Text);
            }
        }
    }

    // A panel whose native scroll bars follow the theme's dark mode.
    public class ScrollPanel : Panel
    {
        public ScrollPanel()
        {
            DoubleBuffered = true;
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeUi.ThemeScrollBars(Handle, Theme.Dark);
        }
        public void Redraw()
        {
            if (IsHandleCreated) NativeUi.ThemeScrollBars(Handle, Theme.Dark);
            Invalidate(true);
        }
    }

    // A read-only note with an optional state mark, drawn plain or as a
    // rounded banner. Kinds: 1 working, 2 ok, 3 warn, 4 error, 5 info, 0 plain.
    public class Note : Control
    {
        public bool Strong;
        int kind;
        float dotSize = 15f;
        bool banner = true;
        public bool Announce;
        public int Kind { get { return kind; } set { if (kind != value) { kind = value; Invalidate(); } } }
        public float DotSize { get { return dotSize; } set { dotSize = value; Invalidate(); } }
        public bool Banner { get { return banner; } set { banner = value; Invalidate(); } }

        public Note()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        public void ShowState(int kind, string text)
        {
            // The note is made visible before the state is set, so a hidden note shows its new
            // state.
            Visible = true;
            Kind = kind;
            // Setting the same text raises no TextChanged. The explicit call still announces a
            // repeated message.
            if (Text != (text ?? "")) Text = text;
            else RaiseAnnouncement();
        }

        void RaiseAnnouncement()
        {
            if (!Announce || string.IsNullOrEmpty(Text) || !IsHandleCreated) return;
            // The Alert role and a name equal to the text let clients that read the object get the
            // message.
            AccessibleRole = AccessibleRole.Alert;
            AccessibleName = Text;
            bool ok = false;
            try
            {
                // The result is false when the notification is not delivered. The MSAA system
                // alert is then raised as a fallback.
                ok = Notify();
            }
            catch { }
            if (!ok)
            {
                try { AccessibilityNotifyClients(AccessibleEvents.SystemAlert, -1); }
                catch { }
            }
        }

        // Its own method, so a runtime without these automation types (Mono) fails inside the
        // try above when this is compiled, not when the caller is.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        bool Notify()
        {
            return AccessibilityObject.RaiseAutomationNotification(AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent, Text);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e); Invalidate();
            RaiseAnnouncement();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            int w = Width, h = Height;
            using (var b = new SolidBrush(Theme.Background(this))) g.FillRectangle(b, 0, 0, w, h);
            string s = Text ?? "";
            if (banner)
            {
                Color fill = kind == 2 ? Theme.OkTint : kind == 3 ? Theme.WarnTint
                           : kind == 4 ? Theme.ErrorTint : Theme.CardSurface;
                // The edge is the fill blended 45% toward the state color. Working and info notes
                // use the separator.
                Color edge = kind >= 2 ? Theme.Mix(fill, Theme.StateColor(kind), 0.45f) : Theme.Separator;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var rc = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
                Theme.Fill(g, rc, Theme.F(6), fill);
                Theme.Outline(g, rc, Theme.F(6), edge);
                float iz = Theme.F(16);
                int x = Theme.S(14);
                if (kind > 0)
                {
                    Glyphs.StatusDot(g, new RectangleF(x, (h - iz) / 2, iz, iz), kind);
                    x += (int)iz + Theme.S(10);
                }
                g.SmoothingMode = SmoothingMode.None;
                Theme.DrawText(g, s, Font, new Rectangle(x, 0, Math.Max(1, w - x - Theme.S(12)), h), Theme.Text);
                return;
            }
            float si = Theme.F(dotSize);
            int textX = 0;
            if (kind > 0)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Glyphs.StatusDot(g, new RectangleF(0.5f, (h - si) / 2, si, si), kind);
                g.SmoothingMode = SmoothingMode.None;
                // The text starts after the mark plus a gap of S(7).
                textX = (int)si + Theme.S(7);
            }
            // Strong text ignores the state color. Otherwise only error and warn color the text.
            Color tc = Strong ? Theme.Text : kind == 4 ? Theme.Error : kind == 3 ? Theme.Warn : Theme.Text2;
            Theme.DrawText(g, s, Font, new Rectangle(textX, 0, Math.Max(1, w - textX), h), tc);
        }
    }
}
