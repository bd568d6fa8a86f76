using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    /// <summary>
    /// The list of a view: one GridRow per line, column 0 its check box, drawn in the family's
    /// look. The grid only shows the rows; sorting and filtering stay with the view, which is
    /// told of a header click (SortRequested) and of a toggled check (CheckChanged).
    /// Hosted in a ListFrame, whose 1 px edge it sits inside.
    /// </summary>
    internal class PackageGrid : DataGridView
    {
        /// <summary>Layout units of the header line and of every row.</summary>
        private const double HeaderHeight = 32, RowHeight = 28;

        /// <summary>The column of width 0 in Define: it takes the width left over.</summary>
        public int NameColumn = -1;
        /// <summary>The column whose text gets the row's coloured dot in front.</summary>
        public int DotColumn = -1;
        // The right-aligned column (sizes).
        private int rightColumn = -1;
        private string emptyText = "";

        public event Action<GridRow> CheckChanged;
        public event Action<int> SortRequested;

        /// <summary>Painted in the middle of the grid while it has no row.</summary>
        public string EmptyText { get { return emptyText; } set { emptyText = value; Invalidate(); } }

        public PackageGrid()
        {
            DoubleBuffered = true;
            BorderStyle = BorderStyle.None;
            CellBorderStyle = DataGridViewCellBorderStyle.None;
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            EnableHeadersVisualStyles = false;
            RowHeadersVisible = false;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            AllowUserToResizeColumns = false;
            ReadOnly = true;
            MultiSelect = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            StandardTab = true;
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            ColumnHeadersHeight = Theme.S((float)HeaderHeight);
            Font = Theme.GetFont(13);
            Recolor();
        }

        /// <summary>Layout height of a frame (edge, header and edge) that shows this many rows.</summary>
        public static double FrameHeight(int rows)
        {
            return 2 + HeaderHeight + rows * RowHeight;
        }

        /// <summary>The tallest frame of whole rows that fits the height; a frame of no rows at least.</summary>
        public static double WholeRows(double available)
        {
            // The small allowance keeps an exact fit from losing a row to rounding.
            int n = (int)Math.Floor((available - FrameHeight(0)) / RowHeight + 1e-9);
            return FrameHeight(Math.Max(0, n));
        }

        /// <summary>The spans of the header and of each row of a frame at top, for CleanEdge.</summary>
        public static void AddRowSpans(List<double[]> spans, double top, double height)
        {
            double y = top + 1 + HeaderHeight;
            spans.Add(new double[] { top, y });
            for (; y < top + height - 1 - 0.01; y += RowHeight)
                spans.Add(new double[] { y, Math.Min(y + RowHeight, top + height) });
        }

        /// <summary>
        /// The columns: a width of 0 makes the name column, which fills; right is the column
        /// whose text is right-aligned. Column 0 is the check column.
        /// </summary>
        public void Define(string[] headers, int[] widths, int right)
        {
            Columns.Clear();
            for (int i = 0; i < headers.Length; i++)
            {
                DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
                c.HeaderText = headers[i];
                // The view sorts; Programmatic lets it show the sort glyph.
                c.SortMode = i == 0 ? DataGridViewColumnSortMode.NotSortable : DataGridViewColumnSortMode.Programmatic;
                if (widths[i] == 0)
                {
                    c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    c.MinimumWidth = Theme.S(180);
                    NameColumn = i;
                }
                else c.Width = Theme.S(widths[i]);
                Columns.Add(c);
            }
            rightColumn = right;
        }

        /// <summary>
        /// Replaces the rows. The row whose Tag equals currentTag becomes the current one, and the
        /// list stays scrolled where it was; without such a row none is current.
        /// </summary>
        public void Fill(List<GridRow> rows, object currentTag)
        {
            int first = FirstDisplayedScrollingRowIndex;
            int offset = HorizontalScrollingOffset;
            Rows.Clear();
            DataGridViewRow[] made = new DataGridViewRow[rows.Count];
            int current = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                GridRow row = rows[i];
                DataGridViewRow r = new DataGridViewRow();
                r.CreateCells(this);
                r.Height = Theme.S((float)RowHeight);
                // The values carry the text for screen readers and the cut-off tips; the look
                // is painted.
                for (int c = 0; c < row.Cells.Length; c++)
                {
                    r.Cells[c].Value = row.Cells[c];
                    r.Cells[c].ToolTipText = row.Tip;
                }
                r.Tag = row;
                made[i] = r;
                if (Equals(row.Tag, currentTag)) current = i;
            }
            Rows.AddRange(made);
            if (first >= 0 && Rows.Count > 0) FirstDisplayedScrollingRowIndex = Math.Min(first, Rows.Count - 1);
            HorizontalScrollingOffset = offset;
            // Setting the current cell scrolls it into view when the new order moved it away.
            if (current >= 0) CurrentCell = Rows[current].Cells[NameColumn];
            else { CurrentCell = null; ClearSelection(); }
        }

        public GridRow CurrentGridRow { get { return CurrentRow == null ? null : (GridRow)CurrentRow.Tag; } }

        public GridRow RowAt(int i)
        {
            return (GridRow)Rows[i].Tag;
        }

        private void Toggle(int index)
        {
            GridRow row = RowAt(index);
            row.Checked = !row.Checked;
            InvalidateRow(index);
            if (CheckChanged != null) CheckChanged(row);
        }

        protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnCellMouseClick(e);
            if (e.Button == MouseButtons.Left && e.RowIndex >= 0 && e.ColumnIndex == 0) Toggle(e.RowIndex);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space toggles the current row's check, as on a check box.
            if (e.KeyCode == Keys.Space && e.Modifiers == Keys.None && CurrentRow != null)
            {
                Toggle(CurrentRow.Index);
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnColumnHeaderMouseClick(e);
            if (e.Button == MouseButtons.Left && SortRequested != null) SortRequested(e.ColumnIndex);
        }

        /// <summary>Cells and headers paint themselves; only the ground below the rows is a colour.</summary>
        public void Recolor()
        {
            BackgroundColor = Theme.Field;
            Invalidate();
        }

        private static Color DotColor(string dot)
        {
            switch (dot)
            {
                case "ok": return Theme.Ok;
                case "warn": return Theme.Warn;
                case "strong": return Theme.Accent;
                default: return Theme.Pending;
            }
        }

        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            base.OnCellPainting(e);
            Graphics g = e.Graphics;
            Rectangle r = e.CellBounds;
            Region clip = g.Clip;
            g.SetClip(r, CombineMode.Intersect);
            int pad = Theme.S(8);
            if (e.RowIndex < 0)
                PaintHeader(g, r, e.ColumnIndex, pad);
            else
                PaintCell(g, r, e.RowIndex, e.ColumnIndex, (e.State & DataGridViewElementStates.Selected) != 0, pad);
            g.Clip = clip;
            clip.Dispose();
            e.Handled = true;
        }

        private void PaintHeader(Graphics g, Rectangle r, int column, int pad)
        {
            using (SolidBrush b = new SolidBrush(Theme.Field)) g.FillRectangle(b, r);
            using (Pen p = new Pen(Theme.FieldBorder)) g.DrawLine(p, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
            string s = Columns[column].HeaderText;
            Font f = Theme.GetFont(12.5f, true);
            SortOrder order = Columns[column].HeaderCell.SortGlyphDirection;
            int mark = order == SortOrder.None ? 0 : Theme.S(14);
            bool right = column == rightColumn;
            int tw = Math.Min(Theme.MeasureWidth(s, f), Math.Max(1, r.Width - 2 * pad - mark));
            int x = right ? r.Right - pad - tw : r.X + pad;
            Theme.DrawText(g, s, f, new Rectangle(x, r.Y, tw, r.Height), Theme.Text2);
            if (mark == 0) return;
            // A small triangle behind the text (in front of it when right-aligned): up ascending.
            float w = Theme.F(7), h = Theme.F(4);
            float mx = right ? x - Theme.S(6) - w : x + tw + Theme.S(6);
            float my = r.Y + (r.Height - h) / 2f;
            PointF[] tri = order == SortOrder.Ascending
                ? new PointF[] { new PointF(mx, my + h), new PointF(mx + w, my + h), new PointF(mx + w / 2f, my) }
                : new PointF[] { new PointF(mx, my), new PointF(mx + w, my), new PointF(mx + w / 2f, my + h) };
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Theme.Text2)) g.FillPolygon(b, tri);
            g.SmoothingMode = SmoothingMode.None;
        }

        private void PaintCell(Graphics g, Rectangle r, int index, int column, bool selected, int pad)
        {
            GridRow row = RowAt(index);
            using (SolidBrush b = new SolidBrush(selected ? Theme.Band : Theme.Field)) g.FillRectangle(b, r);
            using (Pen p = new Pen(Theme.Separator)) g.DrawLine(p, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
            if (column == 0)
            {
                float box = Theme.F(16);
                CheckLabel.PaintBox(g, new RectangleF(r.X + (r.Width - box) / 2f, r.Y + (r.Height - box) / 2f, box, box), row.Checked, Enabled);
                return;
            }
            string s = row.Cells[column];
            Color ink = row.Dim ? Theme.Text3 : column == NameColumn ? Theme.Text : Theme.Text2;
            int x = r.X + pad, room = r.Width - 2 * pad;
            if (column == DotColumn)
            {
                float d = Theme.F(8);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(DotColor(row.Dot))) g.FillEllipse(b, x, r.Y + (r.Height - d) / 2f, d, d);
                g.SmoothingMode = SmoothingMode.None;
                x += Theme.S(16); room -= Theme.S(16);
            }
            if (column == NameColumn && row.Badges.Length > 0)
            {
                // The badges follow the name; the name gives way to them.
                Font small = Theme.GetFont(11.5f);
                int need = 0;
                foreach (string badge in row.Badges) need += Theme.S(6) + Theme.MeasureWidth(badge, small) + Theme.S(12);
                int tw = Math.Max(0, Math.Min(Theme.MeasureWidth(s, Font), room - need));
                Theme.DrawText(g, s, Font, new Rectangle(x, r.Y, tw, r.Height), ink);
                int bx = x + tw, bh = Theme.S(18);
                foreach (string badge in row.Badges)
                {
                    int bw = Theme.MeasureWidth(badge, small) + Theme.S(12);
                    bx += Theme.S(6);
                    // The look of a ZenlaLia Badge: a rounded tile on the surface with a hairline.
                    RectangleF br = new RectangleF(bx + 0.5f, r.Y + (r.Height - bh) / 2 + 0.5f, bw - 1, bh - 1);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    Theme.Fill(g, br, Theme.F(4), Theme.Surface);
                    Theme.Outline(g, br, Theme.F(4), Theme.FieldBorder);
                    g.SmoothingMode = SmoothingMode.None;
                    Theme.DrawText(g, badge, small, new Rectangle(bx, r.Y + (r.Height - bh) / 2, bw, bh), Theme.Text2, false, true);
                    bx += bw;
                }
                return;
            }
            Theme.DrawText(g, s, Font, new Rectangle(x, r.Y, room, r.Height), ink, column == rightColumn);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Rows.Count > 0 || emptyText.Length == 0) return;
            int top = ColumnHeadersHeight;
            Theme.DrawText(e.Graphics, emptyText, Font,
                new Rectangle(Theme.S(8), top, Math.Max(1, Width - Theme.S(16)), Math.Max(1, Height - top)), Theme.Text2, false, true);
        }
    }
}
