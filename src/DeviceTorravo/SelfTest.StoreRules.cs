/*
 * Checks, as part of the self-test, where the program puts its Device-TorraVo store and why.
 * Results go into the shared StringBuilder, and a German message is added to the failures list for
 * each group of checks that goes wrong. StoreRuleChecks first checks the real EXE's store. It then
 * runs a table of paths through StoreCheck.Decide and MainWindow.BaseFolderFor. After that it
 * checks volume roots, share detection, option precedence, the fallback sentences and tips, and
 * the fixed folder layout. Machine paths in the EXE line and in the case rows go through Masked,
 * which swaps the user's own folders for placeholders before they are printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DeviceTorravo
{
    /// <summary>
    /// Selbsttest des Programms: schreibt die Ergebnisse zeilenweise und sammelt die Fehlschläge.
    /// </summary>
    internal static partial class SelfTest
    {
        /// <summary>
        /// Prüft „neben der EXE speichern“. Geprüft werden die Umgebung (Ablage der echten EXE, ob dort beschreibbar, Dauer der Prüfung)
        /// und je ein Fall pro Rechteproblem: Systemordner, TEMP und INetCache in Lang- und Kurzform (8.3), eine Datei anstelle
        /// des Ordners, fehlender oder relativer Ordner, ein schreibgeschütztes Volume, FAT/exFAT ohne Rechte und Freigaben
        /// (jeweils gestellt). Dazu kommen die Langform aus der Kurzform (StoreCheck.LongFull), die Wurzel eines Volumes
        /// (Native.VolumeRoot, RootOf) und das Erkennen einer Freigabe (Native.RemoteRoot). Außerdem prüft er die Reihenfolge
        /// von -Ablage, Beispieldaten und -Rueckfall, die Sätze und Tipps zum Rückfall sowie den Aufbau der Ablage
        /// (Steckbriefe, Treiber, Autopilot, Sammeldateien).
        /// </summary>
        static void StoreRuleChecks(string folder, StringBuilder sb, List<string> failures)
        {
            // Elevation changes what two of the case rows expect: System32 and Programme only
            // count as writable when the process runs elevated.
            bool elevated = Native.Elevated();
            string exeFolder = MainWindow.ExeFolder;
            string profileFolder = MainWindow.ProfileFolder;
            StoreCheck exe = MainWindow.BesideExe;
            // BaseFolderFor is called here with false; the option block below expects
            // BaseFolderFor(true) to give E:\ instead.
            string baseFolder = MainWindow.BaseFolderFor(false);
            // The store must be the EXE folder plus "\Device-TorraVo". TrimEnd keeps an EXE in
            // "E:\" from producing a double backslash.
            bool baseOk = exeFolder.Length > 0 && exe.Writable && !exe.Failed
                && MainWindow.SameFolder(baseFolder, exeFolder)
                && string.Equals(MainWindow.StoreIn(baseFolder), exeFolder.TrimEnd('\\') + "\\Device-TorraVo",
                    StringComparison.OrdinalIgnoreCase);
            // The limit is inclusive: 1000 ms passes, while 1001 ms is reported as ZU LANGSAM and
            // adds a failure.
            bool inTime = exe.Milliseconds <= 1000;
            Line(sb, "");
            Line(sb, "[Pfade] Ablage der echten EXE: " + Masked(MainWindow.StoreIn(baseFolder), profileFolder)
                + (baseOk ? " (neben der EXE, beschreibbar)" : " (FALSCH: " + (exe.Rule.Length > 0 ? exe.Rule : "Prüfung gescheitert") + ")")
                + " · Prüfung einmal je Prozess in " + exe.Milliseconds.ToString(Inv) + " ms" + (inTime ? "" : " (ZU LANGSAM)"));
            // The detail text of the EXE check is printed on its own indented line, masked like
            // the store path above it.
            Line(sb, "  " + Masked(exe.Detail, profileFolder));
            if (!baseOk)
            {
                failures.Add("Ablage der echten EXE liegt nicht neben der EXE (MainWindow.BaseFolderFor, StoreCheck)");
            }
            if (!inTime)
            {
                failures.Add("Die Prüfung „neben der EXE speichern“ dauert " + exe.Milliseconds.ToString(Inv) + " ms");
            }
            string system = Environment.SystemDirectory;
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Without admin rights the system folders must be rejected with the rule "rechte".
            // When elevated, the empty expectation means they must be judged writable.
            string elevation = elevated ? "" : "rechte";
            // TEMP is turned into its long full form first, so the short form taken from it is a
            // real 8.3 spelling of the same folder.
            string tempLong = StoreCheck.LongFull(Path.GetTempPath());
            string tempShort = Native.ShortPath(tempLong);
            // DoNotVerify returns the INetCache path even if the folder does not exist, so the row
            // still has a path to decide on.
            string cacheLong = StoreCheck.LongFull(Environment.GetFolderPath(
                Environment.SpecialFolder.InternetCache, Environment.SpecialFolderOption.DoNotVerify));
            string cacheShort = Native.ShortPath(cacheLong);
            // The fixture lives inside the test folder. It has to be created before the case table
            // runs, because two rows point at it.
            string file = Path.Combine(folder, "ablage-als-datei");
            // This creates a file named Device-TorraVo where the store folder would go. That is
            // why the row on this folder expects the rule "datei".
            Directory.CreateDirectory(file);
            File.WriteAllText(Path.Combine(file, "Device-TorraVo"), "Selbsttest: eine Datei, wo die Ablage hin soll",
                new UTF8Encoding(false));
            // The value is 8 + 512 * 1024 = 524296. It is passed unchanged as Decide's long
            // argument in the staged read-only rows.
            const long space = 8L + 512 * 1024;
            // When TEMP has no 8.3 name, the short form equals the long form. In that case the
            // "TEMP kurz" row repeats the long check, and its label says so.
            bool tempMapped = !string.Equals(tempShort, tempLong, StringComparison.OrdinalIgnoreCase);
            bool cacheMapped = !string.Equals(cacheShort, cacheLong, StringComparison.OrdinalIgnoreCase);
            // Each row is name, path, the long passed to Decide, the expected rule ("" meaning
            // writable), and an optional fifth bool that asks Decide to treat the path as a share.
            var cases = new List<object[]>();
            cases.Add(new object[] { "Prüfordner", folder, -1L, "" });
            cases.Add(new object[] { "System32", system, -1L, elevation });
            cases.Add(new object[] { "Programme", programs, -1L, elevation });
            // Both the long and the short spelling of nested folders under TEMP and INetCache must
            // give "voruebergehend", so the rule has to hold for 8.3 forms too.
            cases.Add(new object[] { "TEMP lang", Path.Combine(tempLong, "Temp1_muster-werkzeug.zip\\Muster"), -1L, "voruebergehend" });
            cases.Add(new object[] { tempMapped ? "TEMP kurz" : "TEMP kurz (nicht aussagekräftig: TEMP hat hier keinen Kurznamen, kurz = lang)", Path.Combine(tempShort, "Temp1_muster-werkzeug.zip\\Muster"), -1L, "voruebergehend" });
            cases.Add(new object[] { "INetCache lang", Path.Combine(cacheLong, "Content.Outlook\\MUSTER01"), -1L, "voruebergehend" });
            cases.Add(new object[] { cacheMapped ? "INetCache kurz" : "INetCache kurz (nicht aussagekräftig: kurz = lang)", Path.Combine(cacheShort, "Content.Outlook\\MUSTER01"), -1L, "voruebergehend" });
            cases.Add(new object[] { "Device-TorraVo als Datei", file, -1L, "datei" });
            // An empty path and a relative path cannot be checked and must both come back as
            // "unbekannt".
            cases.Add(new object[] { "ohne Ordner", "", -1L, "unbekannt" });
            cases.Add(new object[] { "relativer Ordner", "Werkzeuge", -1L, "unbekannt" });
            cases.Add(new object[] { "Volume schreibgeschützt (gestellt)", folder, space, "schreibgeschuetzt" });
            // Unlike the plain System32 row, this staged row expects writable whether or not the
            // process is elevated.
            cases.Add(new object[] { "FAT/exFAT ohne Rechte (gestellt) an System32", system, 0L, "" });
            // The share rows pass true as the fifth element. On a share there is no rights check,
            // so System32 is expected to be writable here.
            cases.Add(new object[] { "Freigabe mit Rechten (gestellt) an System32", system, 8L, "", true });
            cases.Add(new object[] { "Freigabe schreibgeschützt (gestellt)", folder, space, "schreibgeschuetzt", true });
            cases.Add(new object[] { "Freigabe mit Device-TorraVo als Datei (gestellt)", file, 8L, "datei", true });
            var badCases = new List<string>();
            foreach (object[] c in cases)
            {
                string name = (string)c[0];
                string path = (string)c[1];
                string wanted = (string)c[3];
                // Rows with only four elements are ordinary local cases; the length test keeps the
                // cast from reading past the array.
                bool treatAsShare = c.Length > 4 && (bool)c[4];
                StoreCheck got = StoreCheck.Decide(path, (long)c[2], treatAsShare);
                // If a share row's detail lacks "(Freigabe)", the row is judged against a marker
                // text instead of the listed rule. The printed expectation then names the missing
                // share detection.
                if (treatAsShare && got.Detail.IndexOf("(Freigabe)", StringComparison.Ordinal) < 0)
                {
                    wanted = "(als Freigabe erkannt)";
                }
                // Matching the rule alone is not enough for a writable case: a result with an
                // empty rule that also has Failed set still counts as wrong.
                bool okCase = got.Rule == wanted
                    && (wanted.Length > 0 || !got.Failed);
                // The store location is computed from the decision itself, so the row checks where
                // the data would actually go, not only which rule was chosen.
                string where = MainWindow.StoreIn(MainWindow.BaseFolderFor(path, got.Rule));
                // A writable path stores beside itself in Device-TorraVo. Any rule sends the
                // store to the profile's Device-TorraVo.
                bool onFolder = wanted.Length == 0
                    ? MainWindow.SameFolder(where, Path.Combine(path, "Device-TorraVo"))
                    : MainWindow.SameFolder(where, MainWindow.StoreIn(profileFolder));
                Line(sb, "  " + name + ": " + (got.Rule.Length == 0 ? "beschreibbar"
                    : got.Rule + " (" + StoreCheck.ReasonText(got.Rule) + ")")
                    + (okCase && onFolder ? "" : " (FALSCH, erwartet " + (wanted.Length == 0 ? "beschreibbar" : wanted) + ")")
                    + " → Ablage " + Masked(where, profileFolder) + " · " + got.Milliseconds.ToString(Inv) + " ms");
                Line(sb, "    " + Masked(path, profileFolder) + " · " + Masked(got.Detail, profileFolder));
                // A row is collected by name when either the rule or the resulting store folder is
                // wrong. All bad rows end up in one failure message.
                if (!okCase || !onFolder)
                {
                    badCases.Add(name);
                }
            }
            // Without an 8.3 form of INetCache there is nothing to convert back, so the check
            // counts as passed. Otherwise LongFull must turn the short form back into exactly the
            // long form, ignoring case.
            bool longOk = !cacheMapped || string.Equals(StoreCheck.LongFull(cacheShort), cacheLong,
                StringComparison.OrdinalIgnoreCase);
            Line(sb, "  Kurznamen (8.3): TEMP " + (tempMapped ? "vorhanden" : "keine, kurz = lang (die Zeile „TEMP kurz“ prüft dasselbe wie „TEMP lang“)")
                + " · INetCache " + (cacheMapped ? "vorhanden" : "keine, kurz = lang") + " · Langform aus der Kurzform (StoreCheck.LongFull"
                + (cacheMapped ? ", an INetCache" : "") + "): " + (cacheMapped ? (longOk ? "ja" : "NEIN") : "hier nicht prüfbar")
                + (elevated ? " · ERHÖHT: System32 und Programme gelten als beschreibbar (Administratoren dürfen dort Ordner anlegen)" : " · ohne Administratorrechte: System32 und Programme nicht beschreibbar"));
            if (!longOk)
            {
                badCases.Add("Langform aus der Kurzform");
            }
            if (badCases.Count > 0)
            {
                failures.Add("Entscheidung „neben der EXE speichern“ (StoreCheck.Decide): " + string.Join(", ", badCases.ToArray()));
            }
            // For a system directory such as C:\Windows\System32, the root is expected to be the
            // three characters "C:\".
            string root = Native.RootOf(system);
            // Both share forms, with and without a trailing backslash, must give
            // "\\server\freigabe\". A drive root must map to itself, and a relative path must give
            // "".
            bool rootOk = root.Length == 3
                && Native.VolumeRoot(root) == root
                && Native.VolumeRoot(system) == root
                && Native.RootOf(@"\\server\freigabe\Werkzeuge\Device-TorraVo") == @"\\server\freigabe\"
                && Native.RootOf(@"\\server\freigabe") == @"\\server\freigabe\"
                && Native.RootOf("E:\\") == "E:\\"
                && Native.RootOf("E:\\Werkzeuge") == "E:\\"
                && Native.RootOf("Werkzeuge") == "";
            // Deciding on the bare drive root checks that an EXE placed directly in a volume root
            // is handled. Its detail must begin with "Volume <root> ·".
            StoreCheck atRoot = StoreCheck.Decide(root, -1L);
            bool atRootOk = !atRoot.Failed && atRoot.Detail.StartsWith("Volume " + root + " ·",
                StringComparison.OrdinalIgnoreCase);
            Line(sb, "  Wurzel des Volumes (Laufwerksstamm, Ordner, Freigabe \\\\server\\freigabe\\): " + (rootOk ? "ja" : "NEIN")
                + " · EXE im Laufwerksstamm " + root + ": " + (atRoot.Rule.Length == 0 ? "beschreibbar" : atRoot.Rule)
                + (atRootOk ? "" : " (FALSCH: " + atRoot.Detail + ")") + " · " + atRoot.Detail);
            if (!rootOk || !atRootOk)
            {
                failures.Add("Wurzel des Volumes für die Prüfung „neben der EXE speichern“ (Native.VolumeRoot, RootOf)");
            }
            // Both the plain UNC form and the \\?\UNC\ form must count as remote, while the local
            // root and an empty string must not.
            bool remoteOk = Native.RemoteRoot(@"\\server\freigabe\") && Native.RemoteRoot(@"\\?\UNC\server\freigabe\")
                && !Native.RemoteRoot(root) && !Native.RemoteRoot("");
            Line(sb, "  Freigabe erkannt (\\\\server\\freigabe\\ ja, " + root + " nein): " + (remoteOk ? "ja" : "NEIN")
                + " · auf einer Freigabe keine Rechteprüfung, beschreibbar (die Fälle „gestellt“ oben)");
            if (!remoteOk)
            {
                failures.Add("Freigabe erkennen (Native.RemoteRoot)");
            }
            {
                // Each parsed option set below is paired with the base folder and store rule it
                // must produce.
                Options none = Options.Parse(new string[0]);
                Options poPath = Options.Parse(new[] { "-Ablage", "C:\\Users\\m.mustermann" });
                Options poBoth = Options.Parse(new[] { "-Ablage", exeFolder });
                Options poDemoData = Options.Parse(new[] { "-Beispiel", "-Ablage", "C:\\Users\\m.mustermann" });
                Options poFallback = Options.Parse(new[] { "-Rueckfall", "schreibgeschuetzt" });
                Options poDemoFallback = Options.Parse(new[] { "-Bild", "x.png", "-Beispiel", "-Rueckfall", "schreibgeschuetzt" });
                Options poImageFallback = Options.Parse(new[] { "-Bild", "x.png", "-Rueckfall", "rechte" });
                // Expected results: -Ablage with a foreign path wins and gives "neustart". -Ablage
                // with the EXE folder gives no rule. -Beispiel beats -Ablage and gives E:\.
                // -Rueckfall is ignored without -Bild. An unknown fallback value is dropped.
                bool ordersOk = MainWindow.SameFolder(MainWindow.BaseFolderOf(none), exeFolder)
                    && MainWindow.StoreRuleOf(none) == ""
                    && MainWindow.BaseFolderOf(poPath) == "C:\\Users\\m.mustermann"
                    && MainWindow.StoreRuleOf(poPath) == "neustart"
                    && MainWindow.SameFolder(MainWindow.BaseFolderOf(poBoth), exeFolder)
                    && MainWindow.StoreRuleOf(poBoth) == ""
                    && MainWindow.BaseFolderOf(poDemoData) == "E:\\"
                    && MainWindow.StoreRuleOf(poDemoData) == ""
                    && MainWindow.SameFolder(MainWindow.BaseFolderOf(poFallback), exeFolder)
                    && MainWindow.StoreRuleOf(poFallback) == ""
                    && MainWindow.BaseFolderOf(poDemoFallback) == "C:\\Users\\m.mustermann"
                    && MainWindow.StoreRuleOf(poDemoFallback) == "schreibgeschuetzt"
                    && MainWindow.SameFolder(MainWindow.BaseFolderOf(poImageFallback), profileFolder)
                    && MainWindow.StoreRuleOf(poImageFallback) == "rechte"
                    && Options.Parse(new[] { "-Bild", "x.png", "-Rueckfall", "quatsch" }).Fallback.Length == 0
                    && MainWindow.BaseFolderFor(true) == @"E:\";
                string noteReadOnly = MainWindow.StoreNoteFor("schreibgeschuetzt");
                string noteTemp = MainWindow.StoreNoteFor("voruebergehend");
                string noteNeustart = MainWindow.StoreNoteFor("neustart");
                // The fallback sentences are compared word for word. An empty rule must give an
                // empty sentence.
                bool notesOk = noteReadOnly == "Neben dem Programm kann nicht gespeichert werden (Laufwerk schreibgeschützt) – Ablage im Benutzerprofil"
                    && noteTemp == "Neben dem Programm wird nicht gespeichert (vorübergehender Ordner von Windows) – Ablage im Benutzerprofil"
                    && MainWindow.StoreNoteFor("") == ""
                    && noteNeustart == "Ablage im Benutzerprofil wie vor dem Neustart als Administrator";
                // Every known rule needs a reason text, a reason sentence, and a remedy starting
                // with "Abhilfe: ". Its tip must contain both that remedy and the store path
                // passed in.
                foreach (string rule in StoreCheck.Rules)
                {
                    string tipTest = MainWindow.StoreTipFor(rule, "C:\\Users\\m.mustermann\\Device-TorraVo");
                    if (StoreCheck.ReasonText(rule).Length == 0
                        || StoreCheck.ReasonSentence(rule).Length == 0
                        || !StoreCheck.Remedy(rule).StartsWith("Abhilfe: ", StringComparison.Ordinal)
                        || tipTest.IndexOf(StoreCheck.Remedy(rule), StringComparison.Ordinal) < 0
                        || tipTest.IndexOf("C:\\Users\\m.mustermann\\Device-TorraVo", StringComparison.Ordinal) < 0)
                    {
                        notesOk = false;
                    }
                }
                string tipTemp = MainWindow.StoreTipFor("voruebergehend", "C:\\Users\\m.mustermann\\Device-TorraVo");
                // The tip for the temporary-folder rule must also mention unpacking ("entpacken").
                if (tipTemp.IndexOf("entpacken", StringComparison.Ordinal) < 0)
                {
                    notesOk = false;
                }
                Line(sb, "  Reihenfolge: -Ablage vor der Regel (auch wenn neben der EXE beschreibbar), Beispieldaten E:\\, -Rueckfall nur im Prüfmodus: " + (ordersOk ? "ja" : "NEIN"));
                Line(sb, "  Satz an der Vorgabe: " + noteReadOnly + " · vorübergehender Ordner: " + noteTemp + (notesOk ? "" : " (FALSCH)"));
                // Line breaks in the tip are shown as " / " so the example stays on one report
                // line.
                Line(sb, "  Tipp mit Grund, Abhilfe und Ort, etwa: " + tipTemp.Replace("\n", " / "));
                if (!ordersOk)
                {
                    failures.Add("Reihenfolge von -Ablage, Beispieldaten und -Rueckfall (MainWindow.BaseFolderOf, StoreRuleOf)");
                }
                if (!notesOk)
                {
                    failures.Add("Satz und Tipp zum Rückfall der Ablage (MainWindow.StoreNoteFor, StoreTipFor, StoreCheck.ReasonText, Remedy)");
                }
                // Fixed layout under Device-TorraVo, with both Autopilot collection files in the
                // Autopilot folder.
                bool layoutOk = MainWindow.StoreIn(@"E:\") == @"E:\Device-TorraVo"
                    && MainWindow.ProfilesIn(@"E:\") == @"E:\Device-TorraVo\Steckbriefe"
                    && MainWindow.DriversIn(@"E:\") == @"E:\Device-TorraVo\Treiber"
                    && MainWindow.AutopilotIn(@"E:\") == @"E:\Device-TorraVo\Autopilot"
                    && MainWindow.CollectionFileIn(@"E:\", true) == @"E:\Device-TorraVo\Autopilot\autopilot-geraete.csv"
                    && MainWindow.CollectionFileIn(@"E:\", false) == @"E:\Device-TorraVo\Autopilot\unternehmensgeraete.csv"
                    && BackupContent.SamplePath.StartsWith("E:\\Device-TorraVo\\Treiber\\", StringComparison.Ordinal)
                    && BackupContent.SamplePathIn(MainWindow.DriversIn("C:\\Users\\m.mustermann"))
                        .StartsWith("C:\\Users\\m.mustermann\\Device-TorraVo\\Treiber\\", StringComparison.Ordinal);
                Line(sb, "  darunter Steckbriefe, Treiber und Autopilot (Sammeldateien autopilot-geraete.csv, unternehmensgeraete.csv), Beispielsicherung " + BackupContent.SamplePath + ": " + (layoutOk ? "ja" : "NEIN"));
                if (!layoutOk)
                {
                    failures.Add("Aufbau der Ablage (Steckbriefe, Treiber, Autopilot)");
                }
            }
        }
        /// <summary>
        /// Ersetzt Ordner der Nutzerin oder des Nutzers (Dokumente, Desktop, OneDrive, Benutzerprofil) in einem Text
        /// durch Platzhalter wie &lt;Benutzerprofil&gt;, die längsten Ordner zuerst.
        /// </summary>
        static string Masked(string text, string profile)
        {
            // A null text comes back as "" and an empty text comes back unchanged, so callers can
            // concatenate the result without checks.
            if (string.IsNullOrEmpty(text))
            {
                return text ?? "";
            }
            var places = new List<KeyValuePair<string, string>>();
            MaskPlace(places, MainWindow.DocumentsFolder, "<Dokumente>");
            MaskPlace(places, DesktopFolder, "<Desktop>");
            foreach (string oneDrive in OneDriveCheck.CurrentValues())
            {
                MaskPlace(places, oneDrive, "<OneDrive>");
            }
            MaskPlace(places, profile, "<Benutzerprofil>");
            // Sorting by key length, longest first, replaces nested folders before their parents.
            // For example, C:\Users\x\Documents\a becomes "<Dokumente>\a" rather than
            // "<Benutzerprofil>\Documents\a".
            places.Sort(delegate (KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            {
                return b.Key.Length.CompareTo(a.Key.Length);
            });
            string result = text;
            foreach (KeyValuePair<string, string> place in places)
            {
                int at;
                // Matching ignores case, and every occurrence is replaced. Keys added twice (a
                // short form equal to its long form) simply find nothing on the second pass.
                while ((at = result.IndexOf(place.Key, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    result = result.Substring(0, at) + place.Value + result.Substring(at + place.Key.Length);
                }
            }
            return result;
        }
        static void MaskPlace(List<KeyValuePair<string, string>> places, string folder, string placeholder)
        {
            // Whitespace and trailing backslashes are removed first. The later length check then
            // rejects a drive root: "C:\" becomes "C:", which is 2 characters and is never masked.
            string trimmed = (folder ?? "").Trim().TrimEnd('\\');
            if (!Options.FullPath(trimmed + "\\") || trimmed.Length < 4)
            {
                return;
            }
            // Den langen und den kurzen Namen (8.3) maskieren, dazu den Ordner, wie er übergeben wurde.
            string longForm = StoreCheck.LongFull(trimmed);
            // If LongFull yields nothing, only the folder as given is masked. Otherwise the long
            // form, its 8.3 form and the original spelling are all added under the same
            // placeholder.
            string[] forms = longForm.Length == 0 ? new[] { trimmed } : new[] { longForm, Native.ShortPath(longForm), trimmed };
            for (int i = 0; i < forms.Length; i++)
            {
                string form = forms[i];
                // Forms shorter than 4 characters are skipped, so an empty short name or a bare
                // drive cannot turn every path into a placeholder.
                if (!string.IsNullOrEmpty(form) && form.Length >= 4)
                {
                    places.Add(new KeyValuePair<string, string>(form.TrimEnd('\\'), placeholder));
                }
            }
        }

        static string DesktopFolder
        {
            get
            {
                try
                {
                    // DoNotVerify returns the Desktop path even if the folder is missing. Any
                    // exception gives "", which MaskPlace then ignores.
                    return Environment.GetFolderPath(
                        Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify) ?? "";
                }
                catch
                {
                    return "";
                }
            }
        }

    }
}
