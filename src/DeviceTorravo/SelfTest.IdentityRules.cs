using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DeviceTorravo
{
    internal static partial class SelfTest
    {
        // Prüft eine erledigte Sicherung: keine Geräte-Identität, nur im Computer-Steckbrief,
        // Suche findet im gespeicherten Computer-Steckbrief die gestellte Identität
        static void IdentityBackupChecks(string path, DeviceFacts facts, string folder,
            bool posedFound, System.Text.StringBuilder sb, List<string> failures)
        {
            // The first three needles are fixed markers and must stay first, because the
            // cross-check below starts counting at index 3 and so counts only the RAM serials
            // appended after them.
            List<string> needles = new List<string>();
            needles.Add(PosedIdentity);
            needles.Add("\"identitySchema\"");
            needles.Add("Geräte-Identität (omniDEPLOY)");
            int idModuleLines = 0;
            if (facts.Identity != null)
            {
                foreach (string m in facts.Identity.RamModuleSerials)
                {
                    // A RAM entry becomes a needle only if it has at least 6 characters, a '|' at
                    // index 5 or later, and is not already in the list. "ABCDE|P1" qualifies,
                    // "AB|CDEF" does not. Skipping duplicates keeps idModuleLines equal to the
                    // number of distinct needles, which the cross-check compares against.
                    if (m.Length >= 6 && m.IndexOf('|') >= 5 && !needles.Contains(m))
                    {
                        needles.Add(m);
                        idModuleLines++;
                    }
                }
            }
            // Gestellte Board-Seriennummer darf auch nicht als Identität in anderen Dateien stecken
            List<string> stray = new List<string>();
            // Only files directly in the backup folder are read. Matching ignores case, and the
            // break means each file is listed at most once, however many needles it contains.
            foreach (string f in Directory.GetFiles(path))
            {
                string t = Utf8(File.ReadAllBytes(f));
                foreach (string n in needles)
                {
                    if (t.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        stray.Add(Path.GetFileName(f));
                        break;
                    }
                }
            }
            // Exclusion also needs the backup's steckbrief.json to parse without an "identity"
            // key. A null parse result counts as not excluded.
            Dictionary<string, object> bj = Json.Parse(Utf8(BackupFile(path, false, "steckbrief.json")));
            bool excluded = stray.Count == 0 && bj != null && !bj.ContainsKey("identity");
            // Gegenprobe: der volle Computer-Steckbrief im Ordner enthält die Identität
            string ftext = File.ReadAllText(Path.Combine(folder, "steckbrief.json"), System.Text.Encoding.UTF8);
            int seen = 0;
            // Index 3 skips the posed identity, the schema key and the text section title. The
            // posed identity is covered by the caller's posedFound flag instead.
            for (int i = 3; i < needles.Count; i++)
            {
                if (ftext.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0) seen++;
            }
            // The schema key is matched case-sensitively and every RAM needle must appear. For
            // example, with two qualifying RAM serials of which only one is in the file, seen is 1
            // against 2 and the cross-check fails.
            bool included = ftext.IndexOf("\"identitySchema\"", StringComparison.Ordinal) >= 0
                && seen == idModuleLines && facts.Identity != null && posedFound;
            Line(sb, "    Geräte-Identität in keiner Datei der Sicherung (gestellte Board-Seriennummer, „identitySchema“, Abschnitt der Textfassung, "
                + idModuleLines.ToString(Inv) + (idModuleLines == 1 ? " RAM-Seriennummer" : " RAM-Seriennummern")
                + " der Identität): " + (excluded ? "ja" : "NEIN" + (stray.Count > 0 ? " (" + string.Join(", ", stray.ToArray()) + ")" : ""))
                + " · Gegenprobe im vollen Computer-Steckbrief gefunden (gestellte Board-Seriennummer, RAM-Seriennummern): " + (included ? "ja" : "NEIN"));
            // Each direction gets its own failure text, so a leak in the backup and a missing
            // identity in the profile are told apart.
            if (!excluded) failures.Add("Sicherung mit Computer-Steckbrief enthält die Geräte-Identität");
            if (!included) failures.Add("Suche nach der Geräte-Identität findet sie im gespeicherten Computer-Steckbrief nicht");
        }

        // Weggelassene Platten und Datenträger mit der Regel gestellter Rohdaten prüfen
        // (kein Gerät im Lauf)
        static void IdentityRuleChecks(System.Text.StringBuilder sb, List<string> failures)
        {
            // Four disks and nine media are posed with no real device. Disk number 2 is marked as
            // a system number below, so it stands for the USB start medium.
            DeviceIdentity id = new DeviceIdentity();
            string nvmeDisk = "SCSI\\DISK&VEN_NVME&PROD_MUSTER\\1&0";
            string usb = "USBSTOR\\DISK&VEN_MUSTER&PROD_STICK\\STICK-1&0";
            id.PoseDisk("\\.\\PHYSICALDRIVE0", 0L, nvmeDisk, "Fixed hard disk media", "Muster NVMe", "INT-0", "SCSI");
            id.PoseDisk("\\.\\PHYSICALDRIVE1", 1L, usb, "Removable Media", "Muster Stick", "STICK-1", "USB");
            id.PoseDisk("\\.\\PHYSICALDRIVE2", 2L, "USBSTOR\\DISK&VEN_MUSTER&PROD_START\\START-2&0", "External hard disk media", "Muster Startmedium", "START-2", "USB");
            id.PoseDisk("\\.\\PHYSICALDRIVE3", 3L, "USBSTOR\\DISK&VEN_MUSTER&PROD_NEU\\NEU-3&0", "Removable Media", "Muster Stick neu", "NEU-3", "USB");
            id.PoseMedium("\\.\\PHYSICALDRIVE0", "INT-0");
            id.PoseMedium("\\.\\PHYSICALDRIVE1", "STICK-1");
            id.PoseMedium("\\.\\PHYSICALDRIVE2", "START-2");
            id.PoseMedium("\\.\\PHYSICALDRIVE3", "NEU-3");
            // These two media have no posed disk. Number 4 is in DiskNumbers and is expected to
            // drop out, while number 5 is in no list and is expected to stay.
            id.PoseMedium("\\.\\PHYSICALDRIVE4", "SPAET-4");
            id.PoseMedium("\\.\\PHYSICALDRIVE5", "SPAET-5");
            id.PoseMedium("\\.\\CDROM0", "DVD-INTERN");
            id.PoseMedium("\\.\\CDROM1", "DVD-USB");
            // This drive has no PoseOptical mapping. With Optical set, the test expects it to be
            // dropped in the run with the list.
            id.PoseMedium("\\.\\CDROM2", "DVD-OHNE");
            id.PoseOptical("DVD-INTERN", "SCSI\\CDROM&VEN_MUSTER&PROD_DVD\\4&0&0");
            id.PoseOptical("DVD-USB", "USBSTOR\\CDROM&VEN_MUSTER&PROD_DVD\\DVD-USB&0");
            OmittedMedia om = new OmittedMedia();
            om.KeptIds.Add(nvmeDisk);
            om.DiskIds.Add(usb);
            om.DiskNumbers.Add(1L);
            om.DiskNumbers.Add(4L);
            om.SystemNumbers.Add(2L);
            om.Optical = true;
            // The delegate drops any device whose id starts with USBSTOR\, which catches NEU-3 and
            // the USB DVD drive.
            om.DeviceOmitted = delegate(string dev) { return dev.StartsWith("USBSTOR\\", StringComparison.OrdinalIgnoreCase); };
            id.LeaveOutMedia(om);
            List<string> ids = new List<string>();
            foreach (IdentityDisk d in id.DiskIds) ids.Add(d.Serial);
            // The expected disks are INT-0 (kept id) and START-2 (USB but a system number).
            // STICK-1 (listed id) and NEU-3 (USB rule) are dropped, giving 2. The five dropped
            // media are STICK-1, NEU-3, SPAET-4, DVD-USB and DVD-OHNE. Joining with commas makes
            // the order part of the check.
            bool withListOk = string.Join(",", ids.ToArray()) == "INT-0,START-2"
                && string.Join(",", id.MediaSerials.ToArray()) == "INT-0,START-2,SPAET-5,DVD-INTERN"
                && id.DisksOmitted == 2 && id.MediaSerialsOmitted == 5;
            // Ohne Geräteliste: nur die Regel für offensichtliche Wechselmedien
            OmittedMedia som = new OmittedMedia();
            som.DeviceOmitted = delegate(string dev) { return RemovableMedia.ObviousMedium(dev); };
            // This runs on the same instance after the first run. DVD-OHNE, which was dropped
            // there, must be present again, so this check only passes if each LeaveOutMedia call
            // starts from the posed data.
            id.LeaveOutMedia(som);
            bool withoutListOk = id.MediaSerials.Contains("DVD-INTERN") && !id.MediaSerials.Contains("DVD-USB") && id.MediaSerials.Contains("DVD-OHNE") && !id.MediaSerials.Contains("STICK-1");
            Line(sb, "  Geräte-Identität, Regeln für Wechselmedien gestellt (Stick, Startmedium am USB ohne Datenträgerliste bleibt, später gesteckter Stick, Medium nach der Datenträgerliste gesteckt, DVD-Laufwerk intern neben einem am USB, ohne Zuordnung, ohne Geräteliste): "
                + ((withListOk && withoutListOk) ? "ja" : "NEIN" + (withListOk ? "" : " (mit Geräteliste)") + (withoutListOk ? "" : " (ohne Geräteliste)")));
            if (!withListOk || !withoutListOk) failures.Add("Geräte-Identität: Regeln für Wechselmedien (gestellt) stimmen nicht");
        }

        // Beispieldaten: Geräte-Identität nur aus Beispielwerten, konsistent; SD-Karten-Start behält die Karte
        static void SampleIdentityChecks(System.Text.StringBuilder sb, List<string> failures)
        {
            List<string> miss = new List<string>();
            // The sample is checked without and with admin rights. Failures collect as labels
            // prefixed by the variant.
            foreach (bool admin in new[] { false, true })
            {
                DeviceFacts sf = DeviceFacts.CreateSample(admin);
                DeviceIdentity id = sf.Identity;
                // Without an identity the other checks for this variant are skipped, because they
                // would dereference it.
                if (id == null) { miss.Add("keine Identität"); continue; }
                // BIOS, product and enclosure serial must all equal the single sample serial. The
                // chassis code is compared as an invariant-culture number string, and the capture
                // time uses the UTC format with a trailing Z.
                bool bSample = id.BiosSerial == sf.Serial && id.ProductSerial == sf.Serial && id.EnclosureSerial == sf.Serial
                    && id.SmbiosUuid == sf.Uuid && id.SystemSku == sf.SystemSku && id.CpuModel == sf.Cpu
                    && id.ChassisType == sf.ChassisCode.ToString(Inv) && id.AssetTag == sf.AssetTag
                    && id.BaseboardProduct == sf.BaseBoard && sf.BaseBoard.Length > 0 && id.BaseboardSerial.Length > 0
                    && id.CaptureEnv == "windows" && id.CapturedAtUtc == sf.CapturedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv);
                bool bRam = id.RamModuleSerials.Count == sf.Ram.Count;
                for (int j = 0; bRam && j < sf.Ram.Count; j++)
                {
                    // RAM entries must keep the order of sf.Ram, and each must end in "|" plus
                    // that module's part number.
                    if (!id.RamModuleSerials[j].EndsWith("|" + sf.Ram[j].PartNumber, StringComparison.Ordinal)) bRam = false;
                }
                // The sample must have exactly one disk, which matches the single identity disk,
                // with one disk dropped and one media serial.
                bool bDisk = id.DiskIds.Count == sf.Disks.Count && sf.Disks.Count == 1
                    && id.DiskIds[0].Serial == sf.Disks[0].Serial && id.DiskIds[0].Model == sf.Disks[0].Model
                    && id.MediaSerials.Count == 1 && id.DisksOmitted == 1;
                bool bNic = id.Nics.Count == sf.Nics.Count;
                for (int j = 0; bNic && j < sf.Nics.Count; j++)
                {
                    // Removing the colons from the identity MAC must give the fact MAC, and the
                    // identity MAC must already be lowercase. For example, "aa:bb:cc:dd:ee:ff"
                    // must pair with "aabbccddeeff".
                    if (id.Nics[j].Mac.Replace(":", "") != sf.Nics[j].Mac || id.Nics[j].Mac != id.Nics[j].Mac.ToLowerInvariant()) bNic = false;
                }
                // The sample UUID without dashes must end with the first adapter's MAC in upper
                // case.
                bool bUuid = sf.Uuid.Replace("-", "").EndsWith(sf.Nics[0].Mac.ToUpperInvariant(), StringComparison.Ordinal);
                string json = id.ToJsonText();
                // The stick's serial and model must not appear anywhere in the identity JSON.
                bool bNoStick = json.IndexOf("4C530001220528115405", StringComparison.OrdinalIgnoreCase) < 0
                    && json.IndexOf("SanDisk Ultra", StringComparison.OrdinalIgnoreCase) < 0;
                // Exactly one error is expected: "not captured" with admin rights and "no rights"
                // without. The EK hash stays empty in both cases.
                bool bTpm = id.Errors.Count == 1 && id.Errors[0] == (admin ? DeviceIdentity.TpmNotCaptured : DeviceIdentity.TpmNoRights)
                    && id.TpmEkSha256.Length == 0;
                // This is an exact string, so any change to the summary format fails here.
                bool bSum = id.SummaryText == "Board L1HF5MU00147 · Seriennr. PF4XK2A9 · 1 Platte · 2 Netzwerkadapter · 2 RAM-Module · TPM-EK –";
                string stext = sf.ToText(true, true);
                // The tip must be the same in both variants, naming the admin case and never the
                // no-rights case. Neither the tip nor the full text may contain "P18".
                bool bTip = id.TipText.IndexOf("auch nicht als Administrator", StringComparison.Ordinal) > 0
                    && id.TipText.IndexOf("ohne Administratorrechte", StringComparison.Ordinal) < 0
                    && id.TipText.IndexOf("P18", StringComparison.Ordinal) < 0
                    && stext.IndexOf("P18", StringComparison.Ordinal) < 0;
                // Identität nur im gespeicherten Computer-Steckbrief; Anzeige und Kopie ohne Identität und ohne Seriennummer,
                // die Kopie nennt sie als fehlend
                Dictionary<string, object> savedJson = Json.Parse(sf.ToJson());
                // The default ToJson output must carry the identity, while ToJson(false) must not.
                Dictionary<string, object> copyJson = Json.Parse(sf.ToJson(false));
                string otext = sf.ToText(false, false);
                // The copy text must drop both the identity section and the board serial, and must
                // say that the identity is missing.
                bool bFiles = savedJson.ContainsKey("identity") && !copyJson.ContainsKey("identity")
                    && stext.IndexOf("\r\nGeräte-Identität (omniDEPLOY)\r\n", StringComparison.Ordinal) > 0
                    && sf.ToText(false, true).IndexOf("Geräte-Identität", StringComparison.Ordinal) < 0
                    && otext.IndexOf("Geräte-Identität (omniDEPLOY)", StringComparison.Ordinal) < 0
                    && otext.IndexOf("Nicht in dieser Kopie: die Geräte-Identität für omniDEPLOY.", StringComparison.Ordinal) > 0
                    && otext.IndexOf("L1HF5MU00147", StringComparison.Ordinal) < 0;
                // The names and results are parallel arrays, so both must keep the same order when
                // a check is added.
                string[] what = new[] { "SMBIOS-Werte", "RAM-Module", "Platte ohne Stick", "Netzwerkadapter", "UUID endet mit der MAC-Adresse",
                    "kein Stick", "TPM-EK", "Zusammenfassung", "Tipp", "Dateien" };
                bool[] results = new[] { bSample, bRam, bDisk, bNic, bUuid, bNoStick, bTpm, bSum, bTip, bFiles };
                for (int i = 0; i < results.Length; i++)
                {
                    if (!results[i]) miss.Add((admin ? "-BeispielAdmin: " : "-Beispiel: ") + what[i]);
                }
            }
            // Start von der SD-Karte: die Karte ist das Startmedium, nichts darf sie weglassen
            DeviceFacts sd = DeviceFacts.CreateSample(true);
            // With the SD-card start posed, the card must become the first of two disks and both
            // media serials must stay.
            sd.PoseSdStart();
            bool kartePruef = sd.Identity != null && sd.Identity.DiskIds.Count == 2 && sd.Identity.DiskIds[0].Model == "SanDisk SN64G"
                && sd.Identity.MediaSerials.Count == 2;
            if (!kartePruef) miss.Add("Start von der SD-Karte: Karte fehlt in diskIds");
            Line(sb, "  Beispieldaten, Geräte-Identität: zu Seriennummer, UUID, MAC-Adressen, Platte, Board und RAM stimmig, Stick weggelassen, TPM-EK mit Grund, Zusammenfassung, Tipp mit und ohne Rechte gleich und ohne „P18“, nur im gespeicherten Computer-Steckbrief („Alles kopieren“ nennt sie als fehlend); Start von der SD-Karte behält die Karte: " + (miss.Count == 0 ? "ja" : "NEIN: " + string.Join(", ", miss.ToArray())));
            if (miss.Count > 0) failures.Add("Beispieldaten: Geräte-Identität nicht stimmig (" + string.Join(", ", miss.ToArray()) + ")");
        }

        // Stellvertretung für die Abfrage des Synchronisierungsziels
        static Native.SyncRootProbe PosedProbe(int answer, string provider, List<string> asked)
        {
            // The probe records every path it is asked about and always reports the given
            // provider. A negative answer also gets the reason "gestellt", and the answer is
            // returned unchanged.
            return new Native.SyncRootProbe(delegate(string p, out string name, out string why)
            {
                asked.Add(p);
                name = provider;
                why = answer < 0 ? "gestellt" : "";
                return answer;
            });
        }
    }
}
