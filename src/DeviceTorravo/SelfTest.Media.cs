/*
 * Checks removable-media handling against the written machine profile: it reads steckbrief.json
 * and steckbrief.txt from a folder and compares them with the MediaVerdict and device lists held
 * in DeviceFacts. MediaChecks runs a series of independent checks. Each one appends a report line
 * to the shared StringBuilder through Line and, on a mismatch, adds a German failure message to
 * the shared failures list. The checks cover the omitted-media count, drivers, container IDs,
 * removable-looking device entries, the remaining disks, smart cards, and any leaked names or
 * serial numbers. Counts and EntriesOfMedia only format text for those report lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace DeviceTorravo
{
    // Selbsttest für Wechselmedien (Z7): wie viele Wechselmedien die Geräteliste
    // weglässt, und dass kein Name und keine Seriennummer dieser Geräte im
    // Computer-Steckbrief steht.
    internal static partial class SelfTest
    {
        /// <summary>
        /// Turns a kind-to-count map into text sorted ordinally by kind, for example
        /// {"USB":2,"SD":1} becomes "SD 1, USB 2". An empty map gives "keine".
        /// </summary>
        private static string Counts(Dictionary<string, int> counts)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in counts)
                parts.Add(pair.Key + " " + pair.Value.ToString(Inv));
            parts.Sort(StringComparer.Ordinal);
            return parts.Count == 0 ? "keine" : string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Picks singular or plural for both numbers separately, so (6, 1) gives "6 Einträge von 1
        /// Medium" and (73, 32) gives "73 Einträge von 32 Medien".
        /// </summary>
        private static string EntriesOfMedia(int entries, int media)
        {
            return (entries == 1 ? "1 Eintrag" : entries.ToString(Inv) + " Einträge")
                + " von " + (media == 1 ? "1 Medium" : media.ToString(Inv) + " Medien");
        }

        /// <summary>
        /// Both profile files must exist in folder, because File.ReadAllText is called on them with
        /// no existence check. Nothing is returned: results go only into sb and failures.
        /// </summary>
        private static void MediaChecks(DeviceFacts facts, string folder, StringBuilder sb,
            List<string> failures)
        {
            MediaVerdict media = facts.Media;
            string json = File.ReadAllText(Path.Combine(folder, "steckbrief.json"),
                System.Text.Encoding.UTF8);
            string txt = File.ReadAllText(Path.Combine(folder, "steckbrief.txt"),
                System.Text.Encoding.UTF8);
            // Undoes JSON escaping of backslashes and quotes, so that a name containing them can
            // still be matched against the profile text further down.
            string jsonText = json.Replace("\\\\", "\\").Replace("\\\"", "\"");
            Dictionary<string, object> hardware =
                Obj(Json.Parse(json), "hardware");
            object[] devices = Json.Array(hardware, "devices");
            object[] disks = Json.Array(hardware, "disks");
            // Records whether the key exists, separately from its value, so that a missing field
            // reads "FEHLT" instead of looking like zero.
            bool omittedPresent = hardware != null
                && hardware.ContainsKey("removableMediaOmitted");
            long omittedCount = Json.Number(hardware, "removableMediaOmitted");

            Dictionary<string, int> byKind =
                new Dictionary<string, int>();
            // Groups omitted devices by their MediaEntry kind; a device with no entry is counted
            // under "?".
            foreach (PnpDevice dev in media.Omitted)
            {
                MediaEntry entry = media.Of(dev.InstanceId);
                Count(byKind, entry != null ? entry.Kind : "?");
            }
            // The count text must stand on its own line, preceded by CRLF and two spaces and
            // followed by a period and CRLF. Because of that prefix, a real match can never sit at
            // index 0, so the "> 0" test does not miss one.
            bool countLine = txt.IndexOf("\r\n  " + facts.MediaOmittedText + ".\r\n",
                StringComparison.Ordinal) > 0;
            Line(sb, "  Wechselmedien (Entscheidung Z7): "
                + EntriesOfMedia(media.Omitted.Count, media.MediaCount)
                + " weggelassen, davon " + media.OmittedPresent.ToString(Inv)
                + " angeschlossen · removableMediaOmitted: "
                + (omittedPresent ? omittedCount.ToString(Inv) : "FEHLT")
                + (omittedPresent && omittedCount == media.Omitted.Count ? "" : " (FALSCH)")
                + " · Zeile in steckbrief.txt: " + (countLine ? "ja" : "NEIN")
                + " · Geräteliste gelesen: " + (media.Read ? "ja" : "NEIN"));
            // Checks the wording with fixed numbers, covering singular and plural on each side,
            // rather than with the current machine's counts.
            bool plural = "6 Einträge von 1 Medium" == EntriesOfMedia(6, 1)
                && "1 Eintrag von 1 Medium" == EntriesOfMedia(1, 1)
                && "73 Einträge von 32 Medien" == EntriesOfMedia(73, 32);
            Line(sb, "    nach Art: " + Counts(byKind) + " · Einzahl im Protokoll („6 Einträge von 1 Medium“, „1 Eintrag von 1 Medium“): "
                + (plural ? "ja" : "NEIN"));
            if (!plural)
                failures.Add("Protokoll: Einzahl und Mehrzahl bei Wechselmedien (B22, 11)");
            // One failure covers three cases: the JSON field is missing, its value differs from
            // the number of omitted entries, or the text line is absent.
            if (!omittedPresent || omittedCount != media.Omitted.Count || !countLine)
                failures.Add("Computer-Steckbrief: Zahl der weggelassenen Wechselmedien "
                    + "(removableMediaOmitted, Zeile über der Gerätetabelle)");

            // Counts devices without a driver whose media entry is marked Omitted. Any such device
            // is reported as a failure.
            int withoutDriver = facts.WithoutDriver.FindAll(delegate (MissingDriver m) {
                return media.Of(m.InstanceId) != null && media.Of(m.InstanceId).Omitted; }).Count;
            Line(sb, "    Geräte ohne Treiber: " + facts.WithoutDriver.Count.ToString(Inv)
                + ", davon Wechselmedien: " + withoutDriver.ToString(Inv)
                + " · angeschlossene Geräte laut WMI ohne Wechselmedien (deviceCount): "
                + facts.DeviceCount.ToString(Inv));
            if (withoutDriver > 0)
                failures.Add("Geräte ohne Treiber nennen ein Wechselmedium");

            // Combines kept and omitted devices, so the container and smart-card statistics see
            // every device that was read.
            List<PnpDevice> everything = new List<PnpDevice>(facts.Devices);
            everything.AddRange(media.Omitted);
            int inMachineContainer = 0, noContainer = 0, pci = 0, pciOwner = 0, storage = 0, storageOwner = 0,
                vmGlobal = 0, vmInMachineContainer = 0, vmImage = 0;
            List<string> prefixesHere = RemovableMedia.ImagePrefixesHere();
            HashSet<string> containers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PnpDevice dev in everything)
            {
                // The enumerator is the instance ID up to the first backslash, upper-cased. For
                // example, "USBSTOR\Disk&..." yields "USBSTOR".
                string enumerator = dev.InstanceId.Split(new char[] { '\\' })[0].ToUpperInvariant();
                bool ownContainer = RemovableMedia.OwnContainer(dev.ContainerId);
                // Each device falls into exactly one group: own container, no container ID, or the
                // machine container. That is why everything.Count - inMachineContainer - noContainer equals the
                // number of own-container devices.
                if (ownContainer) containers.Add(dev.ContainerId);
                else if (dev.ContainerId.Length == 0) noContainer++;
                else inMachineContainer++;
                // The PCI counter also takes ACPI, ACPI_HAL, ROOT, UEFI and HTREE devices.
                // pciOwner counts those among them that have their own container.
                if (enumerator == "PCI" || enumerator == "ACPI" || enumerator == "ACPI_HAL"
                    || enumerator == "ROOT" || enumerator == "UEFI" || enumerator == "HTREE")
                {
                    pci++;
                    if (ownContainer) pciOwner++;
                }
                if (enumerator == "USBSTOR")
                {
                    storage++;
                    if (ownContainer) storageOwner++;
                }
                // Matches the Msft virtual disk and virtual DVD-ROM instance-ID prefixes, ignoring
                // case. Such a device counts as an image only if RemovableMedia.IsImage accepts it
                // for the prefixes found on this machine. The rest are shown as, for example,
                // disks of a virtual machine.
                if (dev.InstanceId.StartsWith("SCSI\\Disk&Ven_Msft&Prod_Virtual_Disk\\", StringComparison.OrdinalIgnoreCase)
                    || dev.InstanceId.StartsWith("SCSI\\CdRom&Ven_Msft&Prod_Virtual_DVD-ROM\\", StringComparison.OrdinalIgnoreCase))
                {
                    vmGlobal++;
                    // A non-empty container ID that is not an own container counts as the machine
                    // container here, matching the grouping above.
                    if (!ownContainer && dev.ContainerId.Length > 0) vmInMachineContainer++;
                    if (RemovableMedia.IsImage(dev.InstanceId, prefixesHere)) vmImage++;
                }
            }
            // Example: with 100 devices, 60 in the machine container and 10 with no ID, the line
            // shows 30 own-container devices. containers.Count can be smaller than that, because
            // several devices can share one container ID.
            Line(sb, "    Container-ID: " + inMachineContainer.ToString(Inv)
                + " Geräte im Container des Rechners {00000000-0000-0000-FFFF-FFFFFFFFFFFF}, "
                + (everything.Count - inMachineContainer - noContainer).ToString(Inv) + " in "
                + containers.Count.ToString(Inv) + " eigenen Containern, " + noContainer.ToString(Inv) + " ohne"
                + " · PCI/ACPI/ROOT/UEFI/HTREE: " + pci.ToString(Inv) + ", davon mit eigenem Container " + pciOwner.ToString(Inv)
                + " · USBSTOR: " + storage.ToString(Inv) + ", davon mit eigenem Container "
                + storageOwner.ToString(Inv)
                + " · Msft Virtual Disk/DVD-ROM: " + vmGlobal.ToString(Inv)
                + ", davon im Container des Rechners " + vmInMachineContainer.ToString(Inv)
                + ", unter dem VHD-Loopback-Controller (ParentIdPrefix "
                + (prefixesHere.Count == 0 ? "–" : string.Join(", ", prefixesHere.ToArray()))
                + ", eingebundene Abbilder) " + vmImage.ToString(Inv)
                + ", sonst (etwa Datenträger einer virtuellen Maschine) "
                + (vmGlobal - vmImage).ToString(Inv));
            List<string> fingerprints = new List<string>();
            int systemEntries = 0, keptEntries = 0;
            // Scans the profile's device entries for anything MediumPattern flags as
            // removable-looking. System-disk entries are counted first, even when the pattern is
            // empty.
            foreach (object item in devices)
            {
                Dictionary<string, object> dev = item as Dictionary<string, object>;
                string key = Json.Str(dev, "instanceId");
                string pattern = MediumPattern(key, Json.Str(dev, "class"));
                MediaEntry entry = media.Of(key);
                if (entry != null && entry.System) systemEntries++;
                if (pattern.Length == 0) continue;
                // A flagged entry is tolerated only if it belongs to the system disk or carries a
                // doubt text. Every other flagged entry becomes a fingerprint and leads to a
                // failure.
                if (entry != null && (entry.System || entry.Doubt.Length > 0))
                {
                    // B14: der Systemdatenträger und Zweifelsfälle bleiben im Steckbrief.
                    keptEntries++;
                    continue;
                }
                fingerprints.Add(pattern + ": " + key);
            }
            List<string> wrong = new List<string>();
            List<string> verblieben = new List<string>();
            HashSet<string> namen = new HashSet<string>(StringComparer.Ordinal);
            long systemDiskCount = 0;
            // Checks each hardware.disks entry for these conditions: the system key must be
            // present; a non-system disk on USB, FireWire, 1394 or VHD is wrong; and removableBoot
            // without system is wrong. The first matching rule wins for each disk.
            foreach (object item in disks)
            {
                Dictionary<string, object> disk = item as Dictionary<string, object>;
                string bus = Json.Str(disk, "bus");
                bool system = Json.Flag(disk, "system");
                bool removableBoot = Json.Flag(disk, "removableBoot");
                if (system) systemDiskCount++;
                // Stores model and serial as "model|serial", so inserted cards can be matched by
                // both values below.
                namen.Add(Json.Str(disk, "model") + "|" + Json.Str(disk, "serial"));
                verblieben.Add(Json.Str(disk, "model") + " (" + bus
                    + (system ? ", system" : "") + (removableBoot ? ", removableBoot" : "") + ")");
                if (disk == null || !disk.ContainsKey("system"))
                {
                    wrong.Add("ohne system: " + Json.Str(disk, "model"));
                    continue;
                }
                if (!system && (bus == "USB" || bus == "FireWire" || bus == "1394" || bus == "VHD"))
                {
                    wrong.Add(bus + ": " + Json.Str(disk, "model"));
                    continue;
                }
                if (removableBoot && !system)
                    wrong.Add("removableBoot ohne system: " + Json.Str(disk, "model"));
            }
            int sdCards = 0;
            foreach (Disk disk in DeviceFacts.ReadDiskList())
            {
                // A disk is treated as a card if its bus code is 12 or 13 or its PnP ID starts
                // with "SD\", and its media type also contains "Removable". System disks are
                // skipped.
                bool isCard = (disk.BusCode == 12 || disk.BusCode == 13
                    || disk.PnpId.StartsWith("SD\\", StringComparison.OrdinalIgnoreCase))
                    && disk.MediaType.IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isCard || disk.IsSystem) continue;
                sdCards++;
                if (namen.Contains(disk.Model + "|" + disk.Serial))
                    wrong.Add("Karte " + RemovableMedia.BusText(disk) + ": " + disk.Model);
            }
            // Fails if hardware.disks is empty or no entry has system set.
            if (disks.Length == 0 || systemDiskCount == 0)
                wrong.Add("kein Datenträger mit system: true");
            Line(sb, "    verbleibende Datenträger (hardware.disks): "
                + (verblieben.Count == 0 ? "keiner" : string.Join(" · ", verblieben.ToArray()))
                + (facts.BootMediumText.Length > 0 ? " · " + facts.BootMediumText : "")
                + " · mit system: " + systemDiskCount.ToString(Inv)
                + " · eingelegte SD-/MMC-Karten laut Windows (nicht System): "
                + sdCards.ToString(Inv));
            Line(sb, "    Einträge, die nach Wechselmedium aussehen, im Computer-Steckbrief: "
                + (fingerprints.Count == 0 ? "keiner" : "FALSCH " + fingerprints.Count.ToString(Inv))
                + " · als Systemdatenträger oder Zweifelsfall verblieben: " + keptEntries.ToString(Inv)
                + " · Einträge des Systemdatenträgers: " + systemEntries.ToString(Inv)
                + " · Datenträger an USB, FireWire oder als Abbild: "
                + (wrong.Count == 0 ? "keiner" : "FALSCH " + string.Join(", ", wrong.ToArray())));
            // At most ten fingerprints are printed; the failure message carries the full count.
            for (int i = 0; i < fingerprints.Count && i < 10; i++)
                Line(sb, "      " + fingerprints[i]);
            if (fingerprints.Count > 0)
                failures.Add("Computer-Steckbrief enthält Einträge von Wechselmedien ("
                    + fingerprints.Count.ToString(Inv) + ")");
            if (wrong.Count > 0)
                failures.Add("Computer-Steckbrief: hardware.disks nennt einen Datenträger "
                    + "an USB, FireWire, eine Karte oder ein Abbild, oder system fehlt");

            // Every smart-card reader, smart card or filter among all devices must appear by
            // instance ID in the profile's device list, compared ignoring case.
            HashSet<string> inDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in devices)
                inDevices.Add(Json.Str(item as Dictionary<string, object>, "instanceId"));
            int cards = 0, cardsInList = 0;
            foreach (PnpDevice dev in everything)
                if (SmartCard(dev))
                {
                    cards++;
                    if (inDevices.Contains(dev.InstanceId)) cardsInList++;
                }
            Line(sb, "    Smartcard-Leser, Smartcards und Filter: " + cards.ToString(Inv)
                + ", im Computer-Steckbrief: " + cardsInList.ToString(Inv)
                + (cards == cardsInList ? "" : " (FALSCH)"));
            if (cards != cardsInList)
                failures.Add("Computer-Steckbrief: ein Smartcard-Leser oder eine Smartcard fehlt");

            // A name that also belongs to a kept device is not searched for, since finding it
            // would not show a leak. Names and serials shorter than five characters are skipped,
            // which keeps very short strings out of the search.
            HashSet<string> inMachine = new HashSet<string>(StringComparer.Ordinal);
            foreach (PnpDevice dev in facts.Devices)
                inMachine.Add(dev.Name);
            List<string> names = new List<string>();
            List<string> serials = new List<string>();
            foreach (PnpDevice dev in media.Omitted)
            {
                if (dev.Name.Length >= 5
                    && !inMachine.Contains(dev.Name) && !names.Contains(dev.Name))
                    names.Add(dev.Name);
                string serial = SerialOf(dev.InstanceId);
                if (serial.Length >= 5 && !serials.Contains(serial))
                    serials.Add(serial);
            }
            int serialsFromMedia = 0;
            // Adds serials and models from the Windows disk list that the device lists may not
            // carry. System disks and disks whose media entry is kept are skipped. Only disks that
            // RemovableMedia.DiskMedium judges to be a medium are used, and serialsFromMedia
            // counts just the serials added here.
            foreach (Disk disk in DeviceFacts.ReadDiskList())
            {
                MediaEntry entry = media.Of(disk.PnpId);
                if (disk.IsSystem) continue;
                if (entry != null && !entry.Omitted) continue;
                if (RemovableMedia.DiskMedium(disk, RemovableMedia.ContainerOf(disk.PnpId),
                    entry != null && entry.Outside))
                {
                    if (disk.Serial.Length >= 5
                        && !serials.Contains(disk.Serial))
                    {
                        serials.Add(disk.Serial);
                        serialsFromMedia++;
                    }
                    if (disk.Model.Length >= 5
                        && !inMachine.Contains(disk.Model) && !names.Contains(disk.Model))
                        names.Add(disk.Model);
                }
            }
            List<string> found = new List<string>();
            // Names are matched case-sensitively in the raw JSON, the unescaped JSON and the text
            // file.
            foreach (string name in names)
                if (json.IndexOf(name, StringComparison.Ordinal) >= 0
                    || jsonText.IndexOf(name, StringComparison.Ordinal) >= 0
                    || txt.IndexOf(name, StringComparison.Ordinal) >= 0)
                    found.Add("Name „" + name + "“");
            // Serials are matched ignoring case, only in the raw JSON and the text file.
            foreach (string serial in serials)
                if (json.IndexOf(serial, StringComparison.OrdinalIgnoreCase) >= 0
                    || txt.IndexOf(serial, StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add("Seriennummer " + serial);
            Line(sb, "    gesucht in steckbrief.json/.txt: " + names.Count.ToString(Inv)
                + " Namen und " + serials.Count.ToString(Inv) + " Seriennummern weggelassener Medien "
                + "(davon " + serialsFromMedia.ToString(Inv) + " aus Win32_DiskDrive) · gefunden: "
                + (found.Count == 0 ? "keiner" : "FALSCH " + string.Join(", ", found.ToArray())));
            if (found.Count > 0)
                failures.Add("Computer-Steckbrief nennt Name oder Seriennummer eines "
                    + "weggelassenen Wechselmediums (" + found.Count.ToString(Inv) + ")");

            // Lists doubtful cases that stay in the profile, with the instance ID passed through
            // MaskedInstance. These are only reported and never become failures.
            Line(sb, "    Zweifelsfälle (bleiben im Computer-Steckbrief): " + media.Doubts.Count.ToString(Inv));
            foreach (MediaEntry entry in media.Doubts)
                Line(sb, "      " + entry.Kind + " · " + MaskedInstance(entry.Device.InstanceId)
                    + " · " + entry.Device.Name + " · " + entry.Doubt);
        }
    }
}
