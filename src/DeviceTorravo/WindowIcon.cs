using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    /// <summary>
    /// The window's icon: the logo mark in the theme's accent colour, drawn for the small
    /// (title bar) and the large size (taskbar, Alt+Tab).
    /// </summary>
    internal static class WindowIcon
    {
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Gives the form new icons for the current theme and disposes the ones it had. Where
        /// the icons cannot be made (under Mono CreateIcon throws), the window keeps its icon.
        /// </summary>
        public static void Set(Form f, ref Icon small, ref Icon large)
        {
            Icon s, l;
            try
            {
                s = LogoMark.CreateIcon(Theme.S(16), Theme.Accent);
                l = LogoMark.CreateIcon(Theme.S(32), Theme.Accent);
            }
            catch { return; }
            f.Icon = l;
            // The form derives its small icon from the large one; the one drawn on the small
            // pixel grid stays sharp. 0x80 is WM_SETICON, 0 ICON_SMALL.
            SendMessage(f.Handle, 0x80, IntPtr.Zero, s.Handle);
            // The old icons go only after the window holds the new ones.
            Drop(ref small, ref large);
            small = s;
            large = l;
        }

        public static void Drop(ref Icon small, ref Icon large)
        {
            if (small != null) { small.Dispose(); small = null; }
            if (large != null) { large.Dispose(); large = null; }
        }
    }
}
