/*
 * Supplies the app's own painted pieces for a vertical bar: a side bar with a rotated caption,
 * buttons whose hover, focus and lock states set an overlay and the glyph alpha, a mode button
 * that marks the active choice, and rounded field-styled boxes for status and lists. Colours and
 * scaling come from ZenlaLia.Theme. BarButton.OnPaint calls the virtual Area, GlyphColor and
 * PaintGround members, so ModeButton changes only those. GridRow is a plain record of cell text
 * and row flags with no logic of its own.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeviceTorravo
{
    internal class SideBar : ZenlaLia.Bar
    {
        public string Caption = "Device-TorraVo";
        public float CaptionBottom = 58f;
        public float FontSize = 16f;
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush back = new SolidBrush(ZenlaLia.Theme.Bar))
                g.FillRectangle(back, 0, 0, Width, Height);
            // With no caption only the plain background remains, and since base.OnPaint is never
            // called the logo that Bar paints does not appear here either.
            if (String.IsNullOrEmpty(Caption)) return;
            using (Font f = new Font(ZenlaLia.Theme.GetFont(FontSize, false, false), FontStyle.Bold))
            {
                int w = ZenlaLia.Theme.MeasureWidth(Caption, f);
                int fh = f.Height;
                // The text is drawn at x=2, so the extra 4 pixels leave a 2-pixel margin on each
                // side. Math.Max keeps both sizes at least 1, because a Bitmap cannot have a zero
                // dimension.
                using (Bitmap layer = new Bitmap(Math.Max(1, w + 4), Math.Max(1, fh), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics gg = Graphics.FromImage(layer))
                    {
                        // The layer is filled with the bar colour before the text goes on, so the
                        // text edges are smoothed against that colour rather than against
                        // transparent pixels.
                        using (SolidBrush b = new SolidBrush(ZenlaLia.Theme.Bar))
                            gg.FillRectangle(b, 0, 0, layer.Width, layer.Height);
                        TextRenderer.DrawText(gg, Caption, f, new Rectangle(2, 0, w + 2, fh), Color.White,
                            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    }
                    // Rotating by 270 degrees makes the text read bottom to top and swaps the
                    // sizes: a 120-pixel caption with a 22-pixel font gives 124x22, which becomes
                    // 22x124.
                    layer.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    // The strip is centred horizontally, and its bottom edge sits CaptionBottom scaled
                    // units above the bar's bottom.
                    g.DrawImageUnscaled(layer, (Width - layer.Width) / 2, Height - ZenlaLia.Theme.S(CaptionBottom) - layer.Height);
                }
            }
        }
    }

    internal class BarButton : ZenlaLia.GlyphButton
    {
        /// <summary>
        /// Set on mouse enter and cleared on mouse leave; OnPaint uses it to decide whether to draw
        /// the hover overlay.
        /// </summary>
        private bool over;
        protected virtual Rectangle Area { get { return new Rectangle(0, 0, Width, Height); } }
        protected virtual Color GlyphColor { get { return (Enabled && !Locked) ? Color.White : Color.FromArgb(160, 255, 255, 255); } }
        /// <summary>
        /// Called after the bar fill and before the hover overlay and focus ring, so those draw on
        /// top of whatever a subclass paints here.
        /// </summary>
        protected virtual void PaintGround(Graphics g) { }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); over = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); over = false; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush bar = new SolidBrush(ZenlaLia.Theme.Bar))
                g.FillRectangle(bar, 0, 0, Width, Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle area = Area;
            // The half-pixel inset puts 1-pixel anti-aliased edges on pixel centres: a 40x40 area
            // becomes 0.5, 0.5, 39, 39.
            RectangleF r = new RectangleF(area.X + 0.5f, area.Y + 0.5f, area.Width - 1f, area.Height - 1f);
            PaintGround(g);
            if (over && Enabled && !Locked)
                ZenlaLia.Theme.Fill(g, r, ZenlaLia.Theme.F(4f), Color.FromArgb(56, 255, 255, 255));
            if (Focused && ShowFocusCues)
                ZenlaLia.Disabled.FocusRing(g, new RectangleF(r.X + 1f, r.Y + 1f, r.Width - 2f, r.Height - 2f), ZenlaLia.Theme.F(4f));
            Color col = GlyphColor;
            // If there is no glyph code, or no system glyph font, a vector pictogram is drawn
            // instead. It sits in an 18-unit square centred in Area, with a stroke never thinner
            // than 1.2.
            if (Glyph != 0 && ZenlaLia.SystemGlyphs.Available)
            {
                g.SmoothingMode = SmoothingMode.None;
                ZenlaLia.SystemGlyphs.Draw(g, Glyph, area, col, ZenlaLia.Theme.S(16f));
            }
            else
            {
                float p = ZenlaLia.Theme.F(18f);
                ZenlaLia.Pictogram.Draw(g, Picture,
                    new RectangleF(area.X + (area.Width - p) / 2f, area.Y + (area.Height - p) / 2f, p, p),
                    col, Math.Max(1.2f, ZenlaLia.Theme.F(1.4f)));
            }
        }
    }

    internal class ModeButton : BarButton
    {
        private bool active;
        public bool Active { get { return active; } set { if (active != value) { active = value; Invalidate(); } } }
        /// <summary>
        /// Returns the largest square centred in the control, so a 48x40 button gives s=40 at x=4,
        /// y=0.
        /// </summary>
        protected override Rectangle Area { get { int s = Math.Min(Width, Height); return new Rectangle((Width - s) / 2, (Height - s) / 2, s, s); } }
        /// <summary>
        /// Three alpha levels: active is opaque, inactive is 166, and locked or disabled is 102.
        /// </summary>
        protected override Color GlyphColor { get { return (!Locked && Enabled) ? (active ? Color.White : Color.FromArgb(166, 255, 255, 255)) : Color.FromArgb(102, 255, 255, 255); } }
        protected override void PaintGround(Graphics g)
        {
            if (!active) return;
            Rectangle a = Area;
            ZenlaLia.Theme.Fill(g, new RectangleF(a.X + 0.5f, a.Y + 0.5f, a.Width - 1f, a.Height - 1f),
                ZenlaLia.Theme.F(4f), Color.FromArgb(31, 255, 255, 255));
            float barH = ZenlaLia.Theme.F(16f), marker = ZenlaLia.Theme.F(3f);
            // The marker is placed against the control's left edge rather than Area. It is 3 units
            // wide and 16 tall, centred vertically, with a corner radius of half its width so it
            // forms a pill.
            ZenlaLia.Theme.Fill(g, new RectangleF(0, (Height - barH) / 2f, marker, barH), marker / 2f, Color.White);
        }
    }

    internal class StatusBox : Control
    {
        public StatusBox()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            // Together with TabStop = false, this keeps keyboard focus off the box.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = ZenlaLia.Theme.Field;
        }
        public void Recolor() { BackColor = ZenlaLia.Theme.Field; Invalidate(true); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The Theme.Background(this) fill gives the pixels outside the rounded corners that
            // colour, not the BackColor set to Field.
            using (SolidBrush back = new SolidBrush(ZenlaLia.Theme.Background(this)))
                g.FillRectangle(back, 0, 0, Width, Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            ZenlaLia.Theme.Fill(g, r, ZenlaLia.Theme.F(4f), ZenlaLia.Theme.Field);
            ZenlaLia.Theme.Outline(g, r, ZenlaLia.Theme.F(4f), ZenlaLia.Theme.FieldBorder, 1f);
        }
    }

    internal class ListFrame : Panel
    {
        public ListFrame()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            // One pixel of padding keeps docked children inside the drawn outline.
            Padding = new Padding(1);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush b = new SolidBrush(ZenlaLia.Theme.Background(this)))
                g.FillRectangle(b, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            ZenlaLia.Theme.Fill(g, r, ZenlaLia.Theme.F(4f), ZenlaLia.Theme.Field);
            ZenlaLia.Theme.Outline(g, r, ZenlaLia.Theme.F(4f), ZenlaLia.Theme.FieldBorder, 1f);
        }
    }

    internal class GridRow
    {
        public object Tag;
        /// <summary>
        /// Empty arrays rather than null, so Length and loops work without checks.
        /// </summary>
        public string[] Cells = new string[0];
        public string[] Badges = new string[0];
        public bool Checked;
        public string Dot = "";
        public string Tip = "";
        public bool Dim;
    }
}
