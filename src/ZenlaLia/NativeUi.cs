using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenlaLia
{
    /// <summary>
    /// The few Windows calls the controls make (user32, dwmapi, uxtheme). Elsewhere, for example
    /// under Mono, whose user32 lacks them, the calls are skipped and the wrappers answer with a
    /// harmless fallback.
    /// </summary>
    public static class NativeUi
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int L, T, R, B; }

        /// <summary>Windows itself: Mono's user32 is a stub with almost no entry points.</summary>
        internal static readonly bool IsWindows =
            Environment.OSVersion.Platform == PlatformID.Win32NT && Type.GetType("Mono.Runtime") == null;

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")] static extern bool SetWindowPosW(IntPtr h, IntPtr after, int x, int y, int cx, int cy, int flags);
        [DllImport("user32.dll", EntryPoint = "RedrawWindow")] static extern bool RedrawWindowW(IntPtr h, IntPtr rc, IntPtr rgn, int flags);
        [DllImport("user32.dll", EntryPoint = "GetWindowDC")] static extern IntPtr GetWindowDCW(IntPtr h);
        [DllImport("user32.dll", EntryPoint = "ReleaseDC")] static extern int ReleaseDCW(IntPtr h, IntPtr dc);
        [DllImport("user32.dll")] static extern int GetDpiForSystem();
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] static extern int SetWindowTheme(IntPtr h, string app, string idList);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

        /// <summary>Sets a 4-byte DWM attribute; the HRESULT, or -1 where there is no DWM.</summary>
        internal static int Dwm(IntPtr h, int attr, int value)
        {
            return IsWindows ? DwmSetWindowAttribute(h, attr, ref value, 4) : -1;
        }

        public static void SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, int flags)
        {
            if (IsWindows) SetWindowPosW(h, after, x, y, cx, cy, flags);
        }

        /// <summary>Elsewhere the control is invalidated instead (its client only).</summary>
        public static void RedrawWindow(IntPtr h, IntPtr rc, IntPtr rgn, int flags)
        {
            if (IsWindows) RedrawWindowW(h, rc, rgn, flags);
            else Control.FromHandle(h).Invalidate();
        }

        // Mono: the Graphics behind the DC GetWindowDC handed out; ReleaseDC follows at once.
        static Graphics lent;
        static readonly Bitmap nowhere = new Bitmap(1, 1);

        /// <summary>
        /// The whole window's DC, never zero: under Mono it comes from the window's outer X
        /// window (found by reflection), else from a 1×1 bitmap, so drawing goes nowhere.
        /// </summary>
        public static IntPtr GetWindowDC(IntPtr h)
        {
            if (IsWindows) return GetWindowDCW(h);
            try
            {
                Type hwndType = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd");
                object hwndObject = hwndType.GetMethod("ObjectFromHandle", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { h });
                lent = Graphics.FromHwnd((IntPtr)hwndType.GetProperty("WholeWindow").GetValue(hwndObject, null));
            }
            catch { lent = Graphics.FromImage(nowhere); }
            return lent.GetHdc();
        }

        public static void ReleaseDC(IntPtr h, IntPtr dc)
        {
            if (IsWindows) { ReleaseDCW(h, dc); return; }
            lent.ReleaseHdc(dc);
            lent.Dispose();
        }

        /// <summary>
        /// The system DPI; 96 away from Windows. Before Windows 10 1607 the entry point is
        /// missing and the exception reaches the caller.
        /// </summary>
        public static int SystemDpi()
        {
            return IsWindows ? GetDpiForSystem() : 96;
        }

        /// <summary>Native scroll bars in the dark or light Explorer style.</summary>
        public static void ThemeScrollBars(IntPtr h, bool dark)
        {
            if (IsWindows) SetWindowTheme(h, dark ? "DarkMode_Explorer" : "Explorer", null);
        }

        /// <summary>
        /// The title bar's mode and colours: <paramref name="caption"/> for the caption,
        /// <paramref name="border"/> for the window border; Color.Empty leaves the system's.
        /// </summary>
        public static void TitleBar(IntPtr h, bool dark, Color caption, Color border)
        {
            // DWMWA_USE_IMMERSIVE_DARK_MODE is 20, on builds before 20H1 it was 19.
            if (Dwm(h, 20, dark ? 1 : 0) != 0) Dwm(h, 19, dark ? 1 : 0);
            Dwm(h, 35, caption.IsEmpty ? -1 : ColorTranslator.ToWin32(caption));   // -1: DWMWA_COLOR_DEFAULT
            Dwm(h, 34, border.IsEmpty ? -1 : ColorTranslator.ToWin32(border));
        }

        /// <summary>Draws on the edit's client: on <paramref name="hdc"/>, or a Graphics of its own when zero.</summary>
        static void OnEdit(IntPtr hwnd, IntPtr hdc, Action<TextBoxBase, Graphics> draw)
        {
            TextBoxBase box = (TextBoxBase)Control.FromHandle(hwnd);
            using (Graphics g = hdc != IntPtr.Zero ? Graphics.FromHdc(hdc) : box.CreateGraphics())
                draw(box, g);
        }

        const TextFormatFlags OneLine = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        /// <summary>The placeholder <paramref name="text"/> over an empty edit.</summary>
        public static void DrawPlaceholder(IntPtr hwnd, IntPtr hdc, string text, Font f, Color c)
        {
            if (string.IsNullOrEmpty(text)) return;
            OnEdit(hwnd, hdc, (box, g) =>
            {
                if (box.TextLength == 0) TextRenderer.DrawText(g, text, f, box.ClientRectangle, c, OneLine);
            });
        }

        /// <summary>Redraws text wider than the edit with an ellipsis at its end.</summary>
        public static void DrawEllipsis(IntPtr hwnd, IntPtr hdc, string text, Font f, Color back, Color fore)
        {
            if (string.IsNullOrEmpty(text)) return;
            OnEdit(hwnd, hdc, (box, g) =>
            {
                Rectangle r = box.ClientRectangle;
                if (Theme.MeasureWidth(text, f) <= r.Width) return;
                using (SolidBrush b = new SolidBrush(back)) g.FillRectangle(b, r);
                TextRenderer.DrawText(g, text, f, r, fore, OneLine);
            });
        }
    }

    /// <summary>Windows 11's rounded window corners with a coloured border.</summary>
    public static class WindowCorners
    {
        /// <summary>Windows 10 rejects both attributes, which is left at that.</summary>
        public static void RoundCorners(IntPtr hwnd, int borderColorRef)
        {
            NativeUi.Dwm(hwnd, 33, 2);                 // DWMWA_WINDOW_CORNER_PREFERENCE: round
            NativeUi.Dwm(hwnd, 34, borderColorRef);    // DWMWA_BORDER_COLOR
        }
    }
}
