/*
 * Exercises the OneDrive hint logic end to end and writes one report line per case into the shared
 * StringBuilder. Every group that misses its expectations adds a short summary to the failures
 * list. A table of rows feeds OneDriveCheck.Decide with chosen store paths, variable values and
 * posed Cloud-Files probes, and stubbed SyncRootCall delegates then drive Native.SyncRootProvider
 * directly. After that it checks how MainWindow.OneDriveOf, Options.Parse and Options.Restart
 * combine sample mode, a given store and the value handed over on restart, and it checks the
 * wording and width of Note and TipFor. It ends by running the real check against the EXE's store,
 * the Documents folder and the user profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace DeviceTorravo
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Reports every case into sb and adds at most six entries to failures, one per group of
        /// checks: table, order, wording, EXE store, Documents and pinned folders. A group adds its
        /// entry only when one of its checks fails.
        /// </summary>
        private static void OneDriveChecks(string folder, StringBuilder sb, List<string> failures)
        {
            Line(sb, "");
            Line(sb, "[OneDrive] Hinweis, wenn die Ablage in einem Ordner liegt, den OneDrive synchronisiert (E16; Bibliotheken über Cloud-Files Z12)");
            // o.commercial fills only the first of three value slots. The row expectations show
            // that slot 0 is reported as OneDriveCommercial, slot 1 as OneDrive and slot 2 as
            // OneDriveConsumer.
            var o = new
            {
                names = OneDriveCheck.VariableNames,
                commercial = new[] { @"C:\Users\m.mustermann\OneDrive - Muster GmbH", null, null }
            };
            // Most rows put the store below this Desktop folder, so the variable values alone
            // decide whether the store lies under a root.
            const string desktop = @"C:\Users\m.mustermann\OneDrive - Muster GmbH\Desktop";
            var problems = new List<string>();

            // Prüfordner für Kurznamen und Bibliothek
            string odFolder = Path.Combine(folder, "od-wurzel", "OneDrive - Muster GmbH");
            // The Desktop and library folders are really created so that Native.ShortPath works on
            // existing paths and the library rows have an existing folder to ask about. The stores
            // below them are never created.
            string odDesk = Path.Combine(odFolder, "Desktop");
            string odLib = Path.Combine(folder, "od-bibliothek", "Rollout - Dokumente");
            Directory.CreateDirectory(odDesk);
            Directory.CreateDirectory(odLib);
            string odShort = Native.ShortPath(odFolder);
            string deskShort = Native.ShortPath(odDesk);
            // A short path equal to the long one counts as "no 8.3 name here". In that case the
            // two short-name rows only compare long with long, and short8 marks their labels
            // instead of failing them.
            bool have8dot3 = !string.Equals(odShort, odFolder, StringComparison.OrdinalIgnoreCase);
            string short8 = have8dot3 ? "" : " (nicht aussagekräftig: hier kein Kurzname, kurz = lang)";

            var asked = new List<string>();
            // A probe that answers 0 with no provider. It goes to rows where the probe may be
            // asked but must not produce a hint.
            Native.SyncRootProbe posed = PosedProbe(0, "", asked);
            // Each row holds eight fields: label, store path, values array or null, probe or null,
            // expected Kind ("" for no hint), expected variable or provider name, expected asked
            // path, and expected Failed. For the asked path, null means not checked, "" means the
            // probe must never be called, and any other text means exactly one call with that
            // folder.
            var rows = new List<object[]>();
            rows.Add(new object[] { "Ablage in der Wurzel", @"C:\Users\m.mustermann\OneDrive - Muster GmbH\Device-TorraVo", o.commercial, null, "variable", "OneDriveCommercial", null, false });
            rows.Add(new object[] { "Ablage tiefer", desktop + @"\Werkzeuge\Device-TorraVo", o.commercial, null, "variable", "OneDriveCommercial", null, false });
            // Upper-casing the root and lower-casing the store must still match, so root
            // containment is compared case-insensitively.
            rows.Add(new object[] { "andere Groß- und Kleinschreibung", @"C:\Users\m.mustermann\OneDrive - Muster GmbH".ToUpperInvariant() + @"\desktop\device-torravo", o.commercial, null, "variable", "OneDriveCommercial", null, false });
            // A trailing backslash on the root (this row) or on the store (next row) must not
            // change the result.
            rows.Add(new object[] { "Wurzel mit Backslash am Ende", desktop + @"\Device-TorraVo", new[] { @"C:\Users\m.mustermann\OneDrive - Muster GmbH\", null, null }, null, "variable", "OneDriveCommercial", null, false });
            rows.Add(new object[] { "Ablage mit Backslash am Ende", desktop + @"\Device-TorraVo" + @"\", o.commercial, null, "variable", "OneDriveCommercial", null, false });
            // die Wurzel nennt einen Geschwisterordner mit gleichem Anfang – darf nicht treffen
            rows.Add(new object[] { "Geschwisterordner mit gleichem Anfang (…GmbH2)", @"C:\Users\m.mustermann\OneDrive - Muster GmbH2\Desktop\Device-TorraVo", o.commercial, posed, "", "", null, false });
            // Only the middle slot is set, so the hint must name %OneDrive%. The next row sets
            // only the last slot and expects %OneDriveConsumer%.
            rows.Add(new object[] { "nur %OneDrive% gesetzt", desktop + @"\Device-TorraVo", new[] { null, @"C:\Users\m.mustermann\OneDrive - Muster GmbH", null }, null, "variable", "OneDrive", null, false });
            rows.Add(new object[] { "nur %OneDriveConsumer% gesetzt", @"C:\Users\m.mustermann\OneDrive\Desktop\Device-TorraVo", new[] { null, null, @"C:\Users\m.mustermann\OneDrive" }, null, "variable", "OneDriveConsumer", null, false });
            // Blank, relative, missing and null values, a quoted value, a drive root and a share
            // path are all rejected as roots, so these rows expect no hint and Failed false. A
            // drive root such as C:\ would otherwise contain every store on that drive.
            rows.Add(new object[] { "Variablen leer", desktop + @"\Device-TorraVo", new[] { "", " ", "" }, null, "", "", null, false });
            rows.Add(new object[] { "Variablen relativ", desktop + @"\Device-TorraVo", new[] { "OneDrive - Muster GmbH", @"Users\m.mustermann\OneDrive - Muster GmbH", "OneDrive" }, null, "", "", null, false });
            rows.Add(new object[] { "Variablen fehlen", desktop + @"\Device-TorraVo", new string[3], null, "", "", null, false });
            rows.Add(new object[] { "keine Variablen übergeben", desktop + @"\Device-TorraVo", null, null, "", "", null, false });
            rows.Add(new object[] { "Variable in Anführungszeichen", desktop + @"\Device-TorraVo", new[] { @"""C:\Users\m.mustermann\OneDrive - Muster GmbH""", null, null }, null, "", "", null, false });
            rows.Add(new object[] { @"Variable ist ein Laufwerksstamm (C:\)", desktop + @"\Device-TorraVo", new[] { @"C:\", null, null }, null, "", "", null, false });
            rows.Add(new object[] { @"Variable auf einer Freigabe", desktop + @"\Device-TorraVo", new[] { @"\\server\freigabe\OneDrive", null, null }, null, "", "", null, false });
            // The store sits directly in the profile while all three variables name folders beside
            // it. The profile is the parent of those roots, not a child, so no hint is expected.
            rows.Add(new object[] { "Ablage im Benutzerprofil (Rückfall)", @"C:\Users\m.mustermann\Device-TorraVo", new[] { @"C:\Users\m.mustermann\OneDrive - Muster GmbH", @"C:\Users\m.mustermann\OneDrive - Muster GmbH", @"C:\Users\m.mustermann\OneDrive" }, null, "", "", null, false });
            // Freigabe als Ablage: die Abfrage wird nicht gestellt
            rows.Add(new object[] { @"Ablage auf einer Freigabe (nicht gefragt)", @"\\server\freigabe\Werkzeuge\Device-TorraVo", o.commercial, posed, "", "", "", false });
            // Kurznamen gegen lange Namen: die Fundstelle muss beide Formen gleich erkennen
            rows.Add(new object[] { "Wurzel lang, Ablage kurz" + short8, deskShort + @"\Device-TorraVo", new[] { odFolder, null, null }, null, "variable", "OneDriveCommercial", null, false });
            // This row and the one before it swap short and long forms between root and store.
            // Both must resolve to %OneDriveCommercial%, so the containment test has to bring both
            // sides to one form.
            rows.Add(new object[] { "Wurzel kurz, Ablage lang" + short8, odDesk + @"\Device-TorraVo", new[] { odShort, null, null }, null, "variable", "OneDriveCommercial", null, false });
            // odLibStore does not exist. The library rows therefore expect the probe to be asked
            // once with odLib, the existing folder above the store.
            string odLibStore = Path.Combine(odLib, "Device-TorraVo");
            // A provider name that passes IsOneDrive gives Kind "synchronisiert" with that name.
            // Another provider or result 0 gives no hint, and result -1 gives no hint with Failed
            // set.
            rows.Add(new object[] { "Bibliothek: Synchronisierungsstamm von OneDrive (gestellt)", odLibStore, o.commercial, PosedProbe(1, "OneDrive - Business", new List<string>()), "synchronisiert", "OneDrive - Business", odLib, false });
            rows.Add(new object[] { "Bibliothek: anderer Anbieter (gestellt, Dropbox)", odLibStore, o.commercial, PosedProbe(1, "Dropbox", new List<string>()), "", "", odLib, false });
            rows.Add(new object[] { "Bibliothek: kein Synchronisierungsstamm (gestellt)", odLibStore, o.commercial, PosedProbe(0, "", new List<string>()), "", "", odLib, false });
            rows.Add(new object[] { "Bibliothek: nicht feststellbar (gestellt)", odLibStore, o.commercial, PosedProbe(-1, "", new List<string>()), "", "", odLib, true });
            // Decide must absorb a probe that throws. The library row expects no hint and Failed
            // true instead of an exception. The row after it shows that a variable match still
            // decides while this probe is attached.
            Native.SyncRootProbe throwing = delegate (string p, out string provider, out string reason)
            {
                throw new InvalidOperationException("gestellt");
            };
            rows.Add(new object[] { "Bibliothek: Abfrage wirft eine Ausnahme (gestellt)", odLibStore, o.commercial, throwing, "", "", null, true });
            // wirft die Abfrage, wo sie nicht gestellt wird, darf das die Entscheidung nicht verändern
            rows.Add(new object[] { "unter %OneDriveCommercial%, Cloud-Files wirft (nicht gefragt)", desktop + @"\Device-TorraVo", o.commercial, throwing, "variable", "OneDriveCommercial", null, false });
            // ohne cldapi.dll
            Native.SyncRootCall noDll = (string path, int infoClass, byte[] buffer, uint length, out uint returned) =>
            {
                // This stub and the next raise the two load errors that calling the Cloud-Files
                // API can produce. Wrapping them in SyncRootProvider below sends Decide through
                // the same error handling as the real call.
                throw new DllNotFoundException("cldapi.dll");
            };
            // ohne Einsprung in der cldapi.dll
            Native.SyncRootCall noEntry = (string path, int infoClass, byte[] buffer, uint length, out uint returned) =>
            {
                throw new EntryPointNotFoundException("CfGetSyncRootInfoByPath");
            };
            Native.SyncRootProbe withoutDll = delegate (string p, out string provider, out string reason)
            {
                return Native.SyncRootProvider(noDll, p, out provider, out reason);
            };
            Native.SyncRootProbe withoutEntry = delegate (string p, out string provider, out string reason)
            {
                return Native.SyncRootProvider(noEntry, p, out provider, out reason);
            };
            // Without the DLL or its entry point the library rows expect result -1, which Decide
            // turns into Failed. A store under %OneDriveCommercial% must still be reported by the
            // variable alone.
            rows.Add(new object[] { "ohne cldapi.dll (gestellt)", odLibStore, o.commercial, withoutDll, "", "", null, true });
            rows.Add(new object[] { "ohne Einsprung CfGetSyncRootInfoByPath (gestellt)", odLibStore, o.commercial, withoutEntry, "", "", null, true });
            rows.Add(new object[] { "ohne cldapi.dll, aber unter %OneDriveCommercial%", desktop + @"\Device-TorraVo", o.commercial, withoutDll, "variable", "OneDriveCommercial", null, false });
            foreach (var row in rows)
            {
                string wantKind = (string)row[4];
                string wantVar = (string)row[5];
                string wantAsked = (string)row[6];
                bool wantFailed = (bool)row[7];
                asked.Clear();
                // probeAsked is new for every row, so the count compared in askedRight covers only
                // this row's Decide call.
                var probeAsked = new List<string>();
                var rowProbe = (Native.SyncRootProbe)row[3];
                // A null probe stays null and is not wrapped, so Decide receives no probe at all.
                // Otherwise every asked path is recorded before the call is forwarded.
                Native.SyncRootProbe probe = rowProbe == null ? (Native.SyncRootProbe)null : delegate (string p, out string provider, out string reason)
                {
                    probeAsked.Add(p);
                    return rowProbe(p, out provider, out reason);
                };
                var d = OneDriveCheck.Decide((string)row[1], o.names, (string[])row[2], probe);
                // Reduces the two name fields to one value: Variable for "variable", Provider for
                // "synchronisiert", "" otherwise. A single comparison with wantVar then covers all
                // kinds.
                string have = d.Kind == "variable" ? d.Variable : d.Kind == "synchronisiert" ? d.Provider : "";
                // Trailing backslashes are trimmed and case is ignored, so a probe asked with
                // odLib + "\" still matches an expected odLib. A second call fails the row even
                // with the right path.
                bool askedRight = wantAsked == null ? true
                    : wantAsked.Length == 0 ? probeAsked.Count == 0
                    : probeAsked.Count == 1 && string.Equals(probeAsked[0].TrimEnd('\\'), wantAsked.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                // A row passes only when kind, name, Failed and the asking rule all hold. On a
                // mismatch the report line shows the expected result and the number of probe
                // calls, and the label is collected.
                bool ok = d.Kind == wantKind && have == wantVar && d.Failed == wantFailed && askedRight;
                Line(sb, "  " + (string)row[0] + ": " + (d.Synced ? d.Kind == "variable" ? "in OneDrive (%" + d.Variable + "%)" : "synchronisiert („" + d.Provider + "“)" : "kein Hinweis")
                    + (ok ? "" : " (FALSCH, erwartet " + (wantKind.Length == 0 ? "kein Hinweis" : wantKind + " " + wantVar) + (wantFailed ? ", gescheitert" : "") + (askedRight ? "" : ", gefragt " + probeAsked.Count.ToString(Inv) + "×") + ")")
                    + " · " + d.Detail);
                if (!ok) problems.Add((string)row[0]);
            }
            Line(sb, "  Kurznamen (8.3) im Prüfordner: " + (!have8dot3 ? "keine – die Zeilen „Wurzel lang, Ablage kurz“ und „Wurzel kurz, Ablage lang“ prüfen dasselbe wie die langen Formen" : "vorhanden („" + Path.GetFileName(odFolder) + "“ kurz „" + Path.GetFileName(odShort) + "“)"));

            // die Ablagen der gestellten Fälle dürfen nicht angelegt worden sein
            bool nothingMade = !Directory.Exists(@"C:\Users\m.mustermann") && !Directory.Exists(Path.Combine(odDesk, "Device-TorraVo")) && !Directory.Exists(odLibStore);
            // Decide must only read: after all rows, neither the sample profile folder, the
            // Desktop store in the probe folder nor the library store may exist.
            Line(sb, "  Nichts angelegt (Ablagen der gestellten Fälle gibt es nicht): " + (nothingMade ? "ja" : "NEIN"));
            if (!nothingMade) problems.Add("nichts anlegen");
            // der Aufruf der Cloud-Files-API selbst, mit gestellten Antworten
            var steps = new List<string>();
            // Calls SyncRootProvider directly with stubs. Result -1 means undeterminable with a
            // reason, 0 means no sync root, and 1 means a provider name was read.
            string fprov, fwhy;
            int noDllCode = Native.SyncRootProvider(noDll, odLib, out fprov, out fwhy);
            steps.Add("ohne DLL " + noDllCode.ToString(Inv) + " (" + fwhy + ")");
            // The reason texts are compared exactly, so changing their wording fails this check.
            bool noDllOk = noDllCode == -1 && fwhy == "cldapi.dll fehlt";
            int lacks = Native.SyncRootProvider(noEntry, odLib, out fprov, out fwhy);
            steps.Add("ohne Einsprung " + lacks.ToString(Inv) + " (" + fwhy + ")");
            bool entryGone = lacks == -1 && fwhy == "CfGetSyncRootInfoByPath fehlt";
            Native.SyncRootCall none = (string path, int infoClass, byte[] buffer, uint length, out uint returned) =>
            {
                returned = 0;
                // The test expects SyncRootProvider to map this result code to 0 with an empty
                // provider, not to an error.
                return unchecked((int)0x80070186);
            };
            int ignored = Native.SyncRootProvider(none, odLib, out fprov, out fwhy);
            steps.Add("kein Synchronisierungsstamm " + ignored.ToString(Inv));
            bool unsyncd = ignored == 0 && fprov.Length == 0;
            int askedClass = -1; uint askedLength = 0;
            // The stub records the class and buffer size it was asked for. It zeroes a 4-byte
            // field and writes the name at offset 4 as UTF-16 with a terminating null char, then
            // reports the whole buffer as returned. rightCall needs result 1, the same name read
            // back, class 2 and 1024 + 4 = 1028 bytes.
            Native.SyncRootCall answers = (string path, int infoClass, byte[] buffer, uint length, out uint returned) =>
            {
                askedClass = infoClass;
                askedLength = length;
                const string providerName = "OneDrive - Business";
                Array.Clear(buffer, 0, 4);
                Encoding.Unicode.GetBytes(providerName + "\0", 0, providerName.Length + 1, buffer, 4);
                returned = length;
                return 0;
            };
            int found = Native.SyncRootProvider(answers, odLib, out fprov, out fwhy);
            steps.Add("Anbieter „" + fprov + "“ (Klasse " + askedClass.ToString(Inv) + ", " + askedLength.ToString(Inv) + " Bytes)");
            bool rightCall = found == 1 && fprov == "OneDrive - Business" && askedClass == 2 && askedLength == 1024 + 4;
            // Any other failure code gives -1 with the reason "HRESULT " followed by the code in
            // hexadecimal, here "HRESULT 0x80070005".
            Native.SyncRootCall denied = (string path, int infoClass, byte[] buffer, uint length, out uint returned) =>
            {
                returned = 0;
                return unchecked((int)0x80070005);
            };
            int broke = Native.SyncRootProvider(denied, odLib, out fprov, out fwhy);
            steps.Add("anderer Fehler " + broke.ToString(Inv) + " (" + fwhy + ")");
            bool deniedOk = broke == -1 && fwhy == "HRESULT 0x80070005";
            // ein Anbieter, der seinen Namen mit „OneDrive“ beginnt, zählt als OneDrive
            bool names = OneDriveCheck.IsOneDrive("OneDrive - Business") && OneDriveCheck.IsOneDrive("OneDrive - Personal")
                && OneDriveCheck.IsOneDrive(" onedrive") && OneDriveCheck.IsOneDrive("OneDrive for Business")
                && !OneDriveCheck.IsOneDrive("Dropbox") && !OneDriveCheck.IsOneDrive("OneDriveSync")
                && !OneDriveCheck.IsOneDrive("OneDrive2Go") && !OneDriveCheck.IsOneDrive("iCloud Drive")
                && !OneDriveCheck.IsOneDrive("") && !OneDriveCheck.IsOneDrive(null);
            // names requires IsOneDrive to accept "OneDrive" in any case, after leading spaces,
            // when followed by a space or the end. It must reject names where further letters or
            // digits follow directly, other providers, empty text and null.
            bool callRight = noDllOk && entryGone && unsyncd && rightCall && deniedOk && names;
            Line(sb, "  Aufruf der Cloud-Files-API (Native.SyncRootProvider, gestellt): " + string.Join(" · ", steps.ToArray())
                + " · Anbieter von OneDrive erkannt, andere nicht: " + (names ? "ja" : "NEIN") + (callRight ? "" : " (FALSCH)"));
            if (!callRight) problems.Add("Aufruf der Cloud-Files-API");
            if (problems.Count > 0) failures.Add("OneDrive-Hinweis (OneDriveCheck.Decide): " + string.Join(", ", problems.ToArray()));

            // Reihenfolge (E16): MainWindow.OneDriveOf mit Beispieldaten, mit -Ablage und mit der
            // Übergabe an den Neustart als Administrator
            var calls = 0;
            // counting counts every check so the sample-mode cases can prove the check never runs.
            // ownCheck decides the same way without counting, and both use the commercial values
            // and no probe.
            Func<string, OneDriveCheck> counting = path =>
            {
                calls++;
                return OneDriveCheck.Decide(path, o.names, o.commercial, null);
            };
            Func<string, OneDriveCheck> ownCheck = path => OneDriveCheck.Decide(path, o.names, o.commercial, null);
            var runBefore = new List<string>();
            calls = 0;
            var order = MainWindow.OneDriveOf(Options.Parse(new[] { "-Beispiel" }), counting);
            var keeping = MainWindow.OneDriveOf(Options.Parse(new[] { "-Beispiel", "-Ablage", desktop, "-AblageOneDrive", "variable" }), counting);
            // Sample mode (-Beispiel) must give no hint and not ask, even with -Ablage and a
            // handed "variable", and must make zero calls.
            if (order.Synced || order.Asked || keeping.Synced || calls != 0) runBefore.Add("Beispieldaten");
            string handedStore = "";
            Func<string, OneDriveCheck> asIs = path => { handedStore = path; return OneDriveCheck.Decide(path, o.names, o.commercial, null); };
            var storeGiven = MainWindow.OneDriveOf(Options.Parse(new[] { "-Ablage", desktop }), asIs);
            var afterRestart = MainWindow.OneDriveOf(Options.Parse(new[] { "-Ablage", @"C:\Users\m.mustermann" }), counting);
            // The check must receive the given folder plus \Device-TorraVo and report it, while a
            // store in the sample profile folder gives no hint.
            if (!storeGiven.Synced || !string.Equals(handedStore, desktop + @"\Device-TorraVo", StringComparison.OrdinalIgnoreCase) || afterRestart.Synced) runBefore.Add("-Ablage");
            string line = Options.Restart("hell", "geraet", "", "", desktop, "variable");
            // Restart writes -Ablage and -AblageOneDrive only for a non-empty store, drops an
            // unknown kind, and treats an omitted kind like an unknown one. The empty third and
            // fourth arguments add nothing. Example: ("hell", "geraet", "", "", desktop,
            // "variable") gives -Farbschema "hell" -Ansicht "geraet" -Ablage "<desktop>"
            // -AblageOneDrive "variable".
            bool restart = line == "-Farbschema \"hell\" -Ansicht \"geraet\" -Ablage \"" + desktop + "\" -AblageOneDrive \"variable\""
                && Options.Restart("hell", "geraet", "", "", "", "variable") == "-Farbschema \"hell\" -Ansicht \"geraet\""
                && Options.Restart("hell", "geraet", "", "", desktop, "quatsch") == "-Farbschema \"hell\" -Ansicht \"geraet\" -Ablage \"" + desktop + "\""
                && Options.Restart("hell", "geraet", "", "", desktop) == "-Farbschema \"hell\" -Ansicht \"geraet\" -Ablage \"" + desktop + "\"";
            // Parse lower-cases a known kind ("Synchronisiert" becomes "synchronisiert") and
            // empties an unknown one.
            bool handedRead = Options.Parse(new[] { "-Ablage", @"C:\Users\m.mustermann", "-AblageOneDrive", "Synchronisiert" }).StoreOneDrive == "synchronisiert"
                && Options.Parse(new[] { "-Ablage", @"C:\Users\m.mustermann", "-AblageOneDrive", "quatsch" }).StoreOneDrive.Length == 0;
            var handedVariable = MainWindow.OneDriveOf(Options.Parse(new[] { "-Ablage", @"C:\Users\m.mustermann\Werkzeuge", "-AblageOneDrive", "variable" }), ownCheck);
            var handedSynced = MainWindow.OneDriveOf(Options.Parse(new[] { "-Ablage", @"C:\Users\m.mustermann\Werkzeuge", "-AblageOneDrive", "synchronisiert" }), ownCheck);
            // eigene Prüfung zuerst: sie findet die Ablage selbst, die Übergabe zählt dann nicht
            var ownFirst = MainWindow.OneDriveOf(Options.Parse(new[] { "-Ablage", desktop, "-AblageOneDrive", "synchronisiert" }), counting);
            // The handed value counts only where the own check finds nothing, as for the
            // profile\Werkzeuge store above. If the own check finds the store it wins and Handed
            // stays false, and without -Ablage nothing is reported.
            var withoutStore = MainWindow.OneDriveOf(Options.Parse(new[] { "-AblageOneDrive", "variable" }), ownCheck);
            // die eigene Prüfung fragt nur über Cloud-Files
            Func<string, OneDriveCheck> cloudOnly = path => OneDriveCheck.Decide(path, o.names, new string[3], PosedProbe(1, "OneDrive - Business", new List<string>()));
            // Here the own check finds the store only through Cloud-Files. A handed "variable"
            // still wins (Handed true), while a handed "synchronisiert" or no value leaves the own
            // synchronised find in place.
            var cloudVariable = MainWindow.OneDriveOf(Options.Parse(new[] { "-Ablage", desktop, "-AblageOneDrive", "variable" }), cloudOnly);
            var cloudSynced = MainWindow.OneDriveOf(Options.Parse(new[] { "-Ablage", desktop, "-AblageOneDrive", "synchronisiert" }), cloudOnly);
            var cloudNothing = MainWindow.OneDriveOf(Options.Parse(new[] { "-Ablage", desktop }), cloudOnly);
            bool cloudRight = cloudVariable.Handed && cloudVariable.Kind == "variable"
                && !cloudSynced.Handed && cloudSynced.Kind == "synchronisiert" && cloudSynced.Provider == "OneDrive - Business"
                && !cloudNothing.Handed && cloudNothing.Kind == "synchronisiert";
            bool handOver = restart && handedRead
                && handedVariable.Synced && handedVariable.Handed && handedVariable.Kind == "variable"
                && handedSynced.Kind == "synchronisiert" && handedSynced.Handed
                && ownFirst.Synced && !ownFirst.Handed && ownFirst.Kind == "variable"
                && !withoutStore.Synced && cloudRight;
            if (!handOver) runBefore.Add("Übergabe beim Neustart");
            // -OneDrive gilt nur im Prüfmodus mit Beispieldaten
            Options sampleDriver = Options.Parse(new[] { "-Bild", "x.png", "-Beispiel", "-OneDrive", "-Ansicht", "treiber" });
            // A bare -OneDrive means "variable" and must not consume a following option such as
            // -Ansicht. It applies with -Bild and sets the base folder to the sample Desktop or
            // library folder. With -Beispiel alone the base is E:\ with no hint. None of these may
            // call the check.
            Options sampleSynced = Options.Parse(new[] { "-Bild", "x.png", "-Beispiel", "-OneDrive", "synchronisiert" });
            Options imageVariable = Options.Parse(new[] { "-Bild", "x.png", "-OneDrive", "variable" });
            Options sampleOnly = Options.Parse(new[] { "-Beispiel", "-OneDrive" });
            // With -Rueckfall the base folder falls back to the sample profile folder, and the
            // rule's sentence replaces any OneDrive sentence.
            Options sampleFallback = Options.Parse(new[] { "-Bild", "x.png", "-Beispiel", "-Rueckfall", "rechte", "-OneDrive" });
            calls = 0;
            var sampleCheck = MainWindow.OneDriveOf(sampleDriver, counting);
            var syncedCheck = MainWindow.OneDriveOf(sampleSynced, counting);
            var variableCheck = MainWindow.OneDriveOf(imageVariable, counting);
            var driveCheck = MainWindow.OneDriveOf(sampleOnly, counting);
            bool optionRight = sampleDriver.View == "treiber" && sampleDriver.OneDrive == "variable"
                && MainWindow.BaseFolderOf(sampleDriver) == @"C:\Users\m.mustermann\OneDrive - Muster GmbH\Desktop" && MainWindow.StoreRuleOf(sampleDriver) == ""
                && sampleCheck.Kind == "variable" && !sampleCheck.Asked
                && syncedCheck.Kind == "synchronisiert" && MainWindow.BaseFolderOf(sampleSynced) == @"C:\Users\m.mustermann\Muster GmbH\Rollout - Dokumente\Werkzeuge"
                && variableCheck.Kind == "variable" && MainWindow.BaseFolderOf(imageVariable) == @"C:\Users\m.mustermann\OneDrive - Muster GmbH\Desktop"
                && MainWindow.BaseFolderOf(sampleOnly) == @"E:\" && !driveCheck.Synced && calls == 0
                && MainWindow.BaseFolderOf(sampleFallback) == @"C:\Users\m.mustermann"
                && MainWindow.StoreNoteOf(MainWindow.StoreRuleOf(sampleFallback), MainWindow.OneDriveOf(sampleFallback, counting)) == MainWindow.StoreNoteFor("rechte");
            if (!optionRight) runBefore.Add("-OneDrive");
            // Vorrang des Rückfalls in Satz und Tipp
            OneDriveCheck fallbackCheck = OneDriveCheck.Decide(@"C:\Users\m.mustermann\Device-TorraVo", o.names, o.commercial, null);
            // A non-empty store rule decides both sentence and tip regardless of the check. An
            // empty rule passes the check's Note and TipFor through, and both a store without a
            // hint and a null check give "".
            bool labels = MainWindow.StoreNoteOf("schreibgeschuetzt", sampleCheck) == MainWindow.StoreNoteFor("schreibgeschuetzt")
                && MainWindow.StoreTipOf("schreibgeschuetzt", sampleCheck, desktop + @"\Device-TorraVo", "ziel") == MainWindow.StoreTipFor("schreibgeschuetzt", desktop + @"\Device-TorraVo")
                && MainWindow.StoreTipOf("schreibgeschuetzt", sampleCheck, desktop + @"\Device-TorraVo", "sammeldatei") == MainWindow.StoreTipFor("schreibgeschuetzt", desktop + @"\Device-TorraVo")
                && MainWindow.StoreNoteOf("neustart", sampleCheck) == MainWindow.StoreNoteFor("neustart")
                && MainWindow.StoreNoteOf("", sampleCheck) == sampleCheck.Note
                && MainWindow.StoreTipOf("", sampleCheck, desktop + @"\Device-TorraVo", "ziel") == sampleCheck.TipFor(desktop + @"\Device-TorraVo", "ziel")
                && MainWindow.StoreTipOf("", sampleCheck, desktop + @"\Device-TorraVo", "sammeldatei") == sampleCheck.TipFor(desktop + @"\Device-TorraVo", "sammeldatei")
                && MainWindow.StoreNoteOf("", fallbackCheck) == ""
                && MainWindow.StoreTipOf("", fallbackCheck, desktop + @"\Device-TorraVo", "ziel") == ""
                && MainWindow.StoreNoteOf("", null) == "";
            if (!labels) runBefore.Add("Vorrang des Rückfalls");
            Line(sb, "  Reihenfolge: Beispieldaten nicht gefragt " + (runBefore.Contains("Beispieldaten") ? "NEIN" : "ja")
                + " · -Ablage zählt " + (runBefore.Contains("-Ablage") ? "NEIN" : "ja") + " · -OneDrive nur im Prüfmodus " + (runBefore.Contains("-OneDrive") ? "NEIN" : "ja")
                + " · Vorrang des Rückfalls (Satz und Tipp) " + (labels ? "ja" : "NEIN"));
            Line(sb, "  Neustart als Administrator: " + line + (restart ? "" : " (FALSCH)")
                + " · gelesen " + (handedRead ? "ja" : "NEIN") + " · übernommen, wo die eigene Prüfung nichts findet " + (handedVariable.Handed && handedSynced.Handed ? "ja" : "NEIN")
                + ", eigene Prüfung zuerst " + (ownFirst.Synced && !ownFirst.Handed ? "ja" : "NEIN") + ", ohne -Ablage nicht " + (!withoutStore.Synced ? "ja" : "NEIN")
                + " · eigene Prüfung nur über Cloud-Files, übergeben „variable“: Übergabe gilt " + (cloudVariable.Handed && cloudVariable.Kind == "variable" ? "ja" : "NEIN")
                + ", übergeben „synchronisiert“ oder nichts: eigener Fund " + (!cloudSynced.Handed && !cloudNothing.Handed && cloudSynced.Synced && cloudNothing.Synced ? "ja" : "NEIN"));
            if (runBefore.Count > 0) failures.Add("OneDrive-Hinweis: Reihenfolge (MainWindow.OneDriveOf, StoreNoteOf, Options.Restart): " + string.Join(", ", runBefore.ToArray()));

            var wanted = new List<string>();
            // These five results must carry the hint sentence and two tips. Their order matches
            // fromName, and the per-index checks below rely on it.
            OneDriveCheck[] decided = { sampleCheck, syncedCheck, handedVariable, handedSynced, cloudVariable };
            string[] fromName = { "unter %OneDriveCommercial%", "Bibliothek", "nach dem Neustart (Variable)", "nach dem Neustart (synchronisiert)", "nach dem Neustart (Variable, selbst nur Cloud-Files)" };
            string[] tipStore = { "ziel", "sammeldatei" };
            string[] tipRow = { "hinter „Ziel“", "unter „Sammeldatei“" };
            for (int n = 0; n < decided.Length; n++)
            {
                string store = decided[n].Store;
                // The sentence is compared exactly and differs only by kind.
                bool framed = decided[n].Note == (decided[n].Kind == "variable" ? "Ablage liegt in OneDrive und wird hochgeladen" : "Ablage liegt in einem Ordner, den OneDrive synchronisiert, und wird hochgeladen");
                Line(sb, "  Satz " + fromName[n] + ": " + decided[n].Note + (framed ? "" : " (FALSCH)"));
                if (!framed) wanted.Add(fromName[n] + " (Satz)");
                for (int t = 0; t < tipStore.Length; t++)
                {
                    // Every tip must contain the store path ending in \Device-TorraVo, the way out
                    // through „Durchsuchen…“, the phrase about the stick, the list of uploaded
                    // items and the statement that nothing is remembered.
                    string tip = decided[n].TipFor(store, tipStore[t]);
                    // der Tipp nennt den Ordner, den Ausweg über „Durchsuchen…“ und was hochgeladen wird
                    bool framedTip = store.EndsWith(@"\Device-TorraVo", StringComparison.Ordinal) && tip.IndexOf(store, StringComparison.Ordinal) >= 0
                        && tip.IndexOf("„Durchsuchen…“", StringComparison.Ordinal) >= 0 && tip.IndexOf("etwa auf dem Stick", StringComparison.Ordinal) >= 0
                        && tip.IndexOf("Treibersicherung, Computer-Steckbrief (mit Seriennummer, gegebenenfalls Hardware-Hash) und Sammeldatei", StringComparison.Ordinal) >= 0 && !(tip.IndexOf("gemerkt wird nichts", StringComparison.Ordinal) < 0);
                    // The "ziel" tip points next to „Ordner“ and must not mention saving for
                    // Intune. The "sammeldatei" tip must name the save dialog reached through „Für
                    // Intune speichern…“ and must not point next to „Ordner“.
                    if (t == 0)
                    {
                        if (tip.IndexOf("neben „Ordner“", StringComparison.Ordinal) < 0 || tip.IndexOf("Für Intune speichern", StringComparison.Ordinal) >= 0) framedTip = false;
                    }
                    if (t == 1)
                    {
                        if (tip.IndexOf("„Für Intune speichern…“ über „Durchsuchen…“", StringComparison.Ordinal) < 0 || tip.IndexOf("Speicherdialog", StringComparison.Ordinal) < 0 || tip.IndexOf("neben „Ordner“", StringComparison.Ordinal) >= 0) framedTip = false;
                    }
                    // Index 0 must name the variable and index 1 the provider. Indexes 2 to 4, the
                    // handed results, must mention the restart as administrator. Index 4 was
                    // handed "variable" and must not talk about syncing or libraries.
                    if (n == 0 && tip.IndexOf("%OneDriveCommercial%", StringComparison.Ordinal) < 0) framedTip = false;
                    if (n == 1 && tip.IndexOf("(Anbieter „OneDrive - Business“) – im eigenen OneDrive oder in einer Bibliothek", StringComparison.Ordinal) < 0) framedTip = false;
                    if (n >= 2 && tip.IndexOf("vor dem Neustart als Administrator", StringComparison.Ordinal) < 0) framedTip = false;
                    if (n == 4 && (tip.IndexOf("synchronisiert", StringComparison.Ordinal) >= 0 || tip.IndexOf("Bibliothek", StringComparison.Ordinal) >= 0)) framedTip = false;
                    // The store path is replaced by "<Ablage>" before measuring, so a long path
                    // cannot fail the check. The longest line split at '\n' must stay at or below
                    // 110 chars.
                    int wide = 0;
                    foreach (string tipLine in tip.Replace(store, "<Ablage>").Split('\n')) wide = Math.Max(wide, tipLine.Length);
                    // die längste Zeile ohne den Pfad darf 110 Zeichen nicht überschreiten
                    if (wide > 110) framedTip = false;
                    Line(sb, "    Tipp " + tipRow[t] + " (längste Zeile " + wide.ToString(Inv) + " Zeichen ohne den Pfad): " + tip.Replace("\n", " / ") + (framedTip ? "" : " (FALSCH)"));
                    if (!framedTip) wanted.Add(fromName[n] + " (Tipp " + tipRow[t] + ")");
                }
            }
            // A store with no hint must produce neither a sentence nor a tip for either target.
            if (fallbackCheck.Note.Length > 0 || fallbackCheck.TipFor(@"C:\Users\m.mustermann\OneDrive - Muster GmbH\Desktop\Device-TorraVo", "ziel").Length > 0 || fallbackCheck.TipFor(@"C:\Users\m.mustermann\OneDrive - Muster GmbH\Desktop\Device-TorraVo", "sammeldatei").Length > 0) wanted.Add("ohne Hinweis kein Satz");
            if (wanted.Count > 0) failures.Add("OneDrive-Hinweis: Satz und Tipp (OneDriveCheck.Note, TipFor): " + string.Join(", ", wanted.ToArray()));

            // die Ablage der echten EXE: einmal je Ablage entschieden
            string profile = MainWindow.ProfileFolder;
            var asGiven = Options.Parse(new string[0]);
            // Two calls with the same options must return the same instance, so the decision is
            // made once per store. It must also take at most 1000 ms.
            OneDriveCheck onStart = MainWindow.OneDriveOf(asGiven);
            OneDriveCheck buttonNeighbor = MainWindow.OneDriveOf(asGiven);
            string forStore = VariableAbove(MainWindow.StoreIn(MainWindow.BaseFolderOf(asGiven)));
            // With no variable text above the store there must be no hint, even from Cloud-Files.
            // Otherwise the hint must name exactly that variable.
            bool exeRight = (forStore.Length == 0 ? !onStart.Synced : onStart.Kind == "variable" && onStart.Variable == forStore)
                && ReferenceEquals(onStart, buttonNeighbor) && onStart.Milliseconds <= 1000;
            Line(sb, "  Ablage der echten EXE (" + Masked(onStart.Store, profile) + "): " + (onStart.Synced ? "Hinweis: " + onStart.Note : "kein Hinweis")
                + (exeRight ? "" : " (FALSCH, erwartet " + (forStore.Length == 0 ? "kein Hinweis" : "%" + forStore + "%") + ")")
                + " · einmal je Ablage: " + (ReferenceEquals(onStart, buttonNeighbor) ? "ja" : "NEIN") + " · " + onStart.Milliseconds.ToString(Inv) + " ms · " + onStart.Detail);
            if (!exeRight) failures.Add("OneDrive-Hinweis an der Ablage der echten EXE (MainWindow.OneDriveOf)");
            // <Dokumente>: liegt der Ordner nach den Umgebungsvariablen in OneDrive, muss die Prüfung es melden
            string documents = MainWindow.DocumentsFolder;
            // Runs only when Windows gives a full path for Documents. If a variable's text lies
            // above it, the real check must name that variable; the 5000 argument is passed to
            // DecideInTime as given.
            if (Options.FullPath(documents))
            {
                string upper = VariableAbove(documents);
                OneDriveCheck whenDocuments = OneDriveCheck.DecideInTime(MainWindow.StoreIn(documents), 5000);
                bool documentsRight = upper.Length == 0 || whenDocuments.Kind == "variable" && whenDocuments.Variable == upper;
                Line(sb, "  <Dokumente>\\Device-TorraVo: " + (whenDocuments.Synced ? whenDocuments.Kind == "variable" ? "in OneDrive (%" + whenDocuments.Variable + "%)" : "synchronisiert („" + whenDocuments.Provider + "“)" : "kein Hinweis")
                    + " · nach dem Text der Variablen erwartet: " + (upper.Length > 0 ? "unter %" + upper + "%" : "nicht in OneDrive") + (documentsRight ? "" : " (FALSCH)")
                    + " · " + whenDocuments.Milliseconds.ToString(Inv) + " ms · " + whenDocuments.Detail);
                if (!documentsRight) failures.Add("OneDrive-Hinweis: Dokumente liegt nach den Umgebungsvariablen in OneDrive, die Prüfung sagt es nicht");
                // dieselbe Prüfung nur über Cloud-Files, ohne Variablen
                OneDriveCheck byCloudFiles = OneDriveCheck.Decide(MainWindow.StoreIn(documents), new string[] { }, new string[] { }, Native.SyncRootProvider);
                // The Cloud-Files-only result is reported, and a mismatch with the variables is
                // only noted, never added to failures.
                bool knownLate = upper.Length > 0 && !byCloudFiles.Synced;
                Line(sb, "  <Dokumente> nur über Cloud-Files (ohne Variablen): " + (byCloudFiles.Synced ? "synchronisiert („" + byCloudFiles.Provider + "“)" : "kein Hinweis")
                    + " · " + byCloudFiles.Milliseconds.ToString(Inv) + " ms · " + byCloudFiles.Detail + (knownLate ? " · HINWEIS: nach den Variablen in OneDrive, nach Cloud-Files nicht (Dateien bei Bedarf aus? DLL fehlt?)" : ""));
            }
            else Line(sb, "  <Dokumente>: Windows nennt keinen Ordner – nicht geprüft");
            // Ordner der EXE und Benutzerprofil dürfen nicht als OneDrive erkannt werden
            {
                // The EXE folder and the profile are asked through the real Cloud-Files call
                // unless they are not full paths or sit on a remote root. A OneDrive provider
                // there fails the check only when no variable lies above the folder.
                var pinProbe = new List<string>();
                bool pinRight = true;
                var pinCases = new[] {
                    new[] { "Ordner der EXE", MainWindow.ExeFolder },
                    new[] { "<Benutzerprofil>", profile } };
                foreach (var pin in pinCases)
                {
                    if (!Options.FullPath(pin[1]) || Native.RemoteRoot(Native.RootOf(pin[1]))) { pinProbe.Add(pin[0] + ": nicht gefragt"); continue; }
                    string prov, pinWhy;
                    int syncRoot = Native.SyncRootProvider(pin[1], out prov, out pinWhy);
                    bool leads = VariableAbove(pin[1]).Length > 0;
                    pinProbe.Add(pin[0] + ": " + (syncRoot == 1 ? "„" + prov + "“" : syncRoot == 0 ? "kein Synchronisierungsstamm" : "nicht feststellbar (" + pinWhy + ")"));
                    if (!leads && syncRoot == 1 && OneDriveCheck.IsOneDrive(prov)) pinRight = false;
                }
                // A store directly in the real profile, decided with the current variable values
                // and the real probe, must give no hint.
                OneDriveCheck fromProfile = OneDriveCheck.Decide(MainWindow.StoreIn(profile), o.names, OneDriveCheck.CurrentValues(), Native.SyncRootProvider);
                if (fromProfile.Synced) pinRight = false;
                Line(sb, "  Cloud-Files echt: " + string.Join(" · ", pinProbe.ToArray()) + " · Ablage im echten Benutzerprofil: " + (fromProfile.Synced ? "Hinweis (FALSCH)" : "kein Hinweis")
                    + " · " + fromProfile.Detail);
                if (!pinRight) failures.Add("OneDrive-Hinweis: Ordner der EXE oder Benutzerprofil als OneDrive erkannt");
            }
        }
    }
}
