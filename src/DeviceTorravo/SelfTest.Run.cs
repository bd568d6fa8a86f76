using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DeviceTorravo
{
    internal static partial class SelfTest
    {
        // Gestellter Autopilot-Hardware-Hash: gültiges Base64, in Codepage 1252 schreibbar, ohne
        // Anführungszeichen, und so gewählt, dass er nicht zufällig in einer Datei steht.
        static readonly string PosedHash = "U2VsYnN0dGVzdDogZ2VzdGVsbHRlciBBdXRvcGlsb3QtSGFyZHdhcmUtSGFzaCwga2VpbiBlY2h0ZXIgV2VydC4=";

        // Gestellte Seriennummer des Mainboards, ebenso eindeutig.
        static readonly string PosedIdentity = "SELBSTTEST-BOARD-7Q4XK2";

        /// <summary>
        /// Runs the self test in folder, which must be a direct subfolder of the EXE's folder
        /// (OldSchemaChecks looks at its siblings for earlier runs). Writes the report to
        /// selbsttest.txt in that folder and to the console. Returns 0 when no check failed, else
        /// 1. A check that throws, or whose inputs this computer cannot supply, adds a report line
        /// and a failure instead of ending the run.
        /// </summary>
        internal static int Run(string folder)
        {
            var sb = new StringBuilder();
            var failures = new List<string>();
            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(folder);
            Line(sb, "Selbsttest Device-TorraVo " + MainWindow.VersionNumber() + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv));
            Line(sb, "Prüfordner: " + Masked(folder, MainWindow.ProfileFolder));

            // Each top-level check runs on its own: an exception becomes a line and a failure
            // naming the check, and the next check still runs.
            bool profileDone = false;
            Action<string, Action> check = delegate (string name, Action body)
            {
                try { body(); }
                catch (Exception ex)
                {
                    Line(sb, "  " + name + ": ABGEBROCHEN – " + ex.GetType().Name + ": " + ex.Message);
                    failures.Add(name + " abgebrochen: " + ex.GetType().Name + ": " + ex.Message);
                }
            };

            Line(sb, "");
            Line(sb, "[Erfassung]");
            DeviceFacts facts = null;
            DriverInventory inv = null;
            check("Erfassung des Rechners (DeviceFacts.Capture)", delegate
            {
                facts = DeviceFacts.Capture();
                Line(sb, "  Rechner erfasst in " + facts.Seconds.ToString("0.0", Inv) + " s: " + facts.Manufacturer + " " + facts.Model
                    + " · Modellschlüssel " + (facts.ModelKey.Length > 0 ? facts.ModelKey : "(leer)") + " · " + facts.Devices.Count.ToString(Inv) + " Geräte"
                    + " · Meldungen der Erfassung: " + (facts.Errors.Count == 0 ? "keine" : string.Join(" | ", facts.Errors.ToArray())));
            });
            check("Erfassung der Treiberpakete (DriverStore.Capture)", delegate
            {
                inv = DriverStore.Capture();
                Line(sb, "  Treiberpakete erfasst: " + inv.Packages.Count.ToString(Inv) + (inv.Error.Length > 0 ? " · FEHLER " + inv.Error : ""));
                if (inv.Error.Length > 0) failures.Add("Treiberpakete nicht erfasst: " + inv.Error);
            });

            // This computer's identifying values, searched for where they must not be and found
            // where they must. Empty values, placeholders and values under 5 characters are left
            // out, so nothing matches by chance.
            var values = new List<KeyValuePair<string, string>>();
            if (facts != null)
            {
                string[][] given = {
                    new[] { "Seriennummer", DeviceFacts.Placeholder(facts.Serial.Trim()) ? "" : facts.Serial.Trim() },
                    new[] { "Rechnername", facts.ComputerName.Trim() },
                    new[] { "UUID", facts.Uuid.Trim() },
                    new[] { "Hardware-Hash", facts.Hash.Trim() } };
                foreach (string[] pair in given)
                {
                    if (pair[1].Length < 5) continue;
                    values.Add(new KeyValuePair<string, string>(pair[0], pair[1]));
                    givenValues.Add(pair[1]);
                }
                Line(sb, "  Werte dieses Rechners für die Suche: " + (values.Count == 0 ? "keine" : string.Join(", ", values.ConvertAll(kv => kv.Key).ToArray())));
            }

            if (facts != null)
            {
                Line(sb, "");
                Line(sb, "[Computer-Steckbrief]");
                check("Computer-Steckbrief (ProfileChecks)", delegate { ProfileChecks(facts, folder, sb, failures); profileDone = true; });
            }
            if (!profileDone)
            {
                // ProfileChecks runs the sample and posed checks last; when it did not get there
                // they run here, all but its own block on the sample profile.
                Line(sb, "  Beispieldaten und gestellte Fälle ohne den Computer-Steckbrief dieses Rechners (nicht geprüft: „Beispieldaten: … Fassung ohne Hardware-Hash“, das steht nur in ProfileChecks):");
                check("Wechselmedien der Beispieldaten (SampleMediaChecks)", delegate { SampleMediaChecks(folder, sb, failures); });
                check("Geräte-Identität der Beispieldaten (SampleIdentityChecks)", delegate { SampleIdentityChecks(sb, failures); });
                check("Regeln der Geräte-Identität (IdentityRuleChecks)", delegate { IdentityRuleChecks(sb, failures); });
            }

            check("Ablage neben der EXE (StoreRuleChecks)", delegate { StoreRuleChecks(folder, sb, failures); });
            check("OneDrive-Hinweis (OneDriveChecks)", delegate { OneDriveChecks(folder, sb, failures); });

            List<DriverPackage> two = new List<DriverPackage>();
            if (inv != null && facts != null)
            {
                Line(sb, "");
                Line(sb, "[Treiberpakete]");
                check("Treiberpakete ohne HKLM\\DRIVERS (WithoutDatabase)", delegate { WithoutDatabase(inv, 1, sb, failures); });
                check("Treiberpakete ohne Treiberdatenbank (WithoutDatabase)", delegate { WithoutDatabase(inv, 2, sb, failures); });
                check("Treiberliste (ListChecks)", delegate
                {
                    List<DriverPackage> listed = inv.Packages.FindAll(p => !p.Inbox);
                    string csv = Path.Combine(folder, "treiberliste.csv");
                    bool csvWritten;
                    ListExport.Save(csv, listed, facts, out csvWritten);
                    ListChecks(ListExport.JsonPath(csv), listed, values, sb, failures);
                });

                // Two small third-party packages with a folder and a subfolder, no firmware (the
                // comparison counts exactly one firmware package), smallest first.
                two = inv.Packages.FindAll(p => picked(p) && !isFirmware(p) && fits(p));
                two.Sort(bySize);
                if (two.Count > 2) two.RemoveRange(2, two.Count - 2);
                Line(sb, "");
                Line(sb, "[Sicherung]");
                if (two.Count < 2)
                {
                    Line(sb, "  Zwei kleine Treiberpakete zum Sichern (gewählt, nicht in Windows enthalten, mit Paketordner und Unterordner, unter 80 MiB, keine Firmware): "
                        + two.Count.ToString(Inv) + " von " + inv.Packages.Count.ToString(Inv) + " Paketen – Sicherungen, Wiederherstellen und Ablage nicht geprüft");
                    failures.Add("Keine zwei kleinen Treiberpakete zum Sichern: ProfileBackupChecks, CommandFileChecks, OpenChecks, OldSchemaChecks, CounterChecks, CompareChecks und StoreChecks nicht geprüft");
                }
            }
            else Line(sb, "  Ohne erfassten Rechner und Treiberpakete nicht geprüft: Treiberpakete, Treiberliste, Sicherungen, Wiederherstellen, Ablage");

            if (two.Count == 2)
            {
                Line(sb, "  Gesichert werden: " + two[0].Published + " (" + two[0].SizeBytes.ToString(Inv) + " Bytes) und " + two[1].Published + " (" + two[1].SizeBytes.ToString(Inv) + " Bytes)");
                // The folder and the ZIP backup share folder\<model key>, so OpenChecks finds
                // several backups there; the file outside the backups lies in folder itself.
                string backup = null, zipBackup = null;
                foreach (bool zip in new[] { false, true })
                {
                    var o = new BackupOptions();
                    o.TargetFolder = DriverView.DefaultTarget(folder, facts.ModelKey);
                    o.Zip = zip;
                    string kind = zip ? "ZIP-Datei" : "Ordner";
                    check("Sicherung als " + kind + " (Backup.Start)", delegate
                    {
                        BackupRun run = Backup.Start(two, facts, o);
                        run.Worker.Join();
                        if (run.Error.Length > 0 || run.Result == null)
                        {
                            Line(sb, "  Sicherung als " + kind + ": FEHLER " + run.Error);
                            failures.Add("Sicherung als " + kind + ": " + run.Error);
                            return;
                        }
                        Line(sb, "  Sicherung als " + kind + ": " + Masked(run.Result.Path, MainWindow.ProfileFolder) + " · " + run.Result.Files.ToString(Inv) + " Dateien");
                        if (zip) zipBackup = run.Result.Path; else backup = run.Result.Path;
                    });
                }
                string outside = Path.Combine(folder, "steckbrief.json");

                check("Sicherung mit Computer-Steckbrief (ProfileBackupChecks)", delegate { ProfileBackupChecks(folder, two, inv, facts, values, sb, failures); });
                if (backup != null) check("Befehlsdatei (CommandFileChecks)", delegate { CommandFileChecks(backup, sb, failures); });
                Line(sb, "");
                Line(sb, "[Wiederherstellen]");
                if (backup != null)
                {
                    check("Öffnen einer Sicherung (OpenChecks)", delegate { OpenChecks(folder, backup, zipBackup, sb, failures); });
                    check("Altes Schema (OldSchemaChecks)", delegate { OldSchemaChecks(folder, backup, inv, facts, sb, failures); });
                    check("Gegenprobe der Prüfsummen (CounterChecks)", delegate { CounterChecks(backup, outside, sb, failures); });
                }
                else Line(sb, "  Ohne Sicherung als Ordner nicht geprüft: Befehlsdatei, Öffnen einer Sicherung, altes Schema, Gegenprobe der Prüfsummen");
                foreach (string opened in new[] { backup, zipBackup })
                {
                    if (opened == null) continue;
                    string kind = opened == backup ? "Ordner" : "ZIP-Datei";
                    check("Vergleich mit diesem Rechner, " + kind + " (CompareChecks)", delegate
                    {
                        BackupContent c = BackupContent.Open(opened);
                        c.Compare(inv, facts, true);
                        DriverPackage written = two.Find(p => p.Published == c.Items[0].Package.Published);
                        CompareChecks(c, written, inv, facts, kind, sb, failures);
                    });
                }
                check("Ablage (StoreChecks)", delegate { StoreChecks(folder, two, facts, sb, failures); });
            }

            Line(sb, "");
            if (failures.Count == 0) Line(sb, "Ergebnis: bestanden, keine Prüfung gescheitert");
            else
            {
                Line(sb, "Ergebnis: NICHT bestanden, " + failures.Count.ToString(Inv) + (failures.Count == 1 ? " Prüfung gescheitert:" : " Prüfungen gescheitert:"));
                foreach (string f in failures) Line(sb, "  - " + f);
            }
            File.WriteAllText(Path.Combine(folder, "selbsttest.txt"), sb.ToString(), new UTF8Encoding(true));
            Console.Out.Write(sb.ToString());
            Console.Out.Flush();
            return failures.Count == 0 ? 0 : 1;
        }

        static void Line(StringBuilder sb, string text)
        {
            sb.Append(text).Append("\r\n");
        }

        // Verschachteltes Objekt; null, wenn d null ist, der Schlüssel fehlt oder kein Objekt ist.
        static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object value;
            return d != null && d.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Lines without their line ends, CRLF or LF; empty lines are kept.
        /// </summary>
        static string[] Lines(string text)
        {
            return text.Replace("\r\n", "\n").Split('\n');
        }

        /// <summary>
        /// The keys whose value occurs in text, ignoring case.
        /// </summary>
        static List<string> Leaks(string text, List<KeyValuePair<string, string>> values)
        {
            var keys = new List<string>();
            foreach (var kv in values)
            {
                if (text.IndexOf(kv.Value, StringComparison.OrdinalIgnoreCase) >= 0) keys.Add(kv.Key);
            }
            return keys;
        }

        // Jedes Element ist ein Text in Großbuchstaben.
        static bool AllUpper(object[] ids)
        {
            foreach (object id in ids)
            {
                string s = id as string;
                if (s == null || s != s.ToUpperInvariant()) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks a backup's manifest.json: schema /2, exactly the keys of ManifestHead in that
        /// order, and none of this computer's values.
        /// </summary>
        static void ManifestChecks(string what, string backup, bool zip, List<KeyValuePair<string, string>> values,
                                   StringBuilder sb, List<string> failures)
        {
            string text = Utf8(BackupFile(backup, zip, "manifest.json"));
            var doc = Json.Parse(text);
            bool schema = Json.Str(doc, "schema") == Backup.ManifestSchema;
            bool head = doc != null && string.Join(",", new List<string>(doc.Keys).ToArray()) == string.Join(",", ManifestHead);
            var leak = Leaks(text, values);
            Line(sb, "    manifest.json (" + what + "): Schema " + Json.Str(doc, "schema") + (schema ? "" : " (FALSCH)")
                + " · Schlüssel wie vorgesehen und in dieser Reihenfolge: " + (head ? "ja" : "NEIN")
                + " · nennt keinen Wert dieses Rechners: " + (leak.Count == 0 ? "ja" : "NEIN: " + string.Join(", ", leak.ToArray())));
            if (!schema || !head) failures.Add("manifest.json (" + what + "): Schema oder Schlüssel weichen ab");
            if (leak.Count > 0) failures.Add("manifest.json (" + what + ") nennt " + string.Join(", ", leak.ToArray()));
        }

        /// <summary>
        /// An instance ID for the report, with the serial part (SerialOf) replaced.
        /// </summary>
        static string MaskedInstance(string instanceId)
        {
            string serial = SerialOf(instanceId);
            if (serial.Length == 0) return instanceId;
            int cut = instanceId.LastIndexOf('\\');
            return instanceId.Substring(0, cut + 1) + "<Seriennummer>" + instanceId.Substring(cut + 1 + serial.Length);
        }

        /// <summary>
        /// Replaces this computer's values (givenValues, filled by Run) in report text, the longest
        /// first and ignoring case.
        /// </summary>
        static string Private(string text)
        {
            var names = new List<string>(givenValues);
            names.Sort(delegate (string a, string b) { return b.Length.CompareTo(a.Length); });
            string result = text;
            foreach (string name in names)
            {
                int at;
                while ((at = result.IndexOf(name, StringComparison.OrdinalIgnoreCase)) >= 0)
                    result = result.Substring(0, at) + "<verdeckt>" + result.Substring(at + name.Length);
            }
            return result;
        }

        /// <summary>
        /// A top-level file of a backup folder or ZIP file; null when it is not there.
        /// </summary>
        static byte[] BackupFile(string backup, bool zip, string name)
        {
            return BackupContent.Bytes(backup, zip, name);
        }

        // UTF-8 ohne ein Byte-Order-Mark am Anfang; null ergibt "".
        static string Utf8(byte[] bytes)
        {
            if (bytes == null) return "";
            return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        }

        // SHA-256 einer Datei, kleingeschrieben in Hex.
        static string Sha256(string path)
        {
            using (SHA256 h = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                var hex = new StringBuilder(64);
                foreach (byte b in h.ComputeHash(fs)) hex.Append(b.ToString("x2", Inv));
                return hex.ToString();
            }
        }
    }
}
