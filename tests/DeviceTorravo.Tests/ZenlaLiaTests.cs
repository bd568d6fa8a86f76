/*
 * Tests the rules of the ZenlaLia control library: Theme's static colours, scale rounding, cached
 * fonts, colour mixing, background lookup and recolouring, and the behaviour of its toggle,
 * selection, tab and drop-down controls. Every test that changes a Theme static restores it in
 * finally. KeyedDropDown reaches the protected key handlers so keyboard input can be fed directly.
 * The last test only proves that every control paints without throwing.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZenlaLia;

namespace DeviceTorravo.Tests
{
    // The control library's own rules the program builds on. One class: the tests share Theme's
    // static state and so must not run in parallel with each other.
    public class ZenlaLiaTests
    {
        // Presses keys on a DropDown as the keyboard would.
        private class KeyedDropDown : DropDown
        {
            /// <summary>
            /// Returns Handled so a test can tell which keys the DropDown takes and which it passes
            /// on.
            /// </summary>
            public bool Key(Keys k) { var e = new KeyEventArgs(k); OnKeyDown(e); return e.Handled; }
            public void Type(char c) { OnKeyPress(new KeyPressEventArgs(c)); }
        }

        [Fact]
        public void ThemeSchemesFromTheMainWindowSetEveryFieldAndTheLightSetIsTheStart()
        {
            // Takes every public static Color field of Theme and records its start value before
            // any scheme is applied.
            FieldInfo[] fields = Array.FindAll(typeof(Theme).GetFields(BindingFlags.Public | BindingFlags.Static), f => f.FieldType == typeof(Color));
            object[] start = Array.ConvertAll(fields, f => f.GetValue(null));
            // SetColors is private and static on MainWindow, so it is reached by reflection and
            // called with the dark flag.
            MethodInfo setColors = typeof(MainWindow).GetMethod("SetColors", BindingFlags.NonPublic | BindingFlags.Static);
            // The finally block writes back every recorded colour and clears Dark, so a failure
            // halfway does not leave the dark scheme set.
            try
            {
                setColors.Invoke(null, new object[] { true });
                Assert.True(Theme.Dark);
                Assert.Equal(ColorTranslator.FromHtml("#111B2B"), Theme.Surface);
                setColors.Invoke(null, new object[] { false });
                Assert.False(Theme.Dark);
                // The program's light set is exactly what the library starts with.
                for (int i = 0; i < fields.Length; i++) Assert.Equal(start[i], fields[i].GetValue(null));
            }
            finally { for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, start[i]); Theme.Dark = false; }
        }

        [Fact]
        public void ScaleRoundsPixelsOnceAndPlacedNeighboursTouch()
        {
            float old = Theme.Scale;
            try
            {
                // At 1.25, S(8) gives 10 and S(14) gives 18. F keeps the fraction, so 1.5 becomes
                // 1.875.
                Theme.Scale = 1.25f;
                Assert.Equal(10, Theme.S(8f));
                Assert.Equal(18, Theme.S(14f));                 // 17.5 rounds up
                Assert.Equal(1.875f, Theme.F(1.5f));
                // Edges are rounded, not widths: 0..1 and 1..2 units meet without gap or overlap.
                var a = new Control(); var b = new Control();
                // a covers units 0 to 1 and b covers 1 to 2. Both edges are scaled and rounded on
                // their own, so b's width is S(2) - S(1) rather than S(1).
                Ui.Place(a, 0, 0, 1, 1); Ui.Place(b, 1, 0, 1, 1);
                Assert.Equal(a.Right, b.Left);
                Assert.Equal(Theme.S(2f), b.Right);
                // Fonts are shared (callers never dispose them), in pixels at the current scale.
                Font f = Theme.GetFont(12, true);
                Assert.Same(f, Theme.GetFont(12, true));
                Assert.Equal(GraphicsUnit.Pixel, f.Unit);
                Assert.Equal(15f, f.Size);
                Assert.True(f.Bold);
                Assert.NotSame(f, Theme.GetFont(12, false));
            }
            finally { Theme.Scale = old; }
        }

        [Fact]
        public void MixBlendsEveryChannelClampedAndStatesMapToTheirColours()
        {
            Color a = Color.FromArgb(0, 0, 0, 0), b = Color.FromArgb(255, 200, 100, 50);
            // At 0.2 from all zeros, each channel including alpha becomes 0.2 × b: 255 to 51, 200
            // to 40, 100 to 20, 50 to 10. Factors of 3 and -1 are clamped to b and a. These two
            // are compared by ARGB value.
            Assert.Equal(Color.FromArgb(51, 40, 20, 10), Theme.Mix(a, b, 0.2f));
            Assert.Equal(b.ToArgb(), Theme.Mix(a, b, 3f).ToArgb());
            Assert.Equal(a.ToArgb(), Theme.Mix(a, b, -1f).ToArgb());
            // State numbers 2, 3 and 4 map to Ok, Warn and Error.
            Assert.Equal(Theme.Ok, Theme.StateColor(2));
            Assert.Equal(Theme.Warn, Theme.StateColor(3));
            Assert.Equal(Theme.Error, Theme.StateColor(4));
        }

        [Fact]
        public void BackgroundIsTheFirstOpaqueColourAboveTheControl()
        {
            var outer = new Panel { BackColor = Color.Red };
            var glass = new Panel { BackColor = Color.Transparent };
            var box = new Panel { BackColor = Color.Blue };
            outer.Controls.Add(glass); glass.Controls.Add(box);
            // The control's own colour does not count; a transparent parent is looked through.
            Assert.Equal(Color.Red, Theme.Background(box));
            Assert.Equal(Theme.Surface, Theme.Background(new Control { BackColor = Color.Green }));
        }

        [Fact]
        public void ApplyToRecoloursRoleLabelsCardsAndTheForm()
        {
            Color old = Theme.Text2;
            try
            {
                var form = new Form();
                var card = new Card();
                // A label in the "muted" role, which the assertion below ties to Text2, placed
                // inside a card on a form.
                Label muted = Ui.NewLabel("Seriennummer", "muted", 13);
                card.Controls.Add(muted); form.Controls.Add(card);
                Theme.Text2 = Color.Olive;                       // a scheme change after creation
                // ApplyTo reaches the label through the card, so it recolours nested controls.
                // Card and form get CardSurface and Surface.
                Theme.ApplyTo(form);
                Assert.Equal(Color.Olive, muted.ForeColor);
                Assert.Equal(Theme.CardSurface, card.BackColor);
                Assert.Equal(Theme.Surface, form.BackColor);
                form.Dispose();
            }
            finally { Theme.Text2 = old; }
        }

        [Fact]
        public void ToggleSwitchFlipsOnlyWhenEnabledAndReportsTheNewState()
        {
            var t = new ToggleSwitch();
            bool seen = false; int raised = 0;
            // The handler records On at the moment the event fires, proving the state changes
            // before Toggled is raised.
            t.Toggled += delegate { raised++; seen = t.On; };
            t.Toggle();
            Assert.True(t.On); Assert.True(seen); Assert.Equal(1, raised);
            t.SetOn(false);                                     // programmatic: no event
            Assert.False(t.On); Assert.Equal(1, raised);
            // A disabled switch ignores Toggle: the state stays and no event is raised.
            t.Enabled = false;
            t.Toggle();
            Assert.False(t.On); Assert.Equal(1, raised);
        }

        [Fact]
        public void SelectionsClearOutOfRangeAndRaiseOnlyOnChange()
        {
            var s = new Segments();
            s.Items.AddRange(new object[] { "ZIP", "Ordner" });
            int raised = 0;
            s.SelectedIndexChanged += delegate { raised++; };
            // Setting the same index twice raises the event only once.
            s.SelectedIndex = 1; s.SelectedIndex = 1;
            Assert.Equal(1, raised);
            s.SelectedItem = "fehlt"; s.SelectedItem = null;    // unknown values never clear it
            Assert.Equal("Ordner", s.SelectedItem);
            // An out-of-range index clears the selection to -1, and that counts as a change,
            // raising the event a second time.
            s.SelectedIndex = 5;
            Assert.Equal(-1, s.SelectedIndex); Assert.Equal(2, raised);

            var tabs = new TabStrip();
            tabs.Items.AddRange(new object[] { "Gerät", "Treiber" });
            // TabStrip's AccessibleName follows the selected item's text. An out-of-range index
            // clears both the index and the name.
            tabs.SelectedIndex = 1;
            Assert.Equal("Treiber", tabs.AccessibleName);
            tabs.SelectedIndex = 2;
            Assert.Equal(-1, tabs.SelectedIndex); Assert.Equal("", tabs.AccessibleName);
        }

        [Fact]
        public void DropDownKeysStopAtTheEndsAndTypingSearchesOnward()
        {
            var d = new KeyedDropDown();
            d.Items.AddRange(new object[] { "Alpha", "Beta", "Avocado" });
            Assert.True(d.Key(Keys.Down)); Assert.Equal(0, d.SelectedIndex);   // from none to the first
            Assert.False(d.Key(Keys.Up)); Assert.Equal(0, d.SelectedIndex);    // no wrap, left unhandled
            // End jumps to the last item. Right at the end is left unhandled and changes nothing.
            d.Key(Keys.End); Assert.Equal(2, d.SelectedIndex);
            Assert.False(d.Key(Keys.Right)); Assert.Equal(2, d.SelectedIndex);
            d.Type('a'); Assert.Equal(0, d.SelectedIndex);                      // after the current, wrapping
            // The search starts after the current item and wraps, ignoring case: 'A' from Alpha
            // finds Avocado. 'x' matches nothing and leaves the selection as it is.
            d.Type('A'); Assert.Equal(2, d.SelectedIndex);
            d.Type('x'); Assert.Equal(2, d.SelectedIndex);
        }

        [Fact]
        public void AnnouncingNoteAndThemedControlsPaintWithoutFailing()
        {
            using (var form = new Form { ClientSize = new Size(400, 300) })
            {
                var note = new Note { Announce = true, Kind = 4, Bounds = new Rectangle(0, 0, 300, 32) };
                var sw = new ToggleSwitch { Bounds = new Rectangle(0, 40, 44, 24) };
                var dd = new DropDown { Bounds = new Rectangle(0, 70, 160, 32) };
                var seg = new Segments { Bounds = new Rectangle(0, 110, 200, 32), Icons = new[] { "sun", "moon", null } };
                var field = new TextField { Bounds = new Rectangle(0, 150, 200, 30), Placeholder = "Suchen" };
                dd.Items.AddRange(new object[] { "hell", "dunkel" }); dd.SelectedIndex = 1;
                seg.Items.AddRange(new object[] { "a", "b", "Automatisch" }); seg.SelectedIndex = 0;
                form.Controls.AddRange(new Control[] { note, sw, dd, seg, field });
                // Creates the handles without showing the form, which the announcement needs in
                // order to run.
                form.CreateControl();
                note.ShowState(4, "Fehler beim Speichern");    // a handle and text: the announcement runs
                note.Text = "Gespeichert";
                // Each control draws itself into a bitmap of its own size, so an exception in any
                // paint code fails the test.
                foreach (Control c in form.Controls)
                    using (var bmp = new Bitmap(c.Width, c.Height))
                        c.DrawToBitmap(bmp, new Rectangle(Point.Empty, c.Size));
                // The later Text assignment replaces the text set by ShowState.
                Assert.Equal("Gespeichert", note.Text);
            }
        }
    }
}
