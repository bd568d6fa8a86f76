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
    /// The colour table MenuRenderer hands to its base. MenuRenderer paints the ground, border,
    /// image margin, items and separators itself, so the base reads no colour from it.
    /// </summary>
    public class MenuColors : ProfessionalColorTable
    {
    }
}
