/*
 * Writes the device profile as JSON and as text into the given folder, reads both back and checks
 * them: the schema, which fields sit in the hardware and software parts, each row of the device
 * list, the text layout and the shorter "Alles kopieren" version. Each finding becomes a line in
 * sb, and each broken rule adds a message to failures. ProfileChecks then calls MediaChecks and
 * IdentityChecks, checks the built-in sample data and writes sample files, and finally calls
 * SampleMediaChecks, SampleIdentityChecks and IdentityRuleChecks. The remaining helpers read
 * values from the registry Enum key, classify removable media and smart cards by instance ID and
 * class, take a serial number from an instance ID, and count keys in a dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace DeviceTorravo
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Needs an existing, writable folder, because it overwrites steckbrief.json,
        /// steckbrief.txt and three beispiel files there. Results are appended to sb and to
        /// failures and never thrown, so one failed check does not stop the later ones.
        /// </summary>
        private static void ProfileChecks(DeviceFacts facts, string folder, StringBuilder sb, List<string> failures)
        {
            // The full text comes from ToText(true, true). ToText(false, false) gives the "Alles
            // kopieren" version, which the checks below expect to have no hardware hash and no
            // device list.
            string json = facts.ToJson();
            string text = facts.ToText(true, true);
            string profileText = facts.ToText(false, false);

            // The JSON is written without a byte order mark and the text with one.
            File.WriteAllText(Path.Combine(folder, "steckbrief.json"), json, new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "steckbrief.txt"), text, new UTF8Encoding(true));

            // The check parses the file read back from disk rather than the in-memory string, so
            // it tests exactly what a user would open.
            Dictionary<string, object> jsonRead = Json.Parse(File.ReadAllText(Path.Combine(folder, "steckbrief.json"), Encoding.UTF8));
            Dictionary<string, object> reHw = Obj(jsonRead, "hardware");
            Dictionary<string, object> reSw = Obj(jsonRead, "software");

            // Two conditions must hold: the file must carry the current constant, and the constant
            // itself must end in "/2". Changing DeviceFacts.Schema alone therefore makes this
            // check fail.
            bool schemaOk = Json.Str(jsonRead, "schema") == DeviceFacts.Schema
                && DeviceFacts.Schema.EndsWith("/2", StringComparison.Ordinal);
            bool foldsOk = reHw != null && reSw != null;

            /* Die Angaben zur Erfassung stehen oben im Steckbrief, die übrigen Felder
             * nur in den Teilen hardware und software. */
            bool captureOk = Json.Str(jsonRead, "toolVersion").Length > 0
                && Json.Str(jsonRead, "capturedAtUtc").EndsWith("Z", StringComparison.Ordinal)
                && Json.Str(jsonRead, "capturedAtLocal").Length == 25
                && jsonRead.ContainsKey("adminRights") && jsonRead.ContainsKey("captureMissing");
            // Keys that belong in hardware or software must not also appear at the top level; four
            // of them are sampled as a spot check.
            bool fieldsPlacedOk = foldsOk
                && !jsonRead.ContainsKey("manufacturer") && !jsonRead.ContainsKey("osCaption")
                && !jsonRead.ContainsKey("computerName") && !jsonRead.ContainsKey("autopilotHash4k");

            string[] keep = { "manufacturer", "model", "systemFamily", "systemSku", "modelKey", "chassis", "wmiSerial",
                "uuid", "assetTag", "baseBoard", "biosVersion", "ecVersion", "cpu", "ramGB", "ramModules", "gpus",
                "disks", "macs", "nics", "tpm", "devices", "removableMediaOmitted", "autopilotHash4k" };
            // Each listed key must exist in hardware. The foldsOk guard prevents a lookup on a
            // null part, and in that case fieldsPlacedOk is already false.
            foreach (string field in keep)
            {
                if (foldsOk && !reHw.ContainsKey(field)) { fieldsPlacedOk = false; }
            }
            // The same array variable is reused for the keys that must be present in the software
            // part.
            keep = new[] { "osCaption", "osEdition", "osDisplayVersion", "osVersion", "osBuild", "osLanguage", "osArchitecture", "osInstallDateUtc",
                "lastBootUtc", "computerName", "secureBoot", "encryption", "encryptionInfo", "encryptionVolumes" };
            foreach (string field in keep)
            {
                if (foldsOk && !reSw.ContainsKey(field)) { fieldsPlacedOk = false; }
            }

            // "(FALSCH)" and "NEIN" mark a failed check in the report line, and the matching
            // failure messages follow.
            Line(sb, "  steckbrief.json: " + new FileInfo(Path.Combine(folder, "steckbrief.json")).Length.ToString(Inv) + " Bytes · Schema " + Json.Str(jsonRead, "schema")
                + (schemaOk ? "" : " (FALSCH)")
                + " · Angaben zur Erfassung oben: " + (captureOk ? "ja" : "NEIN")
                + " · Teile hardware und software: " + (foldsOk ? "ja" : "NEIN")
                + " · Felder einsortiert: " + (fieldsPlacedOk ? "ja" : "NEIN"));
            if (!schemaOk) { failures.Add("Computer-Steckbrief: Schema ist nicht device-torravo-steckbrief/2"); }
            if (!captureOk) { failures.Add("Computer-Steckbrief: Angaben zur Erfassung fehlen"); }
            if (!foldsOk || !fieldsPlacedOk) { failures.Add("Computer-Steckbrief: Teile hardware und software fehlen oder ein Feld steht am falschen Ort"); }

            /* Geräteliste in hardware.devices. */
            object[] devicesList = Json.Array(reHw, "devices");
            // Counters for the row checks below. Counters starting with "list" belong to the
            // configuration manager cross-check.
            int present = 0, withSoftware = 0, badFields = 0, badRow = 0, badFlag = 0, badSort = 0, badProblem = 0, badCase = 0, listNoDriver = 0, listWrongInf = 0, listBoundDriver = 0, listDriverInRegistry = 0, listWithDriverEntry = 0, listThirdParty = 0, listOriginalInf = 0;
            // Holds the sort key of the previous row, so each row is compared only with its direct
            // neighbour.
            string previousRow = null;
            // At most six example rows are collected across all row problems, which keeps the
            // report short on badly broken lists.
            List<string> listSamples = new List<string>();
            string[] listFields = { "name", "class", "classGuid", "manufacturer", "instanceId", "hardwareIds", "compatibleIds", "present", "software", "status", "problemCode", "problemText", "driver" };
            foreach (object element in devicesList)
            {
                Dictionary<string, object> d = element as Dictionary<string, object>;
                // An entry that is not a JSON object counts as one bad row and is skipped.
                if (d == null) { badFields++; continue; }
                foreach (string field in listFields)
                {
                    // The break means a device missing several fields still counts only once in
                    // badFields.
                    if (!d.ContainsKey(field)) { badFields++; break; }
                }
                string instance = Json.Str(d, "instanceId"), klass = Json.Str(d, "class"), status = Json.Str(d, "status");
                bool pres = Json.Flag(d, "present");
                long code = Json.Number(d, "problemCode");
                if (pres) { present++; }
                if (Json.Flag(d, "software")) { withSoftware++; }
                if (!AllUpper(Json.Array(d, "hardwareIds")) || !AllUpper(Json.Array(d, "compatibleIds"))) { badCase++; if (listSamples.Count < 6) { listSamples.Add("nicht großgeschrieben: " + instance); } }
                // A present device must be either "ok" with code 0 or "problem" with a positive
                // code. An absent device must be "absent" with code DeviceList.ProblemAbsent. For
                // example, present, "problem" and code 0 fails.
                bool rowOk = pres
                    ? (status == "ok" ? code == 0 : status == "problem" && code > 0)
                    : status == "absent" && code == DeviceList.ProblemAbsent;
                // As a second rule, a positive code must come with a problem text or status
                // "problem", and code 0 must come with neither. A failed row is counted once, even
                // if both rules fail.
                if (!rowOk || (code > 0) != (Json.Str(d, "problemText").Length > 0 || status == "problem")) { badRow++; if (listSamples.Count < 6) { listSamples.Add("Zustand: " + instance + " · " + status + " · " + code.ToString(Inv)); } }
                // The enumerator is the part of the instance ID before the first backslash,
                // upper-cased. For example, "swd\x\y" gives "SWD".
                string root = instance.Split('\\')[0].ToUpperInvariant();
                // The software flag must be true exactly for the enumerators ROOT, SWD, SW and
                // HTREE, and false for all others.
                if (Json.Flag(d, "software") != (root == "ROOT" || root == "SWD" || root == "SW" || root == "HTREE")) { badFlag++; }
                // The key puts devices with a class first (prefix "0") and devices without a class
                // last (prefix "1"), then sorts by class and name, case-insensitively. The \x1
                // separator keeps class "NET" with name "A" ("0NET\x1A") ahead of class "NETX"
                // ("0NETX…"), because \x1 is lower than any letter.
                string key = (klass.Length == 0 ? "1" : "0") + klass.ToUpperInvariant() + "\x1" + Json.Str(d, "name").ToUpperInvariant();
                if (previousRow != null && string.CompareOrdinal(previousRow, key) > 0) { badSort++; }
                previousRow = key;
                /* Gegenprobe: hat ein vorhandenes Gerät laut Konfigurationsmanager einen
                 * gebundenen Treiber, muss ein driver-Eintrag mit derselben INF stehen. */
                Dictionary<string, object> driver = Obj(d, "driver");
                // Every driver entry is counted. Entries not marked inbox count as third party,
                // and among those it is also counted how many name an originalInf.
                if (driver != null) { listWithDriverEntry++; if (!Json.Flag(driver, "inbox")) { listThirdParty++; if (Json.Str(driver, "originalInf").Length > 0) { listOriginalInf++; } } }
                if (pres)
                {
                    // Only present devices are compared with the configuration manager.
                    // listBoundDriver counts the present devices for which DriverInf returns an
                    // INF.
                    string configManagerInf = Native.DriverInf(instance);
                    // An empty INF from the configuration manager means no bound driver. A driver
                    // entry in that case is counted only as "laut Registrierung" and does not
                    // cause a failure.
                    if (configManagerInf.Length > 0)
                    {
                        listBoundDriver++;
                        // A bound driver with no driver entry, or with an entry whose inf differs
                        // in ordinal comparison, is counted, and either count above zero becomes a
                        // failure further down.
                        if (driver == null) { listNoDriver++; if (listSamples.Count < 6) { listSamples.Add("ohne driver-Eintrag: " + instance + " · " + configManagerInf); } }
                        else if (Json.Str(driver, "inf") != configManagerInf) { listWrongInf++; if (listSamples.Count < 6) { listSamples.Add("andere INF: " + instance + " · " + Json.Str(driver, "inf") + " statt " + configManagerInf); } }
                    }
                    else if (driver != null) { listDriverInRegistry++; }
                }
            }
            // Besides the device rows, this checks that AllUpper returns true for a single
            // upper-case item, so a helper that always returned false would show up here as well.
            bool idsUpperOk = badCase == 0 && AllUpper(new object[] { "X" });
            // The hardware IDs of GPUs and of devices without a driver must also be entirely upper
            // case, or idsUpperOk becomes false.
            foreach (object gpuElement in Json.Array(reHw, "gpus"))
            {
                string gpuId = Json.Str(gpuElement as Dictionary<string, object>, "hardwareId");
                if (gpuId != gpuId.ToUpperInvariant()) { idsUpperOk = false; }
            }
            foreach (object noDriverElement in Json.Array(reHw, "devicesWithoutDriver"))
            {
                string noDriverId = Json.Str(noDriverElement as Dictionary<string, object>, "hardwareId");
                if (noDriverId != noDriverId.ToUpperInvariant()) { idsUpperOk = false; }
            }
            // Normalize must trim and upper-case, and must turn null into "". NormalizeAll must
            // drop empty entries and duplicates that differ only in case, keeping the first one.
            // Here four inputs give two results: "USB\VID_17EF&PID_A387|USB\CLASS_FF".
            bool normalizeOk = PnpIds.Normalize(" pci\\ven_8086&dev_7d55 ") == "PCI\\VEN_8086&DEV_7D55"
                && PnpIds.Normalize(null).Length == 0
                && string.Join("|", PnpIds.NormalizeAll(new[] { "usb\\vid_17ef&pid_a387", "", "USB\\VID_17EF&PID_A387", "USB\\Class_FF" }).ToArray())
                    == "USB\\VID_17EF&PID_A387|USB\\CLASS_FF";
            bool problemTextsOk = true;
            // Each of these problem codes must have a non-empty text from DeviceList.ProblemText.
            foreach (int code in new[] { 10, 22, 28, 31, 43, 45 })
            {
                if (DeviceList.ProblemText(code).Length == 0) { problemTextsOk = false; }
            }
            // DeviceListSeconds is shown in milliseconds, so 0.4 s appears as "400 ms". Devices
            // not attached are the total minus the present ones.
            Line(sb, "  Geräteliste (hardware.devices): " + devicesList.Length.ToString(Inv) + " Geräte, " + present.ToString(Inv) + " vorhanden, " + (devicesList.Length - present).ToString(Inv) + " nicht angeschlossen · Softwaregeräte (ROOT, SWD, SW, HTREE): " + withSoftware.ToString(Inv) + " · gelesen in " + (facts.DeviceListSeconds * 1000).ToString("0", Inv) + " ms (Ziel: unter 1000 ms zusätzlich)");
            Line(sb, "    alle Felder je Gerät: " + (badFields == 0 ? "ja" : "NEIN, " + badFields.ToString(Inv)) + " · Hardware-IDs und kompatible IDs großgeschrieben: " + (idsUpperOk ? "ja" : "NEIN, " + badCase.ToString(Inv) + " Geräte") + " · PnpIds.Normalize: " + (normalizeOk ? "ja" : "FALSCH") + " · sortiert nach Klasse und Name: " + (badSort == 0 ? "ja" : "NEIN, " + badSort.ToString(Inv)) + " · Zustand stimmig: " + (badRow == 0 ? "ja" : "NEIN, " + badRow.ToString(Inv)) + " · Kennzeichen software: " + (badFlag == 0 ? "ja" : "NEIN, " + badFlag.ToString(Inv)) + " · Texte zu den Codes 10, 22, 28, 31, 43, 45: " + (problemTextsOk ? "ja" : "NEIN"));
            Line(sb, "    Gegenprobe Konfigurationsmanager: " + listBoundDriver.ToString(Inv) + " vorhandene Geräte mit gebundenem Treiber · ohne driver-Eintrag " + listNoDriver.ToString(Inv) + " · andere INF " + listWrongInf.ToString(Inv) + " · driver-Eintrag nur laut Registrierung " + listDriverInRegistry.ToString(Inv) + " · Geräte mit driver-Eintrag insgesamt " + listWithDriverEntry.ToString(Inv) + ", davon Drittanbieter " + listThirdParty.ToString(Inv) + " (originalInf bekannt bei " + listOriginalInf.ToString(Inv) + ")");
            foreach (string row in listSamples) { Line(sb, "      " + row); }
            // The list must not be empty, must have as many entries as facts.Devices, and every
            // entry must have every field.
            if (devicesList.Length == 0 || devicesList.Length != facts.Devices.Count || badFields > 0)
            { failures.Add("Computer-Steckbrief: Geräteliste fehlt oder ist unvollständig"); }
            if (!idsUpperOk || !normalizeOk) { failures.Add("Computer-Steckbrief: Hardware-IDs nicht einheitlich großgeschrieben (PnpIds.Normalize)"); }
            if (badSort > 0) { failures.Add("Computer-Steckbrief: Geräteliste nicht nach Klasse und Name sortiert"); }
            if (badRow > 0 || badFlag > 0 || !problemTextsOk) { failures.Add("Computer-Steckbrief: Zustand oder Kennzeichen eines Geräts stimmt nicht"); }
            if (listNoDriver > 0 || listWrongInf > 0) { failures.Add("Computer-Steckbrief: vorhandenes Gerät mit gebundenem Treiber ohne (richtigen) driver-Eintrag"); }
            // A slow device list only produces a warning line and is not added to failures.
            if (facts.DeviceListSeconds >= 1) { Line(sb, "    WARNUNG: die Geräteliste brauchte " + facts.DeviceListSeconds.ToString("0.0", Inv) + " s (Ziel: unter 1 s)"); }

            MediaChecks(facts, folder, sb, failures);
            IdentityChecks(facts, folder, sb, failures);

            string[] textLines = Lines(text);
            string[] copyLines = Lines(profileText);
            /* Der Kopf lautet „Computer-Steckbrief · … · Stand …“ und ist in beiden Fassungen gleich. */
            bool headOk = textLines[0] == facts.TextHead && copyLines[0] == textLines[0]
                && textLines[0].StartsWith("Computer-Steckbrief · ", StringComparison.Ordinal)
                && textLines[0].EndsWith(" · Stand " + facts.CapturedText, StringComparison.Ordinal);
            /* Die zweite Zeile sagt, ob der Hardware-Hash enthalten ist (ohne ihn samt
             * Grund); in der Fassung für „Alles kopieren“ fehlt das Wort Autopilot. */
            bool hashLineOk = textLines.Length > 1 && textLines[1].EndsWith(
                facts.Hash.Length > 0 ? " · mit Autopilot-Hardware-Hash" : " · ohne Autopilot-Hardware-Hash (" + facts.HashReason + ")", StringComparison.Ordinal)
                && copyLines.Length > 1 && copyLines[1].IndexOf("Autopilot", StringComparison.Ordinal) < 0;
            /* HARDWARE vor SOFTWARE, die Geräteliste am Ende des Hardware-Teils und
             * jede Zeile der Ansicht genau einmal. */
            int hardwareAt = Array.IndexOf(textLines, "HARDWARE"), softwareAt = Array.IndexOf(textLines, "SOFTWARE"), listHeadAt = Array.IndexOf(textLines, "Geräteliste");
            // Counts the table rows of the device list, starting at the first line after the "
            // ---" separator and stopping at the first blank line or at SOFTWARE. If "Geräteliste"
            // or SOFTWARE is missing, the loop does not run and listRows stays 0, which does not
            // match a non-empty list.
            int listRows = 0;
            for (int line = listHeadAt + 1; listHeadAt > 0 && line < softwareAt; line++)
            {
                /* Die Tabellenzeilen beginnen nach der Trennzeile „  ---“. */
                if (line > 0 && textLines[line - 1].StartsWith("  ---", StringComparison.Ordinal))
                {
                    for (int row = line; row < softwareAt && textLines[row].Length > 0; row++) { listRows++; }
                    break;
                }
            }
            // HARDWARE must come after the two header lines, then the list heading, then SOFTWARE.
            // The note pointing to hardware.devices must follow the list heading.
            bool listAtEnd = hardwareAt > 1 && listHeadAt > hardwareAt && softwareAt > listHeadAt && Array.IndexOf(textLines, "  stehen nur in der JSON-Datei (hardware.devices).") > listHeadAt;
            List<string> layoutLabels = new List<string>();
            // In each TextLayout entry, only the items from index 2 onward are row labels; the
            // first two items are not collected.
            foreach (string[] names in DeviceFacts.TextLayout)
            {
                for (int section = 2; section < names.Length; section++) { layoutLabels.Add(names[section]); }
            }
            // The number of labels must equal the number of FactRows. Each row label must occur
            // once in the layout and appear in the full text as "\r\n  Label:", so the text is
            // expected to use CRLF line endings with a two-space indent.
            bool rowsOnceOk = layoutLabels.Count == facts.Rows().Count;
            foreach (FactRow row in facts.Rows())
            {
                if (layoutLabels.FindAll(line => line == row.Label).Count != 1 || text.IndexOf("\r\n  " + row.Label + ":", StringComparison.Ordinal) < 0)
                { rowsOnceOk = false; }
            }
            /* „Alles kopieren“: ohne Hardware-Hash und Geräteliste, mit Geräteanzahl
             * und einem Schlusssatz, der auf die gespeicherte Datei verweist. */
            bool minimalOk = Array.IndexOf(copyLines, "HARDWARE") > 0 && Array.IndexOf(copyLines, "SOFTWARE") > 0
                && Array.IndexOf(copyLines, "Geräteliste") < 0 && profileText.IndexOf("Hardware-Hash", StringComparison.Ordinal) < 0
                && profileText.TrimEnd().EndsWith("Sie steht in der gespeicherten Datei – „Computer-Steckbrief speichern…“.", StringComparison.Ordinal)
                && profileText.IndexOf("(" + facts.DevicesText + ")", StringComparison.Ordinal) > 0;
            Line(sb, "  steckbrief.txt: " + new FileInfo(Path.Combine(folder, "steckbrief.txt")).Length.ToString(Inv) + " Bytes · Kopf: " + Private(textLines[0]) + (headOk ? "" : " (FALSCH)"));
            // If the text has only one line, the second line is reported as empty, and hashLineOk
            // is already false in that case.
            Line(sb, "    zweite Zeile: " + (textLines.Length > 1 ? textLines[1] : "") + (hashLineOk ? "" : " (FALSCH)")
                + " · HARDWARE vor SOFTWARE, Geräteliste am Ende des Hardware-Teils: " + (listAtEnd ? "ja" : "NEIN")
                + " · Tabellenzeilen: " + listRows.ToString(Inv) + (listRows == devicesList.Length ? "" : " (FALSCH)")
                + " · jede Zeile der Ansicht genau einmal: " + (rowsOnceOk ? "ja" : "NEIN"));
            Line(sb, "    „Alles kopieren“: " + copyLines.Length.ToString(Inv) + " Zeilen, ohne Hardware-Hash und Geräteliste, Schlusssatz nennt die gespeicherte Datei: " + (minimalOk ? "ja" : "NEIN"));
            if (!headOk) { failures.Add("Kopf von steckbrief.txt (Computer-Steckbrief · Gerät · Seriennummer · Stand)"); }
            if (!hashLineOk) { failures.Add("Zweite Zeile von steckbrief.txt sagt nicht, ob der Hardware-Hash enthalten ist"); }
            // The number of table rows must equal the number of devices in the JSON, so text and
            // JSON must list the same devices.
            if (!listAtEnd || listRows != devicesList.Length || !rowsOnceOk) { failures.Add("steckbrief.txt: Teile HARDWARE und SOFTWARE oder die Geräteliste stimmen nicht"); }
            if (!minimalOk) { failures.Add("„Alles kopieren“: Fassung ohne Hardware-Hash und Geräteliste"); }

            // The sample data come with a hash. ToJson(false) and ToText(false, true) must leave
            // it out, while ToJson() keeps it.
            DeviceFacts samples = DeviceFacts.CreateSample(true);
            Dictionary<string, object> sampleMinimal = Json.Parse(samples.ToJson(false));
            Dictionary<string, object> sampleFull = Json.Parse(samples.ToJson());
            string sampleText = samples.ToText(false, true);
            // The sample text version must not contain the hash string at all, and its second line
            // must give the fixed reason "(in dieser Fassung weggelassen)".
            bool sampleTextMinimal = sampleText.IndexOf(samples.Hash, StringComparison.Ordinal) < 0 && Lines(sampleText)[1].EndsWith(" · ohne Autopilot-Hardware-Hash (in dieser Fassung weggelassen)", StringComparison.Ordinal);
            // The sample set must have 212 devices, with PresentDevices equal to DeviceCount, and
            // exactly one present device with problem code 28 and no driver entry.
            bool sampleOk = samples.Devices.Count == 212 && samples.PresentDevices == samples.DeviceCount
                && Json.Array(Obj(sampleFull, "hardware"), "devices").Length == 212
                && samples.Hash.Length > 0
                && Json.Str(Obj(sampleFull, "hardware"), "autopilotHash4k") == samples.Hash
                && Json.Str(Obj(sampleMinimal, "hardware"), "autopilotHash4k").Length == 0
                && sampleTextMinimal
                && DeviceList.Count(samples.Devices, d => d.Problem == 28 && d.Driver == null && d.Present) == 1;
            Line(sb, "  Beispieldaten: " + samples.Devices.Count.ToString(Inv) + " Geräte, " + samples.PresentDevices.ToString(Inv) + " vorhanden · Fassung ohne Hardware-Hash (ToJson(false), ToText(false, true)) enthält ihn nicht: " + (sampleOk ? "ja" : "NEIN"));
            if (!sampleOk) { failures.Add("Computer-Steckbrief der Beispieldaten oder Fassung ohne Hardware-Hash"); }

            // The sample files use the same encodings as the real files: JSON without a byte order
            // mark, text with one. The copy version is built from samples created with false.
            File.WriteAllText(Path.Combine(folder, "beispiel-steckbrief.json"), samples.ToJson(), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "beispiel-steckbrief.txt"), samples.ToText(true, true), new UTF8Encoding(true));
            File.WriteAllText(Path.Combine(folder, "beispiel-alles-kopieren.txt"), DeviceFacts.CreateSample(false).ToText(false, false), new UTF8Encoding(true));

            // Further checks on the sample data run only after the sample files are written.
            SampleMediaChecks(folder, sb, failures);
            SampleIdentityChecks(sb, failures);
            IdentityRuleChecks(sb, failures);
        }

        /// <summary>Wert unter HKLM\SYSTEM\CurrentControlSet\Enum\&lt;Instanz&gt;, leer wenn er fehlt.</summary>
        private static string EnumValue(string instanceId, string name)
        {
            // Any exception while opening or reading the registry is turned into "", like a
            // missing key or value, so callers can compare strings without handling exceptions.
            try
            {
                // Uses the 64-bit registry view, so a 32-bit process also reads the native Enum
                // key.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instanceId))
                {
                    object value = key == null ? null : key.GetValue(name);
                    // Non-null values are converted with invariant culture and trimmed.
                    return value == null ? "" : Convert.ToString(value, Inv).Trim();
                }
            }
            catch { return ""; }
        }

        /// <summary>Art eines Wechseldatenträgers anhand der Instanz-ID, leer wenn keiner erkannt wird.</summary>
        private static string MediumPattern(string instanceId, string className)
        {
            // The rules are tried in order and the first match wins. For example, a USBSTOR ID is
            // reported as "USBSTOR" even if its container is not its own.
            string upper = instanceId.ToUpperInvariant();
            // Both registry values are read before any rule is tested, even if a prefix rule
            // decides the result without them.
            string container = EnumValue(instanceId, "ContainerID");
            string service = EnumValue(instanceId, "Service");
            bool own = RemovableMedia.OwnContainer(container);
            if (upper.StartsWith(@"USBSTOR\", StringComparison.Ordinal)) return "USBSTOR";
            if (upper.IndexOf(@"\_??_USBSTOR#", StringComparison.Ordinal) >= 0) return "Eintrag eines USB-Datenträgers (_??_USBSTOR#)";
            if (upper.StartsWith(@"SWD\WPDBUSENUM\", StringComparison.Ordinal)) return "WPD-Speichergerät";
            if (RemovableMedia.IsImage(upper, RemovableMedia.ImagePrefixesHere())) return "eingebundenes Abbild";
            // SD, SCSI disk or CD-ROM, and STORAGE\VOLUME devices count only when
            // RemovableMedia.OwnContainer accepts their ContainerID.
            if (upper.StartsWith(@"SD\", StringComparison.Ordinal) && own) return "SD-/MMC-Karte";
            // A plain USB node counts as storage when its service is USBSTOR or UASPStor, compared
            // case-insensitively. The name of the service is included in the result.
            if (upper.StartsWith(@"USB\", StringComparison.Ordinal)
                && (string.Equals(service, "USBSTOR", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(service, "UASPStor", StringComparison.OrdinalIgnoreCase)))
                return "USB-Knoten mit Dienst " + service;
            if (upper.StartsWith(@"USB\", StringComparison.Ordinal) && string.Equals(className, "WPD", StringComparison.OrdinalIgnoreCase))
                return "Smartphone oder Kamera (WPD)";
            if ((upper.StartsWith(@"SCSI\DISK", StringComparison.Ordinal) || upper.StartsWith(@"SCSI\CDROM", StringComparison.Ordinal)) && own) return "Datenträger mit eigenem Container";
            if (upper.StartsWith(@"STORAGE\VOLUME\", StringComparison.Ordinal) && own) return "Volume mit eigenem Container";
            return "";
        }

        /// <summary>Seriennummer aus der Instanz-ID eines USB-Geräts oder USB-Datenträgers, sonst leer.</summary>
        private static string SerialOf(string instanceId)
        {
            // The position is found in the upper-cased copy, but the serial number is cut from the
            // original, so its case is kept.
            string upper = instanceId.ToUpperInvariant();
            int cut = upper.LastIndexOf('\\');
            if (cut < 0) return "";
            // For example, "USBSTOR\DISK&VEN_A\XY12&0" gives "XY12", because the trailing "&" and
            // digits are removed. "USB\VID_17EF&PID_A387\XY12" gives "XY12" as it is.
            string last = instanceId.Substring(cut + 1);
            if (upper.StartsWith(@"USBSTOR\", StringComparison.Ordinal))
                last = System.Text.RegularExpressions.Regex.Replace(last, "&\\d+$", "");
            else if (!upper.StartsWith(@"USB\", StringComparison.Ordinal) || upper.IndexOf("&MI_", StringComparison.Ordinal) >= 0)
                return "";
            // A last segment that still contains '&' is not taken as a serial number and gives "".
            return last.IndexOf('&') < 0 ? last : "";
        }

        /// <summary>Smartcard-Leser oder Smartcard: nach Geräteklasse oder USB-Klasse 0B.</summary>
        private static bool SmartCard(PnpDevice d)
        {
            // Matches on the device class name, case-insensitively, or on a compatible ID for USB
            // class 0B.
            if (string.Equals(d.ClassName, "SmartCardReader", StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.ClassName, "SmartCard", StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.ClassName, "SmartCardFilter", StringComparison.OrdinalIgnoreCase)) return true;
            // The compatible ID comparison is ordinal and case-sensitive, so it matches only
            // upper-case IDs such as "USB\CLASS_0B".
            foreach (string id in d.CompatibleIds)
                if (id.StartsWith(@"USB\CLASS_0B", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Adds one to the count for key, and a key not yet present starts at 1.
        /// </summary>
        private static void Count(Dictionary<string, int> counts, string key)
        {
            // TryGetValue leaves have at 0 when the key is missing, so no separate branch is
            // needed.
            int have; counts.TryGetValue(key, out have);
            counts[key] = have + 1;
        }
    }
}
