using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
/// <summary>
/// A select with a list popin: a rounded field (4px radius) with a chevron button on the right,
/// whose list is a rounded, minimal panel centered on the current value.
/// </summary>
public class DropDown : Segments
{
    private const char Chevron = '\uE70D';            // via Glyphs' font, cached construction
    private const int TextInset = 8;
    private const char AddGlyph = '\uE710';
    public event EventHandler ActionChosen;            // raised by the entry below the list

    private bool hover, open;
    public Func<int, int, Image> Preview;
    /// <summary>
    /// The picture column is 28 units and exists only when Preview is set; MinimumWidth, the popin
    /// rows and the label offset all add it.
    /// </summary>
    private int PictureColumn => Preview == null ? 0 : 28;
    private ContextMenuStrip menu;
    public string ActionText = "";
    public string ActionLocked = "";

    public DropDown() { Tips = null; }              // the selection is the label: no balloons glued onto it

    protected override void Dispose(bool disposing)
    {
        // The popin outlives its Show call, so its per-entry pictures are freed here as well.
        if (disposing && menu != null) { DisposeMenu(menu); menu = null; }
        base.Dispose(disposing);
    }

    /// <summary>Frees a popin's per-item pictures and the popin itself.</summary>
    private static void DisposeMenu(ContextMenuStrip m)
    {
        foreach (ToolStripItem tsi in m.Items)
        {
            MenuEntry e = tsi.Tag as MenuEntry;
            if (e != null && e.Picture != null) e.Picture.Dispose();
        }
        m.Dispose();
    }

    /// <summary>
    /// The floor this select needs at the current Scale: the widest entry's width plus
    /// the insets around the text and the chevron button, in unscaled units.
    /// </summary>
    public double MinimumWidth
    {
        get
        {
            int w = 0;
            foreach (object it in Items) w = Math.Max(w, Theme.MeasureWidth(Convert.ToString(it), Font));
            // This turns the measured pixels back into unscaled units. For example, a widest entry
            // of 120px at Scale 2 without Preview gives 60 + 8 + 36 = 104.
            return w / Theme.Scale + TextInset + PictureColumn + 36;       // the field: inset + button
        }
    }

    /// <summary>
    /// The open popin at this moment, or null.
    /// </summary>
    public ContextMenuStrip ListMenu { get { return menu; } }
    public bool IsOpen { get { return open; } }

    private void NotifyState()
    {
        // Without a handle there are no accessibility clients to tell.
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
    }

    /// <summary>Hides the open popin; does nothing without one.</summary>
    public void CloseList()
    {
        if (menu != null && menu.Visible) menu.Close();
    }

    // opens the popin as the keyboard would, with the selected entry selected.
    public void OpenList() { OpenList(true); }

