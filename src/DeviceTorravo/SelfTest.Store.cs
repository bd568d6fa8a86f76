/*
 * Runs the self-test checks for where the program stores profiles, Autopilot files and driver
 * backups, plus small helpers for WMI rows, dictionary values and media disks. StoreChecks points
 * the store at a scratch folder, then runs several checks: the save dialog's start folder, the
 * Autopilot collection file, saving a device profile with a posed hash, a zipped driver backup,
 * and the restore proposal's search of older locations. Each check writes a German result line to
 * sb and adds a failure message when it fails. Order matters: the old-place checks copy the ZIP
 * made by the backup step, so they need it to have succeeded. RealStoreBases, AddStoreBase and
 * RealStores build candidate store bases and, index by index, whether a store exists in each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Text;

namespace DeviceTorravo
{
    static partial class SelfTest
    {
        /// <summary>
        /// Each check adds at most one entry to failures, so an empty list means every check
        /// passed; sb only collects report lines.
        /// </summary>
        static void StoreChecks(string folder, List<DriverPackage> two, DeviceFacts facts, StringBuilder sb, List<string> failures)
        {
            // Every path below sits under folder, so nothing is written to the real store next to
            // the EXE or in the user profile.
            string store = Path.Combine(folder, "ablage");
            string profiles = MainWindow.ProfilesIn(store);
            string drivers = MainWindow.DriversIn(store);
            string autopilot = MainWindow.AutopilotIn(store);
            Line(sb, "");
            Line(sb, "[Ablage] umgeleitet nach " + store + " (steht für den Ordner der EXE bzw. das Benutzerprofil)");

            // Der Speicherdialog soll erst beim Klick einen Ordner anlegen (46.13): Startordner erfragen,
            // ohne zu erzeugen; beim Abbruch den leeren Ordner wieder entfernen; den des zuletzt benutzten
            // Steckbriefs zuerst anbieten; mit Beispieldaten gar nichts anlegen.
            bool gone = !Directory.Exists(store);
            List<string> made = new List<string>();
            List<string> madeScratch = new List<string>();
            List<string> madeElsewhere = new List<string>();
            // An empty last-used folder with non-sample data should create exactly three folders,
            // listed in made with the profiles folder first, and return the profiles folder.
            string viaWindows = DeviceView.ProfileStartFolder("", profiles, false, made);
            bool startFolder = made.Count == 3 && Directory.Exists(profiles) && string.Equals(viaWindows, profiles, StringComparison.OrdinalIgnoreCase)
                && string.Equals(made[0], profiles, StringComparison.OrdinalIgnoreCase);
            // Removing the folders again is the cancel case; untouched holds only if the store did
            // not exist before and is gone again afterwards.
            MainWindow.RemoveEmpty(made);
            bool untouched = gone && startFolder && !Directory.Exists(store);
            string sampleProfiles = MainWindow.ProfilesIn(Path.Combine(folder, "beispiel-laufwerk"));
            // With folder given as the last-used location, the call must return it unchanged,
            // create nothing and leave the store absent.
            bool lastUsedFirst = string.Equals(DeviceView.ProfileStartFolder(folder, profiles, false, madeScratch), folder, StringComparison.OrdinalIgnoreCase)
                && madeScratch.Count == 0 && !Directory.Exists(store);
            // With the sample flag set, nothing may be created, not even the sample drive folder.
            DeviceView.ProfileStartFolder("", sampleProfiles, true, madeElsewhere);
            bool samplesUntouched = madeElsewhere.Count == 0 && !Directory.Exists(Path.Combine(folder, "beispiel-laufwerk"));
            Line(sb, "  Speicherdialog: Ordner Steckbriefe erst beim Klick angelegt (" + made.Count.ToString(Inv) + " Ordner), abgebrochen und leer wieder entfernt: " + (untouched ? "ja" : "NEIN")
                + " · Ordner des zuletzt gespeicherten Computer-Steckbriefs zuerst, ohne anzulegen: " + (lastUsedFirst ? "ja" : "NEIN")
                + " · mit Beispieldaten nichts angelegt: " + (samplesUntouched ? "ja" : "NEIN"));
            if (!untouched || !lastUsedFirst || !samplesUntouched) failures.Add("Ablage: Startordner des Speicherdialogs (DeviceView.ProfileStartFolder)");

            // A bare file name or an empty string resolves into the Autopilot folder, for example
            // "autopilot-geraete.csv" becomes autopilot\autopilot-geraete.csv. A full UNC path
            // such as \\server\ablage\sammel.csv is kept as given.
            string collection = DeviceView.CollectionFileFor(MainWindow.CollectionFileIn(store, true), autopilot);
            bool collectionOk = string.Equals(collection, Path.Combine(autopilot, "autopilot-geraete.csv"), StringComparison.OrdinalIgnoreCase)
                && DeviceView.CollectionFileFor("autopilot-geraete.csv", autopilot) == collection
                && DeviceView.CollectionFileFor("", autopilot) == collection
                && DeviceView.CollectionFileFor(@"\\server\ablage\sammel.csv", autopilot) == @"\\server\ablage\sammel.csv";
            // The file name piece is the serial, or the computer name when the serial is a
            // placeholder, cleaned to at most 40 characters. An empty result leads to the plain
            // names steckbrief.json and autopilot.csv.
            string piece = DeviceFacts.Placeholder(facts.Serial.Trim()) ? facts.ComputerName.Trim() : facts.Serial.Trim();
            piece = piece.Length > 0 ? Backup.CleanName(piece, 40) : "";
            string payload = Path.Combine(profiles, piece.Length > 0 ? "steckbrief-" + piece + ".json" : "steckbrief.json");
            string csv = Path.Combine(autopilot, piece.Length > 0 ? "autopilot-" + piece + ".csv" : "autopilot.csv");
            string profile = Path.Combine(profiles, DeviceView.ProfileName(facts));
            string txt = Path.ChangeExtension(profile, ".txt");
            // The hash fields are saved here so the finally block can put the real values back
            // after the posed hash was used for writing.
            string target = "", autopilotNote = "", sampleTarget = "", hashBefore = facts.Hash, infoBefore = facts.HashInfo;
            bool deniedBefore = facts.HashDenied, jsonWritten = false, csvWritten = false;
            List<string> scratchFolders = new List<string>();
            try
            {
                // Asking for the start folder creates the profiles folders the write needs; the
                // finally block passes scratchFolders to RemoveEmpty.
                DeviceView.ProfileStartFolder("", profiles, false, scratchFolders);
                facts.Hash = PosedHash;
                facts.HashInfo = "";
                facts.HashDenied = false;
                target = DeviceView.ProfileAutopilotTarget(facts, profile, collection, false);
                sampleTarget = DeviceView.ProfileAutopilotTarget(facts, profile, collection, true);
                // The problem text starts as the note and is passed by ref, so WriteProfile can
                // change or clear it. autopilotStored below needs it empty.
                autopilotNote = DeviceView.ProfileAutopilotProblem(target);
                csvWritten = DeviceView.WriteProfile(facts, profile, txt, target, ref autopilotNote, ref jsonWritten);
            }
            catch (Exception ex) { autopilotNote = ex.GetType().Name + ": " + ex.Message; }
            finally { facts.Hash = hashBefore; facts.HashInfo = infoBefore; facts.HashDenied = deniedBefore; MainWindow.RemoveEmpty(scratchFolders); }
            // In sample mode the Autopilot file must lie in the profiles folder, next to the
            // profile, with the same name the real CSV gets.
            bool matches = string.Equals(sampleTarget, Path.Combine(profiles, Path.GetFileName(csv)), StringComparison.OrdinalIgnoreCase);
            Line(sb, "  Sammeldatei für die Autopilot-Datei: " + collection + (collectionOk ? " (Pfad ohne Laufwerk zählt nicht)" : " (FALSCH)") + " · mit Beispieldaten neben dem Computer-Steckbrief: " + (matches ? "ja" : "NEIN: " + sampleTarget));
            if (!collectionOk || !matches) failures.Add("Ablage: Ort der Autopilot-Datei des Computer-Steckbriefs (DeviceView.CollectionFileFor, ProfileAutopilotTarget)");

            bool storedHash = false, landedNextToIt = false;
            int devices = 0;
            try
            {
                // Any failure while reading or parsing the profile is swallowed, which leaves
                // storedHash false and devices 0.
                Dictionary<string, object> hardware = Obj(Json.Parse(File.ReadAllText(profile, Encoding.UTF8)), "hardware");
                storedHash = hardware != null && Json.Str(hardware, "autopilotHash4k") == PosedHash;
                // This counts the entries for this serial in the written CSV; the out flag tells
                // whether the entry sits next to the file.
                devices = Autopilot.Contains(target, true, facts.Serial, "", "", out landedNextToIt);
            }
            catch { }
            List<string> profileListing = new List<string>(), storeListing = new List<string>();
            try { foreach (string name in Directory.GetFileSystemEntries(profiles)) profileListing.Add(Path.GetFileName(name)); } catch { }
            try { foreach (string name in Directory.GetFileSystemEntries(autopilot)) storeListing.Add(Path.GetFileName(name)); } catch { }
            // After sorting, the listing must be exactly the JSON and the .txt, for example
            // "steckbrief-X.json|steckbrief-X.txt", because "json" sorts before "txt". Any extra
            // file or folder fails the check.
            profileListing.Sort(StringComparer.OrdinalIgnoreCase);
            bool profileStored = jsonWritten && string.Equals(profile, payload, StringComparison.OrdinalIgnoreCase)
                && File.Exists(profile) && File.Exists(txt) && storedHash && string.Join("|", profileListing.ToArray()) == Path.GetFileName(profile) + "|" + Path.GetFileName(txt);
            // The device must appear exactly once and the Autopilot folder must hold only that one
            // file. A placeholder serial is excused from the next-to-it test.
            bool autopilotStored = csvWritten && autopilotNote.Length == 0 && string.Equals(target, csv, StringComparison.OrdinalIgnoreCase)
                && File.Exists(target) && devices == 1 && (landedNextToIt || DeviceFacts.Placeholder(facts.Serial.Trim())) && storeListing.Count == 1;
            Line(sb, "  Computer-Steckbrief mit gestelltem Hardware-Hash gespeichert: " + Private(profile) + " und .txt"
                + (profileStored ? "" : " (FALSCH: im Ordner " + Private(string.Join(", ", profileListing.ToArray())) + ", Hash in der JSON-Datei " + (storedHash ? "ja" : "nein") + ")"));
            Line(sb, "    Autopilot-Datei dazu im Ordner der Sammeldatei: " + Private(target)
                + (autopilotStored ? " (Kopfzeile und dieses Gerät, sonst nichts im Ordner Autopilot)" : " (FALSCH: " + Private(autopilotNote) + ", Geräte " + devices.ToString(Inv) + ", im Ordner " + Private(string.Join(", ", storeListing.ToArray())) + ")"));
            if (!profileStored) failures.Add("Ablage: Computer-Steckbrief nicht als Steckbriefe\\" + Private(Path.GetFileName(payload)) + " und .txt gespeichert");
            if (!autopilotStored) failures.Add("Ablage: Autopilot-Datei des Computer-Steckbriefs nicht als Autopilot\\" + Private(Path.GetFileName(csv)) + " gespeichert");

            BackupOptions bOpt = new BackupOptions();
            bOpt.TargetFolder = DriverView.DefaultTarget(drivers, facts.ModelKey);
            bOpt.Zip = true;
            // The backup runs on its own worker thread. Join waits for it, so Result and Error are
            // final before they are read.
            BackupRun storeRun = Backup.Start(two, facts, bOpt);
            storeRun.Worker.Join();
            string storePath = storeRun.Result == null ? "" : storeRun.Result.Path;
            // The ZIP must be named "treiber-..." and sit directly in drivers\<ModelKey>, the
            // folder DefaultTarget proposed.
            bool zipStored = storeRun.Error.Length == 0 && storePath.Length > 0 && File.Exists(storePath)
                && Path.GetFileName(storePath).StartsWith("treiber-", StringComparison.Ordinal)
                && string.Equals(Path.GetDirectoryName(storePath), Path.Combine(drivers, facts.ModelKey), StringComparison.OrdinalIgnoreCase);
            Line(sb, "  Treiber sichern (ZIP, " + two.Count.ToString(Inv) + " Pakete) in Treiber\\<Modellschlüssel>: " + (storePath.Length > 0 ? storePath : "–") + (zipStored ? "" : " (FALSCH: " + storeRun.Error + ")"));
            if (!zipStored) failures.Add("Ablage: Sicherung nicht unter Treiber\\<Modellschlüssel>: " + storeRun.Error);

            // oldPlaces, oldNames and sub are parallel arrays indexed together. The last three
            // places use the Device-TorraVo subfolder.
            string[] oldPlaces = { "alt-exe", "alt-laufwerk", "alt-profil", "alt-dokumente", "alt-ablage-exe", "alt-ablage-profil" };
            string[] oldNames = { "neben dem Programm (bis 46.12.3)", "im Stamm seines Laufwerks (bis 46.12.3)", "im Benutzerprofil (bis 46.12.3)", "in Dokumente (46.12.4)", "Ablage neben dem Programm", "Ablage im Benutzerprofil" };
            string[] sub = { "Treiber", "Treiber", "Treiber", "Device-TorraVo\\Treiber", "Device-TorraVo\\Treiber", "Device-TorraVo\\Treiber" };
            string[] oldPaths = new string[oldPlaces.Length];
            string inStore = Path.Combine(folder, "ablage-ohne-sicherung"), emptyFolder = Path.Combine(folder, "alt-leer");
            for (int i = 0; i < oldPlaces.Length; i++)
            {
                oldPaths[i] = "";
                // Without a stored ZIP, oldPaths stays empty and nothing is placed, so every later
                // old-place check fails through zipStored or the path comparison.
                if (!zipStored) continue;
                string host = Path.Combine(folder, oldPlaces[i] + @"\" + sub[i] + @"\" + facts.ModelKey);
                Directory.CreateDirectory(host);
                oldPaths[i] = Path.Combine(host, Path.GetFileName(storePath));
                File.Copy(storePath, oldPaths[i]);
                // The write times rise with the index: copy 0 gets now+10 minutes and copy 5 gets
                // now+15. That makes each old copy newer than the stored ZIP and makes index 5 the
                // newest.
                File.SetLastWriteTime(oldPaths[i], DateTime.Now.AddMinutes(10 + i));
            }
            RestoreView.Search search = new RestoreView.Search();
            search.Store = drivers;
            search.Key = facts.ModelKey;
            search.Exe = Path.Combine(folder, oldPlaces[0]);
            search.Root = Path.Combine(folder, oldPlaces[1]);
            search.Profile = Path.Combine(folder, oldPlaces[2]);
            search.Documents = Path.Combine(folder, oldPlaces[3]);
            RestoreView.Look(search);
            // The store's own ZIP must win even though every old copy is newer, and the result
            // must not be marked as a session.
            bool wanted = zipStored && search.Done && !search.Session && string.Equals(search.Path, storePath, StringComparison.OrdinalIgnoreCase);

            // Die Ablage ohne Sicherung macht das Ergebnis niemals leer: dann nimmt „Treiber einspielen" von den
            // früheren Orten je die jüngste (RestoreView.OldPlaces), und eine Sicherung nur an einem früheren Ort
            // bleibt gefunden, egal ob neben dem Programm, im Stamm des Laufwerks oder im Benutzerprofil.
            List<string> spotted = new List<string>();
            // foundOld starts from zipStored, so a failed backup also fails the old-place check.
            bool foundOld = zipStored;
            for (int i = 0; i < oldPlaces.Length; i++)
            {
                RestoreView.Search single = new RestoreView.Search();
                single.Store = MainWindow.DriversIn(inStore);
                single.Key = facts.ModelKey;
                string place = Path.Combine(folder, oldPlaces[i]);
                // Places 4 and 5 go into the Exe and Profile slots, the bases that carry the
                // Device-TorraVo subfolder. Unused slots point at emptyFolder, which is never
                // created.
                single.Exe = i == 0 || i == 4 ? place : emptyFolder;
                single.Root = i == 1 ? place : emptyFolder;
                single.Profile = i == 2 || i == 5 ? place : emptyFolder;
                single.Documents = i == 3 ? place : emptyFolder;
                RestoreView.Look(single);
                bool found = single.Done && !single.Session && string.Equals(single.Path, oldPaths[i], StringComparison.OrdinalIgnoreCase);
                spotted.Add(oldNames[i] + " " + (found ? "ja" : "NEIN"));
                if (!found) foundOld = false;
            }
            RestoreView.Search several = new RestoreView.Search();
            several.Store = MainWindow.DriversIn(inStore);
            several.Key = facts.ModelKey;
            several.Exe = Path.Combine(folder, oldPlaces[4]);
            several.Root = Path.Combine(folder, oldPlaces[1]);
            several.Profile = Path.Combine(folder, oldPlaces[5]);
            several.Documents = Path.Combine(folder, oldPlaces[3]);
            RestoreView.Look(several);
            // Exe, Root, Profile and Documents hold copies 4, 1, 5 and 3, so the newest one, copy
            // 5 at now+15 minutes, must be chosen.
            bool newest = zipStored && several.Done && string.Equals(several.Path, oldPaths[5], StringComparison.OrdinalIgnoreCase);
            RestoreView.Search twice = new RestoreView.Search();
            twice.Exe = Path.Combine(folder, "basis-exe");
            twice.Root = Path.Combine(folder, "basis-laufwerk");
            twice.Profile = Path.Combine(folder, "basis-profil");
            twice.Documents = Path.Combine(folder, "basis-dokumente");
            // Here the store lies inside the Profile base, so the list must not include it again.
            // It must still have five entries, including the Exe and Documents driver folders.
            twice.Store = MainWindow.DriversIn(twice.Profile);
            List<string> old = RestoreView.OldPlaces(twice);
            bool oncePerPlace = old.Count == 5 && !old.Exists(q => MainWindow.SameFolder(q, twice.Store))
                && old.Exists(q => MainWindow.SameFolder(q, MainWindow.DriversIn(twice.Exe))) && old.Exists(q => MainWindow.SameFolder(q, MainWindow.DriversIn(twice.Documents)));
            // Looking up and listing the old places must never create inStore, emptyFolder or any
            // of the four basis folders.
            foundOld = foundOld && !Directory.Exists(inStore) && !Directory.Exists(emptyFolder) && !Directory.Exists(twice.Exe) && !Directory.Exists(twice.Root) && !Directory.Exists(twice.Profile) && !Directory.Exists(twice.Documents);
            Line(sb, "  Vorschlag in „Treiber einspielen“: die Sicherung der Ablage (auch gegen neuere an den früheren Orten): " + (wanted ? "ja" : "NEIN: " + (search.Path.Length > 0 ? search.Path : "keiner")));
            Line(sb, "    ohne Sicherung in der Ablage die an den früheren Orten (je einzeln gestellt): " + string.Join(", ", spotted.ToArray()));
            Line(sb, "    mehrere frühere Orte zugleich: die jüngste " + (newest ? "ja" : "NEIN: " + (several.Path.Length > 0 ? several.Path : "keiner")) + " · " + old.Count.ToString(Inv) + " frühere Orte, die Ablage der Sitzung nicht doppelt: " + (oncePerPlace ? "ja" : "NEIN"));
            if (!wanted) failures.Add("Ablage: Vorschlag in „Treiber einspielen“ findet die Sicherung der Ablage nicht zuerst");
            if (!foundOld) failures.Add("Ablage: Vorschlag in „Treiber einspielen“ findet eine Sicherung an einem früheren Ort nicht");
            if (!newest || !oncePerPlace) failures.Add("Ablage: Vorschlag in „Treiber einspielen“ nimmt von den früheren Orten nicht die jüngste oder liest die Ablage doppelt (RestoreView.OldPlaces)");
        }

        /// <summary>
        /// Returns pairs of label and folder in a fixed order: EXE, profile, Documents, Desktop,
        /// then one entry for each OneDrive variable value. The OneDrive labels use the variable
        /// name at the same index.
        /// </summary>
        static List<string[]> RealStoreBases()
        {
            List<string[]> bases = new List<string[]>();
            AddStoreBase(bases, "neben der EXE", MainWindow.ExeFolder);
            AddStoreBase(bases, "im Benutzerprofil", MainWindow.ProfileFolder);
            AddStoreBase(bases, "in Dokumente (Ablage von 46.12.4)", MainWindow.DocumentsFolder);
            AddStoreBase(bases, "auf dem Desktop", DesktopFolder);
            string[] cloud = OneDriveCheck.CurrentValues();
            for (int n = 0; n < cloud.Length; n++) AddStoreBase(bases, "in " + "%" + OneDriveCheck.VariableNames[n] + "%", cloud[n]);
            return bases;
        }

        /// <summary>
        /// An empty or non-full path still adds an entry with an empty folder, so the list keeps
        /// one row for each base it was offered.
        /// </summary>
        static void AddStoreBase(List<string[]> bases, string name, string folder)
        {
            string f = (folder ?? "").Trim();
            // The label survives with an empty folder, and RealStores skips such rows.
            if (!Options.FullPath(f)) { bases.Add(new string[] { name, "" }); return; }
            foreach (string[] existing in bases)
            {
                // A folder already listed is merged into the first entry's label, without the
                // name's first word, e.g. "im Benutzerprofil" becomes "Benutzerprofil".
                if (existing[1].Length > 0 && MainWindow.SameFolder(existing[1], f)) { existing[0] += " (= " + name.Substring(name.IndexOf(' ') + 1) + ")"; return; }
            }
            // Only a folder not yet listed gets its own entry, so each folder appears once. The
            // merge takes the text after the first space, or the whole name if there is no space,
            // because IndexOf returns -1 and adding 1 gives 0.
            bases.Add(new string[] { name, f });
        }

        /// <summary>
        /// The result is parallel to bases: holds[i] belongs to bases[i]. Rows without a folder
        /// stay false.
        /// </summary>
        static bool[] RealStores(List<string[]> bases)
        {
            bool[] holds = new bool[bases.Count];
            for (int i = 0; i < bases.Count; i++)
            {
                if (bases[i][1].Length == 0) continue;
                string store = MainWindow.StoreIn(bases[i][1]);
                // A file with the store's name counts as well as a folder.
                holds[i] = Directory.Exists(store) || File.Exists(store);
            }
            return holds;
        }

        // Der Wmi-Zweig ohne PowerShell.
        static List<Dictionary<string, object>> DirectWmi(string cls)
        {
            // Runs "SELECT * FROM" the given class in root\cimv2 and returns one dictionary per
            // object, in enumeration order.
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM " + cls))
            using (ManagementObjectCollection items = searcher.Get())
            {
                foreach (ManagementBaseObject item in items)
                {
                    Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // Keys ignore case, so later lookups such as Raw do not depend on how the
                    // property name is cased.
                    foreach (PropertyData property in item.Properties) row[property.Name] = property.Value;
                    result.Add(row);
                    // Each object is disposed as soon as its values are copied into the row.
                    item.Dispose();
                }
            }
            return result;
        }

        static string Raw(Dictionary<string, object> d, string key)
        {
            object value;
            // A null dictionary, a missing key and a null value all give "". Anything else is
            // formatted with the Inv culture, so numbers do not depend on the machine's locale.
            if (d == null || !d.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value, Inv);
        }

        static string First(List<Dictionary<string, object>> l, string key)
        {
            // Reads only the first row, trimmed; an empty list gives "".
            return l.Count > 0 ? Raw(l[0], key).Trim() : "";
        }

        static bool IsList(Dictionary<string, object> d, string key)
        {
            object value;
            // Arrays of reference types such as string[] also match object[] through array
            // covariance, but arrays of value types such as int[] do not.
            return d != null && d.TryGetValue(key, out value) && (value is object[] || value is ArrayList);
        }

        static List<string> Strings(Dictionary<string, object> d, string key)
        {
            List<string> result = new List<string>();
            // Items that are not strings become null through the as cast, so the count always
            // matches the JSON array.
            foreach (object item in Json.Array(d, key)) result.Add(item as string);
            return result;
        }

        static bool SameList(List<string> a, List<string> b)
        {
            // The count check keeps apart lists that join to the same text, for example [] and
            // [""]: both join to "" but have 0 and 1 items. The \x01 separator keeps ["a","b"]
            // apart from ["a\x01b"] only if that character never appears inside an item.
            return a.Count == b.Count && string.Join("\x01", a.ToArray()) == string.Join("\x01", b.ToArray());
        }

        /// <summary>
        /// Adds every non-system disk that counts as a medium to pnp. Its serial goes to serials
        /// only if it has at least five characters and is not already there.
        /// </summary>
        static void MediaDisks(DeviceFacts facts, HashSet<string> pnp, List<string> serials)
        {
            MediaVerdict media = facts.Media;
            foreach (Disk d in DeviceFacts.ReadDiskList())
            {
                MediaEntry e = media.Of(d.PnpId);
                // The container ID comes from the media entry when there is one, otherwise from
                // the PnP ID. Outside is true only when an entry exists and says so.
                bool m = RemovableMedia.DiskMedium(d, e != null ? e.Device.ContainerId : RemovableMedia.ContainerOf(d.PnpId), e != null && e.Outside);
                if (!d.IsSystem && m) { pnp.Add(d.PnpId); if (d.Serial.Length >= 5 && !serials.Contains(d.Serial)) serials.Add(d.Serial); }
            }
        }
    }
}
