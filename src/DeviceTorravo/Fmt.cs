/*
 * Formats byte counts, clock times and file paths for display. Size chooses its unit from the
 * rounded value, so no figure reads as 1024 of a smaller unit, and Clock drops the date for today.
 * ShortPath and PathSteps cut folders out of the middle of a path while keeping its drive root and
 * file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DeviceTorravo
{
    // Grössen, Zeiten, Pfade.
    internal static class Fmt
    {
        // Grössen in KB/MB/GB (1 KB = 1024 Bytes).
        public static string Size(long bytes)
        {
            if (bytes <= 0) return "0 KB";
            double kb = bytes / 1024.0;
            double mb = kb / 1024.0;
            // Units go by rounded values: 1,048,500 bytes is 1023.9 KB, which rounds to 1024, so
            // it shows as 1 MB rather than 1024 KB.
            if (Math.Round(mb) >= 1024.0)
                return (mb / 1024.0).ToString("0.0", Lang.Numbers) + " GB";
            if (Math.Round(kb) >= 1024.0)
                return Math.Round(mb).ToString("0", CultureInfo.InvariantCulture) + " MB";
            // At least 1 KB, so 100 bytes shows as 1 KB instead of 0 KB.
            return Math.Max(1, (long)Math.Round(kb)).ToString(CultureInfo.InvariantCulture) + " KB";
        }

        public static string Clock(DateTime when) { return Clock(when, DateTime.Now); }

        public static string Clock(DateTime when, DateTime now)
        {
            // A time on the same calendar day shows only the time; any other day gets the full
            // date in year-month-day order.
            if (when.Date == now.Date) return Lang.T("{0} Uhr", when.ToString("HH:mm", CultureInfo.InvariantCulture));
            return when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // Pfad – in der Mitte kürzen: «C:\…\FileRepository\x.inf».
        public static string ShortPath(string path)
        {
            string p = path ?? "";
            string root;
            // If GetPathRoot throws on invalid characters, the path is returned unchanged, as are
            // relative paths and paths of at most two segments.
            try { root = Path.GetPathRoot(p) ?? ""; } catch (ArgumentException) { return p; }
            if (root.Length == 0) return p;
            var parts = p.Substring(root.Length).Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 2) return p;
            return root.TrimEnd('\\', '/') + "\\…\\" + parts[parts.Length - 2] + "\\" + parts[parts.Length - 1];
        }

        // Pfad als Kürzungs-Stufen, vom längsten zum kürzesten – das Laufwerk bleibt,
        // vorne werden nach und nach Ordner gestrichen, zuletzt steht der Dateiname allein.
        // Nur Stufen, die kürzer sind als die vorige, kommen in die Liste.
        public static List<string> PathSteps(string path)
        {
            var result = new List<string>();
            string p = path ?? "";
            string root;
            try { root = Path.GetPathRoot(p) ?? ""; } catch (ArgumentException) { return result; }
            var parts = p.Substring(root.Length).Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || (root.Length == 0 && parts.Length == 1)) return result;
            string last = p;
            string head = root.TrimEnd('\\', '/');
            var steps = new List<string>();
            if (head.Length > 0)
                for (int tail = parts.Length - 1; tail >= 1; tail--)
                    steps.Add(head + "\\…\\" + string.Join("\\", parts, parts.Length - tail, tail));
            steps.Add("…\\" + parts[parts.Length - 1]);
            foreach (string step in steps)
                if (step.Length < last.Length) { result.Add(step); last = step; }
            return result;
        }
    }
}
