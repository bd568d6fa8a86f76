using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceTorravo
{
    /// <summary>
    /// The parts of a driver inf that the driver list needs: the [Version] section, the
    /// manufacturer with its model sections, and the [Strings] tokens.
    /// </summary>
    internal sealed class InfFile
    {
        public string Provider = "", Version = "", Date = "", Catalog = "";
        public string Manufacturer = "", ClassName = "", ClassGuid = "";
        public List<string> HardwareIds = new List<string>();
        // Description of the first model line; a token without a [Strings] entry stays "%Token%".
        public string FirstDescription = "";
        public bool HasVersion;
        // True when the inf lists at least one device in a model section.
        public bool HasModels;

        // Each section is a list of lines, and each line its key ("" for none) and its values.
        private readonly Dictionary<string, List<KeyValuePair<string, string[]>>> sections =
            new Dictionary<string, List<KeyValuePair<string, string[]>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the inf. UTF-16 and UTF-8 files carry a byte order mark; a file without one is
        /// ANSI (code page 1252). An unreadable file throws.
        /// </summary>
        public static InfFile Read(string path)
        {
            var inf = new InfFile();
            string text;
            using (var r = new StreamReader(path, Encoding.GetEncoding(1252), true))
                text = r.ReadToEnd();
            inf.Split(text);

            List<KeyValuePair<string, string[]>> lines;
            if (inf.sections.TryGetValue("Strings", out lines))
                foreach (KeyValuePair<string, string[]> l in lines)
                    if (l.Key.Length > 0) inf.strings[l.Key] = l.Value.Length > 0 ? l.Value[0] : "";

            inf.HasVersion = inf.sections.ContainsKey("Version");
            inf.Provider = inf.Value("Version", "Provider");
            inf.ClassName = inf.Value("Version", "Class");
            inf.ClassGuid = inf.Value("Version", "ClassGuid");
            inf.Catalog = inf.Value("Version", "CatalogFile");
            if (inf.Catalog.Length == 0 && inf.sections.TryGetValue("Version", out lines))
                foreach (KeyValuePair<string, string[]> l in lines)
                    if (l.Key.StartsWith("CatalogFile.", StringComparison.OrdinalIgnoreCase) && l.Value.Length > 0)
                    {
                        inf.Catalog = inf.Resolve(l.Value[0]);
                        break;
                    }
            // DriverVer = mm/dd/yyyy,w.x.y.z
            if (inf.sections.TryGetValue("Version", out lines))
                foreach (KeyValuePair<string, string[]> l in lines)
                    if (l.Key.Equals("DriverVer", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] mdy = l.Value.Length > 0 ? inf.Resolve(l.Value[0]).Split('/') : new string[0];
                        int m, d, y;
                        if (mdy.Length == 3 && int.TryParse(mdy[0], NumberStyles.None, CultureInfo.InvariantCulture, out m)
                            && int.TryParse(mdy[1], NumberStyles.None, CultureInfo.InvariantCulture, out d)
                            && int.TryParse(mdy[2], NumberStyles.None, CultureInfo.InvariantCulture, out y))
                            inf.Date = y.ToString("0000", CultureInfo.InvariantCulture) + "-" + m.ToString("00", CultureInfo.InvariantCulture)
                                + "-" + d.ToString("00", CultureInfo.InvariantCulture);
                        if (l.Value.Length > 1) inf.Version = inf.Resolve(l.Value[1]);
                        break;
                    }

            // [Manufacturer]: %Name% = Models[, NTamd64, …]. The models are listed in the
            // section named, and in each of its decorated forms ("Models.NTamd64").
            if (inf.sections.TryGetValue("Manufacturer", out lines))
                foreach (KeyValuePair<string, string[]> mfg in lines)
                {
                    if (mfg.Value.Length == 0) continue;
                    if (inf.Manufacturer.Length == 0) inf.Manufacturer = inf.Resolve(mfg.Key.Length > 0 ? mfg.Key : mfg.Value[0]);
                    var names = new List<string> { mfg.Value[0] };
                    for (int i = 1; i < mfg.Value.Length; i++) names.Add(mfg.Value[0] + "." + mfg.Value[i]);
                    foreach (string name in names)
                    {
                        List<KeyValuePair<string, string[]>> models;
                        if (!inf.sections.TryGetValue(name, out models)) continue;
                        // %Desc% = InstallSection, HardwareId[, CompatibleId …]
                        foreach (KeyValuePair<string, string[]> model in models)
                        {
                            if (model.Value.Length < 2) continue;
                            if (!inf.HasModels) inf.FirstDescription = inf.Resolve(model.Key);
                            inf.HasModels = true;
                            for (int i = 1; i < model.Value.Length; i++)
                            {
                                string id = inf.Resolve(model.Value[i]);
                                if (id.Length > 0 && !inf.HardwareIds.Exists(delegate(string h) { return string.Equals(h, id, StringComparison.OrdinalIgnoreCase); }))
                                    inf.HardwareIds.Add(id);
                            }
                        }
                    }
                }
            return inf;
        }

        private string Value(string section, string key)
        {
            List<KeyValuePair<string, string[]>> lines;
            if (sections.TryGetValue(section, out lines))
                foreach (KeyValuePair<string, string[]> l in lines)
                    if (l.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return l.Value.Length > 0 ? Resolve(l.Value[0]) : "";
            return "";
        }

        /// <summary>
        /// Replaces %Token% by its [Strings] value; an unknown token stays as it is, "%%" is a
        /// percent sign.
        /// </summary>
        private string Resolve(string s)
        {
            return Regex.Replace(s, "%([^%]*)%", delegate(Match m)
            {
                string v;
                if (m.Groups[1].Length == 0) return "%";
                return strings.TryGetValue(m.Groups[1].Value, out v) ? v : m.Value;
            }).Trim();
        }

        /// <summary>
        /// Splits the text into sections and lines. A ";" outside quotes starts a comment; values
        /// are separated by commas outside quotes and trimmed, and "" inside quotes is one quote.
        /// </summary>
        private void Split(string text)
        {
            List<KeyValuePair<string, string[]>> current = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    int end = line.IndexOf(']');
                    string name = (end > 0 ? line.Substring(1, end - 1) : line.Substring(1)).Trim();
                    // A section named twice continues the first.
                    if (!sections.TryGetValue(name, out current))
                    {
                        current = new List<KeyValuePair<string, string[]>>();
                        sections[name] = current;
                    }
                    continue;
                }
                if (current == null) continue;
                string key = "";
                var values = new List<string>();
                var part = new StringBuilder();
                bool quoted = false, keyDone = false;
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (c == '"')
                    {
                        if (quoted && i + 1 < line.Length && line[i + 1] == '"') { part.Append('"'); i++; }
                        else quoted = !quoted;
                    }
                    else if (quoted) part.Append(c);
                    else if (c == ';') break;
                    else if (c == '=' && !keyDone) { key = part.ToString().Trim(); part.Length = 0; keyDone = true; }
                    else if (c == ',') { values.Add(part.ToString().Trim()); part.Length = 0; }
                    else part.Append(c);
                }
                string last = part.ToString().Trim();
                if (last.Length == 0 && values.Count == 0 && key.Length == 0) continue;
                values.Add(last);
                current.Add(new KeyValuePair<string, string[]>(key, values.ToArray()));
            }
        }
    }
}
