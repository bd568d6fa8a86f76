/*
 * Self-test checks for restoring driver backups: the generated command file, finding a backup from
 * a path, comparing a backup with the installed drivers, and capturing driver packages with one
 * data source left out. Each check writes its results as report lines into the shared
 * StringBuilder through Line. When a condition fails, it adds a short German label to the shared
 * failures list. OpenChecks creates scratch folders and copies under the given folder.
 * CompareChecks changes the first backup item while it runs, then sets its class and architecture
 * back to their earlier values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceTorravo
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// All numbers in the report are formatted with this culture, so counts and seconds look
        /// the same on every machine locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Prüfung der Befehlsdatei: sie muss rein ASCII sein, mit Firmware vor der gemeinsamen
        // Auswertung warnen und fragen, pnputil genau einmal aufrufen, genau zwei Fragen stellen
        // und der neu erzeugten Befehlsdatei gleichen.
        static void CommandFileChecks(string backup, StringBuilder sb, List<string> failures)
        {
            // The file is read as bytes, not as text, so bytes outside ASCII can be seen before
            // decoding. Encoding.ASCII would turn each of them into '?'.
            byte[] raw = File.ReadAllBytes(Path.Combine(backup, "Treiber-einspielen.cmd"));
            bool ascii = true;
            // Only 0x20 to 0x7E, CR and LF are allowed. A tab (0x09) or a DEL byte (0x7F) marks
            // the file as not ASCII.
            foreach (byte b in raw)
                if (b > 0x7e || (b < 0x20 && b != 0x0d && b != 0x0a)) ascii = false;
            string text = Encoding.ASCII.GetString(raw);
            int fWarn = text.IndexOf("echo ACHTUNG: Diese Sicherung enthaelt Firmware", StringComparison.Ordinal);
            int fAsk = text.IndexOf("choice /c JN /n /m \"" + Backup.FirmwareQuestion + "\"", StringComparison.Ordinal);
            // These two markers are matched with CRLF around them, so a file with bare LF line
            // endings fails the firmware check.
            int iGo = text.IndexOf("\r\ngoto answer\r\n:ask\r\nchoice ", StringComparison.Ordinal);
            int iAns = text.IndexOf("\r\n:answer\r\nif errorlevel 2 goto no\r\n", StringComparison.Ordinal);
            // Only the first occurrence of each marker is compared. fWarn > 0 also rejects the
            // warning at the very start of the file.
            bool firmware = fWarn > 0 && fAsk > fWarn && iGo > fAsk && iAns > iGo;
            // Splitting on a marker gives one more part than there are occurrences. Length 2
            // therefore means exactly one pnputil call, and length 3 means exactly two choice
            // prompts. Three prompts would give 4 parts and fail.
            bool dialogs = text.Split(new string[] { "pnputil /add-driver" }, StringSplitOptions.None).Length == 2
                        && text.Split(new string[] { "choice /c" }, StringSplitOptions.None).Length == 3;
            // This phrase must be absent. If it is found, the report shows "STEHT NOCH DA" and the
            // check fails.
            bool never = text.IndexOf("neuer ist", StringComparison.Ordinal) >= 0;
            // The whole decoded text must equal a freshly generated command file. One differing
            // character, or a non-ASCII byte decoded as '?', fails this.
            bool regenerated = text == Backup.CommandFile();
            Line(sb, "    Befehlsdatei: " + raw.Length.ToString(Inv) + " Bytes · rein ASCII: " + (ascii ? "ja" : "NEIN")
                + " · Warnung und Frage mit Firmware vor der gemeinsamen Auswertung: " + (firmware ? "ja" : "NEIN")
                + " · ein Aufruf von pnputil, zwei Fragen: " + (dialogs ? "ja" : "NEIN")
                + " · „wenn sie neuer ist“: " + (never ? "STEHT NOCH DA" : "entfernt")
                + " · wie erzeugt: " + (regenerated ? "ja" : "NEIN"));
            // Any of the five conditions adds the same single failure label.
            if (!ascii || !firmware || !dialogs || never || !regenerated) failures.Add("Befehlsdatei Treiber-einspielen.cmd (ASCII, Firmware-Frage)");
        }

        /// <summary>
        /// Turns an IOException from BackupContent.Locate into its message prefixed with "! ", so
        /// OpenChecks can compare refusals as plain strings. Other exception types still propagate.
        /// </summary>
        static string Located(string path)
        {
            try { return BackupContent.Locate(path); }
            catch (IOException e) { return "! " + e.Message; }
        }

        // Öffnen einer Sicherung: die Datei wird gefunden, genau eine Unterordnersicherung neben ihr
        // ebenso und die ZIP-Sicherung als Datei oder als Unterordner; mehrere Sicherungen, auch eine
        // als ZIP-Datei neben einem Ordner, keine oder ein Pfad ohne Sicherung melden etwas ohne Fehler.
        static void OpenChecks(string folder, string backup, string zipBackup, StringBuilder sb, List<string> failures)
        {
            // In the ZIP case this parent folder is expected to hold both the backup folder and
            // the ZIP file, so locating it must be refused as ambiguous.
            string parent = Path.GetDirectoryName(backup);
            string many = Path.Combine(folder, "mehrere");
            // Two subfolders, each holding a copy of the manifest, make the "mehrere" folder
            // ambiguous on purpose. File.Copy throws if a target already exists, so the scratch
            // folder must start empty.
            foreach (string s in new[] { "treiber-a", "treiber-b" })
            {
                Directory.CreateDirectory(Path.Combine(many, s));
                File.Copy(Path.Combine(backup, "manifest.json"), Path.Combine(many, s + @"\manifest.json"));
            }
            // Opening the manifest.json file itself must give its containing backup folder as
            // Source. The comparison ignores case.
            bool file = string.Equals(BackupContent.Open(Path.Combine(backup, "manifest.json")).Source, backup, StringComparison.OrdinalIgnoreCase);
            string one = Path.Combine(folder, @"eine\treiber-a");
            string zip = Path.Combine(folder, @"nur-zip\treiber-a.zip");
            Directory.CreateDirectory(one);
            File.Copy(Path.Combine(backup, "manifest.json"), Path.Combine(one, "manifest.json"));
            // The "eine" folder has exactly one subfolder with a manifest, so opening that folder
            // must resolve to the subfolder.
            bool folderOne = string.Equals(BackupContent.Open(Path.GetDirectoryName(one)).Source, one, StringComparison.OrdinalIgnoreCase);
            // Without a ZIP backup this check counts as passed, and the report says "nicht
            // geprüft".
            bool zipOne = zipBackup == null;
            if (zipBackup != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                File.Copy(zipBackup, zip);
                // A second .zip file with non-ZIP content lies next to the real one. Opening the
                // folder must still give treiber-a.zip as Source.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(zip), "andere.zip"), "kein ZIP", new UTF8Encoding(false));
                zipOne = string.Equals(BackupContent.Open(Path.GetDirectoryName(zip)).Source, zip, StringComparison.OrdinalIgnoreCase);
            }
            string gibtEs = Path.Combine(folder, "gibt-es-nicht");
            // parentFound stays empty when there is no ZIP backup, and the refused condition below
            // then skips it.
            string manyFound = Located(many), parentFound = zipBackup == null ? "" : Located(parent), none = Located(folder), absent = Located(gibtEs);
            // All four refusal messages must match. IndexOf > 0 requires the quoted name to appear
            // after the start of the message, not at index 0.
            bool refused = manyFound.StartsWith("! In diesem Ordner liegen mehrere Treibersicherungen.", StringComparison.Ordinal)
                        && manyFound.IndexOf("„treiber-b“", StringComparison.Ordinal) > 0
                        && (zipBackup == null || (parentFound.StartsWith("! In diesem Ordner liegen mehrere Treibersicherungen.", StringComparison.Ordinal)
                                                  && parentFound.IndexOf("„" + Path.GetFileName(zipBackup) + "“", StringComparison.Ordinal) > 0))
                        && none.StartsWith("! In diesem Ordner liegt keine Treibersicherung (manifest.json fehlt).", StringComparison.Ordinal)
                        && absent.StartsWith("! Die Treibersicherung gibt es nicht: ", StringComparison.Ordinal);
            // On failure, all four raw results are printed, separated by " | ", to show which
            // lookup did not behave as expected.
            Line(sb, "    Öffnen: über manifest.json: " + (file ? "ja" : "NEIN")
                + " · über den Ordner um genau eine Sicherung: als Ordner " + (folderOne ? "ja" : "NEIN")
                + ", als ZIP-Datei " + (zipBackup == null ? "nicht geprüft" : (zipOne ? "ja" : "NEIN"))
                + " · mehrere (auch Ordner neben ZIP-Datei), keine, nicht vorhanden: " + (refused ? "mit Meldung abgelehnt" : "FALSCH: " + manyFound + " | " + parentFound + " | " + none + " | " + absent));
            if (!file || !folderOne || !zipOne || !refused) failures.Add("Nachsichtiges Öffnen einer Sicherung (BackupContent.Locate)");
        }

        /// <summary>
        /// Maps null to "", removes commas and double quotes, collapses runs of whitespace to one
        /// space and trims. Example: a, "b"   c becomes a b c.
        /// </summary>
        static string WithoutSeparators(string s)
        {
            return Regex.Replace((s ?? "").Replace(",", "").Replace("\"", ""), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Joins the list into one string with U+0001 between items, so two lists can be compared
        /// with a single string equality. Item order matters.
        /// </summary>
        static string Joined(List<string> l) { return string.Join("\u0001", l.ToArray()); }

        /// <summary>
        /// Lengths are compared first, then byte by byte. Two empty arrays count as equal.
        /// </summary>
        static bool SameBytes(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
                if (left[i] != right[i]) return false;
            return true;
        }

        // Eine abgelehnte Speicherung lässt die Datei unverändert und hinterlässt keine Teildateien.
        static bool RefusedUnchanged(string file, bool hash)
        {
            byte[] before = File.ReadAllBytes(file);
            bool alone = Autopilot.Existing(file, hash) == -1;
            bool rejected = false;
            try { if (hash) Autopilot.SaveHash(file, "TEST0009", "T0FBQUFBRQ", "", "", true); else Autopilot.SaveCorporate(file, "ACME", "Mini", "TEST0009", true); }
            catch (InvalidDataException) { rejected = true; }
            return alone && rejected && SameBytes(before, File.ReadAllBytes(file))
                   && Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + ".teil-*").Length == 0;
        }

        // Gegenprobe des Vergleichs einer Sicherung mit den vorhandenen Treibern: Architektur,
        // Firmware ohne Vorauswahl und ein neuer Vergleich ohne Vorauswahl.
        static void CompareChecks(BackupContent c, DriverPackage written, DriverInventory inv, DeviceFacts facts, string kind,
                                  StringBuilder sb, List<string> failures)
        {
            // Items must not be empty. Only the first item is changed and checked.
            var item = c.Items[0];
            // Ein Paket für eine andere Architektur fehlt, eines ohne Architektur gilt als gleich.
            string arch = item.Package.Architecture;
            bool archKept = arch == written.Architecture;
            // "keine" stands for a foreign architecture here. Compare with preselection on must
            // then mark the item Missing.
            item.Package.Architecture = "keine";
            c.Compare(inv, facts, true);
            bool archMissing = item.Missing;
            // The selection after that comparison is kept. A missing package that is not firmware
            // is expected to be preselected.
            bool wasSel = item.Selected;
            // Firmware wird beim Vergleich nie vorausgewählt.
            string savedClass = item.Package.ClassName;
            item.Package.ClassName = "Firmware";
            c.Compare(inv, facts, true);
            // Only this item's class was changed, so exactly one firmware package is expected,
            // missing and not selected.
            bool firmwareKept = wasSel && item.Missing && !item.Selected && c.FirmwareCount == 1;
            item.Package.ClassName = savedClass;
            // The class is restored first, so only the empty architecture differs. The package
            // must then count as "same" with the installed one.
            item.Package.Architecture = "";
            c.Compare(inv, facts, true);
            bool noArchAccepted = item.State == "same";
            item.Package.Architecture = arch;
            // Ein Vergleich ohne Vorauswahl lässt das Häkchen stehen und setzt den Zustand neu.
            bool selected = !item.Selected;
            item.Selected = selected;
            item.State = "newer";
            c.Compare(inv, facts, false);
            bool cleared = item.Selected == selected && item.State == "same";
            Line(sb, "    Gegenprobe Vergleich: Architektur in manifest.json: " + (arch.Length > 0 ? arch : "(leer)")
                + (archKept ? "" : " (FALSCH, geschrieben: " + written.Architecture + ")")
                + " · andere Architektur: " + (archMissing ? "fehlt" : "NICHT als fehlend erkannt")
                + " · ohne das Feld: " + (noArchAccepted ? "gleich" : "NICHT gleich")
                + " · neuer Vergleich ohne Vorauswahl: " + (cleared ? "Häkchen bleibt, Zustand neu" : "FALSCH"));
            Line(sb, "    Gegenprobe Firmware: fehlendes Paket vorgewählt: " + (wasSel ? "ja" : "NEIN")
                + " · dasselbe Paket als Firmware: " + (firmwareKept ? "nicht vorgewählt" : "FALSCH, vorgewählt"));
            // Architecture and refresh problems share one label, firmware preselection has its
            // own, and both carry kind.
            if (!archKept || !archMissing || !noArchAccepted || !cleared) failures.Add("Vergleich nach Architektur oder ohne Vorauswahl (" + kind + ")");
            if (!firmwareKept) failures.Add("Firmware wird beim Vergleich vorgewählt (" + kind + ")");
        }

        /// <summary>
        /// Inbox packages are prefixed "w|" and others "d|", and the name is lowercased, so
        /// matching ignores case. Example: a non-inbox "OEM12.INF" gives "d|oem12.inf".
        /// </summary>
        static string Key(DriverPackage p)
        {
            // Schlüssel nur über den Namen der Veröffentlichungsdatei.
            return (p.Inbox ? "w|" : "d|") + p.Published.ToLowerInvariant();
        }

        // Gegenprobe der Treiberpakete: without=1 ohne HKLM\DRIVERS, sonst ohne die Treiberdatenbank
        // der Registrierung; die Pakete müssen mit der vollständigen Erfassung übereinstimmen.
        static void WithoutDatabase(DriverInventory inv, int without, StringBuilder sb, List<string> failures)
        {
            // Any value other than 1 selects the variant without the registry driver database.
            string kind = without == 1 ? "ohne HKLM\\DRIVERS" : "ohne Treiberdatenbank der Registrierung";
            var lean = DriverStore.Capture(without);
            // If the capture fails, one report line and one failure are written and no comparison
            // is made.
            if (lean.Error.Length > 0) { Line(sb, "  Gegenprobe " + kind + ": FEHLER " + lean.Error); failures.Add("Treiberpakete " + kind + ": " + lean.Error); return; }
            var leanByKey = new Dictionary<string, DriverPackage>();
            // Packages with the same key overwrite earlier ones, so duplicates in the lean capture
            // collapse into one entry.
            foreach (var p in lean.Packages) leanByKey[Key(p)] = p;
            int lost = 0, pathDiffs = 0, signerDiffs = 0, usageDiffs = 0, selDiffs = 0, verDiffs = 0, provDiffs = 0, classDiffs = 0, sizeDiffs = 0, idDiffs = 0;
            var examples = new List<string>();
            foreach (var p in inv.Packages)
            {
                DriverPackage q;
                // A package from the full capture with no match is counted as lost. Lost packages
                // and differences share a limit of six example lines.
                if (!leanByKey.TryGetValue(Key(p), out q)) { lost++; if (examples.Count < 6) examples.Add("fehlt: " + p.Published + " · " + p.DeviceName); continue; }
                bool pathDiff = !String.Equals(p.FolderPath, q.FolderPath, StringComparison.OrdinalIgnoreCase);
                bool signerDiff = p.SignerText != q.SignerText;
                bool usageDiff = p.Usage != q.Usage, selDiff = p.Selected != q.Selected;
                if (pathDiff) pathDiffs++; if (signerDiff) signerDiffs++; if (usageDiff) usageDiffs++; if (selDiff) selDiffs++;
                // Versions are compared through CompareVersions, not as strings. Provider and
                // class ignore case, and hardware IDs are compared only by count.
                if (DriverStore.CompareVersions(p.Version, q.Version) != 0) verDiffs++;
                if (!String.Equals(p.Provider, q.Provider, StringComparison.OrdinalIgnoreCase)) provDiffs++;
                if (!String.Equals(p.ClassName, q.ClassName, StringComparison.OrdinalIgnoreCase)) classDiffs++;
                if (p.SizeBytes != q.SizeBytes) sizeDiffs++;
                if (p.HardwareIds.Count != q.HardwareIds.Count) idDiffs++;
                // Examples are kept only for path, signer, usage and selection differences, the
                // kinds that fail the check further down.
                if ((pathDiff || signerDiff || usageDiff || selDiff) && examples.Count < 6)
                    examples.Add(p.Published + ": [" + p.PackageName + " | " + p.SignerText + " | " + p.UsageText + (p.Selected ? " | gewählt" : "") + "] " + kind + " [" + q.PackageName + " | " + q.SignerText + " | " + q.UsageText + (q.Selected ? " | gewählt" : "") + "]");
            }
            // The lean packages not matched by the full capture. Example: full 100 and lost 2
            // leaves 98 matched, so a lean count of 101 gives added 3.
            int added = lean.Packages.Count - (inv.Packages.Count - lost);
            Line(sb, "  Gegenprobe " + kind + " (" + lean.Seconds.ToString("0.0", Inv) + " s): " + lean.Packages.Count.ToString(Inv) + " Pakete (vorher " + inv.Packages.Count.ToString(Inv)
                + "), verloren " + lost.ToString(Inv) + ", zusätzlich " + added.ToString(Inv)
                + " · Drittanbieter: Registrierung " + lean.FromRegistry.ToString(Inv) + ", INF-Datei " + lean.FromInf.ToString(Inv) + ", ohne Paketordner " + lean.WithoutFolder.ToString(Inv)
                + " · in Windows enthalten: Registrierung " + lean.InboxFromRegistry.ToString(Inv) + ", Ordnername " + lean.InboxFromFolder.ToString(Inv) + " (nach Inhalt " + lean.InboxByContent.ToString(Inv) + ", der jüngste " + lean.InboxYoungest.ToString(Inv) + "), ohne Paketordner " + lean.InboxWithoutFolder.ToString(Inv));
            Line(sb, "    Abweichungen: Paketordner " + pathDiffs.ToString(Inv) + ", Signiert von " + signerDiffs.ToString(Inv) + ", Verwendung " + usageDiffs.ToString(Inv) + ", Vorauswahl " + selDiffs.ToString(Inv)
                + ", Version " + verDiffs.ToString(Inv) + ", Anbieter " + provDiffs.ToString(Inv) + ", Klasse " + classDiffs.ToString(Inv) + ", Größe " + sizeDiffs.ToString(Inv) + ", Zahl der Hardware-IDs " + idDiffs.ToString(Inv)
                + " · Signiert von: Registrierung " + lean.SignerFromRegistry.ToString(Inv) + ", Katalogdatei " + lean.SignerFromCatalog.ToString(Inv)
                + ", nicht feststellbar " + lean.SignerUnknown.ToString(Inv) + " · Katalogdateien in " + (lean.SignerSeconds * 1000d).ToString("0", Inv) + " ms");
            foreach (string l in examples) Line(sb, "    " + l);
            // Differences in version, provider, class, size and hardware ID count are only
            // reported. They add no failure.
            if (lost > 0 || added != 0) failures.Add("Treiberpakete " + kind + ": Pakete verloren oder zusätzlich (" + lost.ToString(Inv) + "/" + added.ToString(Inv) + ")");
            if (pathDiffs > 0) failures.Add("Treiberpakete " + kind + ": anderer Paketordner bei " + pathDiffs.ToString(Inv) + " Paketen");
            if (signerDiffs > 0) failures.Add("Treiberpakete " + kind + ": anderer Unterzeichner bei " + signerDiffs.ToString(Inv) + " Paketen");
            if (usageDiffs > 0 || selDiffs > 0) failures.Add("Treiberpakete " + kind + ": andere Verwendung oder Vorauswahl (" + usageDiffs.ToString(Inv) + "/" + selDiffs.ToString(Inv) + ")");
        }

        /// <summary>
        /// Returns six fields in a fixed order with the device name last. A device without a driver
        /// gets a placeholder and four empty strings, so both shapes have the same length.
        /// </summary>
        static string[] DriverFields(PnpDevice d)
        {
            return d.Driver == null
                ? new[] { "(ohne Treiber)", "", "", "", "", d.Name }
                : new[] { d.Driver.Inf, d.Driver.Provider, d.Driver.Version, d.Driver.Date, d.Driver.OriginalInf, d.Name };
        }
    }
}
