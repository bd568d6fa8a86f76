using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    // ------------------------------------------------------------------
    // Progress line - Windows 10/11's native thin determinate bar. A
    // neutral track with an accent fill.
    //
    // Determinate - the start of the bar is anchored at zero and it grows
    // proportionally, as Windows' own progress bars do. Work that has no
    // size to give leaves the percentage unset and runs an indeterminate
    // sweep, so the bar is always the honest representation of the work
    // in hand.
    // ------------------------------------------------------------------
    public class ProgressLine : Control
    {
        /// <summary>
        /// -1 means the size of the work is unknown and the sweep runs. 0..100 is a filled share.
        /// </summary>
        private int percent = -1;

        public int Percent
        {
            get { return percent; }
            set
            {
                // Values are clamped to -1..100. For example, 150 becomes 100, and -5 becomes -1,
                // which means unsized.
                int v = Math.Max(-1, Math.Min(100, value));
                if (v != percent)
                {
                    percent = v;
                    // The sweep timer only runs while there is no figure to
                    // show.
                    UpdateTimer();
                    Invalidate();
                }
            }
        }

        // The timer drives the walking band while the work is unsized.
        private Timer timer = new Timer();

        public ProgressLine()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Selectable, false);
            timer.Interval = 40;
            timer.Tick += delegate
            {
                // This re-checks the state so a late tick after hiding or sizing does not repaint.
                if (Visible && percent < 0) Invalidate();
            };
        }

        private void UpdateTimer() { timer.Enabled = Visible && percent < 0; }

        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateTimer(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush back = new SolidBrush(Theme.Background(this)))
                g.FillRectangle(back, 0, 0, Width, Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF track = new RectangleF(0, 0, Width, Height);
            // A radius of half the height gives fully rounded ends.
            Theme.Fill(g, track, Height / 2f, Theme.Track);
            float segment, start;
            if (percent < 0)
            {
                // Unsized work - the band walks the bar on a triangle wave,
                // easing at each end the way Windows 10's progress band does.
                segment = Width * 0.28f;
                // TickCount turns negative after about 24.9 days of uptime; masking off the sign
                // bit keeps the modulo result in 0..2799, so t stays in 0..2.
                int phase = Environment.TickCount & int.MaxValue;
                // One lap takes 2800 ms. For example, a phase of 4200 gives 4200 % 2800 = 1400, so
                // t = 1 and the band sits at the far end.
                float t = (phase % 2800) / 1400f;      // 0..2 over one lap
                float f = t <= 1f ? t : 2f - t;        // triangle wave, 0..1..0
                // For example, f = 0.25 becomes 0.25 * 0.25 * (3 - 0.5) = 0.15625, while f = 0.5
                // stays 0.5. The band slows near both ends.
                f = f * f * (3f - 2f * f);             // smoothstep - ease at each end
                // The start ranges from 0 to Width - segment, so the band never leaves the track.
                // At Width 200 the segment is 56 and the start runs 0..144.
                start = (Width - segment) * f;
            }
            else
            {
                // Sized work - the start of the bar is anchored at zero and
                // the fill grows proportionally, which is what Windows means
                // by a determinate progress bar.
                start = 0f;
                // For example, Width 200 at 25 percent gives a 50 px fill.
                segment = Width * percent / 100f;
            }
            // Fills under half a pixel are skipped, so 0 percent shows the bare track.
            if (segment > 0.5f)
                Theme.Fill(g, new RectangleF(start, 0, segment, Height), Height / 2f, Theme.Accent);
        }
    }

    // ------------------------------------------------------------------
    // Header - a flat strip anchored top: the window's identity, the logo
    // mark and the window's title.
    // ------------------------------------------------------------------
    public class Header : Control
    {
        private string title = "";
        private bool showLogo = true;
        public float TitleFontSize = 27f;
        /// <summary>
        /// Null is stored as an empty string, so measuring and drawing always get a string.
        /// </summary>
        public string Title { get { return title; } set { title = value ?? ""; Invalidate(); } }
        public bool ShowLogo { get { return showLogo; } set { showLogo = value; Invalidate(); } }

        public Header()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int h = Height;
            using (SolidBrush back = new SolidBrush(Theme.Surface))
                g.FillRectangle(back, 0, 0, Width, h);
            float x = Theme.F(40f);
            if (showLogo)
            {
                // The logo mark in the app's accent colour, via the shared geometry.
                float m = Theme.F(32f);
                Glyphs.Logo(g, new RectangleF(x, (h - m) / 2.0f, m, m), Theme.Accent);
                x += m + Theme.F(14f);
            }
            Font f = Theme.GetFont(TitleFontSize, true, false);
            // The text rectangle is the measured width plus 2, starting at x, so the title never
            // overlaps the logo.
            int tw = Theme.MeasureWidth(title, f);
            Theme.DrawText(g, title, f, new Rectangle((int)x, 0, tw + 2, h), Theme.Text, false, false);
        }
    }

    public class Bar : Control
    {
        public float LogoTop = 20f, LogoSize = 22f;
        public Bar()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Selectable, false);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush back = new SolidBrush(Theme.Bar))
                e.Graphics.FillRectangle(back, 0, 0, Width, Height);
            float ls = Theme.F(LogoSize);
            Glyphs.Logo(e.Graphics, new RectangleF((Width - ls) / 2f, Theme.F(LogoTop), ls, ls), Color.White);
        }
    }
}
