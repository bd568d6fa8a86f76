using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceTorravo
{
    /// <summary>
    /// A driver backup as Backup.Start wrote it, read back for the restore view: the manifest
    /// (schema device-torravo-drivers/1 or /2), the optional profile and the checksum list
    /// MANIFEST.sha256. Source is the backup folder or the ZIP file.
    /// </summary>
    internal class BackupContent
    {
        private const string ManifestName = "manifest.json";
        private const string ListName = "MANIFEST.sha256";
        private const string ProfileFile = "steckbrief.json";

        public string Source = "";
        public int SchemaVersion;
        public string SavedAt = "";
        public string Origin = "";
        public bool HasProfile;
        public string ProfileName = "";
        public bool SameModel;
        public List<BackupItem> Items = new List<BackupItem>();

        /// <summary>0 not checked yet, 1 all files match, 2 deviations, 3 schema /1 without a
        /// list, 4 list missing or empty.</summary>
        public int Checksums;
        public int BadFiles;
        private int listed;

        private bool zip;
        private string modelKey = "";

        /// <summary>
        /// The firmware packages of the backup. Counted on each call, so a changed class is seen
        /// at once.
        /// </summary>
        public int FirmwareCount
        {
            get { return Items.FindAll(delegate(BackupItem i) { return i.Package.Firmware; }).Count; }
        }

        public string ChecksumText
        {
            get
            {
                switch (Checksums)
                {
                    case 1: return Lang.T("Prüfsummen stimmen ({0} Dateien)", listed);
                    case 2: return Lang.T("Prüfsummen stimmen nicht: {0} Dateien weichen ab", BadFiles);
                    case 3: return Lang.T("ohne Prüfsummen (altes Format)");
                    case 4: return Lang.T("Prüfsummenliste MANIFEST.sha256 fehlt oder ist leer");
                    default: return Lang.T("Prüfsummen noch nicht geprüft");
                }
            }
        }

        /// <summary>
        /// The sample backup shown for check images; no file lies behind it. The model key is
        /// the one of DeviceFacts.CreateSample and the date its capture day.
        /// </summary>
        public static string SamplePath { get { return SamplePathIn(MainWindow.DriversIn(MainWindow.SampleBase)); } }

        public static string SamplePathIn(string driversFolder)
        {
            return Path.Combine(DriverView.DefaultTarget(driversFolder, DeviceFacts.BuildModelKey("LENOVO", "21ML0031GE")), "treiber-2026-12-05.zip");
        }

        /// <summary>
        /// "yyyy-MM-dd HH:mm" as the computer's clock showed it, with or without a zone offset
        /// (schema /1 wrote none). Other text is returned unchanged.
        /// </summary>
        public static string SavedAtText(string harvestedAtLocal)
        {
            Match m = Regex.Match(harvestedAtLocal, @"^(\d{4}-\d\d-\d\d)T(\d\d:\d\d)");
            return m.Success ? m.Groups[1].Value + " " + m.Groups[2].Value : harvestedAtLocal;
        }

        /// <summary>
        /// The computer name of a profile: software.computerName (steckbrief/2) or the top-level
        /// computerName (steckbrief/1). Names outside 1 to 63 characters give "".
        /// </summary>
        public static string ProfileComputerName(string json)
        {
            Dictionary<string, object> d = Json.Parse(json);
            object software = null;
            if (d != null)
            {
                d.TryGetValue("software", out software);
            }
            string name = Json.Str(software as Dictionary<string, object>, "computerName").Trim();
            if (name.Length == 0)
            {
                name = Json.Str(d, "computerName").Trim();
            }
            return name.Length <= 63 ? name : "";
        }

        /// <summary>
        /// Finds the backup behind a path: the manifest itself, a backup folder, a backup ZIP, or
        /// a folder holding exactly one of these directly below it. Returns the backup folder or
        /// the ZIP file; anything else throws an IOException with a message for the user.
        /// </summary>
        public static string Locate(string path)
        {
            string full = Path.GetFullPath(path);
            if (File.Exists(full))
            {
                // Any other file of a backup folder, manifest.json included, leads to its folder.
                if (IsBackupZip(full))
                {
                    return full;
                }
                full = Path.GetDirectoryName(full);
            }
            else if (!Directory.Exists(full))
            {
                throw new IOException(Lang.T("Die Treibersicherung gibt es nicht: {0}", full));
            }
            if (File.Exists(Path.Combine(full, ManifestName)))
            {
                return full;
            }
            var found = new List<string>();
            foreach (string sub in Directory.GetDirectories(full))
            {
                if (File.Exists(Path.Combine(sub, ManifestName)))
                {
                    found.Add(sub);
                }
            }
            foreach (string zip in Directory.GetFiles(full, "*.zip"))
            {
                if (IsBackupZip(zip))
                {
                    found.Add(zip);
                }
            }
            if (found.Count == 0)
            {
                throw new IOException(Lang.T("In diesem Ordner liegt keine Treibersicherung (manifest.json fehlt)."));
            }
            if (found.Count > 1)
            {
                found.Sort(StringComparer.OrdinalIgnoreCase);
                var names = new List<string>();
                foreach (string f in found)
                {
                    names.Add("„" + Path.GetFileName(f) + "“");
                }
                throw new IOException(Lang.T("In diesem Ordner liegen mehrere Treibersicherungen. Bitte eine davon öffnen: {0}", string.Join(", ", names.ToArray())));
            }
            return found[0];
        }

        /// <summary>
        /// A file counts as a backup ZIP only when it opens as a ZIP and holds manifest.json at
        /// its top; a damaged or foreign file is no backup.
        /// </summary>
        private static bool IsBackupZip(string file)
        {
            if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(file))
                {
                    return archive.GetEntry(ManifestName) != null;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the manifest and the profile. The checksums stay unchecked (0) until Verify, and
        /// the item states stay "missing" until Compare.
        /// </summary>
        public static BackupContent Open(string path)
        {
            var c = new BackupContent();
            c.Source = Locate(path);
            c.zip = File.Exists(c.Source);
            Dictionary<string, object> manifest = Json.Parse(c.Text(ManifestName));
            if (manifest == null)
            {
                throw new IOException(Lang.T("manifest.json ist nicht lesbar: {0}", c.Source));
            }
            string schema = Json.Str(manifest, "schema");
            if (schema == Backup.ManifestSchema)
            {
                c.SchemaVersion = 2;
            }
            else if (schema == Backup.ManifestSchemaV1)
            {
                c.SchemaVersion = 1;
            }
            else
            {
                throw new IOException(Lang.T("Unbekanntes Format der Treibersicherung: „{0}“", schema));
            }
            c.modelKey = Json.Str(manifest, "modelKey");
            c.SavedAt = SavedAtText(Json.Str(manifest, "harvestedAtLocal"));

            // The profile is only the one beside the manifest. A schema /1 manifest also held a
            // computer name, which is not taken as a profile.
            string profile = c.Text(ProfileFile);
            c.HasProfile = profile != null;
            c.ProfileName = c.HasProfile ? ProfileComputerName(profile) : "";
            string origin = (Json.Str(manifest, "manufacturer") + " " + Json.Str(manifest, "model")).Trim();
            if (origin.Length == 0)
            {
                origin = Lang.T("Hersteller und Modell unbekannt");
            }
            if (c.HasProfile)
            {
                origin += c.ProfileName.Length > 0 ? Lang.T(" · mit Computer-Steckbrief von {0}", c.ProfileName) : Lang.T(" · mit Computer-Steckbrief");
            }
            c.Origin = origin;

            foreach (object o in Json.Array(manifest, "drivers"))
            {
                var d = (Dictionary<string, object>)o;
                var p = new DriverPackage();
                p.Published = Json.Str(d, "published");
                p.OriginalInf = Json.Str(d, "originalInf");
                p.ClassName = Json.Str(d, "class");
                p.Provider = Json.Str(d, "provider");
                p.Version = Json.Str(d, "version");
                p.DeviceName = Json.Str(d, "deviceName");
                p.ClassDisplay = Json.Str(d, "classDisplay");
                p.Inbox = Json.Flag(d, "inbox");
                p.Architecture = Json.Str(d, "architecture");
                p.InfSha256 = Json.Str(d, "infSha256");
                foreach (object id in Json.Array(d, "hardwareIds"))
                {
                    p.HardwareIds.Add((string)id);
                }
                c.Items.Add(new BackupItem { Package = p });
            }
            return c;
        }

        /// <summary>The bytes of a top-level file of a backup folder or ZIP file; null when it is absent.</summary>
        internal static byte[] Bytes(string source, bool zip, string name)
        {
            if (!zip)
            {
                string file = Path.Combine(source, name);
                return File.Exists(file) ? File.ReadAllBytes(file) : null;
            }
            using (ZipArchive archive = ZipFile.OpenRead(source))
            {
                ZipArchiveEntry entry = archive.GetEntry(name);
                if (entry == null)
                {
                    return null;
                }
                using (Stream s = entry.Open())
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m);
                    return m.ToArray();
                }
            }
        }

        /// <summary>UTF-8 text of a top-level file, a byte-order mark dropped; null when absent.</summary>
        private string Text(string name)
        {
            byte[] b = Bytes(Source, zip, name);
            if (b == null)
            {
                return null;
            }
            using (var r = new StreamReader(new MemoryStream(b), Encoding.UTF8, true))
            {
                return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Checks every file against MANIFEST.sha256 with the backup's own check
        /// (Backup.VerifyAgainst), which counts a path outside the backup as missing. A line that
        /// is no "hash  path" line as Backup writes it counts as one deviation.
        /// </summary>
        public void Verify()
        {
            string list = Text(ListName);
            BadFiles = 0;
            listed = 0;
            if (list == null || list.Trim().Length == 0)
            {
                Checksums = SchemaVersion == 1 ? 3 : 4;
                return;
            }
            int bad = 0;
            var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in list.Split('\n'))
            {
                if (line.Length == 0)
                {
                    continue;
                }
                // Lowercase hash, two spaces, the path with forward slashes.
                Match m = Regex.Match(line, "^([0-9a-f]{64})  (.+)$");
                if (!m.Success)
                {
                    bad++;
                    continue;
                }
                expected[m.Groups[2].Value] = m.Groups[1].Value;
            }
            listed = expected.Count;
            bad += Backup.VerifyAgainst(Source, zip, expected, null);
            BadFiles = bad;
            Checksums = bad == 0 ? 1 : 2;
        }

        /// <summary>
        /// Sets each item's state against the installed versions: the key is original inf,
        /// provider and architecture, or inf and provider alone when the backup names no
        /// architecture. With preselect, missing packages and those newer than the installed
        /// version are ticked, never firmware and never inbox packages; without it the ticks
        /// stay as they are.
        /// </summary>
        public void Compare(DriverInventory inventory, DeviceFacts facts, bool preselect)
        {
            foreach (BackupItem item in Items)
            {
                DriverPackage p = item.Package;
                string key = p.Architecture.Length > 0
                    ? DriverStore.VersionKey(p.OriginalInf, p.Provider, p.Architecture)
                    : DriverStore.VersionKey(p.OriginalInf, p.Provider);
                string local;
                if (inventory.LocalVersions.TryGetValue(key, out local))
                {
                    // The state names the installed version relative to the backup's.
                    int cmp = DriverStore.CompareVersions(p.Version, local);
                    item.State = cmp > 0 ? "older" : cmp == 0 ? "same" : "newer";
                    item.LocalVersion = local;
                }
                else
                {
                    item.State = Present(p, inventory) ? "missing" : "missingAbsent";
                    item.LocalVersion = "";
                }
                if (preselect)
                {
                    item.Selected = !p.Firmware && !p.Inbox && (item.Missing || item.State == "older");
                }
            }
            SameModel = facts != null && string.Equals(modelKey, facts.ModelKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A package without hardware ids (an extension or a driver without device) counts as
        /// present; otherwise one of its ids must belong to a connected device.
        /// </summary>
        private static bool Present(DriverPackage p, DriverInventory inventory)
        {
            if (p.HardwareIds.Count == 0)
            {
                return true;
            }
            foreach (string id in p.HardwareIds)
            {
                if (inventory.PresentIds.Contains(id))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
