using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>What MenuRenderer reads from a menu item's Tag.</summary>
    public class MenuEntry
    {
        public Image Picture;      // optional picture in the gutter, owned by the menu
        public bool ListItem;      // an entry of a DropDown's list
        public bool Chosen;        // the list's current value
        public char Glyph;         // icon-font glyph, 0 for none
        public bool Shield;        // administrator shield at the right
    }

    /// <summary>
    /// The colours for what the base renderer still draws itself (arrows, scroll buttons, image
    /// margin); read from the theme on every get, so a scheme change needs no new table.
    /// </summary>
    public class MenuColors : ProfessionalColorTable
    {
        public MenuColors() { UseSystemColors = false; }

        public override Color ToolStripDropDownBackground { get { return Theme.Field; } }
        public override Color ImageMarginGradientBegin { get { return Theme.Field; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.Field; } }
        public override Color ImageMarginGradientEnd { get { return Theme.Field; } }
        public override Color MenuBorder { get { return Theme.FieldBorderStrong; } }
        public override Color MenuItemBorder { get { return Theme.FieldHover; } }
        public override Color MenuItemSelected { get { return Theme.FieldHover; } }
        public override Color MenuItemSelectedGradientBegin { get { return Theme.FieldHover; } }
        public override Color MenuItemSelectedGradientEnd { get { return Theme.FieldHover; } }
        public override Color SeparatorDark { get { return Theme.Separator; } }
    }
}
