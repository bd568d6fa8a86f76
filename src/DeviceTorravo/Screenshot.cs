using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo {
static class Screenshot {
    // PrintWindow asks the window to draw itself into the bitmap, independent
    // of where it sits on screen. PW_RENDERFULLCONTENT (2) requests the full
    // composed content.
    [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr h, IntPtr dc, int flags);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out NativeUi.RECT r);
    // The real ink bounds, shadows excluded. The GDI rect of a frameless window
    // includes the standard Windows drop shadow.
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out NativeUi.RECT r, int length);
    [DllImport("dwmapi.dll")] static extern int DwmFlush();

    // Let the window commit pending paints before PrintWindow reads it.
    // DwmFlush waits for the compositor to finish a frame. The sleeps are
    // insurance for windows that render on their own clock.
    public static void Wait() {
        for (int i = 0; i < 3; i++) {
            try { Application.DoEvents();
                  // Errors are swallowed so that a failed flush never blocks the capture.
                  DwmFlush(); DwmFlush(); } catch { }
            Thread.Sleep(60);
        }
        try { Application.DoEvents(); } catch { }
    }

    public static void Save(Control f, string path) {
        NativeUi.RECT wr;
        if (!GetWindowRect(f.Handle, out wr)) throw new IOException("Window position not readable");
        // A zero width or height makes the Bitmap constructor throw.
        int w = wr.R - wr.L, h = wr.B - wr.T;
        using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb)) {
            // PrintWindow(window, memoryDc, flags) draws the window into the DC
            // selected into the bitmap.
            using (var g = Graphics.FromImage(bmp)) {
                IntPtr hdc = g.GetHdc();
                try { PrintWindow(f.Handle, hdc, 2 /* PW_RENDERFULLCONTENT */); }
                finally { g.ReleaseHdc(hdc); }
            }
            var crop = new Rectangle(0, 0, w, h);
            NativeUi.RECT ink;
            // 16 is the byte size of RECT's four ints. Any nonzero HRESULT keeps the uncropped
            // capture.
            if (DwmGetWindowAttribute(f.Handle, 9 /* EXTENDED_FRAME_BOUNDS */, out ink, 16) == 0) {
                // DWM bounds are in screen coordinates, so subtracting the window origin makes
                // them relative to the bitmap. For example, a window at left 100 whose frame
                // starts at 107 gives a crop starting at x 7.
                var rc = Rectangle.FromLTRB(ink.L - wr.L, ink.T - wr.T, ink.R - wr.L, ink.B - wr.T);
                rc.Intersect(crop);
                // If the frame lies outside the captured area, the whole window is kept.
                if (rc.Width > 0 && rc.Height > 0) crop = rc;
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Drop the source bitmap's 32-bit alpha so the PNG is the same RGB
            // in any viewer.
            using (var shot = bmp.Clone(crop, PixelFormat.Format24bppRgb))
            using (var ms = new MemoryStream()) {
                shot.Save(ms, ImageFormat.Png);
                Output.WriteNew(path, ms.ToArray());
            }
        }
    }
}
}
