using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    /// <summary>
    /// A banner in the look of a ZenlaLia Note (tint and edge by kind, the status dot in front),
    /// whose text wraps, with buttons at its right end. With a Lead the bar is one line: the lead
    /// in bold, the text directly behind it.
    /// </summary>
    internal class NoteBar : Control
    {
        private readonly List<UiButton> buttons = new List<UiButton>();
        // Buttons hidden through ShowButton. Visible itself reads false while the bar is hidden,
        // so it cannot tell what the bar will show.
        private readonly List<UiButton> hidden = new List<UiButton>();

        /// <summary>
        /// The kind of a Note: 1 working, 2 ok, 3 warn, 4 error, 5 info, 0 plain. The callers
        /// recolour the bar after setting it or its text.
        /// </summary>
        public int Kind;
        public string Lead = "";

        public NoteBar()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Theme.GetFont(13);
        }

        private Color Fill
        {
            get { return Kind == 2 ? Theme.OkTint : Kind == 3 ? Theme.WarnTint : Kind == 4 ? Theme.ErrorTint : Theme.CardSurface; }
        }

        public UiButton AddButton(string text, EventHandler click)
        {
            UiButton b = Ui.NewButton(text, "normal", "");
            b.Font = Theme.GetFont(12.5f);
            b.Click += click;
            buttons.Add(b);
            Controls.Add(b);
            return b;
        }

        public void ShowButton(UiButton b, bool visible)
        {
            hidden.Remove(b);
            if (!visible) hidden.Add(b);
            b.Visible = visible;
            Arrange();
        }

        private static int ButtonWidth(UiButton b)
        {
            return Theme.MeasureWidth(b.Text, b.Font) + Theme.S(24);
        }

        /// <summary>Room the shown buttons take at the right end, their gap to the text included.</summary>
        private int ButtonsRoom()
        {
            int w = 0;
            foreach (UiButton b in buttons)
                if (!hidden.Contains(b)) w += ButtonWidth(b) + Theme.S(6);
            // The group ends 4 from the edge and keeps 12 to the text (6 of them counted above).
            return w == 0 ? Theme.S(12) : w + Theme.S(10);
        }

        private int TextLeft { get { return Kind > 0 ? Theme.S(40) : Theme.S(14); } }

        private int TextWidth(int width)
        {
            return Math.Max(1, width - TextLeft - ButtonsRoom());
        }

        private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix;

        /// <summary>
        /// Pixel height the bar needs at a pixel width: the wrapped text with 7 above and below,
        /// never under one line of 32. A bar with a lead stays one line.
        /// </summary>
        public int HeightFor(int width)
        {
            if (Lead.Length > 0) return Theme.S(32);
            Size sz = TextRenderer.MeasureText(Text, Font, new Size(TextWidth(width), int.MaxValue), Wrap);
            return Math.Max(Theme.S(32), sz.Height + Theme.S(14));
        }

        /// <summary>Places the buttons at the right end, right to left, vertically centred.</summary>
        public void Arrange()
        {
            int x = Width - Theme.S(4), h = Theme.S(24);
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                UiButton b = buttons[i];
                if (hidden.Contains(b)) continue;
                int w = ButtonWidth(b);
                x -= w;
                b.SetBounds(x, (Height - h) / 2, w, h);
                x -= Theme.S(6);
            }
        }

        public void Recolor()
        {
            // The buttons take the tint as their ground.
            BackColor = Fill;
            Invalidate(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = Width, h = Height;
            using (SolidBrush b = new SolidBrush(Theme.Background(this))) g.FillRectangle(b, 0, 0, w, h);
            Color fill = Fill;
            Color edge = Kind >= 2 ? Theme.Mix(fill, Theme.StateColor(Kind), 0.45f) : Theme.Separator;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF rc = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            Theme.Fill(g, rc, Theme.F(6), fill);
            Theme.Outline(g, rc, Theme.F(6), edge);
            if (Kind > 0)
            {
                float iz = Theme.F(16);
                Glyphs.StatusDot(g, new RectangleF(Theme.S(14), (h - iz) / 2, iz, iz), Kind);
            }
            g.SmoothingMode = SmoothingMode.None;

            int x = TextLeft, tw = TextWidth(w);
            string s = Text;
            if (Lead.Length > 0)
            {
                Font bold = Theme.GetFont(13, true);
                int lw = Math.Min(tw, Theme.MeasureWidth(Lead, bold));
                Theme.DrawText(g, Lead, bold, new Rectangle(x, 0, lw, h), Theme.Text);
                Theme.DrawText(g, s, Font, new Rectangle(x + lw, 0, tw - lw, h), Theme.Text);
                return;
            }
            Size sz = TextRenderer.MeasureText(s, Font, new Size(tw, int.MaxValue), Wrap);
            // Wrapped while the lines fit the bar (a few pixels of rounding spared), else one line
            // that ends in an ellipsis.
            if (sz.Height <= h - Theme.S(8))
                TextRenderer.DrawText(g, s, Font, new Rectangle(x, (h - sz.Height) / 2, tw, sz.Height), Theme.Text, Wrap);
            else
                Theme.DrawText(g, s, Font, new Rectangle(x, 0, tw, h), Theme.Text);
        }
    }
}
