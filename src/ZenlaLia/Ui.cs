using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// Factories for the themed controls and the layout helper: positions and sizes are given in
    /// layout units and scaled here.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Places <paramref name="c"/> at layout units. The edges are rounded, not the widths, so
        /// neighbours that touch in units touch in pixels too.
        /// </summary>
        public static void Place(Control c, double x, double y, double w, double h)
        {
            int l = Theme.S((float)x), t = Theme.S((float)y);
            int r = Theme.S((float)(x + w)), b = Theme.S((float)(y + h));
            c.SetBounds(l, t, Math.Max(0, r - l), Math.Max(0, b - t));
        }

        /// <summary>
        /// A one-line label in the colour of its role; text that does not fit ends in an ellipsis
        /// and becomes the tip. A wrapping label drops the ellipsis.
        /// </summary>
        public static LineLabel NewLabel(string text, string role, double size, bool bold = false, bool mono = false, bool wrap = false)
        {
            LineLabel l = new LineLabel();
            l.AutoSize = false;
            l.UseMnemonic = false;
            l.BackColor = Color.Transparent;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.AutoEllipsis = !wrap;
            l.Font = Theme.GetFont((float)size, bold, mono);
            l.Text = text;
            SetRole(l, role);
            return l;
        }

        /// <summary>Remembers the role in Tag and colours the text by it.</summary>
        public static void SetRole(Control c, string role)
        {
            c.Tag = role;
            switch (role)
            {
                case "muted": c.ForeColor = Theme.Text2; break;
                case "faint": c.ForeColor = Theme.Text3; break;
                case "warn": c.ForeColor = Theme.Warn; break;
                case "error": c.ForeColor = Theme.Error; break;
                default: c.ForeColor = Theme.Text; break;
            }
        }

        /// <summary>A themed text field; a multiline one may get both scroll bars. Callers set the font.</summary>
        public static TextField NewField(bool multiline, bool scrollBars)
        {
            TextField f = new TextField();
            f.Multiline = multiline;
            if (scrollBars) f.ScrollBars = ScrollBars.Both;
            f.ApplyColors();
            return f;
        }

        /// <summary>
        /// A button of the named kind ("normal", "primary", "accentOutline") with an optional
        /// sign: "chevron" is the disclosure chevron after the text.
        /// </summary>
        public static UiButton NewButton(string text, string kind, string sign)
        {
            UiButton b = new UiButton();
            b.Text = text;
            b.Kind = kind == "primary" ? 1 : kind == "accentOutline" ? 5 : 0;
            b.Glyph = sign == "chevron" ? 4 : 0;
            return b;
        }

        public static Segments NewSegments(double size)
        {
            return new Segments { Font = Theme.GetFont((float)size) };
        }
    }
}
