/*
 * Collects a machine's hardware identity from WMI and the registry into one object, filters
 * removable media out of its disk and media-serial lists, and renders the result as JSON, a
 * one-line summary, a tooltip and an indented text block. Capture reads each source in its own try
 * block, so a failing query only appends a labelled message to Errors and leaves that field empty.
 * Raw disk, physical-media and CD-ROM rows go into private lists, and DiskIds and MediaSerials
 * stay empty until LeaveOutMedia filters those lists against an OmittedMedia description. The Pose
 * methods fill the same private lists without WMI, and CreateSample builds a filled instance from
 * a DeviceFacts object instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DeviceTorravo
{
    internal class IdentityDisk
    {
        public string Model = "";
        public string Serial = "";
        public string Bus = "";
    }

    internal class IdentityNic
    {
        public string Mac = "";
        public bool Physical;
        public string Name = "";
    }

    /// <summary>
    /// Describes which media LeaveOutMedia drops: ids compare case-insensitively, KeptIds beats
    /// DiskIds, SystemNumbers keeps disks by index, DiskNumbers matches PHYSICALDRIVE tags, and
    /// Optical with DeviceOmitted decide CD-ROM media.
    /// </summary>
    internal class OmittedMedia
    {
        public readonly HashSet<string> DiskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> KeptIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<long> DiskNumbers = new HashSet<long>();
        public readonly HashSet<long> SystemNumbers = new HashSet<long>();
        public bool Optical;
        public Predicate<string> DeviceOmitted;
    }

    internal class DeviceIdentity
    {
        /// <summary>
        /// Written into the JSON as identitySchema.
        /// </summary>
        public const int Schema = 1;
        /// <summary>
        /// Caps RAM serials, disk entries and media serials; entries past the cap are dropped
        /// without being counted anywhere.
        /// </summary>
        public const int MaxItems = 16;
        public const int MaxNics = 32;
        /// <summary>
        /// These messages go into Errors in place of a TPM hash.
        /// </summary>
        public const string TpmNoRights = "tpmEk: keine Administratorrechte";
        public const string TpmNotCaptured = "tpmEk: von Device-TorraVo nicht erhoben";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string CapturedAtUtc = "";
        public string CaptureEnv = "windows";
        public string SmbiosUuid = "";
        public string BiosSerial = "";
        public string BaseboardSerial = "";
        public string BaseboardProduct = "";
        public string SystemSku = "";
        public string ChassisType = "";
        public string CpuModel = "";
        public string EnclosureSerial = "";
        public string AssetTag = "";
        public string ProductSerial = "";
        public List<string> RamModuleSerials = new List<string>();
        public List<string> MediaSerials = new List<string>();
        public List<IdentityDisk> DiskIds = new List<IdentityDisk>();
        public List<IdentityNic> Nics = new List<IdentityNic>();
        public string TpmEkSha256 = "";
        public string TpmEkSource = "";
        public List<string> Errors = new List<string>();
        /// <summary>
        /// Counts only disks dropped as removable media, not those cut off by MaxItems.
        /// </summary>
        public int DisksOmitted;
        public int MediaSerialsOmitted;

        /// <summary>
        /// Raw rows from Capture or the Pose methods; only LeaveOutMedia turns them into the public
        /// lists.
        /// </summary>
        private List<ReadDisk> readDisks = new List<ReadDisk>();
        private List<ReadMedium> readMedia = new List<ReadMedium>();
        private List<string[]> readOptical = new List<string[]>();

        private class ReadDisk
        {
            public IdentityDisk Disk;
            public string DeviceId = "";
            public string PnpId = "";
            public string MediaType = "";
            /// <summary>
            /// -1 means WMI gave no Index, and OmittedDisk then skips the SystemNumbers check.
            /// </summary>
            public long Index = -1L;
        }

        private class ReadMedium
        {
            public string Tag = "";
            public string Serial = "";
        }

        /// <summary>
        /// Queries each source independently, so one failing WMI class does not stop the rest; the
        /// raw disk and media rows still need LeaveOutMedia before DiskIds and MediaSerials hold
        /// anything.
        /// </summary>
        public static DeviceIdentity Capture(bool admin)
        {
            DeviceIdentity id = new DeviceIdentity();
            
            id.CapturedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv);
            try
            {
                // WinPE is recognised only by the presence of the MiniNT key; the 64-bit view lets
                // a 32-bit process see the same key.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey mini = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT"))
                    if (mini != null) id.CaptureEnv = "winpe";
            }
            catch (Exception ex)
            {
                id.Errors.Add("env: " + ex.Message);
            }

            try { id.SmbiosUuid = DeviceFacts.S(One("SELECT UUID FROM Win32_ComputerSystemProduct"), "UUID"); }
            catch (Exception ex) { id.Errors.Add("smbiosUuid: " + ex.Message); }
            try { id.BiosSerial = DeviceFacts.S(One("SELECT SerialNumber FROM Win32_BIOS"), "SerialNumber"); }
            catch (Exception ex) { id.Errors.Add("biosSerial: " + ex.Message); }
            try
            {
                Dictionary<string, object> bb = One("SELECT SerialNumber,Product FROM Win32_BaseBoard");
                id.BaseboardSerial = DeviceFacts.S(bb, "SerialNumber");
                id.BaseboardProduct = DeviceFacts.S(bb, "Product");
            }
            catch (Exception ex) { id.Errors.Add("baseboard: " + ex.Message); }
            try { id.SystemSku = DeviceFacts.S(One("SELECT SystemSKUNumber FROM Win32_ComputerSystem"), "SystemSKUNumber"); }
            catch (Exception ex) { id.Errors.Add("systemSku: " + ex.Message); }
            try
            {
                Dictionary<string, object> enc = One("SELECT ChassisTypes,SerialNumber,SMBIOSAssetTag FROM Win32_SystemEnclosure");
                if (enc != null)
                {
                    string[] types = DeviceFacts.A(enc, "ChassisTypes");
                    // Only the first chassis type is kept, and a null element becomes an empty
                    // string.
                    id.ChassisType = types.Length > 0 ? types[0] ?? "" : "";
                    id.EnclosureSerial = DeviceFacts.S(enc, "SerialNumber");
                    id.AssetTag = DeviceFacts.S(enc, "SMBIOSAssetTag");
                }
            }
            catch (Exception ex) { id.Errors.Add("chassis: " + ex.Message); }
            try { id.ProductSerial = DeviceFacts.S(One("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct"), "IdentifyingNumber"); }
            catch (Exception ex) { id.Errors.Add("productSerial: " + ex.Message); }
            try { id.CpuModel = DeviceFacts.S(One("SELECT Name FROM Win32_Processor"), "Name"); }
            catch (Exception ex) { id.Errors.Add("cpu: " + ex.Message); }

            // If every SMBIOS field is empty, the message records a failed measurement, so readers
            // do not take it for a machine with blank fields.
            if ((id.SmbiosUuid + id.BiosSerial + id.BaseboardSerial + id.BaseboardProduct
                 + id.SystemSku + id.ChassisType + id.EnclosureSerial + id.AssetTag
                 + id.ProductSerial + id.CpuModel).Length == 0)
            {
                id.Errors.Add("smbios: keine einzige SMBIOS-Angabe erhoben -- Messausfall, nicht leere Felder");
            }

            try
            {
                foreach (Dictionary<string, object> m in DeviceFacts.Wmi(@"root\cimv2",
                    "SELECT SerialNumber,PartNumber FROM Win32_PhysicalMemory"))
                {
                    // Serial and part number are joined with a bar; a row with both empty gives
                    // "|" and is skipped, but one empty half is kept, e.g. "|ABC123".
                    string sn = DeviceFacts.S(m, "SerialNumber") + "|" + DeviceFacts.S(m, "PartNumber");
                    if (sn != "|" && id.RamModuleSerials.Count < MaxItems) id.RamModuleSerials.Add(sn);
                }
            }
            catch (Exception ex) { id.Errors.Add("ram: " + ex.Message); }

            try
            {
                foreach (Dictionary<string, object> d in DeviceFacts.Wmi(@"root\cimv2",
                    "SELECT DeviceID,Index,Model,SerialNumber,InterfaceType,MediaType,PNPDeviceID FROM Win32_DiskDrive"))
                {
                    ReadDisk k = new ReadDisk();
                    k.Disk = new IdentityDisk();
                    k.Disk.Model = DeviceFacts.S(d, "Model");
                    k.Disk.Serial = DeviceFacts.S(d, "SerialNumber");
                    k.Disk.Bus = DeviceFacts.S(d, "InterfaceType");
                    k.DeviceId = DeviceFacts.S(d, "DeviceID");
                    k.PnpId = DeviceFacts.S(d, "PNPDeviceID");
                    k.MediaType = DeviceFacts.S(d, "MediaType");
                    object index;
                    // A missing or null Index leaves the default -1.
                    if (d.TryGetValue("Index", out index) && index != null)
                        k.Index = Convert.ToInt64(index, Inv);
                    id.readDisks.Add(k);
                }
            }
            catch (Exception ex) { id.Errors.Add("disks: " + ex.Message); }

            try
            {
                foreach (Dictionary<string, object> pm in DeviceFacts.Wmi(@"root\cimv2",
                    "SELECT Tag,SerialNumber FROM Win32_PhysicalMedia"))
                {
                    ReadMedium medium = new ReadMedium();
                    medium.Serial = DeviceFacts.S(pm, "SerialNumber");
                    medium.Tag = DeviceFacts.S(pm, "Tag");
                    // Media without a serial are dropped here and never reach LeaveOutMedia.
                    if (medium.Serial.Length > 0) id.readMedia.Add(medium);
                }
            }
            catch (Exception ex) { id.Errors.Add("mediaSerials: " + ex.Message); }

            // CD-ROM drives are queried only when some medium's tag mentions CDROM; on failure the
            // list is cleared so no partial rows remain, and OmittedOptical then falls back to
            // media.Optical.
            if (id.readMedia.Exists(delegate(ReadMedium r) { return OpticalTag(r.Tag); }))
            {
                try
                {
                    foreach (Dictionary<string, object> cd in DeviceFacts.Wmi(@"root\cimv2",
                        "SELECT SerialNumber,PNPDeviceID FROM Win32_CDROMDrive"))
                        id.readOptical.Add(new string[] { DeviceFacts.S(cd, "SerialNumber"), DeviceFacts.S(cd, "PNPDeviceID") });
                }
                catch
                {
                    id.readOptical.Clear();
                }
            }

            try
            {
                foreach (Dictionary<string, object> na in DeviceFacts.Wmi(@"root\cimv2",
                    "SELECT MACAddress,PhysicalAdapter,Name FROM Win32_NetworkAdapter"))
                {
                    object mac, phys;
                    // Adapters without a MAC are skipped, and once MaxNics adapters are held the
                    // loop keeps running but adds none.
                    if (!na.TryGetValue("MACAddress", out mac) || mac == null
                        || Convert.ToString(mac, Inv).Length == 0 || id.Nics.Count >= MaxNics) continue;
                    IdentityNic nic = new IdentityNic();
                    nic.Mac = Convert.ToString(mac, Inv).ToLowerInvariant();
                    // Physical is true only when WMI returns a boxed bool true.
                    nic.Physical = na.TryGetValue("PhysicalAdapter", out phys) && phys is bool && (bool)phys;
                    nic.Name = DeviceFacts.S(na, "Name");
                    id.Nics.Add(nic);
                }
            }
            catch (Exception ex) { id.Errors.Add("nics: " + ex.Message); }

            // The TPM note is added only under full Windows; under WinPE Errors gets no TPM entry,
            // and Capture leaves TpmEkSha256 empty in both cases.
            if (id.CaptureEnv == "windows") id.Errors.Add(admin ? TpmNotCaptured : TpmNoRights);
            return id;
        }

        /// <summary>
        /// Clears its outputs first, so it can be run again with another description. Disks are
        /// handled before media because each disk's decision is stored under its DeviceID, and a
        /// medium whose Tag equals that DeviceID takes the same decision.
        /// </summary>
        public void LeaveOutMedia(OmittedMedia media)
        {
            DiskIds.Clear();
            MediaSerials.Clear();
            DisksOmitted = 0;
            MediaSerialsOmitted = 0;
            Dictionary<string, bool> tagOmitted = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            foreach (ReadDisk k in readDisks)
            {
                bool weggelassen = OmittedDisk(k, media);
                // The decision is stored before the continue, so a medium of an omitted disk is
                // omitted too.
                if (k.DeviceId.Length > 0) tagOmitted[k.DeviceId] = weggelassen;
                if (weggelassen) { DisksOmitted++; continue; }
                if (DiskIds.Count < MaxItems) DiskIds.Add(k.Disk);
            }
            foreach (ReadMedium m in readMedia)
            {
                // Omitted media are counted even when the kept list has already reached MaxItems.
                if (OmittedTag(m.Tag, m.Serial, tagOmitted, readOptical, media)) { MediaSerialsOmitted++; continue; }
                if (MediaSerials.Count < MaxItems) MediaSerials.Add(m.Serial);
            }
        }

        /// <summary>
        /// Adds a raw disk row as if WMI had returned it; DiskIds changes only on the next
        /// LeaveOutMedia.
        /// </summary>
        internal void PoseDisk(string deviceId, long index, string pnpId, string mediaType,
                               string model, string serial, string bus)
        {
            ReadDisk k = new ReadDisk();
            k.Disk = new IdentityDisk();
            k.Disk.Model = model;
            k.Disk.Serial = serial;
            k.Disk.Bus = bus;
            k.DeviceId = deviceId;
            k.Index = index;
            k.PnpId = pnpId;
            k.MediaType = mediaType;
            readDisks.Add(k);
        }

        internal void PoseMedium(string tag, string serial)
        {
            ReadMedium m = new ReadMedium();
            m.Tag = tag;
            m.Serial = serial;
            readMedia.Add(m);
        }

        internal void PoseOptical(string serial, string pnpId)
        {
            readOptical.Add(new string[] { serial, pnpId });
        }

        /// <summary>
        /// Returns the first row of the query, or null when it yields none.
        /// </summary>
        private static Dictionary<string, object> One(string query)
        {
            List<Dictionary<string, object>> rows = DeviceFacts.Wmi(@"root\cimv2", query);
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>
        /// Checks run in this order: no description keeps the disk, an id in KeptIds keeps it even
        /// if DiskIds lists it too, an id in DiskIds drops it, and an index in SystemNumbers keeps
        /// it. Only after these does RemovableMedia.DiskMedium decide, using the container of the
        /// PnP id.
        /// </summary>
        private static bool OmittedDisk(ReadDisk k, OmittedMedia media)
        {
            if (media == null) return false;
            if (k.PnpId.Length > 0 && media.KeptIds.Contains(k.PnpId)) return false;
            if (k.PnpId.Length > 0 && media.DiskIds.Contains(k.PnpId)) return true;
            if (k.Index >= 0 && media.SystemNumbers.Contains(k.Index)) return false;
            return RemovableMedia.DiskMedium(
                new Disk { PnpId = k.PnpId, MediaType = k.MediaType, Interface = k.Disk.Bus },
                RemovableMedia.ContainerOf(k.PnpId), false);
        }

        /// <summary>
        /// A tag already decided by its disk reuses that result. Otherwise a tag ending in
        /// PHYSICALDRIVE plus a number is omitted when that number is in DiskNumbers, e.g.
        /// PHYSICALDRIVE3 with DiskNumbers {3}. Only CDROM tags go on to OmittedOptical, and any
        /// other tag is kept.
        /// </summary>
        private static bool OmittedTag(string tag, string serial, Dictionary<string, bool> tagOmitted,
                                       List<string[]> optical, OmittedMedia media)
        {
            bool omitted;
            if (tagOmitted.TryGetValue(tag, out omitted)) return omitted;
            if (media == null) return false;
            Match disk = Regex.Match(tag, @"PHYSICALDRIVE(\d+)$", RegexOptions.IgnoreCase);
            if (disk.Success)
                return media.DiskNumbers.Contains(long.Parse(disk.Groups[1].Value, CultureInfo.InvariantCulture));
            return OpticalTag(tag) && OmittedOptical(serial, optical, media);
        }

        private static bool OpticalTag(string tag)
        {
            return (tag ?? "").IndexOf("CDROM", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks for CD-ROM rows whose serial equals the medium's and which have a PnP id. Any such
        /// drive for which DeviceOmitted returns true drops the medium. If drives matched but none
        /// was dropped, the medium is kept. If none matched (empty serial, no rows, or a cleared
        /// list), media.Optical decides alone.
        /// </summary>
        private static bool OmittedOptical(string serial, List<string[]> optical, OmittedMedia media)
        {
            bool kenntLW = false;
            if (serial.Length > 0 && optical != null)
            {
                foreach (string[] lw in optical)
                {
                    if (lw[0] != serial || lw[1].Length == 0) continue;
                    kenntLW = true;
                    if (media.DeviceOmitted != null && media.DeviceOmitted(lw[1])) return true;
                }
            }
            return !kenntLW && media.Optical;
        }

        /// <summary>
        /// The string lists are copied into new lists, and disks and adapters become new
        /// JsonObjects, so later edits to this object do not reach the returned tree.
        /// </summary>
        public JsonObject ToJson()
        {
            JsonObject o = new JsonObject();
            o.Set("identitySchema", Schema).Set("capturedAtUtc", CapturedAtUtc).Set("captureEnv", CaptureEnv)
             .Set("smbiosUuid", SmbiosUuid);
            o.Set("biosSerial", BiosSerial).Set("baseboardSerial", BaseboardSerial).Set("baseboardProduct", BaseboardProduct)
             .Set("systemSku", SystemSku);
            o.Set("chassisType", ChassisType).Set("cpuModel", CpuModel).Set("enclosureSerial", EnclosureSerial)
             .Set("assetTag", AssetTag).Set("productSerial", ProductSerial);
            o.Set("ramModuleSerials", new List<string>(RamModuleSerials));
            List<object> disks = new List<object>();
            foreach (IdentityDisk d in DiskIds)
                disks.Add(new JsonObject().Set("model", d.Model).Set("serial", d.Serial).Set("bus", d.Bus));
            o.Set("diskIds", disks).Set("mediaSerials", new List<string>(MediaSerials));
            List<object> nics = new List<object>();
            foreach (IdentityNic n in Nics) nics.Add(new JsonObject().Set("mac", n.Mac).Set("physical", n.Physical).Set("name", n.Name));
            o.Set("nics", nics).Set("tpmEkSha256", TpmEkSha256).Set("tpmEkSource", TpmEkSource)
             .Set("errors", new List<string>(Errors));
            return o;
        }

        public string ToJsonText() { return Json.Write(ToJson()); }

        /// <summary>
        /// Shows an en dash for a null or empty value.
        /// </summary>
        private static string Dash(string s) { return string.IsNullOrEmpty(s) ? "\u2013" : s; }

        /// <summary>
        /// Parts are joined with a middle dot. Singular forms are used for exactly one disk or RAM
        /// module, the physical adapter count appears only when it differs from the total, and the
        /// TPM hash is cut to its first 8 characters followed by an ellipsis.
        /// </summary>
        public string SummaryText
        {
            get
            {
                List<string> parts = new List<string>();
                parts.Add(Lang.T("Board {0}", Dash(BaseboardSerial)));
                parts.Add(Lang.T("Seriennr. {0}", Dash(BiosSerial)));
                parts.Add(DiskIds.Count == 1 ? Lang.T("1 Platte") : Lang.T("{0} Platten", DiskIds.Count));
                int physical = Nics.FindAll(delegate(IdentityNic n) { return n.Physical; }).Count;
                parts.Add(physical == Nics.Count
                    ? Lang.T("{0} Netzwerkadapter", Nics.Count)
                    : Lang.T("{0} Netzwerkadapter ({1} physisch)", Nics.Count, physical));
                parts.Add(RamModuleSerials.Count == 1 ? Lang.T("1 RAM-Modul") : Lang.T("{0} RAM-Module", RamModuleSerials.Count));
                parts.Add(TpmEkSha256.Length > 0
                    ? Lang.T("TPM-EK {0}\u2026", TpmEkSha256.Substring(0, Math.Min(8, TpmEkSha256.Length)))
                    : Lang.T("TPM-EK \u2013"));
                return string.Join(" \u00b7 ", parts.ToArray());
            }
        }

        /// <summary>
        /// The third line depends on whether a TPM hash is present; with one it names TpmEkSource.
        /// </summary>
        public string TipText
        {
            get
            {
                string t = Lang.T("Geräte-Identität: So erkennt omniDEPLOY das Gerät unter WinPE wieder. Kein Hash – der omniDEPLOY-Server vergleicht\n"
                     + "die Merkmale einzeln und gewichtet sie: Seriennummern von Board, BIOS, Gehäuse und Platten, Netzwerkadapter, RAM.") + "\n"
                     + Lang.T("omniDEPLOY übernimmt sie aus dem gespeicherten Computer-Steckbrief (Feld \u201eidentity\u201c); Wechselmedien fehlen darin.") + "\n"
                     + (TpmEkSha256.Length > 0
                        ? Lang.T("TPM-EK (Endorsement Key des TPM) aus Quelle {0}.", TpmEkSource)
                        : Lang.T("Der TPM-EK (Endorsement Key des TPM) fehlt: Device-TorraVo erhebt ihn noch nicht – auch nicht als Administrator."));
                return t + "\n" + Lang.T("Das Kopierzeichen kopiert das ganze Dokument als JSON, etwa für ein Ticket.");
            }
        }

        /// <summary>
        /// Writes CRLF-terminated lines with labels padded into one column; empty values show as an
        /// en dash.
        /// </summary>
        public void AppendText(StringBuilder sb)
        {
            sb.Append("\r\n").Append("Geräte-Identität (omniDEPLOY)").Append("\r\n");
            sb.Append("  So erkennt omniDEPLOY das Gerät unter WinPE wieder. Kein Hash: Der omniDEPLOY-Server vergleicht die Merkmale einzeln.\r\n");
            sb.Append("  In der JSON-Datei als Feld \u201eidentity\u201c (identitySchema 1, die Form, die omniDEPLOY übernimmt); Wechselmedien fehlen darin.\r\n");
            Row(sb, "Erhoben:", CapturedAtUtc + " \u00b7 " + CaptureEnv);
            Row(sb, "SMBIOS-UUID:", Dash(SmbiosUuid));
            Row(sb, "BIOS-Seriennr.:", Dash(BiosSerial));
            Row(sb, "Board:", Dash(BaseboardProduct) + " \u00b7 Seriennummer " + Dash(BaseboardSerial));
            Row(sb, "Gehäuse:", "Typ " + Dash(ChassisType) + " \u00b7 Seriennummer " + Dash(EnclosureSerial) + " \u00b7 Inventarnummer " + Dash(AssetTag));
            Row(sb, "Produkt:", "Seriennummer " + Dash(ProductSerial) + " \u00b7 SKU " + Dash(SystemSku));
            Row(sb, "CPU-Modell:", Dash(CpuModel));
            List<string> disks = new List<string>(), nics = new List<string>();
            foreach (IdentityDisk d in DiskIds) disks.Add(Dash(d.Model) + " \u00b7 Seriennummer " + Dash(d.Serial) + " \u00b7 " + Dash(d.Bus));
            foreach (IdentityNic n in Nics) nics.Add(n.Mac + " \u00b7 " + Dash(n.Name) + (n.Physical ? " \u00b7 physisch" : " \u00b7 nicht physisch"));
            Rows(sb, "RAM-Module:", RamModuleSerials);
            Rows(sb, "Platten:", disks);
            Rows(sb, "Seriennr. Medien:", MediaSerials);
            Rows(sb, "Netzwerkadapter:", nics);
            Row(sb, "TPM-EK:", TpmEkSha256.Length > 0 ? TpmEkSha256 + " (" + TpmEkSource + ")" : "– (nicht erhoben)");
            Rows(sb, "Meldungen:", Errors);
        }

        private static void Row(StringBuilder sb, string label, string value)
        {
            // PadRight aligns values at column 18 after the indent; a longer label is not cut, so
            // its value shifts right.
            sb.Append("  ").Append(label.PadRight(18)).Append(value).Append("\r\n");
        }

        /// <summary>
        /// An empty list gives one row with a dash; later rows get a blank label so their values
        /// line up under the first.
        /// </summary>
        private static void Rows(StringBuilder sb, string label, List<string> values)
        {
            if (values.Count == 0) { Row(sb, label, "–"); return; }
            for (int i = 0; i < values.Count; i++) Row(sb, i == 0 ? label : "", values[i]);
        }

        /// <summary>
        /// Fills an instance from DeviceFacts without querying anything. It writes DiskIds and
        /// MediaSerials directly, takes the omitted counts from f.OmittedDisks, uses a fixed
        /// baseboard serial, keeps CaptureEnv at "windows", and always adds a TPM note.
        /// </summary>
        public static DeviceIdentity CreateSample(DeviceFacts f)
        {
            DeviceIdentity id = new DeviceIdentity();
            id.CapturedAtUtc = f.CapturedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv);
            id.SmbiosUuid = f.Uuid;
            id.BiosSerial = f.Serial;
            id.BaseboardSerial = "L1HF5MU00147";
            id.BaseboardProduct = f.BaseBoard;
            id.SystemSku = f.SystemSku;
            id.ChassisType = f.ChassisCode > 0 ? f.ChassisCode.ToString(Inv) : "";
            id.CpuModel = f.Cpu;
            id.EnclosureSerial = f.Serial;
            id.AssetTag = f.AssetTag;
            id.ProductSerial = f.Serial;
            for (int i = 0; i < f.Ram.Count; i++)
                id.RamModuleSerials.Add("4A1B2C3" + (char)('D' + i) + "|" + f.Ram[i].PartNumber);
            foreach (Disk disk in f.Disks)
            {
                IdentityDisk d = new IdentityDisk();
                d.Model = disk.Model;
                d.Serial = disk.Serial;
                d.Bus = disk.Interface;
                id.DiskIds.Add(d);
                if (disk.Serial.Length > 0) id.MediaSerials.Add(disk.Serial);
            }
            id.DisksOmitted = f.OmittedDisks.Count;
            // Only omitted disks with a serial count as omitted media serials, which matches the
            // rule for adding kept disks above.
            id.MediaSerialsOmitted = f.OmittedDisks.FindAll(delegate(Disk k) { return k.Serial.Length > 0; }).Count;
            foreach (Nic nic in f.Nics)
            {
                IdentityNic n = new IdentityNic();
                // Puts a colon after every pair of characters that has a character after it, e.g.
                // "001A2B" becomes "00:1a:2b".
                n.Mac = Regex.Replace(nic.Mac.ToLowerInvariant(), "(..)(?=.)", "$1:");
                n.Physical = true;
                n.Name = nic.Description;
                id.Nics.Add(n);
            }
            id.Errors.Add(f.Admin ? TpmNotCaptured : TpmNoRights);
            return id;
        }
    }
}
