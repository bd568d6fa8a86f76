/*
 * Checks that removable media are left out of the device facts, and that the counts still add up.
 * A sample is built and serialized to JSON and text. Both outputs are scanned for media
 * identifiers, and the sample's counts are compared with the sample driver store. Two posed
 * starts, from eMMC and from SD card, are written to the folder and checked. Then PosedMediaChecks
 * runs the classification rule on a hand-built device list, and a failed device list is checked
 * last. Each check reports one line through Line and adds a message to failures when it does not
 * hold; nothing throws on a failed check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JsonObj = System.Collections.Generic.Dictionary<string, object>;

namespace DeviceTorravo
{
    internal static partial class SelfTest
    {
        // Wechselmedien in den Beispieldaten: Namen und Seriennummern der Medien stehen weder im
        // JSON noch im Text, 9 Einträge (4 angeschlossen) bleiben weg, und die Zählung geht mit
        // der Treiberliste auf. Danach gestellter Start von der eMMC und von der SD-Karte, die
        // gestellten Fälle der Regel und eine gescheiterte Geräteliste.
        private static void SampleMediaChecks(string folder, StringBuilder sb, List<string> failures)
        {
            // This instance stays unposed; every later scenario builds its own sample before
            // posing it.
            DeviceFacts sample = DeviceFacts.CreateSample(true);
            string json = sample.ToJson();
            string text = sample.ToText(true, true);
            // The hardware object of the parsed JSON is the source for disks and
            // removableMediaOmitted in the checks below.
            JsonObj parsed = Obj(Json.Parse(json), "hardware");
            object[] disks = Json.Array(parsed, "disks");
            // Each identifier is searched as a case-insensitive substring in both JSON and text.
            // Any hit lands in leaked and fails the check, even when samplePass holds.
            string[] removableIds = { "TRANSFER", "ANGEBOTE", "SanDisk Ultra USB Device",
                "Kingston DataTraveler", "4C530001220528115405", "60A44C3FAE22EEC0B9C5009B",
                "Microsoft Virtual Disk", "USBSTOR", "WPDBUSENUM" };
            List<string> leaked = new List<string>();
            foreach (string id in removableIds)
            {
                if (json.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0)
                    leaked.Add(id);
            }
            // The sums tie the sample to the driver store: 212 kept plus 9 omitted must equal
            // KnownDevices, so the store sample must report 221. Likewise 148 present plus 4
            // omitted present must equal its PresentDevices, which is 152. The text line is
            // matched ordinally with CRLF endings and must not start at index 0. The unposed
            // sample must list exactly one disk, marked system, with no removableBoot key at all.
            bool samplePass = sample.MediaOmitted == 9 && sample.Media.OmittedPresent == 4
                && sample.Media.MediaCount == 3 && Json.Number(parsed, "removableMediaOmitted") == 9
                && sample.Media.Doubts.Count == 0
                && text.IndexOf("\r\n  9 Einträge von 3 Wechselmedien (USB-Sticks, SD-Karten, eingebundene Abbilder, Smartphones) nicht aufgenommen.\r\n", StringComparison.Ordinal) > 0
                && sample.Devices.Count == 212 && sample.PresentDevices == 148
                && sample.DeviceCount == 148
                && sample.Devices.Count + sample.MediaOmitted == DriverStore.CreateSample().KnownDevices
                && sample.PresentDevices + sample.Media.OmittedPresent == DriverStore.CreateSample().PresentDevices
                && disks.Length == 1 && Json.Flag((Dictionary<string, object>)disks[0], "system")
                && !((Dictionary<string, object>)disks[0]).ContainsKey("removableBoot");
            // The report rebuilds the sum from live values, e.g. 212 + 9 = 221. "stimmig" shows
            // samplePass only, while leaked identifiers are listed separately.
            Line(sb, "  Beispieldaten, Wechselmedien: " + EntriesOfMedia(sample.MediaOmitted, sample.Media.MediaCount)
                + " weggelassen (" + sample.Media.OmittedPresent.ToString(Inv) + " angeschlossen), "
                + sample.Devices.Count.ToString(Inv) + " + " + sample.MediaOmitted.ToString(Inv)
                + " = " + DriverStore.CreateSample().KnownDevices.ToString(Inv)
                + " bekannte Geräte der Treiberliste · stimmig: " + (samplePass ? "ja" : "NEIN")
                + " · Namen und Seriennummern der Medien in JSON/Text: "
                + (leaked.Count == 0 ? "keine" : "FALSCH " + string.Join(", ", leaked.ToArray())));
            // One message covers both a wrong count and a leaked identifier.
            if (!samplePass || leaked.Count > 0)
                failures.Add("Beispieldaten: Wechselmedien nicht stimmig weggelassen");

            // Read once and reused for both starts, since the posed start must not change the
            // known-device total.
            int knownDevices = DriverStore.CreateSample().KnownDevices;
            // false poses a start from the SD card, true a start from the eMMC. Each pass selects
            // its expected model, bus and name fragment from this flag.
            bool[] starts = { false, true };
            foreach (bool onEmmc in starts)
            {
                DeviceFacts started = DeviceFacts.CreateSample(true);
                started.PoseStartMedium(onEmmc);
                string liveJson = started.ToJson();
                string liveText = started.ToText(true, true);
                string zustand = onEmmc ? "emmc" : "sd";
                // Existing files of the same name in folder are overwritten. The JSON is written
                // without a byte-order mark, the text with one. For the SD pass the names are
                // beispiel-sd-start-steckbrief.json and .txt.
                File.WriteAllText(Path.Combine(folder, "beispiel-" + zustand + "-start-steckbrief.json"), liveJson, new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(folder, "beispiel-" + zustand + "-start-steckbrief.txt"), liveText, new UTF8Encoding(true));

                JsonObj livePnp = Obj(Json.Parse(liveJson), "hardware");
                object[] liveDisks = Json.Array(livePnp, "disks");
                // Both are null when the list is shorter or an entry is not an object. pass tests
                // the length first, so the later reads of firstDisk only run when two disks exist.
                JsonObj firstDisk = liveDisks.Length > 0 ? liveDisks[0] as JsonObj : null;
                JsonObj secondDisk = liveDisks.Length > 1 ? liveDisks[1] as JsonObj : null;
                string expectedModel = onEmmc ? "SanDisk DA4064" : "SanDisk SN64G";
                string expectedBus = onEmmc ? "MMC" : "SD";
                string expectedFragment = onEmmc ? "DA4064" : "SN64G";
                // Counts device entries whose instanceId contains either the fixed fragment or the
                // model fragment of the boot disk. pass expects exactly 4 for both starts.
                int sdHits = 0;
                foreach (object item in Json.Array(livePnp, "devices"))
                {
                    string instanceId = Json.Str(item as JsonObj, "instanceId");
                    if (instanceId.IndexOf("5A1B2C3D", StringComparison.Ordinal) >= 0
                        || instanceId.IndexOf(expectedFragment, StringComparison.Ordinal) >= 0)
                        sdHits++;
                }
                // Find yields null when no row carries the label "Datenträger"; both pass and the
                // report line guard against that.
                FactRow diskRow = started.Rows().Find(delegate (FactRow r) { return r.Label == "Datenträger"; });
                string bootText = onEmmc ? "Windows startet von MMC-Datenträger SanDisk DA4064"
                    : "Windows startet von SD-Datenträger SanDisk SN64G";
                // The expected hint includes its leading padding and CRLF, so a change in the text
                // layout's column width fails this check.
                string hintLine = "  Hinweis:          " + bootText + " – als Systemdatenträger im Computer-Steckbrief, andere Wechselmedien nicht.\r\n";
                // The boot disk must come first, with the expected bus and both system and
                // removableBoot set. The second disk must be non-system and carry no removableBoot
                // key. For the SD start, Media must also treat SampleSdDisk as the system disk.
                // The omitted, kept and present counts must match the unposed sample, so posing
                // the start medium may not shift devices between kept and omitted.
                bool pass = liveDisks.Length == 2 && Json.Str(firstDisk, "bus") == expectedBus
                    && Json.Flag(firstDisk, "system") && Json.Flag(firstDisk, "removableBoot")
                    && secondDisk != null && !Json.Flag(secondDisk, "system")
                    && !secondDisk.ContainsKey("removableBoot")
                    && started.BootMediumText == bootText
                    && diskRow != null && diskRow.Value.StartsWith("Start von " + expectedBus + ": " + expectedModel + " · ", StringComparison.Ordinal)
                    && diskRow.Tip.StartsWith(bootText + ".", StringComparison.Ordinal)
                    && liveText.IndexOf(hintLine, StringComparison.Ordinal) > 0
                    && sdHits == 4
                    && (onEmmc || started.Media.IsSystem(DeviceList.SampleSdDisk))
                    && started.MediaOmitted == 9 && Json.Number(livePnp, "removableMediaOmitted") == 9
                    && started.Devices.Count == 212 && started.PresentDevices == 148 && started.DeviceCount == 148
                    && started.Devices.Count + started.MediaOmitted == knownDevices
                    && started.Media.Doubts.Count == 0;
                // The disk part falls back to "–" when no disk is listed, so the report line
                // itself never indexes an empty array.
                Line(sb, "  Gestellter Start " + (onEmmc ? "von der verlöteten eMMC (Medientyp „Fixed“)"
                    : "von der SD-Karte (-Zustand sd-start)")
                    + ": Datenträger " + (liveDisks.Length > 0 ? Json.Str(firstDisk, "model")
                        + " system=" + Json.Flag(firstDisk, "system").ToString().ToLowerInvariant()
                        + " removableBoot=" + Json.Flag(firstDisk, "removableBoot").ToString().ToLowerInvariant() : "–")
                    + " · Zeile „Datenträger“: " + (diskRow != null ? diskRow.Value : "–")
                    + " · Einträge im Computer-Steckbrief: " + sdHits.ToString(Inv) + " von 4 · Hinweis in steckbrief.txt: "
                    + (liveText.IndexOf(hintLine, StringComparison.Ordinal) > 0 ? "ja" : "NEIN")
                    + " · " + started.Devices.Count.ToString(Inv) + " + " + started.MediaOmitted.ToString(Inv) + " = "
                    + knownDevices.ToString(Inv) + " · stimmig: " + (pass ? "ja" : "NEIN"));
                // The failure message names the start but not which condition failed; the report
                // line above carries the details.
                if (!pass)
                    failures.Add("Gestellter Start " + (onEmmc ? "von der eMMC" : "von der SD-Karte")
                        + ": Systemdatenträger nicht gekennzeichnet oder nicht im Computer-Steckbrief");
            }

            // Runs on its own device and disk lists, independent of the sample used above.
            PosedMediaChecks(sb, failures);

            // -Zustand luecken: die Geräteliste ist gescheitert; removableMediaOmitted bleibt null.
            DeviceFacts dev = DeviceFacts.CreateSample(true);
            // Poses the failed device list on a fresh sample, so the earlier instances are
            // untouched.
            dev.PoseDevicesFailed();
            string devJson = dev.ToJson();
            JsonObj devHw = Obj(Json.Parse(devJson), "hardware");
            // The key must be present with a null value. A missing key or any number fails, and
            // the media must be unread with no devices kept.
            bool devPass = devHw != null && devHw.ContainsKey("removableMediaOmitted") && devHw["removableMediaOmitted"] == null
                && !dev.Media.Read && dev.Devices.Count == 0;
            // Reports the value as null, as the number found, or FEHLT when the key is absent.
            Line(sb, "  Geräteliste gescheitert (-Zustand luecken): removableMediaOmitted "
                + (devHw != null && devHw.ContainsKey("removableMediaOmitted")
                    ? (devHw["removableMediaOmitted"] == null ? "null" : Convert.ToString(devHw["removableMediaOmitted"], Inv)) : "FEHLT")
                + " · stimmig: " + (devPass ? "ja" : "NEIN"));
            if (!devPass)
                failures.Add("Geräteliste gescheitert: removableMediaOmitted behauptet eine Zahl");
        }

        // Gestelltes Gerät der Geräteliste, in die Liste eingetragen.
        private static PnpDevice Posed(List<PnpDevice> l, string className, string name,
            string instanceId, string service, string container, bool present)
        {
            // The same instance is returned after it is added, so callers can set further fields
            // such as ParentIdPrefix on it.
            PnpDevice d = new PnpDevice();
            d.ClassName = className; d.Name = name; d.InstanceId = instanceId;
            d.Service = service; d.ContainerId = container; d.Present = present;
            l.Add(d);
            return d;
        }

        // Gestellter Datenträger mit PNPDeviceID, Bus-Code, Medientyp und Startkennzeichen.
        private static Disk PosedDisk(List<Disk> l, string pnpId, int busCode, string mediaType, bool boot)
        {
            Disk d = new Disk();
            d.PnpId = pnpId; d.BusCode = busCode; d.MediaType = mediaType; d.Boot = boot;
            // Number is taken from the list length before Add, so disks are numbered 0, 1, 2, … in
            // creation order. Model and Interface are the same for every posed disk.
            d.Number = l.Count; d.Model = "Probe"; d.Interface = "SCSI";
            l.Add(d);
            return d;
        }

        /// <summary>
        /// Builds five cases in one shared list and classifies them with a single Classify call.
        /// Each case's expectations therefore hold with the other cases present in the same input.
        /// </summary>
        private static void PosedMediaChecks(StringBuilder sb, List<string> failures)
        {
            List<PnpDevice> devices = new List<PnpDevice>();
            List<Disk> disks = new List<Disk>();

            // Fall 1: virtuelle Maschine - Datenträger und DVD-Laufwerk am VHD-Loopback-Controller
            // bleiben erfasst.
            PnpDevice vscsi = Posed(devices, "SCSIAdapter", "Microsoft VHD Loopback Controller", @"{8E7BD593-6E6C-4C52-86A6-77175494DD8E}\MSVHDHBA\1&3030E83&0&01", "vhdmp", RemovableMedia.MachineContainer, true);
            // This prefix reappears in the instance IDs of the case 2 disk and DVD drive but not
            // in those of case 1.
            vscsi.ParentIdPrefix = "2&1F4ADFFE&0";
            PnpDevice vDisk = Posed(devices, "DiskDrive", "Microsoft Virtual Disk", @"SCSI\DISK&VEN_MSFT&PROD_VIRTUAL_DISK\000000", "disk", RemovableMedia.MachineContainer, true);
            PnpDevice vDvd = Posed(devices, "CDROM", "Microsoft Virtual DVD-ROM", @"SCSI\CDROM&VEN_MSFT&PROD_VIRTUAL_DVD-ROM\000001", "cdrom", RemovableMedia.MachineContainer, true);
            // The case 1 disk is flagged as boot disk, while the case 2 disk below is not; their
            // bus codes differ as well.
            Disk vHdd = PosedDisk(disks, vDisk.InstanceId, 10, "Fixed hard disk media", true);

            // Fall 2: eingebundenes Abbild unter dem Loopback-Controller - virtueller Datenträger
            // und DVD-Laufwerk fallen weg.
            PnpDevice eDisk = Posed(devices, "DiskDrive", "Microsoft Virtual Disk", @"SCSI\DISK&VEN_MSFT&PROD_VIRTUAL_DISK\2&1F4ADFFE&0&000002", "disk", RemovableMedia.MachineContainer, true);
            // This DVD drive is not present, yet bPass still expects it omitted.
            PnpDevice eDvd = Posed(devices, "CDROM", "Microsoft Virtual DVD-ROM", @"SCSI\CDROM&VEN_MSFT&PROD_VIRTUAL_DVD-ROM\2&1F4ADFFE&0&000003", "cdrom", RemovableMedia.MachineContainer, false);
            Disk eHdd = PosedDisk(disks, eDisk.InstanceId, 15, "Fixed hard disk media", false);

            // Fall 3: eingebauter USB-Kartenleser - Adapter und Datenträger bleiben als
            // Zweifelsfall, Volume und Bezeichnung der Karte fallen weg.
            string cardUsbStor = @"USBSTOR\DISK&VEN_GENERIC-&PROD_SD/MMC&REV_1.00\20100201396000000&0";
            // The interface string is the card's instance ID with backslashes turned into '#',
            // prefixed with "_??_" and suffixed with a fixed GUID, e.g. _??_USBSTOR#DISK&…#{…}.
            // The volume and WPD IDs embed it, which ties them to this card.
            string usbCardInterface = "_??_" + cardUsbStor.Replace('\\', '#') + "#{53F56307-B6BF-11D0-94F2-00A0C91EFB8B}";
            PnpDevice usbReader = Posed(devices, "USB", "USB-Massenspeichergerät", @"USB\VID_0BDA&PID_0129\20100201396000000", "USBSTOR", RemovableMedia.MachineContainer, true);
            PnpDevice usbCard = Posed(devices, "DiskDrive", "Generic- SD/MMC USB Device", cardUsbStor, "disk", RemovableMedia.MachineContainer, true);
            PnpDevice usbCardVolume = Posed(devices, "Volume", "Volume", @"STORAGE\VOLUME\" + usbCardInterface, "volume", RemovableMedia.MachineContainer, true);
            // The WPD entry carries the card's label as its name; cPass expects this entry
            // omitted.
            PnpDevice usbCardWpd = Posed(devices, "WPD", "URLAUB", @"SWD\WPDBUSENUM\" + usbCardInterface, "WUDFWpdFs", RemovableMedia.MachineContainer, true);
            Disk usbCardDisk = PosedDisk(disks, cardUsbStor, 7, "Removable Media", false);

            // Fall 4: Kartenleser mit Storport-Treiber (SCSI-Datenträger) - ebenso: Datenträger
            // bleibt als Zweifelsfall, Volume und Bezeichnung der Karte fallen weg.
            string cardGeneric = @"SCSI\DISK&VEN_GENERIC&PROD_SD_CARD\5&1A2B3C4D&0&000000";
            string scsiCardInterface = "_??_" + cardGeneric.Replace('\\', '#') + "#{53F56307-B6BF-11D0-94F2-00A0C91EFB8B}";
            // The PCI reader itself is posed but not asserted in dPass; only the card disk, its
            // volume and its WPD entry are checked.
            PnpDevice pciReader = Posed(devices, "SCSIAdapter", "Realtek PCIE CardReader", @"PCI\VEN_10EC&DEV_5227&SUBSYS_222317AA&REV_01\4&1F2E3D4C&0&00E4", "RtsPer", RemovableMedia.MachineContainer, true);
            PnpDevice scsiCard = Posed(devices, "DiskDrive", "Generic SD Card", cardGeneric, "disk", RemovableMedia.MachineContainer, true);
            PnpDevice scsiCardVolume = Posed(devices, "Volume", "Volume", @"STORAGE\VOLUME\" + scsiCardInterface, "volume", RemovableMedia.MachineContainer, true);
            PnpDevice scsiCardWpd = Posed(devices, "WPD", "FOTOS", @"SWD\WPDBUSENUM\" + scsiCardInterface, "WUDFWpdFs", RemovableMedia.MachineContainer, true);
            Disk scsiCardDisk = PosedDisk(disks, cardGeneric, 12, "Removable Media", false);

            // Fall 5: Smartphone - Verbundgerät und WPD fallen weg, sein Netzwerkadapter und ein
            // USB-Smartcard-Leser bleiben.
            PnpDevice phoneComposite = Posed(devices, "USB", "Apple Mobile Device USB Composite Device", @"USB\VID_05AC&PID_12A8\00008110000A1234", "usbccgp", "{7A1C2B3D-4E5F-5061-8273-94A5B6C7D8E9}", true);
            PnpDevice phoneWpd = Posed(devices, "WPD", "iPhone von Probe", @"USB\VID_05AC&PID_12A8&MI_00\7&1A2B3C4D&0&0000", "WUDFRd", "{7A1C2B3D-4E5F-5061-8273-94A5B6C7D8E9}", true);
            PnpDevice phoneEthernet = Posed(devices, "Net", "Apple Mobile Device Ethernet", @"USB\VID_05AC&PID_12A8&MI_04\7&1A2B3C4D&0&0004", "ipeth", "{7A1C2B3D-4E5F-5061-8273-94A5B6C7D8E9}", true);
            PnpDevice smartCardReader = Posed(devices, "SmartCardReader", "Microsoft Usbccid-Smartcardleser (WUDF)", @"USB\VID_076B&PID_3031\5&2C3D4E5F&0&3", "WUDFRd", "{1B2C3D4E-5F60-5172-8394-A5B6C7D8E9F0}", true);

            // Classifies every posed device against the posed disks. The verdict is then queried
            // per instance ID by IsOmitted, IsSystem and Of.
            MediaVerdict mv = RemovableMedia.Classify(devices, disks);
            bool aPass =
                // Fall 1: virtueller Datenträger und DVD-Laufwerk bleiben erfasst, der Datenträger
                // gilt als System, ist kein Wechsel- oder Startmedium und hat nicht den Bustext "VHD".
                !mv.IsOmitted(vDisk.InstanceId) && !mv.IsOmitted(vDvd.InstanceId) && mv.IsSystem(vDisk.InstanceId)
                && !RemovableMedia.DiskMedium(vHdd, RemovableMedia.MachineContainer, false)
                && !RemovableMedia.BootMedium(vHdd, false) && RemovableMedia.BusText(vHdd) != "VHD";
            // DiskMedium is called here with true as last argument and must return true, whereas
            // case 1 passes false and expects false.
            bool bPass = mv.IsOmitted(eDisk.InstanceId) && mv.IsOmitted(eDvd.InstanceId)
                && RemovableMedia.DiskMedium(eHdd, RemovableMedia.MachineContainer, true);
            // A reader and card that are kept must still carry a non-empty Doubt text, while the
            // volume and the WPD entry tied to the card are omitted.
            bool cPass = !mv.IsOmitted(usbReader.InstanceId) && !mv.IsOmitted(usbCard.InstanceId)
                && mv.Of(usbReader.InstanceId) != null && mv.Of(usbReader.InstanceId).Doubt.Length > 0
                && mv.Of(usbCard.InstanceId).Doubt.Length > 0
                && mv.IsOmitted(usbCardVolume.InstanceId) && mv.IsOmitted(usbCardWpd.InstanceId)
                && RemovableMedia.DiskMedium(usbCardDisk, RemovableMedia.MachineContainer, false);
            // Same pattern as case 3, but the card sits behind a SCSI-style instance ID with a
            // different bus code.
            bool dPass = !mv.IsOmitted(scsiCard.InstanceId)
                && mv.Of(scsiCard.InstanceId) != null && mv.Of(scsiCard.InstanceId).Doubt.Length > 0
                && mv.IsOmitted(scsiCardVolume.InstanceId) && mv.IsOmitted(scsiCardWpd.InstanceId)
                && RemovableMedia.DiskMedium(scsiCardDisk, RemovableMedia.MachineContainer, false);
            // Composite device and WPD entry must be omitted, while the network adapter in the
            // same container and the separate smart card reader stay.
            bool ePass = mv.IsOmitted(phoneWpd.InstanceId) && mv.IsOmitted(phoneComposite.InstanceId)
                && !mv.IsOmitted(phoneEthernet.InstanceId) && !mv.IsOmitted(smartCardReader.InstanceId);
            // The report line lists each case's result separately, but a failure adds only one
            // combined message.
            bool pass = aPass && bPass && cPass && dPass && ePass;
            Line(sb, "  Gestellte Fälle der Regel: Datenträger und DVD-Laufwerk einer virtuellen Maschine bleiben: "
                + (aPass ? "ja" : "NEIN")
                + " · eingebundene Abbilder (VHD, ISO) weg: " + (bPass ? "ja" : "NEIN")
                + " · eingebauter USB-Kartenleser: Fach bleibt als Zweifelsfall, Volume und Bezeichnung der Karte weg: "
                + (cPass ? "ja" : "NEIN") + " · Kartenleser mit Storport-Treiber (SCSI-Datenträger, Bus SD): ebenso: "
                + (dPass ? "ja" : "NEIN") + " · Smartphone weg, sein Netzwerkadapter und ein USB-Smartcard-Leser bleiben: " + (ePass ? "ja" : "NEIN"));
            if (!pass)
                failures.Add("Gestellte Fälle der Wechselmedien-Regel (virtuelle Maschine, Kartenleser, Smartphone)");
        }
    }
}
