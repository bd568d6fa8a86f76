using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// The brand mark - six blocks on a three-by-three grid, drawn with whole-pixel blocks at every size.
    /// </summary>
    public static class LogoMark
    {
        /// <summary>The mark's design box, in mark units.</summary>
        public const double BoxWidth = 224, BoxHeight = 172;

        /// <summary>One block of the mark, in mark units.</summary>
        public const double CellWidth = 54, CellHeight = 38;
        /// <summary>The pitch between block columns and between block rows, in mark units.</summary>
        public const double ColumnStep = 85.5, RowStep = 66.5;

        /// <summary>The six blocks as (column, row) slots of the grid.</summary>
        public static readonly int[,] Cells = new int[,]
        {
            { 1, 0 },
            { 0, 1 }, { 1, 1 }, { 2, 1 },
            { 1, 2 }, { 2, 2 }
        };

        /// <summary>
        /// GetHicon returns an icon handle that Icon.FromHandle does not take over, so it is
        /// released in CreateIcon.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr h);

        /// <summary>Rounds halves away from zero.</summary>
        private static int RoundAway(double v) { return (int)Math.Round(v, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Draws the mark in an <paramref name="n"/>-pixel square at (<paramref name="x0"/>, <paramref name="y0"/>):
        /// every block on whole pixels, the pitches shrunk until the mark fits, the whole centered.
        /// </summary>
        public static void DrawOnPixelGrid(Graphics g, int x0, int y0, int n, Color c)
        {
            // For example, with n = 32, k = 1/7, blockWidth is 8, blockHeight is 5, colStep is 12 and rowStep is
            // 10 (9.5 rounded away). The mark then spans 32 by 25, so originX is 0 and originY is
            // 3.
            double k = n / BoxWidth;                      // pixels per mark unit
            // Blocks are at least one pixel, so very small icons still show every block.
            int blockWidth = Math.Max(1, RoundAway(CellWidth * k));      // blocks: whole pixels, at least one
            int blockHeight = Math.Max(1, RoundAway(CellHeight * k));
            int colStep = RoundAway(ColumnStep * k);
            int rowStep = RoundAway(RowStep * k);
            while (2 * colStep + blockWidth > n) colStep--;     // shrink the pitch until the mark fits
            while (2 * rowStep + blockHeight > n) rowStep--;
            // This is integer halving, so an odd leftover pixel goes to the right or bottom.
            int originX = (n - (2 * colStep + blockWidth)) / 2, originY = (n - (2 * rowStep + blockHeight)) / 2;  // mark centered in its square

            SmoothingMode smooth = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;          // pixel squares stay pixel squares
            using (SolidBrush br = new SolidBrush(c))
                for (int i = 0; i < Cells.GetLength(0); i++)
                {
                    // Each block sits at its slot times the pitch, measured from the centered
                    // origin.
                    g.FillRectangle(br, x0 + originX + Cells[i, 0] * colStep, y0 + originY + Cells[i, 1] * rowStep, blockWidth, blockHeight);
                }
            g.SmoothingMode = smooth;
        }

        /// <summary>
        /// An icon of the mark, <paramref name="px"/> pixels square, in colour <paramref name="c"/> on a transparent ground.
        /// </summary>
        public static Icon CreateIcon(int px, Color c)
        {
            // The alpha channel keeps the ground transparent in the icon.
            using (Bitmap b = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.Transparent);
                    DrawOnPixelGrid(g, 0, 0, px, c);
                }
                IntPtr h = b.GetHicon();
                // The clone does not depend on h, so h can be destroyed in finally even though the
                // icon is returned.
                try { using (Icon ic = Icon.FromHandle(h)) return (Icon)ic.Clone(); }
                finally { DestroyIcon(h); }
            }
        }
    }
}
