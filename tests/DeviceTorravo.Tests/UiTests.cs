/*
 * Tests PackageGrid, NoteBar and the SettingsDialog against the global Theme, so they run in a
 * collection with parallel runs disabled. Raise feeds synthetic mouse events into the grid's
 * private handlers through reflection. Rows builds tagged rows, and Fill restores the current row
 * by tag. The geometry tests check that FrameHeight, WholeRows and AddRowSpans agree. The NoteBar
 * test shows how wrapping text, buttons and a lead affect its height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZenlaLia;

namespace DeviceTorravo.Tests
{
    // Theme is global (Dark, Scale); these tests change or measure it, so they run alone.
    [CollectionDefinition("UI", DisableParallelization = true)]
    public class UiCollection { }

    [Collection("UI")]
    public class UiTests
    {
        private static void Raise(PackageGrid grid, string handler, int column, int row)
        {
            // A left click at 5,5 inside the given cell. A row of -1 addresses the column header.
            var e = new DataGridViewCellMouseEventArgs(column, row, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            // The handlers are non-public instance methods. If one is renamed, GetMethod returns
            // null and the call throws.
            typeof(PackageGrid).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { e });
        }

        private static List<GridRow> Rows(params string[] tags)
        {
            // The cells are an empty check column, the device name built from the tag, and a size.
            return tags.Select(t => new GridRow { Tag = t, Cells = new[] { "", "Gerät " + t, "1 MB" } }).ToList();
        }

        [Fact]
        public void PackageGridKeepsTheCurrentRowByTagAndReportsChecksAndHeaderClicks()
        {
            using (var form = new Form())
            {
                var grid = new PackageGrid { Dock = DockStyle.Fill };
                form.Controls.Add(grid);
                grid.Define(new[] { "", "Gerät", "Größe" }, new[] { 30, 0, 80 }, 2);
                // Showing the form gives the grid a handle, so a cell can be made current.
                form.Show();
                Assert.Equal(1, grid.NameColumn);

                grid.Fill(Rows("a", "b", "c"), null);
                grid.CurrentCell = grid.Rows[1].Cells[1];
                // A refill in another order keeps "b" current at its new place; an unknown tag leaves none.
                grid.Fill(Rows("c", "a", "b"), grid.CurrentGridRow.Tag);
                // After the reorder to c, a, b, the row "b" moved from index 1 to index 2.
                Assert.Equal("b", grid.CurrentGridRow.Tag);
                Assert.Equal(2, grid.CurrentCell.RowIndex);

                var toggled = new List<GridRow>();
                grid.CheckChanged += r => toggled.Add(r);
                // A click in the name column leaves the check alone. A click in column 0 toggles
                // that row, raises CheckChanged once with the same GridRow object, and leaves it
                // Checked.
                Raise(grid, "OnCellMouseClick", 1, 0);
                Assert.Empty(toggled);
                Raise(grid, "OnCellMouseClick", 0, 1);
                Assert.Same(grid.RowAt(1), toggled.Single());
                Assert.True(toggled[0].Checked);

                var sorted = new List<int>();
                grid.SortRequested += c => sorted.Add(c);
                // A header click (row -1) on column 2 raises SortRequested with that column index.
                Raise(grid, "OnColumnHeaderMouseClick", 2, -1);
                Assert.Equal(new[] { 2 }, sorted);

                // The wanted tag "b" is not among the new rows, so no row is current.
                grid.Fill(Rows("x"), "b");
                Assert.Null(grid.CurrentGridRow);
            }
        }

        [Fact]
        public void WholeRowsAndRowSpansMatchTheFrameHeight()
        {
            // For 0 to 11 rows, WholeRows snaps a height down to whole rows. FrameHeight(n) stays
            // as it is, and a height just below FrameHeight(n+1) falls back to FrameHeight(n).
            for (int n = 0; n < 12; n++)
            {
                Assert.Equal(PackageGrid.FrameHeight(n), PackageGrid.WholeRows(PackageGrid.FrameHeight(n)));
                Assert.Equal(PackageGrid.FrameHeight(n), PackageGrid.WholeRows(PackageGrid.FrameHeight(n + 1) - 0.01));
                var spans = new List<double[]>();
                // Starting at top 100, this appends n+1 spans, each non-empty and within 100 to
                // 100 + the frame height.
                PackageGrid.AddRowSpans(spans, 100, PackageGrid.FrameHeight(n));
                // The header, then one span per row, all inside the frame.
                Assert.Equal(n + 1, spans.Count);
                Assert.All(spans, s => Assert.True(s[0] >= 100 && s[1] <= 100 + PackageGrid.FrameHeight(n) && s[0] < s[1]));
            }
            // A height of 5, smaller than an empty frame, still comes out as the header-only
            // FrameHeight(0).
            Assert.Equal(PackageGrid.FrameHeight(0), PackageGrid.WholeRows(5));
        }

        [Fact]
        public void NoteBarGrowsWhenItsTextMustWrap()
        {
            var bar = new NoteBar();
            bar.Text = "In Windows enthaltene Treiber werden als Dateien kopiert und getrennt abgelegt.";
            // A width that just fits the text on one line, plus the bar's scaled padding. At that
            // width the bar is S(32) high, and at a third of it the wrapped text makes it taller.
            int width = Theme.S(14) + Theme.MeasureWidth(bar.Text, bar.Font) + Theme.S(40);
            int one = bar.HeightFor(width);
            Assert.Equal(Theme.S(32), one);
            Assert.True(bar.HeightFor(width / 3) > one);
            // A hidden bar still counts the buttons it will show; a hidden button frees its room.
            bar.Visible = false;
            // The bar is hidden, yet the added button still makes it taller. Hiding only the
            // button restores the one-line height.
            UiButton b = bar.AddButton("Anzeigen", null);
            Assert.True(bar.HeightFor(width) > one);
            bar.ShowButton(b, false);
            Assert.Equal(one, bar.HeightFor(width));
            // With a Lead set, a third of the width still gives exactly S(32).
            bar.Lead = "Gerät ohne Treiber";
            Assert.Equal(Theme.S(32), bar.HeightFor(width / 3));
        }

        [Fact]
        public void SettingsDialogSwitchesTheMainWindowsTheme()
        {
            // -Farbschema hell starts light, which shows as segment 1. Choosing 2 switches Theme
            // to dark and ThemeChoice to "dunkel". The finally block puts the light theme back so
            // the global state does not leak into other tests.
            using (var win = new MainWindow(Options.Parse(new[] { "-Beispiel", "-Farbschema", "hell" })))
            using (var dialog = new SettingsDialog(win))
            {
                Assert.False(Theme.Dark);
                Segments design = dialog.Controls.OfType<Segments>().Single();
                Assert.Equal(1, design.SelectedIndex);
                try
                {
                    design.SelectedIndex = 2;
                    Assert.Equal("dunkel", win.ThemeChoice);
                    Assert.True(Theme.Dark);
                    design.SelectedIndex = 1;
                    Assert.False(Theme.Dark);
                }
                finally { win.ChooseTheme("hell"); }
            }
        }
    }
}
