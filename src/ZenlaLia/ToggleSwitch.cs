using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// A toggle switch: a pill whose state is carried by the thumb's position, the off state an
    /// outlined pill with a muted thumb, the on state an accent-filled pill. No animation: the
    /// thumb moves at once. The focus ring rides outside the pill.
    /// </summary>
    public class ToggleSwitch : Control
    {
        private bool on, hover, pressed;
        public event EventHandler Toggled;
        public bool On { get { return on; } }

        public ToggleSwitch()
        {
            // Selectable lets the switch take focus and keys, and ResizeRedraw recenters the pill
            // on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;          // a two-state control: the screen reader voices it that way
        }

        /// <summary>
        /// Reports the switch as a check button whose checked state follows <see cref="On"/>.
        /// </summary>
        protected override AccessibleObject CreateAccessibilityInstance() { return new AccessibleView(this); }

        private class AccessibleView : ControlAccessibleObject    // the state as checked, the act as the default action
        {
            private readonly ToggleSwitch k;
            public AccessibleView(ToggleSwitch k) : base(k) { this.k = k; }
            public override AccessibleRole Role { get { return AccessibleRole.CheckButton; } }
            public override AccessibleStates State { get { return base.State | (k.on ? AccessibleStates.Checked : 0); } }
            public override string DefaultAction { get { return "Toggle"; } }
            public override void DoDefaultAction() { k.Toggle(); }
        }

        private void NotifyChanged()        // repaints and tells accessibility clients
        {
            Invalidate();
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        }

        /// <summary>Programmatic state change, without the Toggled event.</summary>
        public void SetOn(bool value)
        {
            // There is no repaint or state notice when the value is unchanged.
            if (on != value) { on = value; NotifyChanged(); }
        }

        /// <summary>Flips the state and raises Toggled; does nothing while disabled.</summary>
        public void Toggle()
        {
            // The click, Space and accessibility paths all end here, so none of them flips a
            // disabled switch.
            if (!Enabled) return;
            on = !on;
            NotifyChanged();
            // Toggled is raised after the repaint and state notice, so handlers already read the
            // new On.
            if (Toggled != null) Toggled(this, EventArgs.Empty);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        /// <summary>
        /// Leaving drops the press, so a release afterwards does not toggle.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; pressed = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) { pressed = true; Focus(); Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left release that follows a left press on this switch counts.
            if (!pressed || e.Button != MouseButtons.Left) return;
            pressed = false;
            if (ClientRectangle.Contains(e.Location)) Toggle(); // released over the switch: toggles
            else Invalidate();
        }
        /// <summary>
        /// Space is named as an input key so that it reaches OnKeyUp here.
        /// </summary>
        protected override bool IsInputKey(Keys k) { return k == Keys.Space || base.IsInputKey(k); }
        /// <summary>
        /// The switch toggles on key up, so a held Space with auto-repeat toggles only once.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); if (e.KeyCode == Keys.Space) Toggle(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = Width, h = Height;
            Color backer = Theme.Background(this);     // the page's true backing, transparency aside
            using (SolidBrush bb = new SolidBrush(backer)) g.FillRectangle(bb, 0, 0, w, h);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // For example, with h = 24 at scale 1, th is 20 and tw is 40 when the control is at
            // least 42 wide; a narrower control gives a shorter track.
            float th = Math.Min(h - 2f, Theme.F(20f));              // the track height, leaving at least 1px above and below
            float tw = Math.Min(w - 2f, th * 2f);                   // the track width: twice its height
            RectangleF r = new RectangleF((w - tw) / 2f, (h - th) / 2f, tw, th);

            Color bed; Color ring; Color thumb;
            if (on) { bed = Theme.Accent; ring = Theme.Accent; thumb = Theme.OnAccent; if (hover && Enabled) bed = ring = Theme.Mix(bed, Color.White, 0.12f); }   // hover lightens bed and ring alike
            else { bed = hover && Enabled ? Theme.FieldHover : Color.Transparent; ring = Theme.Text2; thumb = Theme.Text2; }

            if (!Enabled)
            {
                Color visibleBed = bed.A == 0 ? backer : bed;   // a transparent bed blends from the backing
                bed = Disabled.Surface(visibleBed, backer);
                ring = Disabled.Surface(ring, backer);
                // The thumb is dimmed against the dimmed bed, as text is against a dimmed field.
                thumb = Disabled.Foreground(thumb, bed);
            }
            // An off switch without hover has a transparent bed and is only outlined.
            if (bed.A > 0) Theme.Fill(g, r, th / 2f, bed);          // the pill
            // The ring is exactly 1px when on, where it matches the bed; when off it scales but
            // never drops below 1px.
            Theme.Outline(g, r, th / 2f, ring, on ? 1f : Math.Max(1f, Theme.F(1f)));   // the ring around the pill
            // For example, with th = 20 at scale 1, d is 12 at an inset of 4; pressed, d is 13 at
            // an inset of 3.5.
            float d = th - Theme.F(8f);                             // the thumb: 4px inside the track on each side
            float inset = Theme.F(4f); if (pressed) { d += Theme.F(1f); inset -= Theme.F(0.5f); }   // a hair larger, a hair recessed
            // When on, the thumb sits against the right end; when off, against the left.
            float dx = on ? r.Right - inset - d : r.X + inset;
            using (SolidBrush bt = new SolidBrush(thumb))
                g.FillEllipse(bt, dx, r.Y + (th - d) / 2f, d, d);
            if (Focused && ShowFocusCues)                // the focus ring rides outside the pill
            {
                float fw = Theme.F(2f);
                // The radius grows by fw so the ring stays concentric with the pill.
                Disabled.FocusRing(g, new RectangleF(r.X - fw, r.Y - fw, r.Width + 2 * fw, r.Height + 2 * fw), th / 2f + fw);
            }
        }
    }
}
