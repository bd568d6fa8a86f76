/*
 * Sorts a Plug and Play device inventory into removable media and everything else, using instance
 * IDs, container IDs, services, class names and an optional disk list. Classify first gives each
 * device a role through RoleOf and groups devices that have their own container. It then records
 * root storage devices and judges each with RootOutside. It spreads or withdraws that verdict
 * across devices sharing a container, places leftover volumes and WPD storage by the disk their ID
 * names, records orphaned USB mass-storage nodes, marks system disks, and finally splits devices
 * into kept and omitted. Virtual-disk prefixes come either from the inventory or from the running
 * system's registry, whose result is cached once for the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace DeviceTorravo
{
    /// <summary>
    /// Wechselmedien im Bestand: USB-Sticks, SD-Karten, FireWire-Laufwerke, eingebundene
    /// Abbilder (VHD/ISO), Smartphones und Kameras, ausgewertet aus den Einträgen der Registrierung.
    /// </summary>
    internal static class RemovableMedia
    {
        /// <summary>
        /// Der Sammelbehälter, in den Windows Geräte ohne eigenen Behälter legt.
        /// </summary>
        public const string MachineContainer = "{00000000-0000-0000-FFFF-FFFFFFFFFFFF}";

        // Die Schnittstellenklasse, unter der Windows jeden Datenträger nennt.
        private const string DiskInterface = "#{53F56307-B6BF-11D0-94F2-00A0C91EFB8B}";

        // Eingebundene Abbilder hängen an diesem Bus und am Dienst vhdmp.
        private const string VhdBus = "{8E7BD593-6E6C-4C52-86A6-77175494DD8E}";
        private const string VhdService = "vhdmp";

        /// <summary>
        /// Registry prefix cache: null until the first ImagePrefixesHere call, then it holds that
        /// list for the rest of the process, since nothing in this class resets it.
        /// </summary>
        private static List<string> here;

        /// <summary>
        /// Guards both the null check and the fill of the cache, so concurrent first callers read
        /// the registry only once.
        /// </summary>
        private static readonly object hereLock = new object();

        private static Boolean Is(String a, String b)
        {
            // A null first argument compares as the empty string, so Is(null, "vhdmp") is false
            // and Is(null, "") is true; the comparison ignores case.
            return String.Equals(a ?? "", b, StringComparison.OrdinalIgnoreCase);
        }

        private static String Enumerator(String id)
        {
            // Returns the uppercased text before the first backslash, or the whole ID if it has
            // none; for example "usbstor\Disk&Ven_X\123" gives "USBSTOR" and null gives "".
            String v = (id ?? "").ToUpperInvariant();
            Int32 i = v.IndexOf('\\');
            return i < 0 ? v : v.Substring(0, i);
        }

        /// <summary>
        /// Ein eigener Behälter: weder leer noch der Sammelbehälter des Rechners.
        /// </summary>
        public static Boolean OwnContainer(String container)
        {
            // Both the empty string and the machine-wide container count as "not own", so devices
            // in either are never grouped by container in Classify.
            return !String.IsNullOrEmpty(container) && !Is(container, MachineContainer);
        }

        // Virtuelle Datenträger und DVD-Laufwerke von Windows tragen diese Gerätebezeichner.
        private static Boolean ImageName(String instanceId)
        {
            // The ID is uppercased before the ordinal prefix checks, so its case does not matter;
            // the trailing backslash in each prefix restricts the match to the enumerator and
            // device segments.
            String id = (instanceId ?? "").ToUpperInvariant();
            return id.StartsWith(@"SCSI\DISK&VEN_MSFT&PROD_VIRTUAL_DISK\", StringComparison.Ordinal)
                || id.StartsWith(@"SCSI\CDROM&VEN_MSFT&PROD_VIRTUAL_DVD-ROM\", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ist der Datenträger ein virtueller Datenträger, dessen Bezeichner mit einer der
        /// Unterschriften der eingebundenen Abbilder beginnt?
        /// </summary>
        public static Boolean IsImage(String instanceId, ICollection<String> prefixes)
        {
            // ImageName is false for null or empty IDs, so instanceId is non-null from here on.
            if (!ImageName(instanceId) || prefixes == null)
            {
                return false;
            }

            String id = instanceId.ToUpperInvariant();
            // Keeps only the instance segment after the last backslash; for example
            // "SCSI\DISK&VEN_MSFT&PROD_VIRTUAL_DISK\7&ABC&0&000001" leaves "7&ABC&0&000001".
            String tail = id.Substring(id.LastIndexOf('\\') + 1);

            foreach (String p in prefixes)
            {
                // The prefix must be followed by "&", so "7&ABC" matches the tail "7&ABC&0&000001"
                // but "7&AB" does not; empty prefixes are skipped, and the ordinal comparison
                // against the uppercased tail only matches uppercase prefixes.
                if (p.Length > 0 && tail.StartsWith(p + "&", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Die Unterschriften der virtuellen Datenträger in diesem Bestand.</summary>
        public static List<String> ImagePrefixes(IEnumerable<PnpDevice> devices)
        {
            // Collects the ParentIdPrefix of every inventory device served by vhdmp, without
            // duplicates and in inventory order.
            List<String> list = new List<String>();

            foreach (PnpDevice d in devices)
            {
                // The prefix is taken as the device reports it, without trimming or uppercasing.
                if (Is(d.Service, VhdService) && d.ParentIdPrefix.Length > 0 && !list.Contains(d.ParentIdPrefix))
                {
                    list.Add(d.ParentIdPrefix);
                }
            }

            return list;
        }

        /// <summary>Die Unterschriften der virtuellen Datenträger aus dem laufenden System.</summary>
        public static List<String> ImagePrefixesHere()
        {
            // The whole check-and-fill runs under the lock, so a second caller waits for the first
            // fill rather than starting its own.
            lock (hereLock)
            {
                if (here != null)
                {
                    // Every later call returns this same list instance.
                    return here;
                }

                List<String> list = new List<String>();

                try
                {
                    // The 64-bit registry view is requested explicitly, so the result does not
                    // depend on whether the process itself is 32-bit or 64-bit.
                    using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey bus = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + VhdBus))
                    {
                        if (bus != null)
                        {
                            // The bus key has two levels: device IDs below it, then instance keys
                            // below each device ID, and only the instance keys carry Service and
                            // ParentIdPrefix.
                            foreach (String name in bus.GetSubKeyNames())
                            {
                                // The inner try covers a single device ID, so an unreadable
                                // subtree is skipped while the remaining device IDs are still
                                // read.
                                try
                                {
                                    using (RegistryKey sub = bus.OpenSubKey(name))
                                    {
                                        if (sub == null)
                                        {
                                            continue;
                                        }

                                        foreach (String n in sub.GetSubKeyNames())
                                        {
                                            using (RegistryKey k = sub.OpenSubKey(n))
                                            {
                                                // A missing Service value converts to an empty
                                                // string and is skipped, just like a service other
                                                // than vhdmp.
                                                if (k == null || !Is(Convert.ToString(k.GetValue("Service"), CultureInfo.InvariantCulture), VhdService))
                                                {
                                                    continue;
                                                }

                                                // Trimmed and uppercased so the prefix fits
                                                // IsImage's ordinal comparison against an uppercased
                                                // tail.
                                                String p = Convert.ToString(k.GetValue("ParentIdPrefix"), CultureInfo.InvariantCulture).Trim().ToUpperInvariant();

                                                if (p.Length > 0 && !list.Contains(p))
                                                {
                                                    list.Add(p);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // The list is stored even when it is empty or when reading stopped on an
                // exception, so the registry is read at most once per process.
                here = list;
                return list;
            }
        }

        private static Boolean SdBus(String enumerator)
        {
            // Expects the uppercased enumerator returned by Enumerator, because the comparison is
            // ordinal.
            return enumerator == "SD" || enumerator == "SDBUS" || enumerator == "SDSTOR";
        }

        // Eine Smartcard oder ein Sicherheitsschlüssel hinter einem Kartenleser ist nie ein
        // Wechseldatenträger.
        private static Boolean Security(PnpDevice d)
        {
            // Class names are compared without regard to case, and any of these three classes is
            // enough.
            if (Is(d.ClassName, "SmartCardReader") || Is(d.ClassName, "SmartCard") || Is(d.ClassName, "SmartCardFilter"))
            {
                return true;
            }

            // An instance path segment named SCFILTER also marks the device, wherever it appears
            // in the ID.
            if (d.InstanceId.IndexOf(@"\SCFILTER\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            foreach (String id in d.CompatibleIds)
            {
                // Compatible IDs are checked case-sensitively against these markers; a single
                // matching ID is enough.
                if (id.StartsWith(@"USB\CLASS_0B", StringComparison.Ordinal) || id.IndexOf("UP:F1D0", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            foreach (String id in d.HardwareIds)
            {
                // Hardware IDs are checked for the same marker as the compatible IDs.
                if (id.IndexOf("UP:F1D0", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives each device exactly one role, and the order of the tests decides ties: a disk
        /// record with bus code 15 (VHD in BusText) wins over everything, and Msft virtual IDs are
        /// tested before the general SCSI branch because they also start with SCSI\.
        /// </summary>
        private static Role RoleOf(PnpDevice d, Disk k, List<String> imagePrefixes)
        {
            String id = d.InstanceId.ToUpperInvariant();
            String e = Enumerator(id);

            // k is the disk record whose PnpId equals this instance ID, or null if the disk list
            // has none.
            if (k != null && k.BusCode == 15)
            {
                return Role.Image;
            }

            if (ImageName(id))
            {
                // A virtual-disk ID counts as an image only when no non-negative bus code is known
                // and its tail matches an inventory prefix; otherwise it is treated like any other
                // SCSI disk.
                return (k != null && k.BusCode >= 0) || !IsImage(id, imagePrefixes) ? Role.ScsiDisk : Role.Image;
            }

            if (e == "USBSTOR")
            {
                return Role.UsbDisk;
            }

            if (SdBus(e))
            {
                // Only disk-like SD nodes become cards: matching class, an empty class, or service
                // sdstor or disk; other SD-bus functions get None and never become roots.
                Boolean card = Is(d.ClassName, "DiskDrive") || Is(d.ClassName, "SCSIAdapter") || Is(d.ClassName, "SDHost")
                    || d.ClassName.Length == 0 || Is(d.Service, "sdstor") || Is(d.Service, "disk");
                return card ? Role.SdCard : Role.None;
            }

            if (e == "SBP2")
            {
                return Role.FireWire;
            }

            if (e == "SCSI")
            {
                // SCSI nodes that are neither disk or CD-ROM class nor a DISK, CDROM or SFLOPPY ID
                // become companions, which step 2 treats as part of the physical device without
                // counting them as storage.
                Boolean drive = Is(d.ClassName, "DiskDrive") || Is(d.ClassName, "CDROM")
                    || id.StartsWith(@"SCSI\DISK", StringComparison.Ordinal)
                    || id.StartsWith(@"SCSI\CDROM", StringComparison.Ordinal)
                    || id.StartsWith(@"SCSI\SFLOPPY", StringComparison.Ordinal);
                return drive ? Role.ScsiDisk : Role.Companion;
            }

            // Volumes and WPD storage are never roots; they are placed in step 2 by their
            // container or in step 3 by the disk their ID names.
            if (id.StartsWith(@"STORAGE\VOLUME\", StringComparison.Ordinal))
            {
                return Role.Volume;
            }

            if (id.StartsWith(@"SWD\WPDBUSENUM\", StringComparison.Ordinal))
            {
                return Role.WpdStorage;
            }

            // Any USB device of class WPD counts as a phone or camera root, whatever its service.
            if (e == "USB" && Is(d.ClassName, "WPD"))
            {
                return Role.Phone;
            }

            // USB nodes driven by USBSTOR or UASPStor are mass-storage parents of a disk, not the
            // disk itself; step 4 records those left without an entry.
            if (e == "USB" && (Is(d.Service, "USBSTOR") || Is(d.Service, "UASPStor")))
            {
                return Role.UsbStorage;
            }

            // Plain 1394 devices only help step 2 recognise a FireWire container.
            if (e == "1394")
            {
                return Role.Companion;
            }

            return Role.None;
        }

        /// <summary>
        /// Roles split into roots (see IsRoot), storage roles (every role except None and
        /// Companion) and None, and each step of Classify tests for them by these groups.
        /// </summary>
        private enum Role
        {
            /// <summary>Nichts von dem.</summary>
            None,

            /// <summary>Ein Datenträger, der mit USB ans System kam (USBSTOR).</summary>
            UsbDisk,

            /// <summary>Ein Datenträger auf dem SCSI-Bus (UAS, FireWire, virtueller Datenträger).</summary>
            ScsiDisk,

            /// <summary>Ein eingebundenes Abbild (VHD/ISO).</summary>
            Image,

            /// <summary>Eine SD-/MMC-Karte am SD-Bus.</summary>
            SdCard,

            /// <summary>Ein Datenträger an FireWire.</summary>
            FireWire,

            /// <summary>Ein WPD-Gerät am USB: ein Smartphone oder eine Kamera.</summary>
            Phone,

            /// <summary>Ein Windows-Volume.</summary>
            Volume,

            /// <summary>Ein Speichergerät eines WPD-Geräts.</summary>
            WpdStorage,

            /// <summary>Ein Massenspeicher-Knoten am USB (USBSTOR, UASPStor).</summary>
            UsbStorage,

            /// <summary>Ein weiteres Gerät am SCSI- oder FireWire-Bus ohne eigene Speicherklasse.</summary>
            Companion
        }

        private static Boolean IsRoot(Role r)
        {
            // These six roles are exactly the ones step 1 of Classify records as devices of their
            // own and passes to RootOutside.
            return r == Role.UsbDisk || r == Role.ScsiDisk || r == Role.Image
                || r == Role.SdCard || r == Role.FireWire || r == Role.Phone;
        }

        private static Boolean Storage(Role r)
        {
            // Besides the roots this also covers Volume, WpdStorage and UsbStorage, which later
            // steps may add as entries.
            return r != Role.None && r != Role.Companion;
        }

        /// <summary>
        /// Gehört das Gerät nur zum Speicher: eine Speicherrolle, ein USB-Verbundgerät oder ein USB-Hub.
        /// </summary>
        private static Boolean StorageOnly(Role r, PnpDevice d)
        {
            // Any role, Companion included, counts as storage-only, so a container holding only
            // role devices and the USB plumbing below still qualifies in step 2.
            if (r != Role.None)
            {
                return true;
            }

            // Outside the USB enumerator a device without a role always breaks storage-only.
            if (Enumerator(d.InstanceId) != "USB")
            {
                return false;
            }

            // USB composite parents (usbccgp), hubs, and USB-class devices without a service are
            // only plumbing and do not count as further functions.
            return Is(d.Service, "usbccgp")
                || d.Service.StartsWith("USBHUB", StringComparison.OrdinalIgnoreCase)
                || (d.Service.Length == 0 && Is(d.ClassName, "USB"));
        }

        private static String KindOf(Role r, Boolean fireWire)
        {
            // The fireWire flag only changes the ScsiDisk text; step 1 always passes false, so a
            // SCSI disk first reads as UAS until step 2 may rewrite its Kind with the container's
            // FireWire flag. Companion and None fall to the default text.
            switch (r)
            {
                case Role.UsbDisk: return "USB-Datenträger";
                case Role.ScsiDisk: return fireWire ? "FireWire-Datenträger" : "USB-Datenträger (UAS)";
                case Role.Image: return "eingebundenes Abbild (VHD/ISO)";
                case Role.SdCard: return "SD-/MMC-Karte";
                case Role.FireWire: return "FireWire-Datenträger";
                case Role.Phone: return "Smartphone oder Kamera (WPD)";
                case Role.Volume: return "Volume";
                case Role.WpdStorage: return "WPD-Speichergerät";
                case Role.UsbStorage: return "USB-Massenspeicher-Knoten";
                default: return "weiterer Eintrag des Mediums";
            }
        }

        private static MediaEntry Add(MediaVerdict v, PnpDevice d, String kind, String medium)
        {
            MediaEntry e = new MediaEntry();
            e.Device = d;
            e.Kind = kind;
            e.Medium = medium;
            // Entries are keyed by instance ID, so adding a device that already has an entry
            // replaces the earlier one.
            v.Entries[d.InstanceId] = e;
            return e;
        }

        /// <summary>
        /// Der Datenträger, auf dem ein Volume liegt, gelesen aus dem Gerätebezeichner des Volumes.
        /// </summary>
        public static String LinkedDisk(String instanceId)
        {
            String id = instanceId ?? "";
            // The marker "\_??_" starts the embedded path of the underlying device; without it the
            // ID names no disk and the result is "".
            Int32 i = id.IndexOf(@"\_??_", StringComparison.Ordinal);

            if (i < 0)
            {
                return "";
            }

            // The search starts at the marker, and the constant's leading "#" keeps the separator
            // before the interface class out of the result.
            Int32 j = id.IndexOf(DiskInterface, i, StringComparison.OrdinalIgnoreCase);

            if (j < 0)
            {
                return "";
            }

            // Skips the five marker characters and turns "#" back into "\"; for example
            // "STORAGE\VOLUME\_??_USBSTOR#DISK&VEN_X#123&0#{...}" gives
            // "USBSTOR\DISK&VEN_X\123&0".
            return id.Substring(i + 5, j - i - 5).Replace('#', '\\');
        }

        /// <summary>
        /// Liegt ein Datenträger außerhalb des Rechners? Bei einem Zweifel steht der Grund in <paramref name="doubt"/>.
        /// </summary>
        private static Boolean RootOutside(PnpDevice d, Role r, Disk k,
            Dictionary<String, List<PnpDevice>> byContainer, out String doubt)
        {
            // doubt is always assigned, so callers can read its Length even when the answer is
            // clear.
            doubt = "";
            String cont = d.ContainerId;
            Boolean own = OwnContainer(cont);
            Boolean empty = cont.Length == 0;

            switch (r)
            {
                case Role.Image:
                    // Mounted images always count as outside, whatever their container.
                    return true;

                case Role.UsbDisk:
                case Role.FireWire:
                case Role.Phone:
                    // USB disks, FireWire disks and phones count as outside only with their own
                    // container; every other case returns false with a doubt text chosen by the
                    // missing container, the phone role or the bus.
                    if (own)
                    {
                        return true;
                    }

                    if (empty)
                    {
                        doubt = "ohne Container-ID";
                    }
                    else if (r == Role.Phone)
                    {
                        doubt = "WPD-Gerät am USB im Container des Rechners";
                    }
                    else
                    {
                        doubt = (r == Role.UsbDisk ? "USB" : "FireWire") + "-Datenträger im Container des Rechners "
                            + "(Fach eines eingebauten Kartenlesers oder Stick an einem internen Anschluss)";
                    }

                    return false;

                case Role.ScsiDisk:
                    // A disk record with bus code 7 or 4 (USB or FireWire in BusText) settles the
                    // case before the container is considered.
                    if (k != null && (k.BusCode == 7 || k.BusCode == 4))
                    {
                        return true;
                    }

                    if (!own)
                    {
                        // In the machine or an empty container the disk stays inside; it gets a
                        // doubt only if it is not the system disk and DiskMedium, given only the
                        // machine container and no outside hint, still finds bus or media type
                        // removable.
                        if (k != null && !k.IsSystem && DiskMedium(k, MachineContainer, false))
                        {
                            doubt = @"Datenträger im Container des Rechners, den Windows als Wechselmedium beschreibt (Fach eines eingebauten Kartenlesers?)";
                        }
                        return false;
                    }

                    List<PnpDevice> box;

                    // With its own container the disk counts as outside when any device sharing
                    // that container enumerates under USB, SBP2 or 1394; byContainer holds every
                    // own container, so the lookup only fails if the map is built differently.
                    if (byContainer.TryGetValue(cont, out box))
                    {
                        foreach (PnpDevice p in box)
                        {
                            String e = Enumerator(p.InstanceId);

                            if (e == "USB" || e == "SBP2" || e == "1394")
                            {
                                return true;
                            }
                        }
                    }

                    doubt = "Datenträger mit eigenem Container, aber weder an USB noch an FireWire "
                        + "(eSATA, Thunderbolt oder Wechselrahmen?)";
                    return false;

                case Role.SdCard:
                    // For SD cards the media type text decides first, "Removable" before "Fixed";
                    // only without either does the container matter.
                    if (k != null && k.MediaType.IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }

                    if (k != null && k.MediaType.IndexOf("Fixed", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return false;
                    }

                    if (own)
                    {
                        return true;
                    }

                    // A present card in the machine container is taken as internal without doubt;
                    // an absent one or one without a container gets a doubt instead.
                    if (!empty && d.Present)
                    {
                        return false;
                    }

                    doubt = empty
                        ? "ohne Container-ID"
                        : "SD/MMC nicht angeschlossen, im Container des Rechners (eMMC oder Karte?)";
                    return false;
            }

            // Roles that are not roots never count as outside here; Classify only calls this for
            // roots.
            return false;
        }

        /// <summary>
        /// Sortiert den Bestand in Wechselmedien und Übriges.
        /// </summary>
        public static MediaVerdict Classify(List<PnpDevice> devices, List<Disk> disks)
        {
            MediaVerdict v = new MediaVerdict();

            // A null inventory gives an empty verdict with Read left unset, so callers can tell
            // "not read" from "nothing found".
            if (devices == null)
            {
                return v;
            }

            v.Read = true;

            // Disks are indexed by PnpId without regard to case; disks with an empty PnpId are
            // left out, and a later disk with the same PnpId replaces an earlier one.
            Dictionary<String, Disk> diskById = new Dictionary<String, Disk>(StringComparer.OrdinalIgnoreCase);

            if (disks != null)
            {
                foreach (Disk d in disks)
                {
                    if (d.PnpId.Length > 0)
                    {
                        diskById[d.PnpId] = d;
                    }
                }
            }

            // Image prefixes come from this inventory, not from the registry, so Classify depends
            // only on its arguments.
            List<String> imagePrefixes = ImagePrefixes(devices);
            Dictionary<String, PnpDevice> byId = new Dictionary<String, PnpDevice>(StringComparer.OrdinalIgnoreCase);
            Dictionary<String, List<PnpDevice>> byContainer = new Dictionary<String, List<PnpDevice>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<PnpDevice, Role> role = new Dictionary<PnpDevice, Role>();

            foreach (PnpDevice d in devices)
            {
                byId[d.InstanceId] = d;

                Disk k;
                diskById.TryGetValue(d.InstanceId, out k);
                // Each device's role is computed once here and reused by every later step.
                role[d] = RoleOf(d, k, imagePrefixes);

                // Only devices with their own container are grouped, so the machine container and
                // empty containers never reach step 2.
                if (OwnContainer(d.ContainerId))
                {
                    List<PnpDevice> list;

                    if (!byContainer.TryGetValue(d.ContainerId, out list))
                    {
                        list = new List<PnpDevice>();
                        byContainer[d.ContainerId] = list;
                    }

                    list.Add(d);
                }
            }

            // Schritt 1: die Datenträger selbst.
            foreach (PnpDevice d in devices)
            {
                Role r = role[d];

                if (!IsRoot(r))
                {
                    continue;
                }

                Disk k;
                diskById.TryGetValue(d.InstanceId, out k);

                // The medium key is the container ID when the device has its own container,
                // otherwise its instance ID, so all parts of one physical device share one medium.
                MediaEntry e = Add(v, d, KindOf(r, false),
                    OwnContainer(d.ContainerId) ? d.ContainerId : d.InstanceId);
                String doubt;
                // RootOutside reads byContainer, which is why the grouping loop above must finish
                // before this step.
                e.Outside = RootOutside(d, r, k, byContainer, out doubt);
                e.Doubt = doubt;
                e.System = k != null && k.IsSystem;

                // Adds a doubt only for Msft virtual IDs that RootOutside left inside without one,
                // when the inventory names no vhdmp prefix and no bus code is known.
                if (r == Role.ScsiDisk && !e.Outside && e.Doubt.Length == 0
                    && ImageName(d.InstanceId) && imagePrefixes.Count == 0 && (k == null || k.BusCode < 0))
                {
                    e.Doubt = @"Msft Virtual Disk/DVD-ROM ohne VHD-Loopback-Controller in der Geräteliste (Abbild oder Datenträger einer virtuellen Maschine?)";
                }
            }

            // Schritt 2: die übrigen Geräte im Behälter eines Datenträgers oder eines reinen Speichergeräts.
            HashSet<String> seen = new HashSet<String>(StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<String, List<PnpDevice>> box in byContainer)
            {
                // Per container: security marks a smartcard or key device, pinned a system root,
                // phone an outside phone root, theirs any outside root, hardware any root, media a
                // volume, WPD storage or USB storage node, fireWire an SBP2 or 1394 device, and
                // storageOnly that every device passes StorageOnly.
                Boolean security = false, pinned = false, phone = false;
                Boolean theirs = false, hardware = false, media = false, fireWire = false;
                Boolean storageOnly = true;
                String doubt = "";

                foreach (PnpDevice d in box.Value)
                {
                    Role r = role[d];

                    if (Security(d))
                    {
                        security = true;
                    }

                    if (!StorageOnly(r, d))
                    {
                        storageOnly = false;
                    }

                    if (r == Role.Volume || r == Role.WpdStorage || r == Role.UsbStorage)
                    {
                        media = true;
                    }

                    String e = Enumerator(d.InstanceId);

                    if (e == "SBP2" || e == "1394")
                    {
                        fireWire = true;
                    }

                    // Within a container only step 1 root entries exist at this point, so a
                    // non-null entry marks a root.
                    MediaEntry m = v.Of(d.InstanceId);

                    if (m != null)
                    {
                        hardware = true;

                        if (m.Outside)
                        {
                            theirs = true;
                        }

                        if (m.System)
                        {
                            pinned = true;
                        }

                        if (m.Outside && r == Role.Phone)
                        {
                            phone = true;
                        }

                        if (doubt.Length == 0)
                        {
                            // Keeps the first non-empty root doubt in list order; an empty doubt
                            // leaves the slot open for a later root.
                            doubt = m.Doubt;
                        }
                    }
                }

                // A container is evaluated only if it holds a root, or holds media and nothing but
                // storage-only devices; for example a volume beside a usbccgp parent qualifies,
                // while a volume beside a device of another class and service is left for step 3.
                if (!hardware && !(media && storageOnly))
                {
                    continue;
                }

                seen.Add(box.Key);

                foreach (PnpDevice d in box.Value)
                {
                    Role r = role[d];
                    MediaEntry m = v.Of(d.InstanceId);

                    // The branches are tried in this priority: security, then a system root, then
                    // a container whose roots are all inside, then phone or storage-only, then a
                    // mixed device with an outside root.
                    if (security)
                    {
                        if (m != null && m.Outside)
                        {
                            // With a security device no root stays outside, and storage devices
                            // without an entry are only added as doubts.
                            m.Outside = false;
                            m.Doubt = "gehört zu einem Gerät mit Smartcard oder Sicherheitsschlüssel";
                        }
                        else if (m == null && Storage(r))
                        {
                            Add(v, d, KindOf(r, fireWire), box.Key).Doubt = "gehört zu einem Gerät mit Smartcard oder Sicherheitsschlüssel";
                        }
                    }
                    else if (pinned)
                    {
                        // In a container with a system root every device that has a role,
                        // companions included, becomes part of the outside system medium, and any
                        // earlier doubt is cleared.
                        if (r != Role.None)
                        {
                            if (m == null)
                            {
                                m = Add(v, d, KindOf(r, fireWire), box.Key);
                            }

                            m.System = true;
                            m.Outside = true;
                            m.Doubt = "";
                            m.Medium = box.Key;
                        }
                    }
                    else if (!theirs && hardware)
                    {
                        // Roots exist but none is outside: storage devices are added as doubts,
                        // repeating the first root doubt if there is one.
                        if (m == null && Storage(r))
                        {
                            Add(v, d, KindOf(r, fireWire), box.Key).Doubt = doubt.Length > 0
                                ? "gehört zu einem Zweifelsfall: " + doubt
                                : "gehört zu einem Datenträger, der als Teil des Rechners gilt";
                        }
                    }
                    else if (phone || storageOnly)
                    {
                        // Every device in a phone or storage-only container becomes outside,
                        // except network-class devices beside a phone; this includes role-less
                        // plumbing, which KindOf names with its default text.
                        if (!phone || !Is(d.ClassName, "Net"))
                        {
                            if (m == null)
                            {
                                m = Add(v, d, KindOf(r, fireWire), box.Key);
                            }

                            m.Outside = true;
                            m.Doubt = "";
                            m.Medium = box.Key;
                            // Kind is rewritten with the container's FireWire flag, so a SCSI disk
                            // root beside an SBP2 or 1394 device now reads as a FireWire disk.
                            m.Kind = KindOf(r, fireWire);
                        }
                    }
                    else if (m != null && m.Outside)
                    {
                        // An outside root sharing its container with other functions is withdrawn
                        // and kept as a doubt.
                        m.Outside = false;
                        m.Doubt = "Speicherteil eines Geräts mit weiteren Funktionen (Dockingstation, Monitor, Konferenzgerät)";
                    }
                    else if (r == Role.Volume || r == Role.WpdStorage)
                    {
                        // Volumes and WPD storage of such a mixed device still count as outside
                        // media.
                        m = Add(v, d, KindOf(r, fireWire) + " eines eingelegten Mediums", box.Key);
                        m.Outside = true;
                    }
                    else if (m == null && Storage(r))
                    {
                        // Remaining storage roles without an entry, such as USB storage nodes, are
                        // added only as doubts.
                        Add(v, d, KindOf(r, fireWire), box.Key).Doubt = "Speicherteil eines Geräts mit weiteren Funktionen (Dockingstation, Monitor, Konferenzgerät)";
                    }
                }
            }

            // Schritt 3: Volumes und WPD-Speicher, deren Behälter noch nicht ausgewertet wurde,
            // folgen dem Datenträger, auf dem sie liegen.
            foreach (PnpDevice d in devices)
            {
                Role r = role[d];

                // Only volumes and WPD storage that have no entry yet are placed here.
                if ((r != Role.Volume && r != Role.WpdStorage) || v.Entries.ContainsKey(d.InstanceId))
                {
                    continue;
                }

                // Devices in a container step 2 evaluated keep whatever step 2 left them.
                if (OwnContainer(d.ContainerId) && seen.Contains(d.ContainerId))
                {
                    continue;
                }

                // The linked disk's entry, device and disk record are looked up by the ID
                // LinkedDisk reads; each stays null when the link is empty or unknown.
                String linked = LinkedDisk(d.InstanceId);
                MediaEntry under = v.Of(linked);
                PnpDevice holder = null;

                if (linked.Length > 0)
                {
                    byId.TryGetValue(linked, out holder);
                }

                Disk k = null;

                if (linked.Length > 0)
                {
                    diskById.TryGetValue(linked, out k);
                }

                // The system flag can come from the disk's entry or directly from its disk record.
                Boolean system = (under != null && under.System) || (k != null && k.IsSystem);
                // Only the exact machine-wide container counts here, not an empty container.
                Boolean inMachine = holder != null && Is(holder.ContainerId, MachineContainer);

                MediaEntry e = new MediaEntry();
                e.Device = d;
                e.Kind = KindOf(r, false);
                e.Medium = linked.Length > 0 ? linked : d.InstanceId;

                // The first matching case wins: system disk, outside disk, card reader of the
                // machine, doubtful disk, unknown USBSTOR disk, unlinked WPD storage, and
                // otherwise a doubt only for volumes with their own container.
                if (system)
                {
                    // A system volume inherits the disk's outside verdict, and is inside if the
                    // disk has no entry.
                    e.Outside = under != null && under.Outside;
                    e.System = true;
                }
                else if (under != null && under.Outside)
                {
                    e.Outside = true;
                }
                else if (inMachine && (r == Role.WpdStorage || role[holder] == Role.UsbDisk
                    || (k != null && DiskMedium(k, MachineContainer, false))))
                {
                    e.Outside = true;
                    e.Kind += " einer Karte im Kartenleser des Rechners";
                }
                else if (under != null && under.Doubt.Length > 0)
                {
                    e.Doubt = "auf einem Zweifelsfall: " + under.Doubt;
                }
                else if (holder == null && linked.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase))
                {
                    // A USBSTOR link counts as outside even when that disk is missing from the
                    // inventory.
                    e.Outside = true;
                }
                else if (holder == null && r == Role.WpdStorage)
                {
                    e.Doubt = "WPD-Speichergerät ohne Zuordnung zu einem Datenträger";
                }
                else
                {
                    if (!OwnContainer(d.ContainerId))
                    {
                        // Volumes without a link in the machine or no container get no entry at
                        // all and so end up kept without doubt.
                        continue;
                    }

                    e.Doubt = "Volume mit eigenem Container ohne Zuordnung zu einem Datenträger";
                }

                v.Entries[d.InstanceId] = e;
            }

            // Schritt 4: USB-Massenspeicher-Knoten ohne Datenträger.
            foreach (PnpDevice d in devices)
            {
                // USB storage nodes that neither step 2 nor an earlier step recorded are added
                // here, always with a doubt.
                if (role[d] != Role.UsbStorage || v.Entries.ContainsKey(d.InstanceId))
                {
                    continue;
                }

                String cont = d.ContainerId;
                // The doubt text depends on the container: none, own, or the machine container.
                Add(v, d, KindOf(Role.UsbStorage, false), OwnContainer(cont) ? cont : d.InstanceId).Doubt =
                    cont.Length == 0
                        ? "ohne Container-ID"
                        : OwnContainer(cont)
                            ? "USB-Massenspeicher-Knoten ohne Datenträger"
                            : "USB-Massenspeicher-Knoten im Container des Rechners (eingebauter Kartenleser oder Stick an einem internen Anschluss)";
            }

            // Schritt 5: der Systemdatenträger wird immer gekennzeichnet.
            if (disks != null)
            {
                foreach (Disk k in disks)
                {
                    PnpDevice d;

                    // Only system disks whose PnpId names an inventory device are marked; others
                    // are skipped.
                    if (!k.IsSystem || !byId.TryGetValue(k.PnpId, out d))
                    {
                        continue;
                    }

                    MediaEntry e = v.Of(d.InstanceId);

                    if (e == null)
                    {
                        // A system disk without an entry gets one under its own instance ID, so
                        // the system flag is never lost.
                        e = Add(v, d, "interner Systemdatenträger", d.InstanceId);
                    }

                    e.System = true;
                }
            }

            // Schritt 6: Aufteilung in ausgelassene und behaltene Geräte.
            foreach (PnpDevice d in devices)
            {
                MediaEntry e = v.Of(d.InstanceId);

                // Each device ends up in exactly one of the two lists; devices without an entry
                // are kept.
                if (e != null && e.Omitted)
                {
                    v.Omitted.Add(d);
                }
                else
                {
                    v.Kept.Add(d);
                }

                // Only kept entries with a doubt text are reported as doubts.
                if (e != null && !e.Omitted && e.Doubt.Length > 0)
                {
                    v.Doubts.Add(e);
                }
            }

            return v;
        }

        /// <summary>
        /// Ist das Gerät schon an seinem Bezeichner als Wechselmedium zu erkennen: USB-Massenspeicher,
        /// WPD-Gerät oder eingebundenes Abbild dieses Systems?
        /// </summary>
        public static Boolean ObviousMedium(String instanceId)
        {
            // Uppercased first, so the prefix tests and the image check do not depend on case; the
            // image check reads the registry prefixes, which the first call in the process loads.
            String id = (instanceId ?? "").ToUpperInvariant();
            return id.StartsWith(@"USBSTOR\", StringComparison.Ordinal)
                || id.IndexOf(@"\_??_USBSTOR#", StringComparison.Ordinal) >= 0
                || id.StartsWith(@"SWD\WPDBUSENUM\", StringComparison.Ordinal)
                || IsImage(id, ImagePrefixesHere());
        }

        /// <summary>
        /// Beschreibt der Datenträgerbestand den Datenträger als wechselbar: Bus USB, FireWire oder VHD,
        /// eine wechselbare SD-/MMC-Karte oder ein eingebundenes Abbild.
        /// </summary>
        public static Boolean DiskMedium(Disk d, String container, Boolean deviceOutside)
        {
            // Decides by bus code first, then by media type, then by interface or enumerator, and
            // falls back to deviceOutside.
            Int32 bus = d.BusCode;
            String e = Enumerator(d.PnpId);

            // Bus codes 7, 4 and 15 (USB, FireWire, VHD in BusText) always count, and so does an
            // unknown bus whose ID matches a registry image prefix.
            if (bus == 7 || bus == 4 || bus == 15 || (bus < 0 && IsImage(d.PnpId, ImagePrefixesHere())))
            {
                return true;
            }

            // For SD or MMC (codes 12 and 13, or an SD enumerator) the media type decides,
            // "Removable" before "Fixed", and without either the outside hint or an own container
            // does; for example RootOutside passes the machine container and false, so there only
            // the media type can yield true.
            if (bus == 12 || bus == 13 || SdBus(e))
            {
                if (d.MediaType.IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                if (d.MediaType.IndexOf("Fixed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                // Ohne Medientyp entscheidet der Behälter.
                return deviceOutside || OwnContainer(container);
            }

            if (bus < 0)
            {
                // Only with an unknown bus code do interface or enumerator hints count; a known
                // code other than those above falls through to deviceOutside.
                if (Is(d.Interface, "USB") || Is(d.Interface, "1394") || e == "USBSTOR" || e == "SBP2")
                {
                    return true;
                }
            }

            return deviceOutside;
        }

        /// <summary>
        /// Startet das System von einem Wechselmedium oder von einer SD-/MMC-Karte?
        /// </summary>
        public static Boolean BootMedium(Disk d, Boolean outside)
        {
            // Only the system disk can be a boot medium; it counts when it is outside or sits on
            // an SD or MMC bus or enumerator.
            if (!d.IsSystem)
            {
                return false;
            }

            return outside || d.BusCode == 12 || d.BusCode == 13 || SdBus(Enumerator(d.PnpId));
        }

        /// <summary>
        /// Der Bus eines Datenträgers als Text: USB, FireWire, SD, MMC, VHD oder die Angabe des Bestands.
        /// </summary>
        public static String BusText(Disk d)
        {
            // Known codes map directly; otherwise an unknown-bus image, an SD enumerator and a
            // 1394 interface are tried in that order before the inventory's own Bus text, or
            // Interface when Bus is empty.
            switch (d.BusCode)
            {
                case 7: return "USB";
                case 4: return "FireWire";
                case 12: return "SD";
                case 13: return "MMC";
                case 15: return "VHD";
                default:
                    if (d.BusCode < 0 && IsImage(d.PnpId, ImagePrefixesHere()))
                    {
                        return "VHD";
                    }
                    if (SdBus(Enumerator(d.PnpId)))
                    {
                        return "SD";
                    }
                    if (Is(d.Interface, "1394"))
                    {
                        return "FireWire";
                    }
                    return d.Bus.Length > 0 ? d.Bus : d.Interface;
            }
        }

        /// <summary>
        /// Der Behälter eines Geräts aus seinem Registrierungsschlüssel.
        /// </summary>
        public static String ContainerOf(String instanceId)
        {
            // Reads the ContainerID value of the device's Enum key; a missing key or value gives
            // "".
            if (String.IsNullOrEmpty(instanceId))
            {
                return "";
            }

            try
            {
                using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instanceId))
                {
                    Object v = k == null ? null : k.GetValue("ContainerID");
                    // Trimmed and uppercased so the value lines up with MachineContainer and the
                    // other container IDs.
                    return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim().ToUpperInvariant();
                }
            }
            catch
            {
                // Any registry error also gives "", which OwnContainer treats as having no own
                // container.
                return "";
            }
        }
    }
}
