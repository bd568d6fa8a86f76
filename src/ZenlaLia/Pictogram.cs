/*
 * Draws small line-art icons, chosen by a name string, into any rectangle with GDI+. Every
 * coordinate is a fraction of the target rectangle, so one set of numbers fits any size. Draw maps
 * those fractions to pixels through P and R, strokes with one round-capped pen and fills with one
 * brush in the caller's color, and sets the Graphics back to its earlier smoothing mode on return.
 * ToBitmap renders one icon onto a transparent square bitmap, with a stroke width derived from the
 * pixel size. Several shapes use Theme.RoundRect for rounded outlines, and two shapes come from
 * Glyphs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// Holds no fields, so each call depends only on the Graphics and the arguments it is given.
    /// </summary>
    public static class Pictogram
    {
        /// <summary>
        /// Maps a point given as fractions of r to pixels. With r = (10, 20, 100, 50), x = 0.5 and
        /// y = 0.2 give (60, 30). Fractions outside 0..1 land outside r, as the wwan arcs starting
        /// at -0.02 do.
        /// </summary>
        static PointF P(RectangleF r, float x, float y)
        {
            return new PointF(r.X + r.Width * x, r.Y + r.Height * y);
        }

        /// <summary>
        /// Scales position and size separately by r's width and height, so a non-square r stretches
        /// circles into ovals. With r = (0, 0, 32, 32), (0.33, 0.14, 0.34, 0.34) gives (10.56,
        /// 4.48, 10.88, 10.88).
        /// </summary>
        static RectangleF R(RectangleF r, float x, float y, float w, float h)
        {
            return new RectangleF(r.X + r.Width * x, r.Y + r.Height * y, r.Width * w, r.Height * h);
        }

        /// <summary>
        /// Round caps and joins keep polyline corners from forming spikes. They also make the
        /// 0.01-long strokes in warning and info show as round dots. The caller owns the returned
        /// pen and must dispose it.
        /// </summary>
        static Pen RoundPen(Color c, float width)
        {
            return new Pen(c, width)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
        }

        /// <summary>
        /// Draws two barbs that run back from the tip (x, y) against the direction (dx, dy). Each
        /// barb is offset sideways by 0.6 of its length, and l is a fraction of r's size. For
        /// hibernate (0, 1, 0.14), the barbs end 0.14 above the tip and 0.084 to either side,
        /// giving a downward-pointing V.
        /// </summary>
        static void ArrowHead(Graphics g, Pen pen, RectangleF r, float x, float y, float dx, float dy, float l)
        {
            float n = (float)Math.Sqrt(dx * dx + dy * dy);

            // A zero direction has no unit vector, so nothing is drawn. This also avoids dividing
            // by zero.
            if (n == 0f)
            {
                return;
            }

            // Normalizing makes l alone set the barb size, so (0.5, 1) and (1, 2) give the same
            // head.
            dx /= n;
            dy /= n;
            PointF t = P(r, x, y);
            g.DrawLine(pen, t, new PointF(t.X - (dx * l - dy * l * 0.6f) * r.Width, t.Y - (dy * l + dx * l * 0.6f) * r.Height));
            // Same as the barb above, but with the sideways term negated, which mirrors it about
            // the direction axis.
            g.DrawLine(pen, t, new PointF(t.X - (dx * l + dy * l * 0.6f) * r.Width, t.Y - (dy * l - dx * l * 0.6f) * r.Height));
        }

        /// <summary>
        /// A null or empty name returns before g is touched. The switch compares names with exact,
        /// case-sensitive equality. An unknown name draws nothing, but the smoothing mode is still
        /// set and then restored. Some names share a shape: vpn/lock, intune/sync and shield/mecm.
        /// width is a pen width in pixels and is not scaled by r.
        /// </summary>
        public static void Draw(Graphics g, string name, RectangleF r, Color c, float width)
        {
            if (String.IsNullOrEmpty(name))
            {
                return;
            }

            // The caller's smoothing mode is saved here so it can be put back at the end.
            // Anti-aliasing smooths the many arcs and diagonals.
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Both are disposed when the switch ends. The brush is used only for solid parts such
            // as the wlan dot, the keyhole and the battery level.
            using (Pen p = RoundPen(c, width))
            using (SolidBrush b = new SolidBrush(c))
            {
                switch (name)
                {
                    case "user":
                        // The shoulder ellipse reaches past r's bottom, but the arc from 180
                        // sweeping 180 keeps only its upper half, which spans y 0.55 to 0.90.
                        g.DrawEllipse(p, R(r, 0.33f, 0.14f, 0.34f, 0.34f));
                        g.DrawArc(p, R(r, 0.15f, 0.55f, 0.7f, 0.7f), 180, 180);
                        break;
                    case "domain":
                        // A globe: rim circle, equator line and a narrow ellipse as a meridian.
                        g.DrawEllipse(p, R(r, 0.12f, 0.12f, 0.76f, 0.76f));
                        g.DrawLine(p, P(r, 0.12f, 0.5f), P(r, 0.88f, 0.5f));
                        g.DrawEllipse(p, R(r, 0.35f, 0.12f, 0.3f, 0.76f));
                        break;
                    case "entra":
                        // Left half, top half and right half of three circles of different sizes
                        // form a cloud outline. The line below closes its base.
                        g.DrawArc(p, R(r, 0.14f, 0.42f, 0.36f, 0.36f), 90, 180);
                        g.DrawArc(p, R(r, 0.30f, 0.26f, 0.44f, 0.44f), 180, 180);
                        g.DrawArc(p, R(r, 0.54f, 0.44f, 0.32f, 0.32f), 270, 180);
                        g.DrawLine(p, P(r, 0.32f, 0.78f), P(r, 0.70f, 0.78f));
                        break;
                    case "model":
                        // The corner radius scales with r.Width only, here and in every RoundRect
                        // call below.
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.2f, 0.22f, 0.6f, 0.4f), r.Width * 0.06f))
                        {
                            g.DrawPath(p, q);
                        }

                        g.DrawLine(p, P(r, 0.1f, 0.74f), P(r, 0.9f, 0.74f));
                        break;
                    case "serial":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.12f, 0.3f, 0.76f, 0.4f), r.Width * 0.06f))
                        {
                            g.DrawPath(p, q);
                        }

                        for (int i = 0; i < 4; i++)
                        {
                            // The four ticks fall at x = 0.26, 0.42, 0.58 and 0.74, evenly spaced
                            // inside the box, which runs from 0.12 to 0.88.
                            g.DrawLine(p, P(r, 0.26f + i * 0.16f, 0.40f), P(r, 0.26f + i * 0.16f, 0.60f));
                        }

                        break;
                    case "cpu":
                        // The float overload takes the outer chip square, 0.27 to 0.73. The next
                        // line draws the inner die, 0.40 to 0.60.
                        g.DrawRectangle(p, r.X + r.Width * 0.27f, r.Y + r.Height * 0.27f, r.Width * 0.46f, r.Height * 0.46f);
                        g.DrawRectangle(p, r.X + r.Width * 0.40f, r.Y + r.Height * 0.40f, r.Width * 0.20f, r.Height * 0.20f);

                        for (int i = 0; i < 3; i++)
                        {
                            // Pins sit at 0.36, 0.50 and 0.64. Each runs from 0.12 to the chip
                            // edge at 0.27, or from the edge at 0.73 out to 0.88, on all four
                            // sides.
                            float t = 0.36f + i * 0.14f;
                            g.DrawLine(p, P(r, t, 0.12f), P(r, t, 0.27f));
                            g.DrawLine(p, P(r, t, 0.73f), P(r, t, 0.88f));
                            g.DrawLine(p, P(r, 0.12f, t), P(r, 0.27f, t));
                            g.DrawLine(p, P(r, 0.73f, t), P(r, 0.88f, t));
                        }

                        break;
                    case "ram":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.1f, 0.3f, 0.8f, 0.36f), r.Width * 0.05f))
                        {
                            g.DrawPath(p, q);
                        }

                        for (int i = 0; i < 3; i++)
                        {
                            // Three notches at x = 0.3, 0.5 and 0.7 inside the module outline.
                            g.DrawLine(p, P(r, 0.3f + i * 0.2f, 0.40f), P(r, 0.3f + i * 0.2f, 0.56f));
                        }

                        // Two legs start at the module's bottom edge, 0.30 + 0.36 = 0.66.
                        g.DrawLine(p, P(r, 0.22f, 0.66f), P(r, 0.22f, 0.76f));
                        g.DrawLine(p, P(r, 0.78f, 0.66f), P(r, 0.78f, 0.76f));
                        break;
                    case "disk":
                        // A cylinder: the top ellipse is centered at y 0.24, where the side lines
                        // begin. Each 0-to-180 arc draws the lower half of an ellipse, first as
                        // the base at 0.76 and then as a band at 0.52.
                        g.DrawEllipse(p, R(r, 0.18f, 0.12f, 0.64f, 0.24f));
                        g.DrawLine(p, P(r, 0.18f, 0.24f), P(r, 0.18f, 0.76f));
                        g.DrawLine(p, P(r, 0.82f, 0.24f), P(r, 0.82f, 0.76f));
                        g.DrawArc(p, R(r, 0.18f, 0.64f, 0.64f, 0.24f), 0, 180);
                        g.DrawArc(p, R(r, 0.18f, 0.40f, 0.64f, 0.24f), 0, 180);
                        break;
                    case "network":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.14f, 0.18f, 0.72f, 0.46f), r.Width * 0.05f))
                        {
                            g.DrawPath(p, q);
                        }

                        g.DrawLine(p, P(r, 0.5f, 0.64f), P(r, 0.5f, 0.82f));
                        g.DrawLine(p, P(r, 0.3f, 0.82f), P(r, 0.7f, 0.82f));
                        break;
                    case "wlan":
                        // Both arcs are centered at (0.5, 0.62), and each starts at 215 and sweeps
                        // 110, so they are symmetric about straight up. The dot below is centered
                        // at (0.5, 0.76).
                        g.DrawArc(p, R(r, 0.08f, 0.20f, 0.84f, 0.84f), 215, 110);
                        g.DrawArc(p, R(r, 0.26f, 0.38f, 0.48f, 0.48f), 215, 110);
                        g.FillEllipse(b, R(r, 0.44f, 0.70f, 0.12f, 0.12f));
                        break;
                    case "wwan":
                        g.DrawLine(p, P(r, 0.5f, 0.34f), P(r, 0.5f, 0.86f));
                        // Both arc pairs are centered on the mast top (0.5, 0.34). Sweeps around
                        // 180 give the left waves and sweeps around 0 give the right ones, with
                        // the outer pair the larger.
                        g.DrawArc(p, R(r, 0.30f, 0.14f, 0.40f, 0.40f), 135, 90);
                        g.DrawArc(p, R(r, 0.30f, 0.14f, 0.40f, 0.40f), 315, 90);
                        g.DrawArc(p, R(r, 0.14f, -0.02f, 0.72f, 0.72f), 140, 80);
                        g.DrawArc(p, R(r, 0.14f, -0.02f, 0.72f, 0.72f), 320, 80);
                        break;
                    case "vpn":
                    case "lock":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.22f, 0.46f, 0.56f, 0.4f), r.Width * 0.06f))
                        {
                            g.DrawPath(p, q);
                        }

                        // A shackle above the body: the top half of an ellipse whose ends sit at y
                        // 0.41. The filled dot is the keyhole.
                        g.DrawArc(p, R(r, 0.32f, 0.16f, 0.36f, 0.5f), 180, 180);
                        g.FillEllipse(b, R(r, 0.45f, 0.6f, 0.1f, 0.1f));
                        break;
                    case "clock":
                        g.DrawEllipse(p, R(r, 0.12f, 0.12f, 0.76f, 0.76f));
                        // The hands meet at (0.5, 0.52). The second hand points down and to the
                        // right.
                        g.DrawLine(p, P(r, 0.5f, 0.28f), P(r, 0.5f, 0.52f));
                        g.DrawLine(p, P(r, 0.5f, 0.52f), P(r, 0.66f, 0.62f));
                        break;
                    case "windows":
                        g.DrawRectangle(p, r.X + r.Width * 0.14f, r.Y + r.Height * 0.14f, r.Width * 0.72f, r.Height * 0.72f);
                        g.DrawLine(p, P(r, 0.14f, 0.5f), P(r, 0.86f, 0.5f));
                        g.DrawLine(p, P(r, 0.5f, 0.14f), P(r, 0.5f, 0.86f));
                        break;
                    case "intune":
                    case "sync":
                        // The two arcs lie on one circle and cover opposite halves. The first ends
                        // at 330 degrees, near (0.79, 0.33). There its arrowhead direction (0.5,
                        // 1) follows the clockwise tangent (0.5, 0.87).
                        g.DrawArc(p, R(r, 0.16f, 0.16f, 0.68f, 0.68f), 200, 130);
                        ArrowHead(g, p, r, 0.77f, 0.30f, 0.5f, 1f, 0.16f);
                        g.DrawArc(p, R(r, 0.16f, 0.16f, 0.68f, 0.68f), 20, 130);
                        // The second arc ends at 150 degrees, near (0.21, 0.67). Its arrowhead
                        // points along (-0.5, -1), matching that end's clockwise tangent.
                        ArrowHead(g, p, r, 0.23f, 0.70f, -0.5f, -1f, 0.16f);
                        break;
                    case "battery":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.10f, 0.30f, 0.68f, 0.40f), r.Width * 0.06f))
                        {
                            g.DrawPath(p, q);
                        }

                        // A terminal nub right of the body, then a partial fill 0.30 wide out of
                        // the body's 0.68 width as the charge level.
                        g.FillRectangle(b, R(r, 0.80f, 0.42f, 0.08f, 0.16f));
                        g.FillRectangle(b, R(r, 0.18f, 0.38f, 0.30f, 0.24f));
                        break;
                    case "lid":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.20f, 0.20f, 0.60f, 0.42f), r.Width * 0.05f))
                        {
                            g.DrawPath(p, q);
                        }

                        g.DrawLine(p, P(r, 0.08f, 0.74f), P(r, 0.92f, 0.74f));
                        break;
                    case "touch":
                        using (GraphicsPath q = new GraphicsPath())
                        {
                            // One closed figure traces a hand with a raised finger. Each segment
                            // starts where the previous one ends.
                            q.AddLine(P(r, 0.30f, 0.60f), P(r, 0.30f, 0.84f));
                            q.AddLine(P(r, 0.30f, 0.84f), P(r, 0.76f, 0.84f));
                            q.AddLine(P(r, 0.76f, 0.84f), P(r, 0.76f, 0.58f));
                            q.AddLine(P(r, 0.76f, 0.58f), P(r, 0.57f, 0.58f));
                            q.AddLine(P(r, 0.57f, 0.58f), P(r, 0.57f, 0.39f));
                            // A sweep of -180 runs counterclockwise over the fingertip, from
                            // (0.57, 0.39) to (0.43, 0.39), so it joins the lines on both sides.
                            q.AddArc(R(r, 0.43f, 0.32f, 0.14f, 0.14f), 0, -180);
                            q.AddLine(P(r, 0.43f, 0.39f), P(r, 0.43f, 0.58f));
                            q.AddLine(P(r, 0.43f, 0.58f), P(r, 0.30f, 0.58f));
                            // Closes the short gap from (0.30, 0.58) back to the start at (0.30,
                            // 0.60).
                            q.CloseFigure();
                            g.DrawPath(p, q);
                        }

                        g.DrawLine(p, P(r, 0.64f, 0.58f), P(r, 0.64f, 0.68f));
                        // Two arcs centered at (0.5, 0.34), above the fingertip, each symmetric
                        // about straight up.
                        g.DrawArc(p, R(r, 0.36f, 0.20f, 0.28f, 0.28f), 200, 140);
                        g.DrawArc(p, R(r, 0.24f, 0.08f, 0.52f, 0.52f), 205, 130);
                        break;
                    case "presentation":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.10f, 0.16f, 0.80f, 0.50f), r.Width * 0.05f))
                        {
                            g.DrawPath(p, q);
                        }

                        g.DrawLine(p, P(r, 0.5f, 0.66f), P(r, 0.5f, 0.84f));
                        g.DrawLine(p, P(r, 0.32f, 0.84f), P(r, 0.68f, 0.84f));
                        // A play triangle in the screen, pointing right.
                        g.DrawPolygon(p, new[] { P(r, 0.42f, 0.30f), P(r, 0.62f, 0.41f), P(r, 0.42f, 0.52f) });
                        break;
                    case "copy":
                        // Draws with the raw color and width instead of the pen and brush made
                        // here. It still runs under the anti-aliasing set above.
                        Glyphs.Copy(g, r, c, width);
                        break;
                    case "shield":
                    case "mecm":
                        // Six points outline a shield, and an open polyline inside it forms a
                        // check mark.
                        g.DrawPolygon(p, new[] { P(r, 0.5f, 0.10f), P(r, 0.82f, 0.24f), P(r, 0.78f, 0.56f), P(r, 0.5f, 0.90f), P(r, 0.22f, 0.56f), P(r, 0.18f, 0.24f) });
                        g.DrawLines(p, new[] { P(r, 0.36f, 0.50f), P(r, 0.46f, 0.60f), P(r, 0.64f, 0.38f) });
                        break;
                    case "gpupdate":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.10f, 0.16f, 0.80f, 0.50f), r.Width * 0.05f))
                        {
                            g.DrawPath(p, q);
                        }

                        g.DrawLine(p, P(r, 0.5f, 0.66f), P(r, 0.5f, 0.84f));
                        g.DrawLine(p, P(r, 0.32f, 0.84f), P(r, 0.68f, 0.84f));
                        // The same screen and stand as presentation, but with two text lines in
                        // place of the play triangle.
                        g.DrawLine(p, P(r, 0.28f, 0.32f), P(r, 0.72f, 0.32f));
                        g.DrawLine(p, P(r, 0.28f, 0.44f), P(r, 0.58f, 0.44f));
                        break;
                    case "home":
                        // The roof, the walls, which are open at the top under the roof, and the
                        // door are three separate open polylines.
                        g.DrawLines(p, new[] { P(r, 0.12f, 0.5f), P(r, 0.5f, 0.16f), P(r, 0.88f, 0.5f) });
                        g.DrawLines(p, new[] { P(r, 0.24f, 0.44f), P(r, 0.24f, 0.86f), P(r, 0.76f, 0.86f), P(r, 0.76f, 0.44f) });
                        g.DrawLines(p, new[] { P(r, 0.42f, 0.86f), P(r, 0.42f, 0.62f), P(r, 0.58f, 0.62f), P(r, 0.58f, 0.86f) });
                        break;
                    case "phone":
                        // One open polyline traces a handset. The arc beside it sweeps 95 degrees
                        // from 120.
                        g.DrawLines(p, new[] { P(r, 0.30f, 0.14f), P(r, 0.42f, 0.18f), P(r, 0.48f, 0.36f), P(r, 0.38f, 0.46f), P(r, 0.54f, 0.62f), P(r, 0.64f, 0.52f), P(r, 0.82f, 0.58f), P(r, 0.86f, 0.70f), P(r, 0.76f, 0.84f) });
                        g.DrawArc(p, R(r, 0.08f, 0.06f, 0.90f, 0.90f), 120, 95);
                        break;
                    case "email":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.10f, 0.24f, 0.80f, 0.52f), r.Width * 0.05f))
                        {
                            g.DrawPath(p, q);
                        }

                        // The flap runs from near the top corners down to a V at (0.5, 0.56).
                        g.DrawLines(p, new[] { P(r, 0.12f, 0.28f), P(r, 0.5f, 0.56f), P(r, 0.88f, 0.28f) });
                        break;
                    case "ticket":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.12f, 0.20f, 0.76f, 0.62f), r.Width * 0.05f))
                        {
                            g.DrawPath(p, q);
                        }

                        // A header line across the box, plus two posts rising from 0.10 above the
                        // box's top edge at 0.20.
                        g.DrawLine(p, P(r, 0.12f, 0.38f), P(r, 0.88f, 0.38f));
                        g.DrawLine(p, P(r, 0.32f, 0.10f), P(r, 0.32f, 0.26f));
                        g.DrawLine(p, P(r, 0.68f, 0.10f), P(r, 0.68f, 0.26f));
                        break;
                    case "warning":
                        g.DrawPolygon(p, new[] { P(r, 0.5f, 0.12f), P(r, 0.9f, 0.84f), P(r, 0.1f, 0.84f) });
                        g.DrawLine(p, P(r, 0.5f, 0.38f), P(r, 0.5f, 0.6f));
                        // A 0.01-long stroke that the round caps turn into a dot under the stem.
                        g.DrawLine(p, P(r, 0.5f, 0.72f), P(r, 0.5f, 0.73f));
                        break;
                    case "moon":
                        Glyphs.Moon(g, r, c, width);
                        break;
                    case "hibernate":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.16f, 0.46f, 0.68f, 0.40f), r.Width * 0.05f))
                        {
                            g.DrawPath(p, q);
                        }

                        g.DrawLine(p, P(r, 0.5f, 0.10f), P(r, 0.5f, 0.42f));
                        // The arrowhead tip sits at 0.42, just above the box's top edge at 0.46.
                        ArrowHead(g, p, r, 0.5f, 0.42f, 0f, 1f, 0.14f);
                        g.DrawLine(p, P(r, 0.3f, 0.66f), P(r, 0.5f, 0.66f));
                        break;
                    case "open":
                        // A larger corner radius, 0.10 of the width, with a header line at 0.36.
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.12f, 0.18f, 0.76f, 0.64f), r.Width * 0.10f))
                        {
                            g.DrawPath(p, q);
                        }

                        g.DrawLine(p, P(r, 0.12f, 0.36f), P(r, 0.88f, 0.36f));
                        break;
                    case "refresh":
                        // The arc sweeps 300 degrees from 30, leaving a 60-degree gap centered on
                        // the right side. The L-shaped corner at (0.78, 0.42) sits near the end at
                        // 330 degrees and serves as the arrowhead.
                        g.DrawArc(p, R(r, 0.17f, 0.17f, 0.66f, 0.66f), 30, 300);
                        g.DrawLine(p, P(r, 0.78f, 0.18f), P(r, 0.78f, 0.42f));
                        g.DrawLine(p, P(r, 0.78f, 0.42f), P(r, 0.55f, 0.42f));
                        break;
                    case "diagnostics":
                        g.DrawEllipse(p, R(r, 0.14f, 0.14f, 0.50f, 0.50f));
                        // The handle starts at (0.58, 0.58), about 0.27 from the lens center
                        // (0.39, 0.39), just outside the 0.25 radius.
                        g.DrawLine(p, P(r, 0.58f, 0.58f), P(r, 0.86f, 0.86f));
                        break;
                    case "log":
                        using (GraphicsPath q = Theme.RoundRect(R(r, 0.22f, 0.10f, 0.56f, 0.80f), r.Width * 0.08f))
                        {
                            g.DrawPath(p, q);
                        }

                        g.DrawLine(p, P(r, 0.34f, 0.36f), P(r, 0.66f, 0.36f));
                        g.DrawLine(p, P(r, 0.34f, 0.52f), P(r, 0.66f, 0.52f));
                        // The last text line is shorter, ending at 0.56.
                        g.DrawLine(p, P(r, 0.34f, 0.68f), P(r, 0.56f, 0.68f));
                        break;
                    case "settings":
                        g.DrawEllipse(p, R(r, 0.36f, 0.36f, 0.28f, 0.28f));

                        for (int i = 0; i < 8; i++)
                        {
                            // Math.Cos and Math.Sin take radians, unlike the degree angles of
                            // DrawArc, and i * PI / 4 steps by 45 degrees. For i = 1, dx = dy ≈
                            // 0.707, so the spoke runs from about (0.71, 0.71) to (0.81, 0.81).
                            double a = i * Math.PI / 4.0;
                            float dx = (float)Math.Cos(a);
                            float dy = (float)Math.Sin(a);
                            g.DrawLine(p, P(r, 0.5f + 0.30f * dx, 0.5f + 0.30f * dy), P(r, 0.5f + 0.44f * dx, 0.5f + 0.44f * dy));
                        }

                        // The ring has radius 0.30, the same radius where each tooth starts.
                        g.DrawEllipse(p, R(r, 0.20f, 0.20f, 0.60f, 0.60f));
                        break;
                    case "file":
                        // One open polyline draws the outline, then retraces the diagonal to draw
                        // the folded corner between (0.6, 0.12) and (0.74, 0.26).
                        g.DrawLines(p, new[] { P(r, 0.6f, 0.12f), P(r, 0.28f, 0.12f), P(r, 0.28f, 0.88f), P(r, 0.74f, 0.88f), P(r, 0.74f, 0.26f), P(r, 0.6f, 0.12f), P(r, 0.6f, 0.26f), P(r, 0.74f, 0.26f) });
                        g.DrawLine(p, P(r, 0.38f, 0.5f), P(r, 0.64f, 0.5f));
                        g.DrawLine(p, P(r, 0.38f, 0.66f), P(r, 0.64f, 0.66f));
                        break;
                    case "batch":
                        for (int i = 0; i < 3; i++)
                        {
                            // Rows start at y 0.20, 0.50 and 0.80. Adding half the 0.16 box height
                            // centers each line on its box.
                            float y = 0.20f + i * 0.30f;
                            RectangleF box = R(r, 0.14f, y, 0.16f, 0.16f);
                            // The box is drawn through the float overload using the parts of the
                            // scaled rectangle.
                            g.DrawRectangle(p, box.X, box.Y, box.Width, box.Height);
                            g.DrawLine(p, P(r, 0.44f, y + 0.08f), P(r, 0.86f, y + 0.08f));
                        }

                        break;
                    case "info":
                        g.DrawEllipse(p, R(r, 0.12f, 0.12f, 0.76f, 0.76f));
                        g.DrawLine(p, P(r, 0.5f, 0.45f), P(r, 0.5f, 0.70f));
                        // A 0.01-long stroke that the round caps draw as the dot above the stem.
                        g.DrawLine(p, P(r, 0.5f, 0.30f), P(r, 0.5f, 0.31f));
                        break;
                    case "exit":
                        // Sweeping 300 from -60 leaves a 60-degree gap at the top, from 240 to 300
                        // degrees. The vertical bar passes through that gap.
                        g.DrawArc(p, R(r, 0.17f, 0.20f, 0.66f, 0.66f), -60, 300);
                        g.DrawLine(p, P(r, 0.5f, 0.10f), P(r, 0.5f, 0.50f));
                        break;
                    case "service":
                        g.DrawEllipse(p, R(r, 0.12f, 0.12f, 0.76f, 0.76f));
                        // A check mark inside a circle.
                        g.DrawLines(p, new[] { P(r, 0.30f, 0.52f), P(r, 0.44f, 0.66f), P(r, 0.70f, 0.36f) });
                        break;
                    default:
                        // Unknown names fall through without drawing and without any error.
                        break;
                }
            }

            // Restores the caller's smoothing mode so the Graphics is left as it was found.
            g.SmoothingMode = old;
        }

        /// <summary>
        /// Returns a new px by px bitmap that the caller owns and must dispose. The pen width is
        /// max(1.3, px / 11), which gives 1.3 for px = 11, about 1.45 for px = 16 and about 2.91
        /// for px = 32. The floor applies below about 14.3 pixels.
        /// </summary>
        public static Bitmap ToBitmap(string name, Color c, int px)
        {
            // The 32-bit ARGB format keeps an alpha channel, so the background can stay
            // transparent.
            Bitmap bmp = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                // The rectangle covers the whole bitmap, so each fraction maps to pixels directly.
                // An unknown name leaves the bitmap fully transparent.
                Draw(g, name, new RectangleF(0, 0, px, px), c, Math.Max(1.3f, px / 11f));
            }

            return bmp;
        }
    }
}