    /// <param name="keyboard">only the keyboard selects an entry on Show - a click does not</param>
    private void OpenList(bool keyboard)
    {
        if (!Enabled || Items.Count == 0) return;
        // Each opening builds a fresh popin, so the previous one and its pictures are freed first.
        if (menu != null) DisposeMenu(menu);
        DropDownList m = new DropDownList();
        m.KeyboardUsed = keyboard;
        m.Renderer = new MenuRenderer();
        m.Font = Font;
        m.ShowImageMargin = false;
        m.ShowCheckMargin = false;
        m.Padding = new Padding(1, 0, 1, 0);
        m.DropShadowEnabled = true;
        m.AccessibleName = AccessibleName;
        // The corners are set on the native window, so they have to wait for its handle.
        m.HandleCreated += delegate { WindowCorners.RoundCorners(m.Handle, ColorTranslator.ToWin32(Theme.FieldBorder)); };
        m.Opened += delegate { MenuRenderer.RoundCorners(m); };            // shows the rounded window, with one edging line
        // Whatever closes the popin, the open state, the field repaint and the state notice all
        // follow from here.
        m.Closed += delegate { open = false; Invalidate(); NotifyState(); };

        // left where the text reads, minus the entries' own padding;
        // at least the field's width.
        int popinX = Theme.S(8f) - Theme.S(14f);
        // popinX is negative (-6 at scale 1), so the popin starts left of the field and the entry text
        // lines up with the label. w therefore starts as the field's width plus that overhang.
        int w = Width - popinX;
        for (int i = 0; i < Items.Count; i++)
        {
            ToolStripMenuItem tsi = new ToolStripMenuItem(Convert.ToString(Items[i]).Replace("&", "&&"));   // no mnemonics
            // A for loop shares one variable across iterations, so without this copy every entry
            // would select Items.Count.
            int itemIndex = i;                                            // closure over the loop variable: the index in, always
            tsi.Click += (s, args) => { SelectedIndex = itemIndex; Focus(); };
            MenuEntry e = new MenuEntry();
            e.ListItem = true;
            e.Chosen = i == SelectedIndex;
            tsi.Tag = e;
            // Preview must return an image the caller owns. The popin frees it in DisposeMenu, and
            // OnPaint frees its own copy on each paint.
            if (Preview != null) e.Picture = Preview(i, Theme.S(16f));
            tsi.Checked = e.Chosen;
            tsi.AccessibleRole = AccessibleRole.MenuItem;
            tsi.BackColor = Theme.Field;
            tsi.ForeColor = Theme.Text;
            tsi.Padding = new Padding(Theme.S(14f), Theme.S(6f), Theme.S(14f), Theme.S(6f));
            tsi.TextAlign = ContentAlignment.MiddleLeft;
            m.Items.Add(tsi);
            w = Math.Max(w, Theme.MeasureWidth(tsi.Text, Font) + Theme.S(36 + PictureColumn));
        }
        if (ActionText.Length > 0)
        {
            ToolStripSeparator sep = new ToolStripSeparator();      // sets it apart as a whole
            sep.BackColor = Theme.Field;
            m.Items.Add(sep);
            ToolStripMenuItem actionItem = new ToolStripMenuItem(ActionText.Replace("&", "&&"));
            actionItem.Click += (s, args) => { Focus(); if (ActionChosen != null) ActionChosen(this, EventArgs.Empty); };
            MenuEntry e = new MenuEntry();
            e.ListItem = true;
            e.Glyph = ActionLocked.Length > 0 ? '\uE72E' : AddGlyph;        // the lock when locked, the plus: an addition
            actionItem.Tag = e;
            if (ActionLocked.Length > 0) { actionItem.ToolTipText = ActionLocked; actionItem.AccessibleDescription = ActionLocked; }
            actionItem.BackColor = Theme.Field;
            actionItem.ForeColor = Theme.Text;
            actionItem.Padding = new Padding(Theme.S(14f), Theme.S(6f), Theme.S(14f), Theme.S(6f));
            actionItem.TextAlign = ContentAlignment.MiddleLeft;
            m.Items.Add(actionItem);
            w = Math.Max(w, Theme.MeasureWidth(actionItem.Text, Font) + Theme.S(64));     // entry + glyph column + padding
        }
        m.BackColor = Theme.Field;
        m.ForeColor = Theme.Text;
        int pad = Theme.S(4f);                                      // the breathing frame between border and entries
        // Items has at least one entry here because of the check on entry, so the first and last
        // rows exist. Their margins form the top and bottom frame; a single row carries both.
        m.Items[0].Margin = new Padding(0, pad, 0, 0);
        m.Items[m.Items.Count - 1].Margin = new Padding(0, m.Items.Count == 1 ? pad : 0, 0, pad);
        int h = 2;                                                  // the border line, outside the content
        foreach (ToolStripItem tsi in m.Items)
        {
            // With AutoSize on, the rows would size to their text and ignore the shared width set
            // below.
            tsi.AutoSize = false;                                   // one hard width for every row, icons included
            if (tsi is ToolStripSeparator) { tsi.Margin = new Padding(0, Theme.S(3f), 0, Theme.S(3f)); tsi.Size = new Size(w - 2, Theme.S(9f)); }
            else tsi.Size = new Size(w - 2, Theme.S(32f));
            h += tsi.Height + tsi.Margin.Vertical;
        }
        m.AutoSize = false;
        m.Size = new Size(w, h);
        menu = m;
        open = true;
        Invalidate();
        NotifyState();
        // With nothing selected (-1), the popin is placed as if the first entry were selected.
        int sel = Math.Max(0, SelectedIndex);
        // This lifts the popin by the height above the selected row's middle. At scale 1 with
        // entry 2 selected, that is 2 + 4 + 64 + 16 = 86px above the field's middle.
        m.Show(this, new Point(popinX, Height / 2 - (2 + pad + sel * Theme.S(32f) + Theme.S(16f))));   // centered on the value
        // List entries come first in the popin, so SelectedIndex addresses its row directly; the
        // separator and the action entry come after them.
        if (SelectedIndex >= 0 && SelectedIndex < m.Items.Count) m.Items[SelectedIndex].Select();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (!Enabled || e.Button != MouseButtons.Left) return;
        Focus();
        // A click opens the list without preselecting an entry, unlike the keyboard path.
        OpenList(false);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // This repaints only on entering, not on every move.
        if (!hover) { hover = true; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = false; Invalidate();
    }

    // arrow keys reach a focused DropDown at all only once the input keys name them.
    protected override bool IsInputKey(Keys k)
    {
        switch (k & Keys.KeyCode)
        {
            case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
            case Keys.Home: case Keys.End: case Keys.Enter: return true;
            default: return base.IsInputKey(k);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F4 || e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space
            || (e.Alt && e.KeyCode == Keys.Down)) { OpenList(); e.Handled = true; return; }

        int n = Items.Count, cur = SelectedIndex;
        // At either end, Up and Down fall through to the final return and stay unhandled. With no
        // selection (-1), Down picks entry 0 and Up does nothing.
        if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Left) && cur > 0) cur--;
        else if ((e.KeyCode == Keys.Down || e.KeyCode == Keys.Right) && cur < n - 1) cur++;
        else if (e.KeyCode == Keys.Home) cur = 0;
        else if (e.KeyCode == Keys.End) cur = n - 1;
        else return;
        SelectedIndex = cur; e.Handled = true;
    }

    /// <summary>The ComboBox's incremental search over the item texts, first letter only.</summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Space is left to OnKeyDown, which opens the list.
        if (char.IsControl(e.KeyChar) || e.KeyChar == ' ') return;
        string s = e.KeyChar.ToString();
        for (int k = 1; k <= Items.Count; k++)
        {
            // The search starts after the current entry and wraps, so the current entry is tried
            // last. For example, with 5 entries and entry 3 selected, the order is 4, 0, 1, 2, 3.
            // With no entries the loop never runs.
            int ix = (Math.Max(0, SelectedIndex) + k) % Items.Count;
            if (Convert.ToString(Items[ix]).StartsWith(s, StringComparison.CurrentCultureIgnoreCase))
            { SelectedIndex = ix; e.Handled = true; return; }
        }
    }

    protected override AccessibleObject CreateAccessibilityInstance() { return new DropDownAccessible(this); }

    /// <summary>The state the standard AccessibleObject cannot say: role, value and whether the popin is showing.</summary>
    private class DropDownAccessible : ControlAccessibleObject
    {
        private readonly DropDown k;
        public DropDownAccessible(DropDown k) : base(k) { this.k = k; }
        public override AccessibleRole Role { get { return AccessibleRole.ComboBox; } }   // a ComboBox to screen readers
        /// <summary>
        /// The value is empty when nothing is selected.
        /// </summary>
        public override string Value { get { return k.SelectedItem == null ? "" : Convert.ToString(k.SelectedItem); } set { } }
        public override AccessibleStates State { get { return base.State | (k.open ? AccessibleStates.Expanded : AccessibleStates.Collapsed); } }
        /// <summary>
        /// This goes through Translate, whose default returns the key unchanged.
        /// </summary>
        public override string DefaultAction { get { return Translate(k.open ? "Schließen" : "Öffnen"); } }
        public override void DoDefaultAction() { if (k.open) k.CloseList(); else k.OpenList(); }
    }

    /// <summary>
    /// The translation hook for strings minted in here (the default action's "close"/"open");
    /// the default answers with the key itself.
    /// </summary>
    public static Func<string, string> Translate = delegate(string s) { return s; };

    /// <summary>The chevron button on the right, the label left next to it, centered.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Color backer = Theme.Background(this);
        using (SolidBrush b = new SolidBrush(backer)) g.FillRectangle(b, 0, 0, Width, Height);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
        Color surface = !Enabled ? Disabled.Surface(Theme.Field, backer)
                      : hover || open ? Theme.FieldHover : Theme.Field;        // the open select's field always wears hover
        Theme.Fill(g, r, Theme.F(4f), surface);
        // && binds before ||, so the ring shows whenever the popin is open, focused or not.
        bool focused = Focused && ShowFocusCues || open;                      // the focus colour as long as the popin is open
        if (focused && Enabled)
        {
            // The ring is at least 2px wide and is inset by half its width, so the whole stroke
            // stays inside the control.
            float w = Disabled.Ring;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            Theme.Outline(g, new RectangleF(w / 2f, w / 2f, Width - w, Height - w), Theme.F(4f), Theme.Accent, w);
            g.PixelOffsetMode = PixelOffsetMode.None;
        }
        else Theme.Outline(g, r, Theme.F(4f), Enabled ? Theme.FieldBorderStrong : Disabled.Surface(Theme.FieldBorder, backer), 1f);

        Color fore = Enabled ? Theme.Text : Disabled.Foreground(Theme.Text, surface);
        Color glyphColor = Enabled ? Theme.Text2 : Disabled.Foreground(Theme.Text2, surface);
        int box = Theme.S(36f);                                                    // the chevron button across the right
        // At scale 1 the chevron area is 32px wide and starts 36px from the right edge.
        Rectangle btn = new Rectangle(Width - box, 0, box - Theme.S(4f), Height);  // inset from the right edge
        if (SystemGlyphs.Available)
        {
            g.SmoothingMode = SmoothingMode.None;
            SystemGlyphs.Draw(g, Chevron, btn, glyphColor, Theme.S(12f));
        }
        else
        {
            float cs = Theme.F(12f);
            Glyphs.Chevron(g, new RectangleF(btn.X + (btn.Width - cs) / 2f, (Height - cs) / 2f, cs, cs),
                           glyphColor, Theme.F(1.5f), false);
        }
        g.SmoothingMode = SmoothingMode.None;                                       // the text cleanly, the icons smoothed a moment ago

        string label = SelectedItem == null ? "" : Convert.ToString(SelectedItem);
        // This is 8 at scale 1 without Preview and 36 with it. Theme.S takes the sum, so rounding
        // happens once.
        int textX = Theme.S(TextInset + PictureColumn);                                         // a picture column comes off the left of the text
        if (Preview != null && SelectedIndex >= 0)                              // the preview with the text
        {
            int pw = Theme.S(16f), ph = pw;
            // The preview image is disposed after drawing, so Preview must return a fresh one on
            // each call.
            using (Image pic = Preview(SelectedIndex, pw))
                if (pic != null)
                    if (pic.Width == pw && pic.Height == ph) g.DrawImageUnscaled(pic, Theme.S(8f), (Height - ph) / 2);
                    else { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(pic, new Rectangle(Theme.S(8f), (Height - ph) / 2, pw, ph)); }
        }
        // The width is kept at least 1 when the field is narrower than the button plus the text
        // inset.
        Theme.DrawText(g, label, Font,
                       new Rectangle(textX, 0, Math.Max(1, Width - box - textX), Height),
                       fore, false, false);
    }
}
}
