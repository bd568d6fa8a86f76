/*
 * Checks the device identity block that capture wrote into steckbrief.json and steckbrief.txt in
 * the given folder. IdentityChecks first checks the block's shape: where it sits, field order,
 * types, format, counts and lengths. It then rebuilds each value from live WMI queries and
 * compares, checks that serials of omitted removable media appear nowhere, and checks the TPM
 * message and the text and JSON variants. Every check appends a report line to sb and adds to
 * failures when it fails. OpticalLeft classifies optical-drive serials for the media comparison,
 * and CountOf feeds the report's count of equal scalars.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceTorravo
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Both files must exist in folder, because a missing file throws from File.ReadAllText and
        /// nothing here catches it. Results go only into sb and failures, which the caller owns and
        /// which this method only appends to.
        /// </summary>
        static void IdentityChecks(DeviceFacts facts, string folder,
            StringBuilder sb, List<string> failures)
        {
            string json = File.ReadAllText(
                Path.Combine(folder, "steckbrief.json"), Encoding.UTF8);
            string txt = File.ReadAllText(
                Path.Combine(folder, "steckbrief.txt"), Encoding.UTF8);

            var profile = Json.Parse(json);
            var ident = Obj(profile, "identity");
            var idFacts = facts.Identity;

            // Without the parsed block or the captured facts, no later check can run, so a single
            // failure is recorded and the method stops.
            if (ident == null || idFacts == null)
            {
                Line(sb, "  Geräte-Identität (omniDEPLOY): FEHLT in steckbrief.json"
                    + (idFacts == null ? " (nicht erfasst)" : ""));
                failures.Add("Computer-Steckbrief ohne Geräte-Identität (identity)");
                return;
            }

            // Reihenfolge und Feldnamen: nach P18-identitySchema 1, und das
            // Feld steht am Ende des Steckbriefs.
            string idPos = "\n  \"identity\": {";
            string swPos = "\n  \"software\": {";
            // Order is checked on the raw JSON text, not on the dictionary, so it depends on the
            // writer's layout: top-level keys indented two spaces and identity fields four, each
            // after a newline. A change in indentation makes order false.
            int identityAt = json.IndexOf(idPos, StringComparison.Ordinal);
            int softwareAt = json.IndexOf(swPos, StringComparison.Ordinal);
            // The starting value needs identity after software, software actually found (IndexOf
            // gives -1 when absent), and exactly as many keys as IdentityFields, so an extra or
            // missing field fails already here.
            bool order = identityAt > softwareAt && softwareAt > 0 && ident.Count == IdentityFields.Length;
            int prev = identityAt;
            foreach (string name in IdentityFields)
            {
                // Searching from identityAt skips same-named keys earlier in the file. Each field
                // must start strictly after the previous one; a missing field gives p = -1, which
                // is never greater than prev, so it also clears order.
                int p = json.IndexOf("\n    \"" + name + "\": ", identityAt,
                    StringComparison.Ordinal);
                if (!ident.ContainsKey(name) || p <= prev) order = false;
                prev = p;
            }
            // Checks that identity is the last key in the order the parsed profile enumerates its
            // top-level keys.
            var topKeys = new List<string>(profile.Keys);
            bool last = topKeys.Count > 0
                && topKeys[topKeys.Count - 1] == "identity";

            var bad = new List<string>();
            object sch;
            // The schema value must be a boxed int equal to 1; any other numeric type or a string
            // fails the is int test.
            if (!ident.TryGetValue("identitySchema", out sch) || !(sch is int)
                || (int)sch != 1) bad.Add("identitySchema");
            foreach (string name in IdentityFields)
            {
                if (name == "identitySchema") continue;
                // These five names must hold lists; every other identity field must hold a string.
                bool list = name == "ramModuleSerials" || name == "diskIds"
                    || name == "mediaSerials" || name == "nics"
                    || name == "errors";
                if ((list ? !IsList(ident, name)
                    : !(ident.ContainsKey(name) && ident[name] is string)))
                    bad.Add(name);
            }
            // Requires whole seconds and a literal Z, so a value with fractional seconds or a
            // numeric offset is reported as a form error.
            if (!Regex.IsMatch(Json.Str(ident, "capturedAtUtc"),
                @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$")) bad.Add("capturedAtUtc (Form)");
            var slots = Strings(ident, "ramModuleSerials");
            var media = Strings(ident, "mediaSerials");
            var errors = Strings(ident, "errors");
            // "|" is the key a RAM slot gets when serial and part number are both empty; the WMI
            // side below drops such slots, so the profile must not contain one.
            foreach (string slot in slots)
                if (slot == null || slot == "|")
                { bad.Add("ramModuleSerials (Eintrag „|“ oder kein Text)"); break; }
            foreach (string s in media)
                if (string.IsNullOrEmpty(s))
                { bad.Add("mediaSerials (leer oder kein Text)"); break; }
            var diskIds = Json.Array(ident, "diskIds");
            var nics = Json.Array(ident, "nics");
            // Each disk entry must be an object with exactly model, serial and bus, all strings.
            // The loop stops at the first bad entry, so bad gets at most one diskIds item.
            foreach (object o in diskIds)
            {
                var d = o as Dictionary<string, object>;
                if (d == null || d.Count != 3
                    || !d.ContainsKey("model") || !(d["model"] is string)
                    || !d.ContainsKey("serial") || !(d["serial"] is string)
                    || !d.ContainsKey("bus") || !(d["bus"] is string))
                    { bad.Add("diskIds (Felder model, serial, bus)"); break; }
            }
            int physMacs = 0;
            foreach (object o in nics)
            {
                object phys;
                var nc = o as Dictionary<string, object>;
                // Same rule for adapters, with physical required to be a real boolean rather than
                // text.
                bool ok = nc != null && nc.Count == 3
                    && nc.ContainsKey("mac") && nc["mac"] is string
                    && nc.ContainsKey("name") && nc["name"] is string
                    && nc.TryGetValue("physical", out phys) && phys is bool;
                if (!ok) { bad.Add("nics (Felder mac, physical, name)"); break; }
                // Only entries that passed are counted, and the count stops growing once the loop
                // breaks.
                if ((bool)nc["physical"]) physMacs++;
                string mac = Json.Str(nc, "mac");
                // An empty MAC fails as well, because it would not match any WMI adapter, which
                // are only kept with a MAC.
                if (mac.Length == 0 || mac != mac.ToLowerInvariant())
                    { bad.Add("nics (MAC nicht klein geschrieben)"); break; }
            }
            // These caps equal the limits used when the WMI lists are built below (16, 16, 16 and
            // 32), so a profile over a cap could never match WMI anyway.
            bool caps = slots.Count <= 16
                && diskIds.Length <= 16
                && media.Count <= 16
                && nics.Length <= 32;

            Line(sb, "  Geräte-Identität (omniDEPLOY, Feld identity): "
                + ident.Count.ToString(Inv) + " Felder, Namen und Reihenfolge wie identitySchema 1: "
                + (order ? "ja" : "NEIN") + " · letztes Feld nach software: "
                + (last ? "ja" : "NEIN") + " · Typen (Texte, Listen, physical als Wahrheitswert, capturedAtUtc mit Z): "
                + (bad.Count == 0 ? "ja" : "NEIN: " + string.Join(", ", bad.ToArray()))
                + " · Deckel 16/16/16/32: " + (caps ? "ja" : "NEIN")
                + " · captureEnv: " + Json.Str(ident, "captureEnv"));
            if (!order || !last)
                failures.Add("Geräte-Identität: Feldnamen oder Reihenfolge weichen von identitySchema 1 ab");
            if (bad.Count > 0 || !caps)
                failures.Add("Geräte-Identität: Typen oder Deckel ("
                    + string.Join(", ", bad.ToArray()) + ")");
            if (Json.Str(ident, "captureEnv") != "windows")
                failures.Add("Geräte-Identität: captureEnv ist nicht „windows“");

            var mismatches = new List<string>();
            // The values are queried again here so the profile is compared with what the machine
            // reports now, not with the stored facts.
            var cs = DirectWmi("Win32_ComputerSystemProduct");
            var bios = DirectWmi("Win32_BIOS");
            var board = DirectWmi("Win32_BaseBoard");
            var computerSystem = DirectWmi("Win32_ComputerSystem");
            var encl = DirectWmi("Win32_SystemEnclosure");
            var cpu = DirectWmi("Win32_Processor");
            string chassis = "";
            object ct;
            // ChassisTypes is an array and only its first element is used, formatted invariantly;
            // no enclosure row or an empty array leaves chassis as "".
            if (encl.Count > 0 && encl[0].TryGetValue("ChassisTypes", out ct)
                && ct is System.Array types && types.Length > 0)
                chassis = Convert.ToString(types.GetValue(0), Inv);

            // Each pair holds a profile field name and the value WMI gives now; the order of the
            // pairs is also the order used in the report count.
            string[][] scalars = new string[][] {
                new string[] { "smbiosUuid", First(cs, "UUID") },
                new string[] { "biosSerial", First(bios, "SerialNumber") },
                new string[] { "baseboardSerial", First(board, "SerialNumber") },
                new string[] { "baseboardProduct", First(board, "Product") },
                new string[] { "systemSku", First(computerSystem, "SystemSKUNumber") },
                new string[] { "chassisType", chassis },
                new string[] { "cpuModel", First(cpu, "Name") },
                new string[] { "enclosureSerial", First(encl, "SerialNumber") },
                new string[] { "assetTag", First(encl, "SMBIOSAssetTag") },
                new string[] { "productSerial", First(cs, "IdentifyingNumber") }
            };
            foreach (string[] pair in scalars)
            {
                // Plain string equality, so an empty WMI value must be matched by an empty profile
                // field.
                if (Json.Str(ident, pair[0]) != pair[1]) mismatches.Add(pair[0]);
            }
            // Only for the report: a machine with all SMBIOS values blank still passes the
            // equality check, and this count makes that visible.
            int nonEmptyCount = 0;
            foreach (string[] pair in scalars)
                if (pair[1].Length > 0) nonEmptyCount++;

            var slotsWmi = new List<string>();
            foreach (var m in DirectWmi("Win32_PhysicalMemory"))
            {
                // Slot key is serial|part number, both trimmed. Both empty gives "|", which is
                // skipped, and at most 16 keys are kept in WMI order.
                string slot = (Raw(m, "SerialNumber").Trim())
                    + "|" + Raw(m, "PartNumber").Trim();
                if (slot != "|" && slotsWmi.Count < 16)
                    slotsWmi.Add(slot);
            }
            if (!SameList(slots, slotsWmi)) mismatches.Add("ramModuleSerials");

            var mediaPnp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var serialsMedia = new List<string>();
            // MediaDisks fills both collections. mediaPnp is compared with the omitted disks and
            // used to sort Win32_DiskDrive rows; serialsMedia collects serials for the later
            // search.
            MediaDisks(facts, mediaPnp, serialsMedia);
            var omittedPnp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in facts.OmittedDisks) omittedPnp.Add(k.PnpId);
            // The omitted disks stored in facts must be exactly this set of PnP IDs, compared
            // without regard to case.
            bool pnpSame = omittedPnp.SetEquals(mediaPnp);

            var disksWmi = new List<string>();
            // Alias, not a copy: serials added through disksMediaWmi land in serialsMedia and are
            // searched for later.
            var disksMediaWmi = serialsMedia;
            var pnpToDisk = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int wmiDiskCount = 0;
            foreach (var d in DirectWmi("Win32_DiskDrive"))
            {
                wmiDiskCount++;
                string pnp = Raw(d, "PNPDeviceID").Trim();
                // Maps each drive's DeviceID to its PnP ID so that Win32_PhysicalMedia tags can be
                // matched to a drive below.
                pnpToDisk[Raw(d, "DeviceID").Trim()] = pnp;
                if (mediaPnp.Contains(pnp))
                {
                    string ms = Raw(d, "SerialNumber").Trim();
                    // Serials shorter than five characters stay out of the substring search below,
                    // where a short string would match many unrelated serials.
                    if (ms.Length >= 5 && !disksMediaWmi.Contains(ms)) disksMediaWmi.Add(ms);
                }
                else if (disksWmi.Count < 16)
                {
                    // Non-removable drives become model|serial|bus, capped at 16, the same shape
                    // diskIdsCopy is built in next.
                    disksWmi.Add(Raw(d, "Model").Trim() + "|"
                        + Raw(d, "SerialNumber").Trim() + "|"
                        + Raw(d, "InterfaceType").Trim());
                }
            }
            List<string> diskIdsCopy = new List<string>();
            foreach (object o in diskIds)
            {
                var dd = o as Dictionary<string, object>;
                diskIdsCopy.Add(Json.Str(dd, "model") + "|" + Json.Str(dd, "serial")
                    + "|" + Json.Str(dd, "bus"));
            }
            if (!SameList(diskIdsCopy, disksWmi)) mismatches.Add("diskIds");

            // True when the media verdict was read and some present CDROM-class device was
            // omitted; OpticalLeft falls back to it when no drive matches a serial.
            bool cdromLeft = facts.Media.Read && facts.Media.Omitted.Exists(
                delegate(PnpDevice p) { return p.Present
                    && string.Equals(p.ClassName, "CDROM", StringComparison.OrdinalIgnoreCase); });

            var mediaWmi = new List<string>();
            int mediaRawCount = 0;
            var physMediaWmi = DirectWmi("Win32_PhysicalMedia");
            List<Dictionary<string, object>> cdromFallback = null;
            // The first pass only decides whether Win32_CDROMDrive must be queried, which happens
            // when some CDROM tag carries a serial; otherwise cdromFallback stays null.
            foreach (var pm in physMediaWmi)
            {
                if (Raw(pm, "Tag").IndexOf("CDROM", StringComparison.OrdinalIgnoreCase) >= 0
                    && Raw(pm, "SerialNumber").Trim().Length > 0)
                { cdromFallback = DirectWmi("Win32_CDROMDrive"); break; }
            }
            foreach (var pm in physMediaWmi)
            {
                string s = Raw(pm, "SerialNumber").Trim();
                string tag = Raw(pm, "Tag").Trim();
                if (s.Length == 0) continue;
                mediaRawCount++;
                string pnp;
                bool removable;
                // Tags are tried in order: known drive DeviceID, then a name ending in
                // PHYSICALDRIVE and a number, then a CDROM name. For example, tag
                // \\.\PHYSICALDRIVE2 missing from pnpToDisk counts as removable when an omitted
                // disk has Number 2.
                if (pnpToDisk.TryGetValue(tag, out pnp))
                    removable = mediaPnp.Contains(pnp);
                else if (Regex.IsMatch(tag, @"PHYSICALDRIVE\d+$",
                         RegexOptions.IgnoreCase))
                    removable = facts.OmittedDisks.Exists(
                        delegate(Disk k) { return tag.EndsWith("PHYSICALDRIVE"
                            + k.Number.ToString(Inv),
                            StringComparison.OrdinalIgnoreCase); });
                else if (tag.IndexOf("CDROM", StringComparison.OrdinalIgnoreCase) >= 0)
                    removable = OpticalLeft(s, cdromFallback, facts.Media, cdromLeft);
                else
                    removable = false;
                // Removable serials join the search list (at least five characters, no
                // duplicates). Other serials fill mediaWmi up to 16, while mediaRawCount counts
                // every non-empty serial for the report.
                if (removable)
                {
                    if (s.Length >= 5 && !serialsMedia.Contains(s))
                        serialsMedia.Add(s);
                }
                else if (mediaWmi.Count < 16)
                    mediaWmi.Add(s);
            }
            if (!SameList(media, mediaWmi)) mismatches.Add("mediaSerials");

            var nicsWmi = new List<string>();
            var nicsCopy = new List<string>();
            foreach (var na in DirectWmi("Win32_NetworkAdapter"))
            {
                string mac = Raw(na, "MACAddress");
                // Adapters without a MAC are skipped, and so is everything after 32 kept entries.
                if (mac.Length == 0 || nicsWmi.Count >= 32) continue;
                object phys;
                // Key is lowercase MAC|1 or 0|name. Only a PhysicalAdapter value that is a true
                // bool gives 1, so a missing or null value gives 0, matching the profile side
                // built from Json.Flag.
                nicsWmi.Add(mac.ToLowerInvariant() + "|"
                    + (na.TryGetValue("PhysicalAdapter", out phys) && phys is bool
                        && (bool)phys ? "1" : "0")
                    + "|" + Raw(na, "Name").Trim());
            }
            foreach (object o in nics)
            {
                var nc = o as Dictionary<string, object>;
                nicsCopy.Add(Json.Str(nc, "mac") + "|"
                    + (Json.Flag(nc, "physical") ? "1" : "0")
                    + "|" + Json.Str(nc, "name"));
            }
            if (!SameList(nicsCopy, nicsWmi)) mismatches.Add("nics");

            // Equal scalars are the total minus the scalar names found in mismatches; list names
            // such as nics are not counted there.
            Line(sb, "    Gegenprobe WMI direkt: SMBIOS-Werte gleich: "
                + (scalars.Length - CountOf(mismatches, scalars)).ToString(Inv)
                + " von " + scalars.Length.ToString(Inv) + " (" + nonEmptyCount.ToString(Inv)
                + " davon nicht leer) · RAM-Module " + slots.Count.ToString(Inv)
                + " = " + slotsWmi.Count.ToString(Inv) + " · Platten " + diskIds.Length.ToString(Inv)
                + " = " + disksWmi.Count.ToString(Inv) + " von " + wmiDiskCount.ToString(Inv)
                + " (ohne " + mediaPnp.Count.ToString(Inv) + " Wechselmedien) · Seriennummern aus Win32_PhysicalMedia "
                + media.Count.ToString(Inv) + " = " + mediaWmi.Count.ToString(Inv) + " von "
                + mediaRawCount.ToString(Inv) + " · Netzwerkadapter mit MAC-Adresse "
                + nics.Length.ToString(Inv) + " = " + nicsWmi.Count.ToString(Inv)
                + " (physisch " + physMacs.ToString(Inv) + ") · alles gleich: "
                + (mismatches.Count == 0 ? "ja" : "NEIN: "
                    + string.Join(", ", mismatches.ToArray())));
            if (mismatches.Count > 0)
                failures.Add("Geräte-Identität weicht von WMI ab: "
                    + string.Join(", ", mismatches.ToArray()));

            // Serials derived from the instance IDs of omitted PnP devices are added under the
            // same five-character and no-duplicate rule.
            foreach (PnpDevice p in facts.Media.Omitted)
            {
                string s = SerialOf(p.InstanceId);
                if (s.Length >= 5 && !serialsMedia.Contains(s)) serialsMedia.Add(s);
            }
            // Every serial the profile names: media serials plus each disk's serial.
            var all = new List<string>(media);
            foreach (object o in diskIds)
                all.Add(Json.Str(o as Dictionary<string, object>, "serial"));
            int stray = 0;
            // A searched serial counts once if it occurs inside any profile serial, or a profile
            // serial occurs inside it, ignoring case. The reverse test needs at least five
            // characters because an empty profile serial would match everything (IndexOf of "" is
            // 0). Example: ABC12345 inside ABC12345-X counts.
            foreach (string s in serialsMedia) foreach (string q in all)
                if (q.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
                    || (q.Length >= 5 && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                    { stray++; break; }
            // The omitted-disk count stored at capture must equal the number of removable drives
            // found now.
            bool diskCountOk = idFacts.DisksOmitted == mediaPnp.Count;
            Line(sb, "    Wechselmedien: " + mediaPnp.Count.ToString(Inv)
                + " Datenträger weggelassen (wie in hardware.disks: "
                + (pnpSame ? "ja" : "NEIN")
                + ", in der Erhebung gezählt: " + idFacts.DisksOmitted.ToString(Inv)
                + (diskCountOk ? "" : " FALSCH") + "), "
                + idFacts.MediaSerialsOmitted.ToString(Inv)
                + " Seriennummern aus Win32_PhysicalMedia · gesucht: "
                + serialsMedia.Count.ToString(Inv)
                + " Seriennummern weggelassener Medien in diskIds und mediaSerials · gefunden: "
                + (stray == 0 ? "keine" : "FALSCH " + stray.ToString(Inv)));
            if (stray > 0)
                failures.Add("Geräte-Identität nennt die Seriennummer eines Wechselmediums ("
                    + stray.ToString(Inv) + ")");
            if (!pnpSame || !diskCountOk)
                failures.Add("Geräte-Identität: weggelassene Datenträger stimmen nicht mit dem Computer-Steckbrief überein");

            // The expected TPM message depends on admin rights. ekOk needs both EK fields empty
            // and exactly that message in errors.
            bool adm = facts.Admin;
            string tpmLine = adm ? DeviceIdentity.TpmNotCaptured
                : DeviceIdentity.TpmNoRights;
            bool ekOk = Json.Str(ident, "tpmEkSha256").Length == 0
                && Json.Str(ident, "tpmEkSource").Length == 0
                && errors.Contains(tpmLine);
            // Every other error line becomes a failure of its own.
            var rest = errors.FindAll(delegate(string e) { return e != tpmLine; });
            Line(sb, "    TPM-EK nicht erhoben, in errors „" + tpmLine + "“: "
                + (ekOk ? "ja" : "NEIN")
                + " · weitere Meldungen: "
                + (rest.Count == 0 ? "keine" : string.Join(" | ", rest.ToArray())));
            if (!ekOk) failures.Add("Geräte-Identität: TPM-EK oder seine Meldung in errors");
            foreach (string e in rest)
                failures.Add("Geräte-Identität: " + e);

            // These limits (128 per scalar, 96, 64, 128/64/24, 23/96, 16 errors of at most 160
            // characters) only produce a note in sb and never a failure.
            var issues = new List<string>();
            foreach (string f in ident.Keys)
                if (Array.IndexOf(SanitizeScalars, f) < 0
                    && Array.IndexOf(SanitizeLists, f) < 0)
                    issues.Add("Feld " + f + " nicht in der Positivliste");
            foreach (string f in SanitizeScalars)
                if (Json.Str(ident, f).Length > 128)
                    issues.Add(f + " über 128 Zeichen");
            foreach (string s in slots)
                if (s.Length > 96)
                    { issues.Add("ramModuleSerials über 96 Zeichen"); break; }
            foreach (string s in media)
                if (s.Length > 64)
                    { issues.Add("mediaSerials über 64 Zeichen"); break; }
            foreach (object o in diskIds)
            {
                var dd = o as Dictionary<string, object>;
                if (Json.Str(dd, "model").Length > 128 || Json.Str(dd, "serial").Length > 64
                    || Json.Str(dd, "bus").Length > 24)
                    { issues.Add("diskIds über 128/64/24 Zeichen"); break; }
            }
            foreach (object o in nics)
            {
                var nc = o as Dictionary<string, object>;
                if (Json.Str(nc, "mac").Length > 23 || Json.Str(nc, "name").Length > 96)
                    { issues.Add("nics über 23/96 Zeichen"); break; }
            }
            if (errors.Count > 16)
                issues.Add("mehr als 16 errors");
            foreach (string e in errors)
            {
                if (e.Length > 160) { issues.Add("errors über 160 Zeichen"); break; }
            }
            Line(sb, "    Übernahme in P18 (sanitize_identity): jedes Feld in der"
                + " Positivliste, Längen- und Anzahl-Deckel eingehalten: "
                + (issues.Count == 0 ? "ja"
                    : "HINWEIS, nicht eingehalten: " + string.Join(", ", issues.ToArray())));

            // Headings are matched with CRLF on both sides. The identity heading must fall between
            // HARDWARE and SOFTWARE, and hw > 0 also requires HARDWARE to be found.
            const string idText = "\r\nGeräte-Identität (omniDEPLOY)\r\n";
            int hw = txt.IndexOf("\r\nHARDWARE\r\n", StringComparison.Ordinal);
            int sw = txt.IndexOf("\r\nSOFTWARE\r\n", StringComparison.Ordinal);
            int itxt = txt.IndexOf(idText, StringComparison.Ordinal);
            // The two text variants the report calls copy-all and driver backup must not contain
            // the identity heading.
            string plain = facts.ToText(false, false);
            string driverText = facts.ToText(false, true);
            string jonly = facts.ToJson(false);
            bool txtOk = itxt > hw && itxt < sw && hw > 0
                && plain.IndexOf(idText, StringComparison.Ordinal) < 0
                && driverText.IndexOf(idText, StringComparison.Ordinal) < 0;
            bool jsonOk;
            var jp = Json.Parse(jonly);
            // The JSON without identity must parse, lack the identity key, and not mention
            // identitySchema anywhere in its text.
            jsonOk = jp != null && !jp.ContainsKey("identity")
                && jonly.IndexOf("identitySchema", StringComparison.Ordinal) < 0;
            string cn = facts.ComputerName.Trim();
            // The name must read the same with and without identity. It must also equal the
            // captured name, unless that name is empty or longer than 63 characters, where only
            // the first comparison applies.
            bool readOk = BackupContent.ProfileComputerName(json)
                    == BackupContent.ProfileComputerName(jonly)
                && (cn.Length == 0 || cn.Length > 63
                    || BackupContent.ProfileComputerName(json) == cn);
            Line(sb, "    steckbrief.txt mit Abschnitt „Geräte-Identität (omniDEPLOY)“ im Hardware-Teil: "
                + (itxt > hw && itxt < sw ? "ja" : "NEIN") + " · nicht in „Alles kopieren“ und nicht in der Fassung für eine Treibersicherung: "
                + (txtOk ? "ja" : "NEIN") + " · ToJson(false) ohne identity: "
                + (jsonOk ? "ja" : "NEIN") + " · Rechnername aus dem Computer-Steckbrief mit und ohne identity gleich gelesen: "
                + (readOk ? "ja" : "NEIN"));
            if (!txtOk) failures.Add("steckbrief.txt: Abschnitt „Geräte-Identität (omniDEPLOY)“ fehlt oder steht in einer Fassung ohne Hardware-Hash");
            if (!jsonOk) failures.Add("Computer-Steckbrief für eine Treibersicherung enthält die Geräte-Identität");
            if (!readOk) failures.Add("Lesen eines Computer-Steckbriefs mit identity (BackupContent.ProfileComputerName)");
        }

        /// <summary>
        /// Counts how many scalar field names are in unequal; other names are ignored. Example:
        /// {biosSerial, nics} gives 1.
        /// </summary>
        static int CountOf(List<string> unequal, string[][] scalars)
        {
            int n = 0;
            foreach (string[] pair in scalars)
                if (unequal.Contains(pair[0])) n++;
            return n;
        }

        /// <summary>
        /// Looks for optical drives with this exact trimmed serial and a PnP ID. Each match is
        /// decided by its verdict entry when the verdict was read, otherwise by
        /// RemovableMedia.ObviousMedium, and the first omitted match returns true. Matches with
        /// none omitted give false; no match, or no drive list, gives optical.
        /// </summary>
        static bool OpticalLeft(string serial,
            List<Dictionary<string, object>> cdrom, MediaVerdict v, bool optical)
        {
            bool matched = false;
            if (cdrom != null) foreach (var c in cdrom)
            {
                string pnp = Raw(c, "PNPDeviceID").Trim();
                if (Raw(c, "SerialNumber").Trim() != serial || pnp.Length == 0) continue;
                matched = true;
                MediaEntry e = v.Read ? v.Of(pnp) : null;
                if ((e != null) ? e.Omitted : RemovableMedia.ObviousMedium(pnp))
                    return true;
            }
            return matched ? false : optical;
        }
    }
}
