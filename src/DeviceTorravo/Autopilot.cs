/*
 * Builds and updates two kinds of comma-separated device lists in code page 1252. One is a hash
 * file with a fixed header and at most 500 rows of serial, empty product ID, Base64 hash, group
 * tag and user. The other is a headerless manufacturer,model,serial file with at most 5000 rows.
 * Lines reads a file, and HashDevices and CorporateShape decide whether it has the expected shape;
 * Existing and Contains use them to report counts before a save. SaveHash and SaveCorporate check
 * the input, merge with the old rows when appending and rewrite the whole file through Replace.
 * Preview renders the expected result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceTorravo
{
    internal static class Autopilot
    {
        /// <summary>
        /// The three-column header. HeaderColumns also accepts it with one or two more columns, but
        /// SaveHash always writes the full five-column Header.
        /// </summary>
        private const string HeaderShort = "Device Serial Number,Windows Product ID,Hardware Hash";
        public const string Header = HeaderShort + ",Group Tag,Assigned User";
        /// <summary>
        /// Both limits are checked after merging, so the count includes the new line and excludes
        /// any line it replaces.
        /// </summary>
        public const int MaxHash = 500;
        public const int MaxCorporate = 5000;

        /// <summary>
        /// Every read and write goes through this code page, and Writable uses it to test whether a
        /// line survives being stored.
        /// </summary>
        private static Encoding Ansi { get { return Encoding.GetEncoding(1252); } }

        /// <summary>
        /// Drops all white space, then adds up to three "=" until the text decodes as Base64. For
        /// example, 10 characters become 12 with "==". If it still fails, the hash is refused.
        /// </summary>
        public static string PadHash(string hash)
        {
            // A null hash becomes empty text, which decodes as an empty Base64 value and is
            // returned unchanged.
            string h = Regex.Replace(hash ?? "", @"\s", "");
            // There are four attempts: the text as given, then with one, two and three '='
            // appended.
            for (int n = 0; n < 4; n++)
            {
                try
                {
                    Convert.FromBase64String(h);
                    return h;
                }
                catch (FormatException) { h += "="; }
            }
            throw new FormatException(Lang.T("Der Hardware-Hash ist kein gültiges Base64."));
        }

        /// <summary>
        /// Returns an empty string when the value is acceptable, otherwise a message naming the
        /// field. Null counts as empty. Commas, quotes and line breaks are refused because rows are
        /// split on commas and newlines with no quoting.
        /// </summary>
        public static string CheckValue(string name, string value)
        {
            string v = (value ?? "").Trim();
            if (v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                return Lang.T("{0} darf kein Komma und kein Anführungszeichen enthalten.", name);
            return "";
        }

        /// <summary>
        /// Always yields five columns with an empty second column, for example "S1,,AAAA,Tag," for
        /// an empty user. The serial must not be null; the hash is used exactly as given.
        /// </summary>
        public static string HashLine(string serial, string hash, string groupTag, string user)
        {
            return serial.Trim() + ",," + hash + ","
                 + (groupTag ?? "").Trim() + "," + (user ?? "").Trim();
        }

        /// <summary>
        /// None of the three values may be null, since each is trimmed.
        /// </summary>
        public static string CorporateLine(string manufacturer, string model, string serial)
        {
            return manufacturer.Trim() + "," + model.Trim() + "," + serial.Trim();
        }

        // Die Datei in Zeilen zerlegen; leere Zeilen fallen weg.
        private static List<string> Lines(string path)
        {
            List<string> lines = new List<string>();
            // The whole file is decoded as code page 1252, whatever encoding it was actually
            // written in.
            string all = File.ReadAllText(path, Ansi);
            // Splitting on '\n' and then dropping a trailing '\r' handles both CRLF and LF files.
            // Lines of only white space are dropped, but kept lines are not trimmed.
            foreach (string raw in all.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length > 0) lines.Add(line);
            }
            return lines;
        }

        // 3 = Form ohne Zuordnungsspalten, 4 = Gruppenform, 5 = die Intune-Datei.
        public static int HeaderColumns(string line)
        {
            // The match is exact and case-sensitive after trimming. Any other text, including
            // null, gives -1.
            string l = (line ?? "").Trim();
            if (l == HeaderShort) return 3;
            if (l == HeaderShort + ",Group Tag") return 4;
            if (l == Header) return 5;
            return -1;
        }

        /// <summary>
        /// A line passes only if it has no NUL, no quote, and encodes to code page 1252 and back
        /// unchanged. A character outside the code page comes back altered, so the comparison
        /// fails.
        /// </summary>
        private static bool Writable(string line)
        {
            return line.IndexOf('\0') < 0
                && line.IndexOf('"') < 0
                && Ansi.GetString(Ansi.GetBytes(line)) == line;
        }

        // Die Zeilen einer vorhandenen Intune-Datei, auf 5 Spalten gebracht; null bei anderem Format
        private static List<string> HashDevices(List<string> lines)
        {
            // Returns null both for an empty list and for a first line that is not one of the
            // three known headers.
            if (lines.Count == 0 || HeaderColumns(lines[0]) < 0) return null;
            List<string> devices = new List<string>();
            for (int n = 1; n < lines.Count; n++)
            {
                // Each row needs three to five columns no matter which header form the file has.
                int c = lines[n].Split(',').Length;
                if (c < 3 || c > 5 || !Writable(lines[n])) return null;
                // Pads each row to five columns. For example "S1,,AAAA" has 3 columns and gets
                // ",," appended, giving "S1,,AAAA,,".
                devices.Add(lines[n] + new string(',', 5 - c));
            }
            return devices;
        }

        private static bool CorporateShape(List<string> lines)
        {
            // An empty list passes. Every line needs exactly three columns, a non-blank third
            // column and text that Writable accepts.
            for (int n = 0; n < lines.Count; n++)
            {
                string[] c = lines[n].Split(',');
                if (c.Length != 3 || c[2].Trim().Length == 0 || !Writable(lines[n])) return false;
                // Die Kopfzeile einer Hash-Datei ist kein Gerät.
                if (n == 0 && lines[n].TrimStart().StartsWith("Device Serial Number", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        // Die Zahl der schon eingetragenen Geräte; -1, wenn die Datei etwas anderes ist.
        public static int Existing(string path, bool hash)
        {
            try
            {
                // A missing path or file counts as zero devices. For the hash form the header is
                // not counted, and any read error gives -1.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
                List<string> lines = Lines(path);
                if (!hash) return CorporateShape(lines) ? lines.Count : -1;
                if (lines.Count == 0) return 0;
                List<string> d = HashDevices(lines);
                return d != null ? d.Count : -1;
            }
            catch { return -1; }
        }

        // Steht das Gerät in der Datei, und wenn ja: wie viele Geräte stehen drin.
        public static int Contains(string path, bool hash, string serial, string manufacturer, string model, out bool listed)
        {
            // listed is set only when the serial is not a placeholder and some row matches. Hash
            // rows match on the serial column; corporate rows must match on all three columns.
            listed = false;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
                List<string> lines = Lines(path);
                string s = (serial ?? "").Trim();
                // Ein Platzhalter trägt nichts.
                bool realSerial = !DeviceFacts.Placeholder(s);
                // The return value equals what Existing reports for the same file: a row count, 0
                // or -1.
                if (!hash)
                {
                    if (!CorporateShape(lines)) return -1;
                    foreach (string x in lines)
                        if (realSerial && SameDevice(x, manufacturer ?? "", model ?? "", s)) listed = true;
                    return lines.Count;
                }
                if (lines.Count == 0) return 0;
                List<string> devices = HashDevices(lines);
                if (devices == null) return -1;
                foreach (string x in devices)
                    if (realSerial && SameSerial(x, 0, s)) listed = true;
                return devices.Count;
            }
            catch { listed = false; return -1; }
        }

        public static string CorporateSerialError(string serial)
        {
            // An empty result means the serial can be used. Blank and placeholder serials are
            // refused.
            string s = (serial ?? "").Trim();
            if (s.Length == 0)
                return Lang.T("Ohne Seriennummer lässt sich das Gerät nicht eintragen.");
            if (DeviceFacts.Placeholder(s))
                return Lang.T("„{0}“ ist keine echte Seriennummer; als Bezeichner taugt sie nicht.", s);
            return "";
        }

        public static int SaveHash(string path, string serial, string hash, string groupTag, string user, bool append)
        {
            // Vor allem anderen; ein Wert, der nicht in die Datei soll, meldet sich.
            string bad = CheckValue(Lang.T("Die Seriennummer"), serial);
            // The checks run in order, and only the first problem found is reported.
            if (bad.Length == 0) bad = CheckValue(Lang.T("Der Gruppentag"), groupTag);
            if (bad.Length == 0) bad = CheckValue(Lang.T("Der Benutzer"), user);
            if (bad.Length > 0) throw new InvalidDataException(bad);
            if (serial.Trim().Length == 0)
                throw new InvalidDataException(Lang.T("Ohne Seriennummer lässt sich das Gerät nicht eintragen."));
            // PadHash throws a FormatException if the hash cannot be made valid Base64.
            string line = HashLine(serial, PadHash(hash), groupTag, user);
            if (!Writable(line))
                throw new InvalidDataException(Lang.T("Die Zeile enthält Zeichen, die eine Datei in Codepage 1252 nicht aufnehmen kann."));
            List<string> keep = new List<string>();
            // Without append, or when the file does not exist yet, the new file holds only this
            // device.
            if (append && File.Exists(path))
            {
                List<string> old = Lines(path);
                if (old.Count > 0)
                {
                    // An existing file is never rewritten unless both its header and every row
                    // match the hash format.
                    if (HeaderColumns(old[0]) < 0)
                        throw new InvalidDataException(Lang.T("Die vorhandene Datei hat nicht die Kopfzeile einer Autopilot-Datei; sie wird nicht verändert."));
                    List<string> devices = HashDevices(old);
                    if (devices == null)
                        throw new InvalidDataException(Lang.T("Die vorhandene Autopilot-Datei hat Zeilen, die nicht zu ihrem Format passen; sie wird nicht verändert."));
                    // A row with the same serial, compared ignoring case, is dropped so the new
                    // row replaces it. A placeholder serial drops nothing, so placeholder rows
                    // pile up.
                    bool realSerial = !DeviceFacts.Placeholder(serial.Trim());
                    foreach (string d in devices)
                        if (!realSerial || !SameSerial(d, 0, serial)) keep.Add(d);
                }
            }
            keep.Add(line);
            // With 500 distinct devices already stored, adding a new one gives 501 and throws
            // before anything is written; replacing one of them keeps the count at 500.
            if (keep.Count > MaxHash)
                throw new InvalidDataException(Lang.T("Die Datei enthielte {0} Geräte; Intune nimmt höchstens {1} je Datei.", keep.Count, MaxHash));
            StringBuilder b = new StringBuilder();
            // The full five-column header is always written, so a three- or four-column file is
            // rewritten with its rows padded to five columns.
            b.Append(Header).Append("\r\n");
            foreach (string k in keep) b.Append(k).Append("\r\n");
            Replace(path, Ansi.GetBytes(b.ToString()));
            return keep.Count;
        }

        public static int SaveCorporate(string path, string manufacturer, string model, string serial, bool append)
        {
            // Vor allem anderen; ein Wert, der nicht in die Datei soll, meldet sich.
            string bad = CheckValue(Lang.T("Der Hersteller"), manufacturer);
            if (bad.Length == 0) bad = CheckValue(Lang.T("Das Modell"), model);
            if (bad.Length == 0) bad = CheckValue(Lang.T("Die Seriennummer"), serial);
            if (bad.Length > 0) throw new InvalidDataException(bad);
            // Unlike the hash form, this form refuses placeholder serials because the serial
            // itself identifies the device.
            bad = CorporateSerialError(serial);
            if (bad.Length > 0) throw new InvalidDataException(bad);
            List<string> keep = new List<string>();
            if (append && File.Exists(path))
            {
                List<string> old = Lines(path);
                // A hash header on any line marks a hash file, and such a file is refused.
                foreach (string l in old)
                    if (HeaderColumns(l) > 0)
                        throw new InvalidDataException(Lang.T("Die vorhandene Datei ist eine Autopilot-Datei mit Hardware-Hash; sie wird nicht verändert."));
                if (!CorporateShape(old))
                    throw new InvalidDataException(Lang.T("Die vorhandene Datei hat nicht das Format Hersteller,Modell,Seriennummer; sie wird nicht verändert."));
                // Only a row with the same manufacturer, model and serial is replaced. The same
                // serial under another model stays.
                foreach (string l in old)
                    if (!SameDevice(l, manufacturer, model, serial)) keep.Add(l);
            }
            string line = CorporateLine(manufacturer, model, serial);
            if (!Writable(line))
                throw new InvalidDataException(Lang.T("Die Zeile enthält Zeichen, die eine Datei in Codepage 1252 nicht aufnehmen kann."));
            keep.Add(line);
            if (keep.Count > MaxCorporate)
                throw new InvalidDataException(Lang.T("Die Datei enthielte {0} Zeilen; Intune nimmt höchstens {1} je Datei.", keep.Count, MaxCorporate));
            // This format has no header line.
            StringBuilder b = new StringBuilder();
            foreach (string l in keep) b.Append(l).Append("\r\n");
            Replace(path, Ansi.GetBytes(b.ToString()));
            return keep.Count;
        }

        private static bool SameSerial(string line, int column, string serial)
        {
            string[] c = line.Split(',');
            // Returns false when the line has too few columns. Both sides are trimmed and compared
            // ignoring case.
            return c.Length > column && string.Equals(c[column].Trim(), serial.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameDevice(string line, string manufacturer, string model, string serial)
        {
            string[] c = line.Split(',');
            // Lines that do not have exactly three columns never match.
            return c.Length == 3
                && string.Equals(c[0].Trim(), manufacturer.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(c[1].Trim(), model.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(c[2].Trim(), serial.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        internal static string HelperName(string helper)
        {
            string h = helper;
            int n = 2;
            // Appends -2, -3 and so on until the name is free as both a file and a folder, for
            // example "x.teil-40-2".
            while (File.Exists(h) || Directory.Exists(h))
            {
                h = helper + "-" + n.ToString(CultureInfo.InvariantCulture);
                n++;
            }
            return h;
        }

        internal static void Replace(string path, byte[] data)
        {
            // The parent folder is created so that a first save into a new folder works.
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            string helper;
            using (System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess())
                helper = full + ".teil-" + p.Id.ToString(CultureInfo.InvariantCulture);
            string tmp = HelperName(helper);
            bool made = false;
            try
            {
                // CreateNew makes the open fail if the helper name was taken after HelperName
                // checked it, instead of overwriting that file. made records that the helper file
                // is ours.
                using (FileStream f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    made = true;
                    f.Write(data, 0, data.Length);
                }
                // The new content replaces the old file in one step, or is moved into place when
                // there is no old file.
                if (File.Exists(full)) File.Replace(tmp, full, null);
                else File.Move(tmp, full);
            }
            catch
            {
                // Only a helper this call created is deleted. Errors during cleanup are ignored so
                // that the original exception is rethrown.
                if (made) try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        public static string Preview(bool hash, DeviceFacts f, string manufacturer, string model, string groupTag, string user, bool append, int existing, bool listed)
        {
            // Steht das Gerät schon drin, wird seine Zeile ersetzt; die Zahl der Übrigen
            // zählt das Gerät also nicht mit.
            int rest = listed ? existing - 1 : existing;
            string left = listed
                ? (rest == 1 ? Lang.T("1 weiteres Gerät") : Lang.T("{0} weitere Geräte", rest))
                : (rest == 1 ? Lang.T("1 vorhandenes Gerät") : Lang.T("{0} vorhandene Geräte", rest));
            // The line summarising the other devices appears only when appending and when at least
            // one other device remains.
            string more = (append && rest > 0) ? "… " + left + " …\r\n" : "";
            if (hash)
                return Header + "\r\n" + more
                    + HashLine(f.Serial, f.Hash.Length > 32 ? f.Hash.Substring(0, 32) + "…" : f.Hash, groupTag, user);
            return more + CorporateLine(manufacturer ?? "", model ?? "", f.Serial);
        }
    }
}
