using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// Small line icons drawn as vectors into <c>r</c>, with round caps and joins; <c>w</c> is
    /// the stroke width. The caller sets the smoothing mode.
    /// </summary>
    public static class Glyphs
    {
        static PointF P(RectangleF r, float x, float y) { return new PointF(r.X + r.Width * x, r.Y + r.Height * y); }
        static RectangleF R(RectangleF r, float x, float y, float w, float h)
        {
            return new RectangleF(r.X + r.Width * x, r.Y + r.Height * y, r.Width * w, r.Height * h);
        }
        static Pen RoundPen(Color c, float w)
        {
            return new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        }

        /// <summary>The brand mark on whole pixels, via the shared geometry.</summary>
        public static void Logo(Graphics g, RectangleF r, Color c)
        {
            LogoMark.DrawOnPixelGrid(g, (int)Math.Round(r.X), (int)Math.Round(r.Y), (int)Math.Round(Math.Min(r.Width, r.Height)), c);
        }

        public static void Check(Graphics g, RectangleF r, Color c, float w)
        {
            using (Pen p = RoundPen(c, w))
                g.DrawLines(p, new[] { P(r, 0.24f, 0.52f), P(r, 0.42f, 0.70f), P(r, 0.77f, 0.32f) });
        }

        /// <summary>
        /// A chevron pointing right, or down when <paramref name="down"/> is set (the expanded
        /// disclosure chevron, UiButton glyph 5).
        /// </summary>
        public static void Chevron(Graphics g, RectangleF r, Color c, float w, bool down)
        {
            using (Pen p = RoundPen(c, w))
                if (down) g.DrawLines(p, new[] { P(r, 0.18f, 0.36f), P(r, 0.5f, 0.64f), P(r, 0.82f, 0.36f) });
                else g.DrawLines(p, new[] { P(r, 0.36f, 0.18f), P(r, 0.64f, 0.5f), P(r, 0.36f, 0.82f) });
        }

        public static void Sun(Graphics g, RectangleF r, Color c, float w)
        {
            using (Pen p = RoundPen(c, w))
            {
                g.DrawEllipse(p, R(r, 0.32f, 0.32f, 0.36f, 0.36f));
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    float x = (float)Math.Cos(a), y = (float)Math.Sin(a);
                    g.DrawLine(p, P(r, 0.5f + 0.30f * x, 0.5f + 0.30f * y), P(r, 0.5f + 0.44f * x, 0.5f + 0.44f * y));
                }
            }
        }

        /// <summary>
        /// A crescent: the circle around the centre with a circle to its upper right cut away;
        /// the angles are where the two circles meet.
        /// </summary>
        public static void Moon(Graphics g, RectangleF r, Color c, float w)
        {
            using (Pen p = RoundPen(c, w))
            using (GraphicsPath q = new GraphicsPath())
            {
                q.AddArc(R(r, 0.14f, 0.14f, 0.72f, 0.72f), 14.6f, 252.2f);
                q.AddArc(R(r, 0.42f, 0.02f, 0.60f, 0.60f), 216.8f, -152.2f);
                q.CloseFigure();
                g.DrawPath(p, q);
            }
        }

        /// <summary>Two overlapping sheets: the front one whole, the back one where it shows.</summary>
        public static void Copy(Graphics g, RectangleF r, Color c, float w)
        {
            using (Pen p = RoundPen(c, w))
            {
                using (GraphicsPath q = Theme.RoundRect(R(r, 0.34f, 0.30f, 0.50f, 0.60f), r.Width * 0.08f))
                    g.DrawPath(p, q);
                g.DrawLines(p, new[] { P(r, 0.34f, 0.70f), P(r, 0.16f, 0.70f), P(r, 0.16f, 0.10f), P(r, 0.64f, 0.10f), P(r, 0.64f, 0.30f) });
            }
        }

        public static void Folder(Graphics g, RectangleF r, Color c, float w)
        {
            using (Pen p = RoundPen(c, w))
                g.DrawPolygon(p, new[] { P(r, 0.10f, 0.80f), P(r, 0.10f, 0.22f), P(r, 0.38f, 0.22f), P(r, 0.46f, 0.32f), P(r, 0.90f, 0.32f), P(r, 0.90f, 0.80f) });
        }

        public static void Key(Graphics g, RectangleF r, Color c, float w)
        {
            using (Pen p = RoundPen(c, w))
            {
                g.DrawEllipse(p, R(r, 0.10f, 0.32f, 0.34f, 0.34f));
                g.DrawLine(p, P(r, 0.44f, 0.49f), P(r, 0.90f, 0.49f));
                g.DrawLine(p, P(r, 0.78f, 0.49f), P(r, 0.78f, 0.64f));
                g.DrawLine(p, P(r, 0.64f, 0.49f), P(r, 0.64f, 0.60f));
            }
        }

        public static void Eye(Graphics g, RectangleF r, Color c, float w)
        {
            using (Pen p = RoundPen(c, w))
            {
                g.DrawBezier(p, P(r, 0.08f, 0.5f), P(r, 0.30f, 0.18f), P(r, 0.70f, 0.18f), P(r, 0.92f, 0.5f));
                g.DrawBezier(p, P(r, 0.08f, 0.5f), P(r, 0.30f, 0.82f), P(r, 0.70f, 0.82f), P(r, 0.92f, 0.5f));
                g.DrawEllipse(p, R(r, 0.38f, 0.38f, 0.24f, 0.24f));
            }
        }

        public static void Question(Graphics g, RectangleF r, Color c, float w)
        {
            using (Pen p = RoundPen(c, w))
            {
                // From the left over the top and round to the bottom of the hook, then the stem.
                g.DrawArc(p, R(r, 0.34f, 0.16f, 0.32f, 0.32f), 180, 270);
                g.DrawLine(p, P(r, 0.5f, 0.48f), P(r, 0.5f, 0.60f));
                // A near-zero segment: the round caps make it the dot.
                g.DrawLine(p, P(r, 0.5f, 0.80f), P(r, 0.5f, 0.81f));
            }
        }

        /// <summary>
        /// A filled circle in the state's colour with its mark: 1 working (three dots), 2 a tick,
        /// 3 an exclamation mark, 4 a cross, 5 an "i".
        /// </summary>
        public static void StatusDot(Graphics g, RectangleF r, int kind)
        {
            using (SolidBrush b = new SolidBrush(Theme.StateColor(kind)))
                g.FillEllipse(b, r);
            using (Pen p = RoundPen(Theme.OnState, Math.Max(1.2f, r.Width * 0.12f)))
            {
                switch (kind)
                {
                    case 1:
                        for (int i = 0; i < 3; i++)
                            g.DrawLine(p, P(r, 0.28f + 0.22f * i, 0.5f), P(r, 0.29f + 0.22f * i, 0.5f));
                        break;
                    case 2:
                        g.DrawLines(p, new[] { P(r, 0.28f, 0.52f), P(r, 0.44f, 0.67f), P(r, 0.72f, 0.35f) });
                        break;
                    case 3:
                        g.DrawLine(p, P(r, 0.5f, 0.26f), P(r, 0.5f, 0.56f));
                        g.DrawLine(p, P(r, 0.5f, 0.73f), P(r, 0.5f, 0.74f));
                        break;
                    case 4:
                        g.DrawLine(p, P(r, 0.33f, 0.33f), P(r, 0.67f, 0.67f));
                        g.DrawLine(p, P(r, 0.67f, 0.33f), P(r, 0.33f, 0.67f));
                        break;
                    case 5:
                        g.DrawLine(p, P(r, 0.5f, 0.26f), P(r, 0.5f, 0.27f));
                        g.DrawLine(p, P(r, 0.5f, 0.44f), P(r, 0.5f, 0.74f));
                        break;
                }
            }
        }
    }

    /// <summary>
    /// The Windows icon font (Segoe Fluent Icons, else Segoe MDL2 Assets) where it is installed.
    /// </summary>
    public static class SystemGlyphs
    {
        // The installed family, or null.
        static readonly string family = Find();

        static string Find()
        {
            foreach (string n in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
            {
                // Windows throws for a missing family; Mono substitutes another one.
                try { using (FontFamily f = new FontFamily(n)) if (f.Name == n) return n; }
                catch (ArgumentException) { }
            }
            return null;
        }

        public static bool Available { get { return family != null; } }

        /// <summary>Draws <paramref name="glyph"/> at <paramref name="px"/> pixels, centred in <paramref name="area"/>.</summary>
        public static void Draw(Graphics g, char glyph, Rectangle area, Color c, int px)
        {
            if (!Available) return;
            using (Font f = new Font(family, px, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, glyph.ToString(), f, area, c, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>The administrator shield, scaled into a rectangle.</summary>
    public static class UacShield
    {
        public static void Draw(Graphics g, Rectangle r)
        {
            // The icon picks its image nearest the size.
            using (Icon ic = new Icon(SystemIcons.Shield, r.Size)) g.DrawIcon(ic, r);
        }
    }
}
