using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace DeviceTorravo
{
    // Dateien vollständig oder gar nicht schreiben.
    internal static class Output
    {
        /// <summary>
        /// Writes the bytes as the new content of path: first into a helper file beside it, then
        /// the helper takes the target's place, so a reader never sees a half-written file. An
        /// existing file is replaced; on failure it stays as it was and the helper is removed.
        /// </summary>
        public static void WriteNew(string path, byte[] bytes)
        {
            string full = Path.GetFullPath(path);
            string helper;
            using (Process p = Process.GetCurrentProcess())
                helper = Autopilot.HelperName(full + ".teil-" + p.Id.ToString(CultureInfo.InvariantCulture));
            bool made = false;
            try
            {
                // CreateNew never takes over a file another writer has just created.
                using (FileStream f = new FileStream(helper, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    made = true;
                    f.Write(bytes, 0, bytes.Length);
                }
                if (File.Exists(full)) File.Replace(helper, full, null);
                else File.Move(helper, full);
            }
            catch
            {
                if (made) try { File.Delete(helper); } catch { }
                throw;
            }
        }
    }
}
