using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// The chrome's disabled appearance, in one place: surfaces and text are blended toward
    /// the background the control is placed on, and the focus ring has one geometry.
    /// </summary>
    public static class Disabled
    {
        /// <summary>
        /// A moderate dimming of <paramref name="surface"/> toward <paramref name="background"/>.
        /// </summary>
        public static Color Surface(Color surface, Color background)
        {
            // One factor applies to every disabled surface, so the dropdown field and the switch
            // dim alike.
            return Theme.Mix(surface, background, 0.55f);
        }

        /// <summary>
        /// Foreground standing on a <c>Disabled.Surface</c>-blended surface; dimmed a little
        /// further in the dark theme.
        /// </summary>
        public static Color Foreground(Color textColor, Color surface)
        {
            // surface should be the already dimmed one, as both controls pass it, so text contrast
            // follows the dimmed field.
            return Theme.Mix(textColor, surface, Theme.Dark ? 0.55f : 0.5f);
        }

        /// <summary>
        /// The focus ring's stroke width: 1.5 at the current scale, at least 2px.
        /// </summary>
        public static float Ring { get { return Math.Max(2f, Theme.F(1.5f)); } }
        
        /// <summary>
        /// Draws the focus ring along <paramref name="r"/> in the text colour, <see cref="Ring"/> wide.
        /// </summary>
        public static void FocusRing(Graphics g, RectangleF r, float radius)
        {
            // The ring is drawn in the text colour, not the accent the dropdown uses for its own
            // ring.
            Theme.Outline(g, r, radius, Theme.Text, Ring);
        }

    }
}
