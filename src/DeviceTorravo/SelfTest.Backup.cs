/*
 * Checks driver backups end to end: it validates the driver list against the harvested packages,
 * builds a backup that includes the machine profile while fake identity values are in place, fakes
 * old-schema backups from a fresh one, and alters the checksum list to see which state a reopened
 * backup reports. Every check writes report lines into the shared StringBuilder and adds failure
 * texts to the shared failures list instead of throwing. ProfileBackupChecks overwrites fields of
 * the shared DeviceFacts and restores them in a finally block. CounterChecks edits MANIFEST.sha256
 * in place and puts back the original bytes before its last reopen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DeviceTorravo
{
    static partial class SelfTest
    {
        // 46.10: Die Geräteliste ist ein Auszug, nicht ein zweites Protokoll —
        // Kopf nennt Hersteller, Modell und Modellschlüssel, sonst nichts, und
        // jeder Treiber trägt die Prüfsumme seiner INF-Datei.
        static void ListChecks(string file, List<DriverPackage> packages,
                               List<KeyValuePair<string, string>> values,
                               StringBuilder sb, List<string> failures)
        {
            // Reads the driver list and checks its header and every driver entry against the
            // packages, which must be in the same order; results go only into sb and failures.
            var doc = Json.Parse(File.ReadAllText(file, Encoding.UTF8));
            // unexpected collects header keys outside the six allowed names; texts collects every
            // header value as text so Leaks can search the whole header for this machine's values.
            var unexpected = new List<string>();
            var texts = new List<string>();
            foreach (var kv in doc)
            {
                // The drivers array is checked entry by entry below, so it is left out of the
                // header texts.
                if (kv.Key == "drivers") continue;
                if (Array.IndexOf(new[] { "schema", "tool", "createdAtLocal", "manufacturer", "model", "modelKey" }, kv.Key) < 0) unexpected.Add(kv.Key);
                texts.Add(Convert.ToString(kv.Value, Inv));
            }
            // Any value from values that Leaks finds in the header text counts as a head failure
            // together with unexpected keys.
            var leak = Leaks(string.Join("\n", texts.ToArray()), values);
            var drivers = Json.Array(doc, "drivers");
            int same = 0, missing = 0, bad = 0, noArch = 0, noSplit = 0, noFolder = 0;
            var shown = new List<string>();
            // Entries are paired by index with packages; the loop stops at the shorter list, and a
            // length mismatch is caught separately by the drivers.Length != packages.Count test at
            // the end.
            for (int i = 0; i < drivers.Length && i < packages.Count; i++)
            {
                var d = drivers[i] as Dictionary<string, object>;
                var p = packages[i];
                var hash = Json.Str(d, "infSha256");
                var inf = DriverStore.InfPath(p);
                // noFolder is counted so that empty hashes on packages without a folder can be
                // told apart from unexpected empty hashes at the end.
                if (p.FolderPath.Length == 0) noFolder++;
                // Three outcomes: an empty hash counts as missing; a 64-character lowercase hex
                // hash that equals the SHA-256 of the INF path counts as same; anything else, such
                // as uppercase hex, no INF path or a differing sum, counts as bad. At most six
                // sample lines are kept in shown.
                if (hash.Length == 0) { missing++; if (p.FolderPath.Length > 0 && shown.Count < 6) shown.Add("ohne infSha256: " + p.Published + " · " + p.OriginalInf); }
                else if (Regex.IsMatch(hash, "^[0-9a-f]{64}$") && inf.Length > 0 && Sha256(inf) == hash) same++;
                else { bad++; if (shown.Count < 6) shown.Add("infSha256 passt nicht: " + p.Published + " · " + p.OriginalInf); }
                // A missing architecture key and a value that differs from the package both count.
                if (!d.ContainsKey("architecture") || Json.Str(d, "architecture") != p.Architecture) noArch++;
                // Each driver whose hardwareIds array fails AllUpper is counted once, however many
                // IDs differ.
                if (!AllUpper(Json.Array(d, "hardwareIds"))) noSplit++;
            }
            // Only this exact schema string is accepted.
            bool schema = Json.Str(doc, "schema") == "device-torravo-treiberliste/2";
            // The timestamp must carry a numeric offset such as +02:00; a value ending in Z, or
            // with no offset, does not match.
            bool local = Regex.IsMatch(Json.Str(doc, "createdAtLocal"),
                "^\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d[+-]\\d\\d:\\d\\d$");
            if (!local) failures.Add("treiberliste.json: createdAtLocal ohne Zeitzone");
            // One summary line holds every result; the failure entries are added separately below.
            Line(sb, "  treiberliste.json: Schema " + Json.Str(doc, "schema") + (schema ? "" : " (FALSCH)")
                + " · createdAtLocal mit Zeitzone: " + Json.Str(doc, "createdAtLocal") + (local ? "" : " (FALSCH)")
                + " · Kopf nennt Hersteller, Modell und Modellschlüssel, kein Gerät: " + (unexpected.Count == 0 && leak.Count == 0 ? "ja" : "NEIN: " + string.Join(", ", unexpected.ToArray()) + " " + string.Join(", ", leak.ToArray()))
                + " · infSha256 passt zur INF-Datei im Paketordner: " + same + " von " + drivers.Length + ", leer " + missing + " (Pakete ohne Paketordner: " + noFolder + "), falsch " + bad
                + " · architecture je Treiber: " + (noArch == 0 ? "ja" : "NEIN, " + noArch)
                + " · Hardware-IDs großgeschrieben: " + (noSplit == 0 ? "ja" : "NEIN, " + noSplit + " Treiber"));
            foreach (var s in shown) Line(sb, "    " + s);
            if (!schema || unexpected.Count > 0 || leak.Count > 0) failures.Add("treiberliste.json: Schema oder Kopf (nennt mehr als Hersteller und Modell)");
            // same == 0 fails even when bad is zero, so a list in which no hash could be confirmed
            // does not pass.
            if (drivers.Length != packages.Count || bad > 0 || same == 0 || noArch > 0) failures.Add("treiberliste.json: infSha256 oder architecture fehlt oder passt nicht");
            // Empty hashes beyond those of folderless packages only produce a note. Example:
            // missing 3 and noFolder 1 gives a note about 2 packages, with no failure.
            if (missing > noFolder) Line(sb, "    HINWEIS: " + (missing - noFolder) + " Pakete mit Paketordner haben keine INF-Datei unter ihrem ursprünglichen Namen; ihnen fehlt die Prüfsumme im Schlüssel");
            if (noSplit > 0) failures.Add("treiberliste.json: Hardware-IDs nicht einheitlich großgeschrieben");
        }

        /// <summary>
        /// Makes an uncompressed backup of the packages in two with the profile attached, while
        /// facts carry the posed hash and board serial. It then checks that the profile files hold
        /// serial, name and devices but not the hash, and that the backup reopens with the right
        /// origin.
        /// </summary>
        static void ProfileBackupChecks(string folder, List<DriverPackage> two,
                                        DriverInventory inv, DeviceFacts facts,
                                        List<KeyValuePair<string, string>> values,
                                        StringBuilder sb, List<string> failures)
        {
            var o = new BackupOptions();
            o.TargetFolder = Path.Combine(folder, "mit-steckbrief");
            o.Zip = false;
            o.Profile = true;
            // The real values are saved so the finally block can restore them even if Backup.Start
            // throws; later checks then see the real facts.
            string savedHash = facts.Hash, savedInfo = facts.HashInfo;
            bool savedDenied = facts.HashDenied;
            string savedBoard = facts.Identity != null ? facts.Identity.BaseboardSerial : "";
            bool inJson = false;
            BackupRun run;
            try
            {
                facts.Hash = PosedHash;
                facts.HashInfo = "";
                facts.HashDenied = false;
                if (facts.Identity != null)
                {
                    facts.Identity.BaseboardSerial = PosedIdentity;
                    // inJson records whether ToJson shows the posed serial at a position after
                    // index 0; it is passed on to IdentityBackupChecks.
                    inJson = facts.ToJson().IndexOf(PosedIdentity, StringComparison.Ordinal) > 0;
                }
                run = Backup.Start(two, facts, o);
                // Join waits for the worker thread, so Error and Result are read only after the
                // backup has finished.
                run.Worker.Join();
            }
            finally
            {
                facts.Hash = savedHash;
                facts.HashInfo = savedInfo;
                facts.HashDenied = savedDenied;
                if (facts.Identity != null) facts.Identity.BaseboardSerial = savedBoard;
            }
            // Both a non-empty Error and a null Result end the check early with one failure.
            if (run.Error.Length > 0 || run.Result == null)
            {
                Line(sb, "  Mit Computer-Steckbrief: FEHLER " + run.Error);
                failures.Add("Sicherung mit Computer-Steckbrief: " + run.Error);
                return;
            }
            string target = run.Result.Path;
            byte[] pj = BackupFile(target, false, "steckbrief.json");
            byte[] pt = BackupFile(target, false, "steckbrief.txt");
            if (pj == null || pt == null)
            {
                Line(sb, "  Mit Computer-Steckbrief: steckbrief.json oder steckbrief.txt FEHLT");
                failures.Add("Sicherung mit Computer-Steckbrief: der Steckbrief liegt nicht bei");
                return;
            }
            string pjText = Utf8(pj), ptText = Utf8(pt);
            var doc = Json.Parse(pjText);
            var hw = Obj(doc, "hardware"); var sw = Obj(doc, "software");
            var inHash = new List<string>();
            // Only top-level files of the backup are scanned; a file matches when it contains the
            // first 24 characters of the posed hash, compared ignoring case.
            foreach (string path in Directory.GetFiles(target))
            {
                string content = Utf8(File.ReadAllBytes(path));
                if (content.IndexOf(PosedHash.Substring(0, 24), StringComparison.OrdinalIgnoreCase) >= 0)
                    inHash.Add(Path.GetFileName(path));
            }
            // ok needs all of these: no file holds the hash, hardware has an autopilotHash4k key
            // with an empty value, the second text line ends with the omission note, and the text
            // has no Hardware-Hash: label.
            bool ok = inHash.Count == 0 && hw != null && hw.ContainsKey("autopilotHash4k")
                && Json.Str(hw, "autopilotHash4k").Length == 0
                && Lines(ptText).Length > 1 && Lines(ptText)[1].EndsWith(" · ohne Autopilot-Hardware-Hash (in dieser Fassung weggelassen)", StringComparison.Ordinal)
                && ptText.IndexOf("Hardware-Hash:", StringComparison.Ordinal) < 0;
            // fine needs serial, computer name and device count equal to facts, at least one
            // device, and the current profile schema.
            bool fine = Json.Str(hw, "wmiSerial") == facts.Serial && Json.Str(sw, "computerName") == facts.ComputerName
                && Json.Array(hw, "devices").Length == facts.Devices.Count && facts.Devices.Count > 0
                && Json.Str(doc, "schema") == DeviceFacts.Schema;
            Line(sb, "  Mit Computer-Steckbrief (Ordner, gestellter Hardware-Hash mit " + PosedHash.Length + " Zeichen): steckbrief.json " + pj.Length + " Bytes, steckbrief.txt " + pt.Length
                + " Bytes · Hardware-Hash in keiner Datei der Sicherung: " + (ok ? "ja" : "NEIN" + (inHash.Count > 0 ? " (" + string.Join(", ", inHash.ToArray()) + ")" : ""))
                + " · Seriennummer, Rechnername und Geräteliste (" + Json.Array(hw, "devices").Length + " Geräte) enthalten: " + (fine ? "ja" : "NEIN"));
            if (!ok) failures.Add("Sicherung mit Computer-Steckbrief enthält den Hardware-Hash");
            if (!fine) failures.Add("Beigelegter Computer-Steckbrief ohne Seriennummer, Rechnername oder Geräteliste");
            var leak = Leaks(pjText, values);
            var found = new List<string>(); var wanted = 0;
            // Distinct keys of values other than Hardware-Hash are the names the search must find.
            // Example: keys serial, name, Hardware-Hash, serial give two wanted names.
            foreach (var kv in values) { if (kv.Key != "Hardware-Hash" && !found.Contains(kv.Key)) found.Add(kv.Key); }
            wanted = found.Count;
            // The counter-check passes only when Leaks finds exactly the wanted number of names,
            // at least one, and never Hardware-Hash.
            bool searchOk = wanted > 0 && leak.Count == wanted && !leak.Contains("Hardware-Hash");
            Line(sb, "    Gegenprobe der Suche: im beigelegten steckbrief.json gefunden: " + string.Join(", ", leak.ToArray())
                + (searchOk ? "" : " (FALSCH, erwartet: " + string.Join(", ", found.ToArray()) + ")"));
            if (!searchOk) failures.Add("Suche nach den Werten dieses Rechners findet sie im Computer-Steckbrief nicht");
            IdentityBackupChecks(target, facts, folder, inJson, sb, failures);
            ManifestChecks("mit Computer-Steckbrief", target, false, values, sb, failures);
            var reopened = BackupContent.Open(target);
            // Verify runs only when Open left the checksum state at 0; Compare then sets SameModel
            // against the inventory and facts.
            if (reopened.Checksums == 0) reopened.Verify();
            reopened.Compare(inv, facts, true);
            string mark = " · mit Computer-Steckbrief von " + facts.ComputerName;
            // The origin text must start with the manufacturer and end with the profile mark
            // naming this computer.
            bool originOk = reopened.HasProfile && reopened.ProfileName == facts.ComputerName
                && reopened.Origin.EndsWith(mark, StringComparison.Ordinal)
                && reopened.Origin.IndexOf(facts.Manufacturer, StringComparison.Ordinal) == 0;
            Line(sb, "    wieder geöffnet: " + reopened.Items.Count + " Pakete · " + reopened.ChecksumText + " · gleiches Modell: " + (reopened.SameModel ? "ja" : "nein") + " · Herkunft endet mit „mit Computer-Steckbrief von <Rechnername>“: " + (originOk ? "ja" : "NEIN"));
            // A reopened backup with an intact list is expected to report checksum state 1.
            if (reopened.Items.Count != two.Count || reopened.Checksums != 1 || !reopened.SameModel || !originOk)
                failures.Add("Sicherung mit Computer-Steckbrief: Wiederöffnen, Prüfsummen, Modellvergleich oder Herkunft");
        }

        /// <summary>
        /// Copies recursively; File.Copy is called without overwrite, so the target tree must not
        /// already hold the same files.
        /// </summary>
        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Makes three copies of a fresh backup: one rewritten to manifest schema /1 with an
        /// old-style profile and a rebuilt checksum list, one with the same manifest but no profile
        /// and no list, and one unchanged /2 copy without list. It then checks how each reopens,
        /// and finally reopens the newest real /1 backup from an earlier run, if any.
        /// </summary>
        static void OldSchemaChecks(string folder, string backup, DriverInventory inv,
                                    DeviceFacts facts, StringBuilder sb, List<string> failures)
        {
            // Manifest and lists are written without BOM; only steckbrief.txt below is written
            // with one.
            var u8 = new UTF8Encoding(false);
            string oldRun = Path.Combine(folder, @"schema-1\mit\treiber-alt");
            string plainRun = Path.Combine(folder, @"schema-1\ohne\treiber-alt");
            string noList = Path.Combine(folder, @"schema-1\neu-ohne-liste\treiber-neu");
            CopyFolder(backup, oldRun);
            CopyFolder(backup, plainRun);
            CopyFolder(backup, noList);
            string text = File.ReadAllText(Path.Combine(backup, "manifest.json"), Encoding.UTF8);
            // The computerName and serial lines are inserted right before the osCaption line;
            // oldOk requires that this line was found.
            int cut = text.IndexOf("  \"osCaption\"", StringComparison.Ordinal);
            string old = text.Replace("\"device-torravo-drivers/2\"", "\"device-torravo-drivers/1\"");
            // Das alte Schema kennt weder infSha256 je Treiber noch Zeitzone in
            // den Zeitstempeln (beides geht der Vergleich nicht an).
            old = old.Substring(0, cut) + "  \"computerName\": \"PC-ALT-0001\",\n  \"serial\": \"ALT-SN-0001\",\n" + old.Substring(cut);
            // Each infSha256 line is removed together with the newline before it; the hex part may
            // also be empty.
            old = Regex.Replace(old, "\n *\"infSha256\": \"[0-9a-f]*\",", "");
            // Keeps the first 19 characters of harvestedAtLocal and drops the offset, so
            // hh:mm:ss+02:00 becomes hh:mm:ss.
            old = Regex.Replace(old, "(\"harvestedAtLocal\": \"[0-9T:-]{19})[+-][0-9]{2}:[0-9]{2}\"", "$1\"");
            // oldOk confirms the rewrite took effect: insertion point found, the /1 schema
            // present, every infSha256 gone while the source had one, and the timestamp without
            // offset.
            bool oldOk = cut > 0 && old.IndexOf(Backup.ManifestSchemaV1, StringComparison.Ordinal) > 0
                && old.IndexOf("infSha256", StringComparison.Ordinal) < 0
                && text.IndexOf("infSha256", StringComparison.Ordinal) > 0
                && Regex.IsMatch(old, "\"harvestedAtLocal\": \"[0-9T:-]{19}\"");
            // The expected date text is taken from the source manifest with offset; all three
            // reopened copies must show the same text.
            string savedFrom = BackupContent.SavedAtText(Json.Str(Json.Parse(text), "harvestedAtLocal"));
            // The old-style profile names the same computer name and serial that were inserted
            // into the manifest.
            string oldJson = "{\n  \"schema\": \"device-torravo-steckbrief/1\",\n  \"manufacturer\": \"" + facts.Manufacturer
                + "\",\n  \"model\": \"" + facts.Model
                + "\",\n  \"wmiSerial\": \"ALT-SN-0001\",\n  \"computerName\": \"PC-ALT-0001\"\n}\n";
            foreach (string run in new[] { oldRun, plainRun })
            {
                File.WriteAllText(Path.Combine(run, "manifest.json"), old, u8);
            }
            File.WriteAllText(Path.Combine(oldRun, "steckbrief.json"), oldJson, u8);
            File.WriteAllText(Path.Combine(oldRun, "steckbrief.txt"), "Steckbrief PC-ALT-0001\r\n", new UTF8Encoding(true));
            // Prüfsummen über den Paketinhalt plus Steckbrief, Manifest und Einspiel-Skript.
            string sums = File.ReadAllText(Path.Combine(backup, "MANIFEST.sha256"), Encoding.UTF8);
            var keep = new StringBuilder();
            foreach (string line in sums.Split('\n'))
            {
                // A list line is 64 hex characters plus two spaces, so the path starts at
                // character 66; shorter lines give an empty path. Only driver paths are kept.
                string path = line.Length > 66 ? line.Substring(66) : "";
                if (Backup.DriverPath(path)) keep.Append(line).Append('\n');
            }
            // Fresh sums are added for the extra files that exist in oldRun, so the list matches
            // the rewritten manifest and the new profile.
            foreach (string extra in new[] { "steckbrief.json", "steckbrief.txt", "manifest.json", "Treiber-einspielen.cmd" })
            {
                if (File.Exists(Path.Combine(oldRun, extra)))
                    keep.Append(Sha256(Path.Combine(oldRun, extra))).Append("  ").Append(extra).Append('\n');
            }
            File.WriteAllText(Path.Combine(oldRun, "MANIFEST.sha256"), keep.ToString(), u8);
            File.Delete(Path.Combine(plainRun, "MANIFEST.sha256"));
            File.Delete(Path.Combine(noList, "MANIFEST.sha256"));
            // The first copy is opened through its parent folder; the other two are opened at
            // their run folder.
            var c1 = BackupContent.Open(Path.GetDirectoryName(oldRun));
            var c2 = BackupContent.Open(plainRun);
            var c3 = BackupContent.Open(noList);
            foreach (var c in new[] { c1, c2, c3 }) { if (c.Checksums == 0) c.Verify(); c.Compare(inv, facts, true); }
            int g1 = 0, g2 = 0;
            // g1 counts matching packages whose InfSha256 is empty, showing the comparison works
            // without the hash.
            foreach (var it in c1.Items) if (it.State == "same" && it.Package.InfSha256.Length == 0) g1++;
            foreach (var it in c2.Items) if (it.State == "same") g2++;
            // Expected: the /1 copy with list has state 1 and a profile origin; the /1 copy
            // without list has state 3 and no profile in its origin; the /2 copy without list has
            // state 4, and its text names the missing MANIFEST.sha256.
            bool line1 = oldOk && c1.SchemaVersion == 1 && c1.Checksums == 1 && c1.Items.Count == 2 && g1 == 2 && c1.SameModel
                && c1.HasProfile && c1.ProfileName == "PC-ALT-0001"
                && c1.Origin.EndsWith(" · mit Computer-Steckbrief von PC-ALT-0001", StringComparison.Ordinal);
            bool line2 = c2.SchemaVersion == 1 && c2.Checksums == 3 && c2.Items.Count == 2 && g2 == 2 && c2.SameModel && !c2.HasProfile
                && c2.Origin.IndexOf("PC-ALT-0001", StringComparison.Ordinal) < 0
                && c2.Origin.IndexOf("Steckbrief", StringComparison.Ordinal) < 0;
            bool line3 = c3.SchemaVersion == 2 && c3.Checksums == 4 && c3.ChecksumText.IndexOf("MANIFEST.sha256 fehlt", StringComparison.Ordinal) > 0 && c3.Items.Count == 2;
            // The date text must have the form yyyy-MM-dd HH:mm and be the same for every copy.
            bool stamp = Regex.IsMatch(savedFrom, "^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d$") && c1.SavedAt == savedFrom && c2.SavedAt == savedFrom && c3.SavedAt == savedFrom;
            Line(sb, "  „Gesichert am“ aus harvestedAtLocal mit Zeitzone (neu) und ohne (Schema /1): " + savedFrom + " / " + c1.SavedAt + (stamp ? "" : " (FALSCH)"));
            if (!stamp) failures.Add("„Gesichert am“ aus harvestedAtLocal mit und ohne Zeitzone");
            Line(sb, "  Altes Schema device-torravo-drivers/1 (gestellt aus der Sicherung als Ordner): mit Computer-Steckbrief und Prüfsummenliste: " + c1.Items.Count + " Pakete · " + c1.ChecksumText + " · gleich " + g1 + " · gleiches Modell: " + (c1.SameModel ? "ja" : "nein") + " · Herkunft: " + c1.Origin + (line1 ? "" : " (FALSCH)"));
            Line(sb, "    ohne Computer-Steckbrief und Prüfsummenliste (Rechnername nur im Manifest): " + c2.Items.Count + " Pakete · " + c2.ChecksumText + " · gleich " + g2 + " · gleiches Modell: " + (c2.SameModel ? "ja" : "nein") + " · Herkunft: " + c2.Origin + (line2 ? "" : " (FALSCH)"));
            Line(sb, "    Gegenprobe: neue Sicherung (device-torravo-drivers/2) ohne MANIFEST.sha256 -> " + c3.ChecksumText + (line3 ? "" : " (FALSCH)"));
            if (!line1 || !line2) failures.Add("Sicherung des alten Schemas device-torravo-drivers/1 wird nicht mehr richtig geöffnet oder verglichen");
            if (!line3) failures.Add("Neue Sicherung ohne Prüfsummenliste gilt nicht als beschädigt");
            string exe = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
            string previous = "";
            DateTime latest = DateTime.MinValue;
            try
            {
                // Looks in every folder beside the executable, except this run's folder, for
                // ModelKey\treiber-* runs whose manifest holds the /1 schema, and keeps the one
                // whose manifest was written last. Errors during the search are ignored.
                foreach (string entry in Directory.GetDirectories(exe))
                {
                    string other = entry.TrimEnd('\\');
                    // Trailing backslashes are trimmed on both sides so both forms of the path
                    // compare equal.
                    if (string.Equals(other, folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                    string model = Path.Combine(entry, facts.ModelKey);
                    if (!Directory.Exists(model)) continue;
                    foreach (string run in Directory.GetDirectories(model, "treiber-*"))
                    {
                        string man = Path.Combine(run, "manifest.json");
                        if (!File.Exists(man)) continue;
                        if (File.ReadAllText(man, Encoding.UTF8).IndexOf("\"device-torravo-drivers/1\"", StringComparison.Ordinal) < 0) continue;
                        if (File.GetLastWriteTime(man) > latest) { latest = File.GetLastWriteTime(man); previous = run; }
                    }
                }
            }
            catch (Exception) { }
            // Finding no earlier backup is reported but is not a failure.
            if (previous.Length == 0)
            {
                Line(sb, "    Sicherung eines früheren Laufs mit Schema /1 unter build\\: keine gefunden");
                return;
            }
            try
            {
                var c4 = BackupContent.Open(previous);
                if (c4.Checksums == 0) c4.Verify();
                c4.Compare(inv, facts, true);
                // The path is shown relative to the executable's folder.
                Line(sb, "    Sicherung eines früheren Laufs: " + previous.Substring(exe.Length).TrimStart('\\')
                    + " · Schema /" + c4.SchemaVersion + " · " + c4.Items.Count + " Pakete · " + c4.ChecksumText
                    + " · gleiches Modell: " + (c4.SameModel ? "ja" : "nein")
                    + " · Computer-Steckbrief liegt bei: " + (c4.HasProfile
                        ? "ja, Herkunft nennt den Rechner: " + (c4.ProfileName.Length > 0 && c4.Origin.EndsWith(c4.ProfileName, StringComparison.Ordinal) ? "ja" : "NEIN")
                        : "nein"));
                // It fails when the schema is not 1, no packages were read, or a profile exists
                // without a name.
                if (c4.SchemaVersion != 1 || c4.Items.Count == 0 || (c4.HasProfile && c4.ProfileName.Length == 0))
                    failures.Add("Sicherung eines früheren Laufs (Schema /1) wird nicht richtig geöffnet: " + previous);
            }
            catch (Exception x)
            {
                Line(sb, "    Sicherung eines früheren Laufs: " + previous + " · FEHLER " + x.Message);
                failures.Add("Sicherung eines früheren Laufs (Schema /1) lässt sich nicht öffnen: " + x.Message);
            }
        }

        /// <summary>
        /// Reopens a backup and compares its checksum state with the expected state; badFiles of -1
        /// skips the count of differing files. It returns the report text and adds a failure on
        /// mismatch.
        /// </summary>
        static string Reopened(string what, string backup, int state, int badFiles, List<string> failures)
        {
            var c = BackupContent.Open(backup);
            if (c.Checksums == 0) c.Verify();
            bool ok = c.Checksums == state && (badFiles < 0 || c.BadFiles == badFiles);
            if (!ok) failures.Add("Gegenprobe Prüfsummen (" + what + "): Zustand " + c.Checksums + ", " + c.BadFiles + " Abweichungen");
            return what + " -> " + c.ChecksumText + (ok ? "" : " (FALSCH)");
        }

        static void CounterChecks(string backup, string outside, StringBuilder sb, List<string> failures)
        {
            string list = Path.Combine(backup, "MANIFEST.sha256");
            string stray = Path.Combine(backup, @"Treiber\nicht-gelistet.inf");
            var u8 = new UTF8Encoding(false);
            // The original bytes are kept so the list can be restored exactly, BOM and line
            // endings included.
            byte[] original = File.ReadAllBytes(list);
            string text = u8.GetString(original);
            try
            {
                // An empty list is expected to give state 4.
                File.WriteAllBytes(list, new byte[0]);
                Line(sb, "    Gegenprobe: " + Reopened("leere Prüfsummenliste", backup, 4, -1, failures));
                // TrimEnd makes LastIndexOf find the newline before the last entry, so a\nb\nc\n
                // becomes a\nb\n; one file is then expected to differ.
                File.WriteAllText(list, text.Substring(0, text.TrimEnd('\n').LastIndexOf('\n') + 1), u8);
                Line(sb, "    Gegenprobe: " + Reopened("Liste ohne die letzte Zeile", backup, 2, 1, failures));
                File.WriteAllText(list, text.Substring(text.IndexOf('\n') + 1), u8);
                Line(sb, "    Gegenprobe: " + Reopened("Liste ohne die erste Zeile", backup, 2, -1, failures));
                // Searching from Length-2 skips the final newline; the kept text ends 40
                // characters into the last line's hash, and two differences are expected.
                File.WriteAllText(list, text.Substring(0, text.LastIndexOf('\n', text.Length - 2) + 1 + 40), u8);
                Line(sb, "    Gegenprobe: " + Reopened("Liste mitten in der letzten Zeile abgeschnitten", backup, 2, 2, failures));
                File.WriteAllBytes(list, original);
                // An INF file that is not in the restored list should count as one difference.
                File.WriteAllText(stray, "; not part of the backup\n", u8);
                Line(sb, "    Gegenprobe: " + Reopened("zusätzliche INF-Datei unter Treiber", backup, 2, 1, failures));
                File.Delete(stray);
                // Both added lines carry the outside file's real hash, so only the relative ../../
                // path and the absolute path can make them count, two differences in all.
                string hash = Sha256(outside);
                File.WriteAllText(list, text + hash + "  ../../" + Path.GetFileName(outside) + "\n"
                    + hash + "  " + outside.Replace('\\', '/') + "\n", u8);
                Line(sb, "    Gegenprobe: " + Reopened("Zeilen mit ../ und mit vollem Pfad nach außen", backup, 2, 2, failures));
            }
            finally
            {
                // Restores the list and removes the extra INF even when a step throws.
                File.WriteAllBytes(list, original);
                if (File.Exists(stray)) File.Delete(stray);
            }
            // With the list restored, state 1 and zero differences are expected.
            Line(sb, "    Gegenprobe: " + Reopened("Liste zurückgestellt", backup, 1, 0, failures));
        }
    }
}
