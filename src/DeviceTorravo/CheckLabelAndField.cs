/*
 * Provides two themed form widgets: a self-painted checkbox with a text label, and a caption plus
 * read-only text box with an optional copy button. CheckLabel flips its state on a left mouse
 * press or on Space key-up through Toggle. Toggle sets Checked, which repaints and notifies
 * accessibility clients, and then raises Changed. The hover tip goes through a shared tooltip only
 * once a window handle exists. Field adds its controls to the parent in its constructor; Place
 * positions them and Set updates the shown value and the copy button's lock state.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DeviceTorravo
{
  // Checkbox drawn after Fluent 2: when checked, an accent fill with a white check.
  // Keeps keyboard use, accessibility state and the hover tip.
  internal class CheckLabel : Control
  {
    /// <summary>
    /// over is true while the mouse is inside the control and selects the brighter text colour in
    /// OnPaint.
    /// </summary>
    private bool isChecked;  private bool over;
    public event EventHandler Changed;
    // Explanatory line for the hover tip.
    private string tip = "";
    /// <summary>
    /// A null tip is stored as "" so that ApplyTip can test its Length, and the tip is also exposed
    /// as the accessible description.
    /// </summary>
    public string Tip { get { return tip; } set { tip = value ?? ""; AccessibleDescription = tip; ApplyTip(); } }
    private void ApplyTip()
    {
      // Without a handle this does nothing, and OnHandleCreated calls it again later; an empty tip
      // passes null, which clears the tooltip.
      if (ZenlaLia.LineLabel.SharedTip != null && IsHandleCreated)
      {
        try { ZenlaLia.LineLabel.SharedTip.SetToolTip(this, tip.Length == 0 ? null : tip); } catch { /* Tip is cosmetic */ }
      }
    }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyTip(); }
    /// <summary>
    /// Setting Checked directly does not raise Changed; only Toggle does.
    /// </summary>
    public bool Checked
    {
      get { return isChecked; }
      set { if (isChecked != value) { isChecked = value; Invalidate(); if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1); } }
    }

    public CheckLabel()
    {
      SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
        | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
      TabStop = true;
      AccessibleRole = AccessibleRole.CheckButton;
      Font = ZenlaLia.Theme.GetFont(13);
    }

    /// <summary>
    /// The width is the 16-unit box, an 8-unit gap, the measured text and 4 units of padding, e.g.
    /// 16+8+100+4 = 128 at scale 1 for 100px of text.
    /// </summary>
    public int WishWidth()
    {
      return ZenlaLia.Theme.S(16) + ZenlaLia.Theme.S(8) + ZenlaLia.Theme.MeasureWidth(Text ?? "", Font) + ZenlaLia.Theme.S(4);
    }

    private void Toggle()
    {
      if (!Enabled) return;
      Checked = !isChecked;
      if (Changed != null) Changed(this, EventArgs.Empty);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); over = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); over = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      if (e.Button != MouseButtons.Left) return;
      Focus();
      Toggle();
    }
    /// <summary>
    /// Space is reported as an input key so that OnKeyUp receives it.
    /// </summary>
    protected override bool IsInputKey(Keys k) { return k == Keys.Space || base.IsInputKey(k); }
    protected override void OnKeyUp(KeyEventArgs e)
    {
      base.OnKeyUp(e);
      if (e.KeyCode == Keys.Space) Toggle();
    }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    public static void PaintBox(Graphics g, RectangleF box, bool isChecked, bool enabled)
    {
      SmoothingMode prev = g.SmoothingMode;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Flooring and adding 0.5 puts the 1px outline on pixel centres, and shrinking by 1 keeps
      // the stroke inside the box; a box at X=3.7 is drawn from 3.5.
      RectangleF r = new RectangleF((float)Math.Floor(box.X) + 0.5f, (float)Math.Floor(box.Y) + 0.5f, box.Width - 1f, box.Height - 1f);
      if (isChecked)
      {
        Color fillClr = enabled ? ZenlaLia.Theme.Accent : ZenlaLia.Theme.Text3;
        ZenlaLia.Theme.Fill(g, r, ZenlaLia.Theme.F(3), fillClr);
        ZenlaLia.Theme.Outline(g, r, ZenlaLia.Theme.F(3), fillClr, 1f);
        // The check stroke is never thinner than 1.6 at small scales.
        ZenlaLia.Glyphs.Check(g, r, ZenlaLia.Theme.OnAccent, Math.Max(1.6f, ZenlaLia.Theme.F(1.7f)));
      }
      else
      {
        ZenlaLia.Theme.Fill(g, r, ZenlaLia.Theme.F(3), ZenlaLia.Theme.Field);
        ZenlaLia.Theme.Outline(g, r, ZenlaLia.Theme.F(3), enabled ? ZenlaLia.Theme.FieldBorderStrong : ZenlaLia.Theme.FieldBorder, 1f);
      }
      // The previous mode is restored because PaintBox is public and static and draws on a
      // caller's Graphics.
      g.SmoothingMode = prev;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      using (var back = new SolidBrush(ZenlaLia.Theme.Background(this))) { g.FillRectangle(back, 0, 0, Width, Height); }
      float b = ZenlaLia.Theme.F(16);
      // The box is centred vertically; with Height 28 and b 16 its top is at 6.
      PaintBox(g, new RectangleF(0, (Height - b) / 2f, b, b), isChecked, Enabled);
      int tx = ZenlaLia.Theme.S(16) + ZenlaLia.Theme.S(8);
      // Disabled text uses Text3, hovered text uses Text, and all other text uses Text2.
      Color tc = !Enabled ? ZenlaLia.Theme.Text3 : (over ? ZenlaLia.Theme.Text : ZenlaLia.Theme.Text2);
      ZenlaLia.Theme.DrawText(g, Text ?? "", Font, new Rectangle(tx, 0, Math.Max(1, Width - tx), Height), tc);
      // Focus ring only when focus cues are shown (keyboard use).
      if (Focused && ShowFocusCues)
      {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The ring starts 4 units left of the text and is the smaller of the space to the right
        // edge plus 3 and the text width plus 8.
        ZenlaLia.Disabled.FocusRing(g, new RectangleF(tx - ZenlaLia.Theme.F(4), 1.5f, Math.Min(Width - tx + ZenlaLia.Theme.F(3), ZenlaLia.Theme.MeasureWidth(Text ?? "", Font) + ZenlaLia.Theme.F(8)), Height - 3), ZenlaLia.Theme.F(4));
      }
    }
  }

  // Label + themed TextBox; optional copy button copying the field's value.
  internal class Field
  {
    public const char CopyGlyph = '\uE8C8';
    public readonly System.Windows.Forms.Label Caption;
    public readonly ZenlaLia.TextField Box;
    public readonly ZenlaLia.GlyphButton Copy;
    public string CopyValue;   // when set, the copy-to-clipboard action uses this instead of the displayed text
    /// <summary>
    /// copied receives the caption text and the copied value.
    /// </summary>
    public Field(Control parent, string caption, bool withCopy, Action<string, string> copied = null)
    {
      Caption = ZenlaLia.Ui.NewLabel(caption, "muted", 13, false, false, false);
      parent.Controls.Add(Caption);
      Box = ZenlaLia.Ui.NewField(false, false);
      Box.ReadOnly = true;
      Box.IsValue = true;
      Box.TabStop = false;
      Box.Font = ZenlaLia.Theme.GetFont(13);
      parent.Controls.Add(Box);
      if (withCopy)
      {
        Copy = new ZenlaLia.GlyphButton();
        Copy.Glyph = CopyGlyph;
        Copy.Picture = "copy";
        Copy.Tip = Lang.T("Kopieren");
        Copy.Click += delegate {
          // CopyValue, when set, replaces the shown text; an empty value or a missing callback
          // copies nothing.
          string v = CopyValue ?? Box.Text;
          if (v.Length > 0 && copied != null) copied(Caption.Text, v);
        };
        parent.Controls.Add(Copy);
      }
    }
    public void Place(double x, double y, double captionWidth, double total)
    {
      // 26 reserves the 24-wide copy button plus a 2-unit gap.
      double cw = (Copy != null) ? 26 : 0;
      // 6px shorter than the column, so the caption does not touch the next widget.
      ZenlaLia.Ui.Place(Caption, x, y, captionWidth - 6, 28);
      // The box width never drops below 20; with total 300, caption 100 and a copy button it is
      // 174.
      ZenlaLia.Ui.Place(Box, x + captionWidth, y, Math.Max(20, total - captionWidth - cw), 28);
      // The button is right-aligned at the end of the total width.
      if (Copy != null) ZenlaLia.Ui.Place(Copy, x + total - 24, y, 24, 28);
    }
    // Sets the caption's hover tip when the caption is a LineLabel.
    public string Tip { set { var lb = Caption as ZenlaLia.LineLabel; if (lb != null) lb.Tip = value ?? ""; } }
    // dim: no value available; shown dimmed and the copy button is locked.
    public void Set(string value, bool dim)
    {
      Box.IsValue = !dim;
      // Text is assigned only when it differs, so an unchanged value does not reset the text box.
      if (Box.Text != (value ?? "")) Box.Text = value ?? "";
      Box.ApplyColors();
      Box.Redraw();
      // The button is locked when the value is dimmed or empty, so there is nothing to copy.
      if (Copy != null) Copy.Locked = dim || (value ?? "").Length == 0;
    }
    public bool Visible
    {
      set { Caption.Visible = value; Box.Visible = value; if (Copy != null) Copy.Visible = value; }
    }
  }

}
