/*
 * Builds an inventory of installed driver packages from the driver database keys, the Windows INF
 * folder and the driver store repository, then binds each package to devices, printer queues and
 * network components. Capture runs Read, which matches every numbered oem inf to a package folder
 * and fills in its details from the registry or the inf. Read then resolves missing signers from
 * catalogue files, classifies usage and marks superseded versions. It also adds entries for
 * non-oem infs that drive present hardware. A process-wide cache serves every step that turns a
 * class GUID into a name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DeviceTorravo;
using Microsoft.Win32;

namespace DeviceTorravo
{
    /// <summary>
    /// Reads the installed driver set from the registry and the driver store
    /// instead of running `pnputil /enum-drivers`: no child process to hang.
    /// </summary>
    internal static class DriverStore
    {
        // Signer score Windows records for its own inbox signature, 0x0D000003.
        private const int InboxSignerScore = 0x0D000003;
        /// <summary>
        /// When true, Open throws for every printer and network component key, so ReadPrinters and
        /// ReadNetworkComponents report their keys as unreadable; nothing else reads this flag.
        /// </summary>
        internal static bool PoseUnreadableBindings=false;  // Selbsttest spielt den Sperrfall vor

        /// <summary>
        /// Pair of subkeys of one driver database. Open returns an instance only when both the
        /// inf-file index and the package list exist, and null on a missing key or any exception,
        /// so callers test for null instead of catching. The keys stay open until the end of Read,
        /// which disposes them.
        /// </summary>
        private class Database
        {
            public RegistryKey InfFiles, Packages;

            public static Database Open(RegistryKey hklm, string path)
            {
                try
                {
                    var d = new Database();
                    d.InfFiles = hklm.OpenSubKey(path + "\\DriverInfFiles");
                    d.Packages = hklm.OpenSubKey(path + "\\DriverPackages");
                    return d.InfFiles != null && d.Packages != null ? d : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Result of Lookup: the database that knows the package, and the package's folder name
        /// under the repository, which is also its subkey name under DriverPackages.
        /// </summary>
        private class Found { public Database Db; public string Package = ""; }
        /// <summary>Checks whether a setup class stands for real hardware worth listing.</summary>
        public static bool Important(string className)
        {
            // Linear, case-insensitive scan of ImportantClasses, so "net" and "NET" both match; a
            // null className never matches because string.Equals with one null argument returns
            // false.
            foreach (var c in ImportantClasses)
                if (string.Equals(c, className, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Collects the class names whose GUID subkeys Native.BootCriticalClass accepts, skipping
        /// subkeys that are not GUIDs. An exception stops the scan but keeps names already found;
        /// only a fully empty result falls back to the fixed BootCriticalFallback list.
        /// </summary>
        private static HashSet<string> BootCriticalClasses(RegistryKey classRoot)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string sub in classRoot.GetSubKeyNames())
                {
                    Guid guid;
                    if (!Guid.TryParse(sub, out guid) || !Native.BootCriticalClass(guid)) continue;
                    // ClassOf caches by GUID text, so each class key is read once per process even
                    // though DecodeVersion and ReadDevice ask for the same GUIDs again.
                    string name = ClassOf(classRoot, sub);
                    if (name.Length > 0) set.Add(name);
                }
            }
            catch
            {
            }
            if (set.Count == 0)
                foreach (string fallback in BootCriticalFallback)
                    set.Add(fallback);
            return set;
        }

        /// <summary>
        /// The German name shown instead of the internal setup class name.
        /// </summary>
        public static string ClassDisplay(string className)
        {
            // Null maps to the empty case and gives "Ohne Klasse"; an unlisted class name is
            // returned unchanged, so new classes still show under their internal name.
            // ToLowerInvariant makes the match case-insensitive, which is why "MEDIA" and "Media"
            // both give "Audio".
            switch ((className ?? "").ToLowerInvariant())
            {
                case "display": return "Anzeige";
                case "extension": return "Erweiterung";
                case "scsiadapter":
                case "hdc": return "Speichercontroller";
                case "net": return "Netzwerk";
                case "bluetooth": return "Bluetooth";
                case "media": return "Audio";
                case "audioprocessingobject":
                case "audioendpoint": return "Audio-Effekte";
                case "system": return "System";
                case "biometric": return "Biometrie";
                case "mouse": return "Maus";
                case "keyboard": return "Tastatur";
                case "printer": return "Drucker";
                case "firmware": return "Firmware";
                case "usb":
                case "usbdevice": return "USB";
                case "hidclass": return "Eingabegeräte";
                case "softwarecomponent": return "Softwarekomponente";
                case "monitor": return "Monitor";
                case "camera": return "Kamera";
                case "image": return "Bildgeräte";
                case "battery": return "Akku";
                case "ports": return "Anschlüsse";
                case "securitydevices": return "Sicherheitsgeräte";
                case "smartcardreader": return "Smartcard-Leser";
                case "modem": return "Modem";
                case "sensor": return "Sensoren";
                case "computeaccelerator": return "KI-Beschleuniger";
                case "netservice": return "Netzwerkdienst";
                case "proximity": return "Nahfeld";
                case "": return "Ohne Klasse";
                default: return className;
            }
        }

        /// <summary>
        /// Compares dotted driver versions numerically: 32.0.101.7814 is newer
        /// than 31.0.101.5766, which plain string comparison gets wrong.
        /// Returns 1 when a is the newer one, -1 when it is older, 0 for equal.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            int[] pa = Parts(a), pb = Parts(b);
            for (int i = 0; i < 4; i++)
                if (pa[i] != pb[i]) return pa[i] < pb[i] ? -1 : 1;
            return 0;
        }

        private static int[] Parts(string v)
        {
            var p = new int[4];
            string[] parts = (v ?? "").Split('.');
            for (int i = 0; i < 4 && i < parts.Length; i++)
            {
                int n;
                // On failure TryParse sets n to 0, which is what makes a text part or a value
                // beyond int range count as 0; Trim lets " 5 " read as 5.
                int.TryParse(parts[i].Trim(), NumberStyles.Integer, Inv, out n);
                p[i] = n;
            }
            return p;
        }

        /// <summary>Identifies a driver line by its original inf and provider.</summary>
        public static string VersionKey(string originalInf, string provider)
        {
            // Lower-casing both halves makes the key case-insensitive even in a plain Dictionary;
            // a null inf or provider counts as empty. Example: ("E1D.inf", "Vendor") gives
            // "e1d.inf|vendor".
            return (originalInf ?? "").ToLowerInvariant() + "|" + (provider ?? "").ToLowerInvariant();
        }

        /// <summary>
        /// The same key plus the processor architecture, so that packages of
        /// one architecture are not compared against those of another.
        /// </summary>
        public static string VersionKey(string originalInf, string provider, string architecture)
        {
            // Example: ("e1d.inf", "Vendor", "AMD64") gives "e1d.inf|vendor|amd64". An empty
            // architecture still adds the trailing separator, so "a|b|" never equals the two-part
            // key "a|b"; Read notes both forms in LocalVersions.
            return VersionKey(originalInf, provider) + "|" + (architecture ?? "").ToLowerInvariant();
        }

        /// <summary>
        /// amd64, x86 or arm64 when the folder name carries one (the driver
        /// store appends it after the inf name), otherwise empty.
        /// </summary>
        public static string Architecture(string packageName)
        {
            // The group takes the text between ".inf_" and the last underscore, and the tail must
            // be hex: "e1d.inf_amd64_0a1b2c3d" gives "amd64". A name without that suffix, a
            // non-hex tail or null gives "".
            var m = Regex.Match(
                packageName ?? "", @"\.inf_([^_]+)_[0-9a-f]+$",
                RegexOptions.IgnoreCase);
            if (!m.Success)
                return "";
            return m.Groups[1].Value.ToLowerInvariant();
        }

        /// <summary>Architecture of this machine, also from a 32-bit process.</summary>
        public static string NativeArchitecture()
        {
            // In a 32-bit process on 64-bit Windows PROCESSOR_ARCHITECTURE reports x86 and
            // PROCESSOR_ARCHITEW6432 carries the real architecture; in a native process the latter
            // is unset and the first variable is used. Lower case matches what Architecture
            // returns.
            string a = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
            if (string.IsNullOrEmpty(a)) a = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            return (a ?? "").ToLowerInvariant();   // amd64, x86 or arm64
        }

        private static string Str(RegistryKey k, string name)
        {
            // A missing value gives ""; other values are converted with the invariant culture and
            // trimmed, so a DWORD such as 1234 reads as "1234" in any locale.
            object v = k.GetValue(name);
            return v == null ? "" : Convert.ToString(v, Inv).Trim();
        }

        /// <summary>
        /// The structured driver database knows the real package folder. This is
        /// the supported route; no pnputil process is needed for it.
        /// </summary>
        private static Found Lookup(List<Database> dbs, string infName, string repo)
        {
            // Databases are tried in list order, which Read builds with the DRIVERS hive first, so
            // the first database that knows the inf wins. An entry counts only if its folder
            // exists under repo and its package subkey exists; otherwise, or on any registry
            // exception, the next database is tried.
            foreach (Database d in dbs)
            {
                try
                {
                    using (RegistryKey e = d.InfFiles.OpenSubKey(infName))
                    {
                        if (e == null) continue;
                        // "Active" names the package currently published for the inf; when it is
                        // empty, the first entry of the default value, a multi-string of available
                        // packages, is used instead.
                        string active = Str(e, "Active");
                        if (active.Length == 0)
                        {
                            string[] avail = e.GetValue("") as string[];
                            if (avail != null && avail.Length > 0) active = avail[0];
                        }
                        if (active.Length == 0 || !Directory.Exists(Path.Combine(repo, active))) continue;
                        using (RegistryKey p = d.Packages.OpenSubKey(active))
                            if (p == null) continue;
                        return new Found { Db = d, Package = active };
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a class GUID string through a process-wide cache. When Control\Class is
        /// readable, whatever it yields is cached, including "" for a GUID without subkey or Class
        /// value. Only a null root or an exception leads to ClassNameWithoutKey. If that also finds
        /// nothing, the GUID goes into classUnknown uncached, so later calls retry.
        /// </summary>
        internal static string ClassOf(RegistryKey classRoot, string guid)
        {
            if (string.IsNullOrEmpty(guid)) return "";
            // classNames and classUnknown share the classNames lock; the cache check and the later
            // store are separate lock sections, so two threads may resolve one GUID at the same
            // time and the last store stays.
            lock (classNames)
            {
                string hit;
                if (classNames.TryGetValue(guid, out hit)) return hit;
            }
            string name = "";
            bool opened = false;
            if (classRoot != null)
            {
                try
                {
                    using (RegistryKey ck = classRoot.OpenSubKey(guid))
                        if (ck != null) name = Str(ck, "Class");
                    // Set after the using block, so a missing subkey still counts as opened and
                    // leaves the name empty; only an exception skips this line.
                    opened = true;
                }
                catch
                {
                }
            }
            if (!opened)
            {
                name = ClassNameWithoutKey(guid);
                if (name.Length == 0)
                {
                    lock (classNames) classUnknown.Add(guid);
                    return "";   // recorded only when truly unidentifiable
                }
            }
            lock (classNames) classNames[guid] = name;
            return name;
        }

        /// <summary>
        /// Class name when the class registry key under Control\Class cannot be
        /// read; the firmware class gets its name even when Windows reports none.
        /// </summary>
        internal static string ClassNameWithoutKey(string guid)
        {
            Guid g;
            // Text that is not a GUID gives "" at once. When Native.ClassName finds no name, only
            // the firmware class GUID gets the fixed "Firmware"; any other GUID stays empty and
            // ClassOf counts it as unknown.
            if (!Guid.TryParse(guid ?? "", out g)) return "";
            string name = Native.ClassName(g);
            if (name.Length == 0 && g == FirmwareClass) return "Firmware";
            return name;
        }

        /// <summary>
        /// Checked case-insensitively by Important; a present hardware device of one of these
        /// classes whose inf is not a published oem package gets its own inbox entry in Read.
        /// </summary>
        public static readonly string[] ImportantClasses = new string[] {
            "Net", "Display", "System", "HDC", "SCSIAdapter", "Bluetooth", "USB", "Media", "MEDIA", "Monitor",
            "Battery", "Firmware", "SecurityDevices", "Biometric", "HIDClass", "Image", "Camera", "Ports",
            "SmartCardReader", "Modem" };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Used only when BootCriticalClasses finds no boot-critical class through Native; the
        /// HashSet comparer makes lookups case-insensitive.
        /// </summary>
        private static readonly string[] BootCriticalFallback = new string[] {
            "1394", "Battery", "CDROM", "Computer", "DiskDrive", "EhStorSilo", "FDC", "Firmware", "FloppyDisk",
            "HDC", "HIDClass", "I3C", "Keyboard", "Memory", "Mouse", "NvmeDisk", "PCMCIA", "Ports", "Processor",
            "Ramdisk", "SBP2", "ScmDisk", "ScmVolume", "SCSIAdapter", "SDHost", "SecurityDevices", "SmrDisk",
            "SmrVolume", "System", "UCM", "USB", "USBDevice", "USBFunctionController", "Volume", "VolumeSnapshot" };
        internal static readonly Guid FirmwareClass = new Guid("F2E7DD72-6468-4E36-B6F1-6488F42C1B52");
        /// <summary>
        /// Process-wide, not per capture: names resolved in one Capture are reused by the next, and
        /// classUnknown keeps growing, so ClassNamesUnknownCount covers every unresolved GUID seen
        /// since the process started.
        /// </summary>
        private static readonly Dictionary<string, string> classNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> classUnknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static int ClassNamesUnknownCount
        {
            get { lock (classNames) return classUnknown.Count; }
        }

        /// <summary>
        /// Reads the binary Version value: bytes 8 to 23 hold the class GUID, bytes 24 to 31 a
        /// FILETIME, and bytes 32 to 39 the version as four 16-bit fields, highest first. A missing
        /// value or one shorter than 40 bytes leaves all three outputs empty.
        /// </summary>
        private static void DecodeVersion(byte[] v, RegistryKey classRoot, out string className, out string date, out string version)
        {
            className = ""; date = ""; version = "";
            if (v == null || v.Length < 40) return;
            var g = new byte[16];
            Array.Copy(v, 8, g, 0, 16);
            className = ClassOf(classRoot, "{" + new Guid(g).ToString() + "}");
            long ft = BitConverter.ToInt64(v, 24);
            // A zero or negative FILETIME leaves the date empty; a value out of range makes
            // FromFileTimeUtc throw, and the catch also leaves it empty.
            if (ft > 0)
            {
                try { date = DateTime.FromFileTimeUtc(ft).ToString("yyyy-MM-dd", Inv); }
                catch { }
            }
            ulong ver = BitConverter.ToUInt64(v, 32);
            version = ((ver >> 48) & 0xFFFF).ToString(Inv) + "." + ((ver >> 32) & 0xFFFF).ToString(Inv) + "." + ((ver >> 16) & 0xFFFF).ToString(Inv) + "." + (ver & 0xFFFF).ToString(Inv);
        }

        /// <summary>
        /// Fills a package from its DriverPackages subkey. The Strings subkey is loaded before
        /// Descriptors so that %Token% names found there resolve to text; a failure in either
        /// subkey keeps the fields already set. Source is written last.
        /// </summary>
        private static void ReadPackage(RegistryKey k, DriverPackage p, RegistryKey classRoot)
        {
            p.OriginalInf = Str(k, "InfName");
            p.Provider    = Str(k, "Provider");
            p.Signer      = Str(k, "SignerName");
            p.Catalog     = Str(k, "Catalog");
            object size = k.GetValue("FileSize");
            if (size != null)
            {
                // FileSize may be stored as DWORD or QWORD; a value that cannot be converted
                // leaves SizeBytes at 0, and Read then measures the folder instead.
                try { p.SizeBytes = Convert.ToInt64(size, Inv); }
                catch { }
            }
            // SignerScore 0x0D000003 marks packages carrying Windows' own inbox signature.
            object score = k.GetValue("SignerScore");
            // A score missing or stored as any type other than a DWORD counts as not inbox signed.
            p.InboxSigned = score is int && (int)score == InboxSignerScore;
            string cls, date, ver;
            DecodeVersion(k.GetValue("Version") as byte[], classRoot, out cls, out date, out ver);
            p.ClassName = cls; p.Date = date; p.Version = ver;
            // Only the presence of PrimitiveFlags matters, not its value; Read gives primitive
            // packages the Unknown usage instead of Unused.
            p.Primitive = k.GetValue("PrimitiveFlags") != null;

            var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey sk = k.OpenSubKey("Strings"))
                    if (sk != null)
                        foreach (string name in sk.GetValueNames())
                            strings[name] = Convert.ToString(sk.GetValue(name), Inv);
            }
            catch
            {
            }
            try
            {
                using (RegistryKey dk = k.OpenSubKey("Descriptors"))
                    if (dk != null) Descriptors(dk, "", p, strings, 0);
            }
            catch { }
            p.Source = "Registrierung";
        }

        /// <summary>
        /// Walks the descriptor tree depth-first. Each key below the root that has a Configuration
        /// value adds its path relative to Descriptors as a hardware id, such as
        /// "PCI\VEN_1234&amp;DEV_5678". The first such key in enumeration order supplies DeviceName
        /// and Manufacturer, because later keys only fill empty fields.
        /// </summary>
        private static void Descriptors(RegistryKey k, string path, DriverPackage p,
                                        Dictionary<string, string> strings, int depth)
        {
            // Depths 0 to 8 are visited, so ids nested more than eight keys below Descriptors are
            // ignored and a deep tree cannot recurse without end.
            if (depth > 8) return;
            if (path.Length > 0 && k.GetValue("Configuration") != null)
            {
                if (!p.HardwareIds.Contains(path)) p.HardwareIds.Add(path);
                if (p.DeviceName.Length == 0)
                    p.DeviceName = ResolveToken(Str(k, "Description"), strings);
                if (p.Manufacturer.Length == 0)
                    p.Manufacturer = ResolveToken(Str(k, "Manufacturer"), strings);
            }
            foreach (string child in k.GetSubKeyNames())
            {
                // A child that cannot be opened is skipped on its own; its siblings are still
                // visited.
                try
                {
                    using (RegistryKey ck = k.OpenSubKey(child))
                        if (ck != null)
                            Descriptors(ck, path.Length == 0 ? child : path + "\\" + child, p, strings, depth + 1);
                }
                catch
                {
                }
            }
        }

        private static string ResolveToken(string s, Dictionary<string, string> strings)
        {
            // Only a whole-string token is resolved: "%Desc%" becomes strings["Desc"] trimmed, or
            // "" when Strings lacks it. "%%" is too short and stays as is, as does text like "Port
            // %1%" that does not start with %.
            if (s.Length >= 3 && s[0] == '%' && s[s.Length - 1] == '%')
            {
                string v;
                return strings.TryGetValue(s.Substring(1, s.Length - 2), out v) ? v.Trim() : "";
            }
            return s;
        }

        /// <summary>Size of the driver package folder in bytes.</summary>
        public static long FolderSize(string folder)
        {
            // An error stops the sum and returns what was counted so far; when PackageFiles throws
            // for a missing or unreadable folder, the result is 0.
            long total = 0;
            try
            {
                foreach (string file in PackageFiles(folder))
                    total += new FileInfo(file).Length;
            }
            catch
            {
            }
            return total;
        }

        /// <summary>Full path of the driver's own .inf in the driver store.</summary>
        public static string InfPath(DriverPackage p)
        {
            try
            {
                if (p.FolderPath.Length == 0 || !Directory.Exists(p.FolderPath)) return "";
                string dir = p.FolderPath.TrimEnd('\\');
                // OriginalInf is used only as a bare file name without separators or a drive
                // colon, so it always names a file directly inside the package folder.
                if (p.OriginalInf.Length > 0 && p.OriginalInf.IndexOfAny(new char[] { '\\', '/', ':' }) < 0
                    && File.Exists(dir + "\\" + p.OriginalInf))
                    return dir + "\\" + p.OriginalInf;
                var infs = new List<string>();
                // The "*.inf" pattern also matches longer extensions such as ".info" under
                // Windows' three-letter extension matching, hence the EndsWith check. Zero or
                // several infs give "", since no single inf can be chosen.
                foreach (string f in Directory.GetFiles(dir, "*.inf"))
                    if (f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) infs.Add(f);
                return infs.Count == 1 ? infs[0] : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>SHA-256 of the driver's own .inf in the driver store, lower case hex; empty when it cannot be read.</summary>
        public static string InfSha256(DriverPackage p)
        {
            string file = InfPath(p);
            if (file.Length == 0) return "";
            try
            {
                // Sharing read, write and delete lets the file open even while another process
                // holds it open for writing. Each hash byte becomes two lower-case hex digits, 64
                // characters in all.
                using (var h = new SHA256CryptoServiceProvider())
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    var sb = new StringBuilder(64);
                    foreach (byte b in h.ComputeHash(fs))
                        sb.Append(b.ToString("x2", Inv));
                    return sb.ToString();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Regular files of the package folder, recursively, without the *.pnf
        /// files at its top level; sorted by name.
        /// </summary>
        public static List<string> PackageFiles(string folder)
        {
            var files = new List<string>();
            // Subfolders are included; only .pnf files directly in the package folder are skipped,
            // a .pnf in a subfolder is kept. Both sides drop a trailing backslash so "X\" and "X"
            // compare equal. GetFiles throws for a missing or unreadable folder, which FolderSize
            // catches.
            foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (f.EndsWith(".pnf", StringComparison.OrdinalIgnoreCase))
                {
                    string d = Path.GetDirectoryName(f).TrimEnd('\\');
                    if (string.Equals(d, folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                files.Add(f);
            }
            // The ordinal, case-insensitive sort gives an order that depends neither on culture
            // nor on file system enumeration order.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        public static DriverInventory Capture() { return Capture(0); }

        /// <summary>
        /// without = 1 skips the DRIVERS hive database, and 2 or more skips both, so every oem inf
        /// takes the inf-file and content-match route. An exception from Read ends the capture
        /// early and is stored as type name and message in Error; Seconds is set in every case.
        /// </summary>
        public static DriverInventory Capture(int without)
        {
            var sw = Stopwatch.StartNew();
            var inv = new DriverInventory();
            try { Read(inv, without); }
            catch (Exception ex) { inv.Error = ex.GetType().Name + ": " + ex.Message; }
            inv.Seconds = sw.Elapsed.TotalSeconds;
            return inv;
        }

        private static void Read(DriverInventory inv, int without)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string repo = Path.Combine(windows, "System32\\DriverStore\\FileRepository");
            string inf = Path.Combine(windows, "INF");

            // The 64-bit view makes a 32-bit process read the real keys rather than the redirected
            // 32-bit view.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey classRoot = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class"))
            {
                // The first database containing the package supplies the entry.
                var dbs = new List<Database>();
                // The DRIVERS hive database is added first, so it wins over SYSTEM in Lookup when
                // both know a package.
                Database driversHive = without >= 1 ? null : Database.Open(hklm, @"DRIVERS\DriverDatabase");
                Database system    = without >= 2 ? null : Database.Open(hklm, @"SYSTEM\DriverDatabase");
                if (driversHive != null) dbs.Add(driversHive);
                if (system != null)    dbs.Add(system);
                // False both when the DRIVERS hive database could not be opened and when it was
                // skipped.
                inv.DriversHive = driversHive != null;

                var bootClasses = BootCriticalClasses(classRoot);
                var signerWatch = new Stopwatch();   // catalogue and inbox signature checks
                var byInf = new Dictionary<string, DriverPackage>(StringComparer.OrdinalIgnoreCase);
                // Built lazily, only once an oem inf is not found in a database, because indexing
                // reads every repository folder.
                Dictionary<long, List<string>> bySize = null;
                var packages = new List<DriverPackage>();
                var oemFiles = new List<string>();
                var matchCache = new Dictionary<string, Found>(StringComparer.OrdinalIgnoreCase);
                var usedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // First pass: resolve every numbered oem inf through the databases and collect the
                // folders they own before any content match runs. Otherwise FindByContent, in the
                // second pass, could give an unmatched inf a folder that the database assigns to
                // an oem inf handled later.
                foreach (string f in Directory.GetFiles(inf, "oem*.inf"))
                {
                    // The lower-case name is the key for matchCache and byInf and the subkey name
                    // Lookup opens.
                    string name = Path.GetFileName(f).ToLowerInvariant();
                    // only oem<number>.inf files are published driver packages
                    if (!Regex.IsMatch(name, @"^oem\d+\.inf$")) continue;
                    oemFiles.Add(f);
                    Found hit = Lookup(dbs, name, repo);
                    if (hit != null)
                    {
                        matchCache[name] = hit;
                        usedFolders.Add(Path.Combine(repo, hit.Package));
                    }
                }

                foreach (string file in oemFiles)
                {
                    string name = Path.GetFileName(file).ToLowerInvariant();
                    inv.OemInfFiles++;
                    var p = new DriverPackage();
                    p.Published = name;

                    Found found;
                    matchCache.TryGetValue(name, out found);

                    // Registry route: details come from the database, and the oem inf only
                    // supplies hardware ids and names when the descriptor tree gave none.
                    if (found != null)
                    {
                        p.PackageName = found.Package;
                        p.FolderPath = Path.Combine(repo, found.Package);
                        using (RegistryKey k = found.Db.Packages.OpenSubKey(found.Package))
                            ReadPackage(k, p, classRoot);
                        if (p.HardwareIds.Count == 0) FillFromInf(file, p);
                        inv.FromRegistry++;
                    }
                    else
                    {
                        // Inf route: the oem inf supplies the details and the folder is found by
                        // identical content. OriginalInf is derived from the folder name, so
                        // "e1d.inf_amd64_0a1b" becomes "e1d.inf"; without a folder it is the
                        // published name.
                        ReadFromInf(file, p, classRoot);
                        // last resort for driver store folders that live outside the database: content match
                        if (bySize == null) bySize = IndexRepository(repo, inv);
                        p.FolderPath = FindByContent(file, bySize, usedFolders, inv);
                        p.PackageName = p.FolderPath.Length > 0 ? Path.GetFileName(p.FolderPath) : "";
                        if (p.OriginalInf.Length == 0)
                            p.OriginalInf = p.PackageName.Length > 0
                                ? Regex.Replace(p.PackageName, @"\.inf_.*$", ".inf", RegexOptions.IgnoreCase) : name;
                        inv.FromInf++;
                    }
                    if (p.FolderPath.Length == 0) inv.WithoutFolder++;
                    // A database FileSize wins; the folder is measured only when none was read,
                    // and a package without a folder keeps 0.
                    if (p.SizeBytes == 0 && p.FolderPath.Length > 0) p.SizeBytes = FolderSize(p.FolderPath);
                    if (p.OriginalInf.Length == 0) p.OriginalInf = name;
                    // signer from the database; the others are read from their catalogue below
                    if (p.Signer.Length > 0) { inv.SignerFromRegistry++; }
                    else { packages.Add(p); }
                    // Class-derived fields use the class known so far; the device loop below may
                    // replace them when the package had no class.
                    p.ClassDisplay = ClassDisplay(p.ClassName);
                    p.BootCritical = bootClasses.Contains(p.ClassName);
                    p.Architecture = Architecture(p.PackageName);
                    // Keyed by published name such as "oem42.inf", the form compared with each
                    // device's Inf below.
                    byInf[name] = p;
                    inv.Packages.Add(p);
                }
                // Packages without a signer in the database: the signing
                // information of the catalogue file in their package folder.
                signerWatch.Start();
                // Catalogue signatures are read in parallel; each iteration writes only fields of
                // its own package, and the counters are updated afterwards in the sequential loop,
                // so no shared counter is touched concurrently.
                Parallel.ForEach(packages, delegate(DriverPackage p)
                {
                    p.Signer = CatalogSigner(p.FolderPath, p.Catalog, out p.SignerNote);
                });

                signerWatch.Stop();
                foreach (DriverPackage p in packages)
                {
                    if (p.Signer.Length > 0) { p.SignerFromCatalog = true; inv.SignerFromCatalog++; }
                    else inv.SignerUnknown++;
                }

                // Installed devices from the registry enum tree.
                List<LocalDevice> devices = ReadDevices(hklm, classRoot, inv);
                var devicesByInboxInf = new Dictionary<string, List<LocalDevice>>(StringComparer.OrdinalIgnoreCase);
                // A device binds to at most one published package through its own inf, and to any
                // number through its extension infs.
                foreach (LocalDevice ld in devices)
                {
                    if (ld.Present)
                    {
                        // Only present devices add their hardware and compatible ids to
                        // PresentIds.
                        foreach (string h in ld.HardwareIds) inv.PresentIds.Add(h);
                        foreach (string h in ld.CompatibleIds) inv.PresentIds.Add(h);
                    }
                    if (ld.Inf.Length > 0 && byInf.ContainsKey(ld.Inf))
                    {
                        byInf[ld.Inf].AddDevice(ld.Name, ld.Model, ld.Present);
                        // A device's class fills in a package whose registry data and inf gave
                        // none, and the class-derived fields are recomputed with it; the first
                        // device that has a class wins.
                        if (byInf[ld.Inf].ClassName.Length == 0 && ld.ClassName.Length > 0)
                        {
                            byInf[ld.Inf].ClassName = ld.ClassName;
                            byInf[ld.Inf].ClassDisplay = ClassDisplay(ld.ClassName);
                            byInf[ld.Inf].BootCritical = bootClasses.Contains(ld.ClassName);
                        }
                    }
                    else if (ld.Inf.Length > 0 && ld.Present && Important(ld.ClassName) && !SoftwareDevice(ld.Id))
                    {
                        // real hardware driven by an inf that is not a published oem package
                        List<LocalDevice> list;
                        // Groups present hardware devices by their non-oem inf, and each group
                        // becomes one inbox entry later. Devices from the ROOT, SWD, SW or HTREE
                        // enumerators and classes outside ImportantClasses are left out.
                        if (!devicesByInboxInf.TryGetValue(ld.Inf, out list))
                        {
                            list = new List<LocalDevice>();
                            devicesByInboxInf[ld.Inf] = list;
                        }
                        list.Add(ld);
                    }
                    // Each published extension package of the device is bound too; extension infs
                    // that are not published oem packages are ignored.
                    foreach (string ext in ld.ExtensionInfs)
                    {
                        if (!byInf.ContainsKey(ext)) continue;
                        byInf[ext].AddDevice(ld.Name, ld.Model, ld.Present);
                    }
                }
                // Both calls return counts of keys they could not read; below, these counts make
                // unbound printer and network component packages Unknown rather than Unused.
                inv.PrinterKeysUnreadable = ReadPrinters(hklm, inv.Packages);
                inv.NetworkKeysUnreadable = ReadNetworkComponents(hklm, byInf);
                // Usage order: any present device gives Used, else any absent device gives Absent.
                // Else an extension package while any extension lookup failed, or a primitive
                // package, is Unknown. Else printer or network component packages are Unknown when
                // their binding keys were unreadable, and only the rest are Unused. && binds
                // tighter than ||, so a primitive package is Unknown even when no extension lookup
                // failed.
                foreach (DriverPackage p in inv.Packages)
                {
                    p.UnknownWhy = "";
                    if (p.UsedBy.Count > 0) p.Usage = Usage.Used;
                    else if (p.AbsentDevices.Count > 0) p.Usage = Usage.Absent;
                    else if (p.Extension && inv.ExtensionFailures > 0 || p.Primitive) p.Usage = Usage.Unknown;
                    else if (PrinterClass(p) && inv.PrinterKeysUnreadable > 0)
                    {
                        p.Usage = Usage.Unknown;
                        p.UnknownWhy = Lang.T("Druckereinträge nicht lesbar");
                    }
                    else if (NetworkComponentClass(p) && inv.NetworkKeysUnreadable > 0)
                    {
                        p.Usage = Usage.Unknown;
                        p.UnknownWhy = Lang.T("Netzwerkkomponenten nicht lesbar");
                    }
                    else
                        p.Usage = Usage.Unused;
                    // Names are chosen after usage is known because Name prefers the names of
                    // bound devices.
                    Name(p);
                }

                // Older versions follow each provider's own counter: OneDrive's
                // 27.6.9.1094 cannot be stale against AMD's 26.x just because it
                // is a higher number.
                var newestOfProvider = new Dictionary<string, DriverPackage>();
                // Per inf, provider and architecture, keeps the highest version; on equal versions
                // a used package replaces an unused one, so the reference is the copy that still
                // serves devices.
                foreach (DriverPackage p in inv.Packages)
                {
                    string key = VersionKey(p.OriginalInf, p.Provider, p.Architecture);
                    DriverPackage best;
                    if (!newestOfProvider.TryGetValue(key, out best) || CompareVersions(p.Version, best.Version) > 0
                        || (CompareVersions(p.Version, best.Version) == 0 && p.Usage == Usage.Used && best.Usage != Usage.Used))
                        newestOfProvider[key] = p;   // never deletable ahead of an older twin that still has devices
                }
                foreach (DriverPackage p in inv.Packages)
                {
                    // This lookup cannot miss, because the previous loop stored a key for every
                    // package in inv.Packages.
                    DriverPackage newest = newestOfProvider[VersionKey(p.OriginalInf, p.Provider, p.Architecture)];
                    if (p.Usage == Usage.Unused && CompareVersions(p.Version, newest.Version) < 0)
                    {
                        p.Usage = Usage.Older;   // unused but superseded
                        p.NewerVersion = newest.Version;
                        p.NewerActive = newest.Usage == Usage.Used;
                    }
                }

                // Inbox packages without an oem inf: all present devices of
                // one inf in one entry per driver.
                {
                    // The repository folder list is read lazily, once, for all inbox infs that the
                    // databases do not know.
                    string[] allFolders = null;
                    foreach (var pair in devicesByInboxInf)
                    {
                        Found found = Lookup(dbs, pair.Key, repo);
                        var p = new DriverPackage();
                        p.Inbox = true; p.Usage = Usage.Inbox; p.Published = pair.Key;
                        if (found != null)
                        {
                            p.PackageName = found.Package;
                            p.FolderPath = Path.Combine(repo, found.Package);
                            using (RegistryKey k = found.Db.Packages.OpenSubKey(found.Package))
                                ReadPackage(k, p, classRoot);
                            // An inbox inf lives in the Windows INF folder, so the hardware ids
                            // are read from there rather than from an oem file.
                            if (p.HardwareIds.Count == 0) FillFromInf(Path.Combine(inf, pair.Key), p);
                            inv.InboxFromRegistry++;
                        }
                        else
                        {
                            if (allFolders == null) allFolders = RepositoryFolders(repo);
                            int how;
                            // how reports the tie-break used: 0 for a single name match, 1 for
                            // content equal to the Windows INF copy, 2 for the newest folder.
                            p.FolderPath = FindByName(allFolders, inf, pair.Key, out how);
                            // Without a folder no entry is created; the devices of that inf stay
                            // unlisted and only InboxWithoutFolder records it.
                            if (p.FolderPath.Length == 0) { inv.InboxWithoutFolder++; continue; }
                            p.PackageName = Path.GetFileName(p.FolderPath);
                            string packaged = Path.Combine(p.FolderPath, pair.Key);
                            // The copy inside the package folder is preferred, and the Windows INF
                            // copy is used when the folder lacks the file; the same file feeds the
                            // system signature check.
                            ReadFromInf(File.Exists(packaged) ? packaged : Path.Combine(inf, pair.Key), p, classRoot);
                            // inbox signature from the system catalogue that holds the inf
                            signerWatch.Start();
                            p.InboxSigned = SystemSigned(File.Exists(packaged) ? packaged : Path.Combine(inf, pair.Key));
                            signerWatch.Stop();
                            inv.InboxFromFolder++;
                            if (how == 1) inv.InboxByContent++; else if (how == 2) inv.InboxYoungest++;
                        }
                        if (p.OriginalInf.Length == 0) p.OriginalInf = pair.Key;
                        if (p.SizeBytes == 0) p.SizeBytes = FolderSize(p.FolderPath);
                        // pair.Value always holds at least one device, since the device loop
                        // creates a list only together with its first entry.
                        if (p.ClassName.Length == 0) p.ClassName = pair.Value[0].ClassName;
                        foreach (LocalDevice ld in pair.Value)
                            p.AddDevice(ld.Name, ld.Model, true);
                        // FillModels runs with the package's own description before DeviceName is
                        // replaced by the first device's name, so blank model entries get the
                        // inf's description rather than the device name.
                        FillModels(p, p.DeviceName);
                        p.DeviceName = pair.Value[0].Name;
                        p.ModelName = p.UsedModels[0];
                        p.ClassDisplay = ClassDisplay(p.ClassName);
                        p.BootCritical = bootClasses.Contains(p.ClassName);
                        p.Architecture = Architecture(p.PackageName);
                        inv.InboxDevices += pair.Value.Count;
                        inv.Packages.Add(p);
                    }
                }

                // The newest local version per inf and provider across the whole database.
                foreach (Database d in dbs)
                    foreach (string sub in d.Packages.GetSubKeyNames())
                    {
                        // Every package known to either database contributes, installed or not; a
                        // key that cannot be read is skipped.
                        try
                        {
                            using (RegistryKey k = d.Packages.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string cls, dt, ver;
                                DecodeVersion(k.GetValue("Version") as byte[], classRoot, out cls, out dt, out ver);
                                string key = VersionKey(Str(k, "InfName"), Str(k, "Provider"));
                                string arch = Architecture(sub);
                                // Both the two-part key and the architecture key are noted, so
                                // callers can look up either form; here the architecture comes
                                // from the subkey name, which is the package folder name.
                                NoteVersion(inv.LocalVersions, key, ver);
                                NoteVersion(inv.LocalVersions, VersionKey(Str(k, "InfName"), Str(k, "Provider"), arch), ver);
                            }
                        }
                        catch
                        {
                        }
                    }
                // Packages read from inf files may be absent from the databases, so every listed
                // package also feeds the maximum.
                foreach (DriverPackage p in inv.Packages)
                {
                    NoteVersion(inv.LocalVersions, VersionKey(p.OriginalInf, p.Provider), p.Version);
                    NoteVersion(inv.LocalVersions, VersionKey(p.OriginalInf, p.Provider, p.Architecture), p.Version);
                }

                // Database has no Dispose of its own, so its two keys are closed here once nothing
                // else needs them.
                foreach (Database d in dbs)
                {
                    d.InfFiles.Dispose(); d.Packages.Dispose();
                }
                inv.SignerSeconds = signerWatch.Elapsed.TotalSeconds;
                // Takes the process-wide count, which includes GUIDs left unresolved by earlier
                // captures.
                inv.ClassNamesUnknown = ClassNamesUnknownCount;
            }

            // Sorting happens after the registry keys are closed and before SelectRecommended and
            // Backup.AssignFolders, which receive the final order.
            Sort(inv.Packages);
            inv.SelectRecommended();
            Backup.AssignFolders(inv.Packages);
        }

        private static void NoteVersion(Dictionary<string, string> versions, string key, string version)
        {
            string cur;
            // Keeps the highest version per key. Example: with "10.0.1" stored, "9.9" is ignored
            // and "10.0.2" replaces it; an equal version leaves the first entry. A new key takes
            // whatever version is given, even an empty one.
            if (!versions.TryGetValue(key, out cur) || CompareVersions(version, cur) > 0)
                versions[key] = version;
        }

        /// <summary>
        /// Devices whose instance id begins with one of these enumerators are
        /// software devices (root, software and device tree enumerators), not hardware.
        /// </summary>
        internal static bool SoftwareDevice(string instanceId)
        {
            // The enumerator is the text before the first backslash: "SWD\MMDEVAPI\x" gives SWD
            // and counts as software, "PCI\VEN_1234&DEV_5678\3&0" gives PCI and does not. An id
            // without a backslash is compared whole.
            string bus = instanceId.Split('\\')[0];
            foreach (string s in new[] { "ROOT", "SWD", "SW", "HTREE" })
                if (string.Equals(bus, s, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public static void Sort(List<DriverPackage> l)
        {
            // Sort keys in order: Usage by enum value, then shown class name and device name, both
            // case-insensitive in the culture Lang.Numbers, then version with the newest first.
            // List.Sort is not stable, so packages equal on all four keys may swap places.
            l.Sort(delegate(DriverPackage a, DriverPackage b)
            {
                int c = ((int)a.Usage).CompareTo((int)b.Usage);
                if (c == 0) c = string.Compare(a.ClassDisplay, b.ClassDisplay, true, Lang.Numbers);
                if (c == 0) c = string.Compare(a.DeviceName, b.DeviceName, true, Lang.Numbers);
                if (c == 0) c = CompareVersions(b.Version, a.Version);   // newest version first
                return c;
            });
        }

        // The shown names come from the bound devices first, otherwise from
        // the package's own description.
        private static void Name(DriverPackage p)
        {
            // own is the package's description from the registry or inf; it becomes the shown name
            // only when no device is bound.
            string own = p.DeviceName;
            bool bound = p.UsedBy.Count > 0 || p.AbsentDevices.Count > 0;
            FillModels(p, own);
            // Name source: first present device, else first absent device, else the package's own
            // description; bound tells Shown whether the name came from a device.
            p.DeviceName = Shown(p, p.UsedBy.Count > 0 ? p.UsedBy[0] : p.AbsentDevices.Count > 0 ? p.AbsentDevices[0] : own, bound);
            p.ModelName = Shown(p, p.UsedModels.Count > 0 ? p.UsedModels[0] : p.AbsentModels.Count > 0 ? p.AbsentModels[0] : own, bound);
        }

        /// <summary>
        /// The name shown for a package; extensions get a German suffix.
        /// </summary>
        private static string Shown(DriverPackage p, string name, bool bound)
        {
            // Example: an unbound extension named "Sound Effects" becomes "Sound Effects –
            // Erweiterung"; one already containing "extension" keeps its name; an empty one takes
            // the provider, as "Vendor – Erweiterung". A bound extension always gets the suffix,
            // since its name is the device's.
            if (p.Extension)
            {
                // A bound extension carries the name of its device.
                if (bound) name += " – Erweiterung";
                else if (name.Length == 0 || name.IndexOf("extension", StringComparison.OrdinalIgnoreCase) < 0)
                    name = (name.Length > 0 ? name : p.Provider) + " – Erweiterung";
            }
            if (name.Trim().Length == 0) name = Fallback(p);   // never an empty entry
            return name.Trim();
        }

        private static string Fallback(DriverPackage p)
        {
            // Example: provider "Vendor" gives "Vendor (" + InfBase + ")"; without a provider only
            // InfBase remains.
            return p.Provider.Length > 0 ? p.Provider + " (" + p.InfBase + ")" : p.InfBase;
        }

        /// <summary>
        /// Fills empty entries of the model lists with the package's own name.
        /// </summary>
        private static void FillModels(DriverPackage p, string own)
        {
            // Placeholder names, a %Token% or a bare GUID, count as no name and are replaced by
            // Fallback. Both lists are changed in place and keep their length; only blank entries
            // are overwritten.
            string name = own.Trim().Length > 0 && !NoName(own) ? own.Trim() : Fallback(p);
            foreach (List<string> l in new List<string>[] { p.UsedModels, p.AbsentModels })
                for (int i = 0; i < l.Count; i++)
                    if (l[i].Trim().Length == 0) l[i] = name;
        }

        private static void ReadFromInf(string file, DriverPackage p, RegistryKey classRoot)
        {
            try
            {
                // An exception, usually from reading the file, is recorded in Source with its
                // message and leaves the package's fields as they were before.
                InfFile inf = InfFile.Read(file);
                p.Provider      = inf.Provider;
                p.Version       = inf.Version;
                p.Date          = inf.Date;
                p.Catalog       = inf.Catalog;
                p.Manufacturer  = inf.Manufacturer;
                // A class name written in the inf wins; otherwise its class GUID is resolved
                // through ClassOf.
                p.ClassName     = inf.ClassName.Length > 0 ? inf.ClassName : ClassOf(classRoot, inf.ClassGuid);
                // AddRange appends, so ids already present are kept and duplicates are not
                // removed.
                p.HardwareIds.AddRange(inf.HardwareIds);
                p.DeviceName    = inf.FirstDescription;
                p.Primitive     = inf.HasVersion && !inf.HasModels;   // no device lists: only generic class drivers
                p.Source        = "INF-Datei";
            }
            catch (Exception ex)
            {
                p.Source = "INF-Datei nicht lesbar: " + ex.Message;
            }
        }

        private static void FillFromInf(string infPath, DriverPackage p)
        {
            try
            {
                // Errors are swallowed; the package keeps its registry data without inf ids.
                InfFile inf = InfFile.Read(infPath);
                p.HardwareIds.AddRange(inf.HardwareIds);
                // Names from the inf fill only empty fields and are skipped when they are
                // placeholders, so a resolved registry name is never replaced.
                if (p.DeviceName.Length == 0 && !NoName(inf.FirstDescription))
                    p.DeviceName = inf.FirstDescription.Trim();   // the registry's resolved text wins over a %Token%
                if (p.Manufacturer.Length == 0 && !NoName(inf.Manufacturer)) p.Manufacturer = inf.Manufacturer.Trim();
            }
            catch
            {
            }
        }

        private static bool NoName(string s)
        {
            // Examples: "%DeviceDesc%" and "{12345678-1234-1234-1234-123456789abc}" count as no
            // name; "Network Adapter" and "{not a guid" do not.
            s = s.Trim();
            Guid g;
            return (s.Length >= 2 && s[0] == '%' && s[s.Length - 1] == '%')
                || (s.StartsWith("{", StringComparison.Ordinal) && Guid.TryParse(s, out g));
        }

        /// <summary>
        /// Maps file length to the inf files directly inside each repository folder, not deeper.
        /// Only equal-length files can be identical, so FindByContent compares bytes only within
        /// one bucket. Each folder that fails to list adds one to RepositoryUnreadable; an
        /// unlistable repository returns an empty map.
        /// </summary>
        private static Dictionary<long, List<string>> IndexRepository(string repo, DriverInventory inv)
        {
            var map = new Dictionary<long, List<string>>();
            string[] dirs;
            try { dirs = Directory.GetDirectories(repo); }
            catch { inv.RepositoryUnreadable++; return map; }
            foreach (string d in dirs)
            {
                try
                {
                    foreach (string f in Directory.GetFiles(d, "*.inf"))
                    {
                        long len = new FileInfo(f).Length;
                        List<string> l;
                        if (!map.TryGetValue(len, out l)) { l = new List<string>(); map[len] = l; }
                        l.Add(f);
                    }
                }
                catch { inv.RepositoryUnreadable++; }
            }
            return map;
        }

        /// <summary>
        /// Finds the repository folder holding a byte-identical copy of the oem inf. Folders in
        /// taken, already claimed by the database or an earlier match, are skipped, as are further
        /// hits in a folder already found.
        /// </summary>
        private static string FindByContent(string oemFile, Dictionary<long, List<string>> index, HashSet<string> taken, DriverInventory inv)
        {
            try
            {
                byte[] content = File.ReadAllBytes(oemFile);
                List<string> candidates;
                if (!index.TryGetValue(content.LongLength, out candidates)) return "";
                var hits = new List<string>();
                foreach (string f in candidates)
                {
                    string dir = Path.GetDirectoryName(f);
                    if (taken.Contains(dir) || hits.Contains(dir)) continue;
                    byte[] other;
                    try { other = File.ReadAllBytes(f); }
                    catch { inv.RepositoryUnreadable++; continue; }
                    bool equal = other.Length == content.Length;
                    for (int i = 0; equal && i < content.Length; i++) if (content[i] != other[i]) equal = false;
                    if (equal) hits.Add(dir);
                }
                if (hits.Count == 0) return "";
                string pick = hits[0];
                if (hits.Count > 1)   // several identical copies - pick the minimum time distance
                {
                    // Example: a folder created 2 seconds from the oem file wins over one 3000
                    // seconds away; on a tie the earlier hit stays, since only a strictly smaller
                    // distance replaces the pick.
                    DateTime created = File.GetCreationTimeUtc(oemFile);
                    double best = double.MaxValue;
                    foreach (string h in hits)
                    {
                        double d = Math.Abs((Directory.GetCreationTimeUtc(h) - created).TotalSeconds);
                        if (d < best) { best = d; pick = h; }
                    }
                }
                // The pick is claimed so that no later oem inf can take the same folder.
                taken.Add(pick);
                return pick;
            }
            catch
            {
            }
            // Any error, including an unreadable oem file, ends in "" and leaves the package
            // without folder.
            return "";
        }

        private static string[] RepositoryFolders(string repo)
        {
            // An unreadable repository gives an empty array, so FindByName finds nothing and the
            // inbox entry is skipped.
            try { return Directory.GetDirectories(repo); }
            catch { return new string[0]; }
        }

        // Byte-wise comparison of two files; false when either cannot be read.
        private static bool SameContent(string fileA, string fileB)
        {
            try
            {
                // Lengths are compared before reading, so files of different size are never
                // loaded.
                if (!File.Exists(fileA) || !File.Exists(fileB) || new FileInfo(fileA).Length != new FileInfo(fileB).Length) return false;
                byte[] a = File.ReadAllBytes(fileA), b = File.ReadAllBytes(fileB);
                if (a.Length != b.Length) return false;
                for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds an inbox inf's package folder by name: the folder must be infName, underscore, a
        /// part without underscores and a hex tail, as in "usbxhci.inf_amd64_0a1b2c";
        /// "usbxhci.inf_amd64_x_0a1b" does not match. A single hit is returned at once with how 0.
        /// </summary>
        internal static string FindByName(string[] folders, string infDir, string infName, out int how)
        {
            how = 0;
            var hits = new List<string>();
            string prefix = infName + "_";
            foreach (string d in folders)
            {
                string n = Path.GetFileName(d);
                if (!n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (!Regex.IsMatch(n.Substring(prefix.Length), @"^[^_]+_[0-9a-f]+$", RegexOptions.IgnoreCase)) continue;
                hits.Add(d);
            }
            if (hits.Count == 0) return "";
            if (hits.Count == 1) return hits[0];
            // several folders for the same file name: only the live one carries the same inf content
            string source = Path.Combine(infDir, infName);
            // With several hits, the first folder whose copy equals the Windows INF copy byte for
            // byte wins and how becomes 1.
            foreach (string d in hits)
                if (SameContent(source, Path.Combine(d, infName))) { how = 1; return d; }
            // no content match: take the most recently created folder
            how = 2;
            // Otherwise the newest folder by creation time wins and how becomes 2; folders whose
            // time cannot be read are passed over, and if none can be read the first hit stays.
            string pick = hits[0];
            DateTime t = DateTime.MinValue;
            foreach (string d in hits)
            {
                DateTime c;
                try { c = Directory.GetCreationTimeUtc(d); } catch { continue; }
                if (c > t) { t = c; pick = d; }
            }
            return pick;
        }

        private static string SignerOf(string catalogFile)
        {
            // Takes the signer certificate of the catalogue file's Authenticode signature and
            // returns the subject's simple name; an unsigned file makes CreateFromSignedFile
            // throw, which callers catch.
            using (X509Certificate cert = X509Certificate.CreateFromSignedFile(catalogFile))
            using (X509Certificate2 cert2 = new X509Certificate2(cert))
                return (cert2.GetNameInfo(X509NameType.SimpleName, false) ?? "").Trim();
        }

        /// <summary>
        /// Signer of the package's catalogue file in its driver store folder:
        /// the named catalogue, otherwise the only .cat file of the folder.
        /// </summary>
        internal static string CatalogSigner(string folder, string catalog, out string why)
        {
            // why stays empty on success and otherwise gets a translated reason. A named catalogue
            // is looked up only by its file name inside folder, so a path stored in Catalog always
            // resolves within the package folder.
            why = "";
            if (folder.Length == 0) { why = Lang.T("kein Paketordner"); return ""; }
            try
            {
                string cat = "";
                if (catalog.Length > 0)
                {
                    cat = Path.Combine(folder, Path.GetFileName(catalog));
                    if (!File.Exists(cat)) cat = "";
                }
                if (cat.Length == 0)
                {
                    // Without a usable named catalogue the folder must hold exactly one .cat file;
                    // none or several give an empty signer and the matching reason.
                    string[] cats = Directory.GetFiles(folder, "*.cat");
                    if (cats.Length != 1) { why = cats.Length == 0 ? Lang.T("keine Katalogdatei im Paketordner") : Lang.T("Katalogdatei nicht eindeutig"); return ""; }
                    cat = cats[0];
                }
                string signer = SignerOf(cat);
                if (signer.Length == 0) why = Lang.T("Katalogdatei ohne lesbare Signatur");
                return signer;
            }
            catch { why = Lang.T("Katalogdatei ohne lesbare Signatur"); return ""; }
        }

        private static bool SystemSigned(string file)
        {
            try
            {
                // signer of the system catalogue that holds the file
                string cat = Native.SystemCatalog(file);
                // Inbox signed only when Native.SystemCatalog names a catalogue and its signer's
                // simple name is exactly "Microsoft Windows"; any error counts as not signed.
                return cat.Length > 0 && SignerOf(cat) == "Microsoft Windows";
            }
            catch { return false; }
        }

        /// <summary>
        /// Registry values may hold resource references ('@oem27.inf,%Desc%;Text').
        /// Resolve them to their plain text.
        /// </summary>
        internal static string CleanName(object v)
        {
            // Example: "@oem27.inf,%Desc%;Wireless Adapter" gives "Wireless Adapter"; a reference
            // without a semicolon gives "". Text without a leading @ only has line breaks turned
            // into spaces and is trimmed.
            string s = v == null ? "" : Convert.ToString(v, Inv);
            if (s.StartsWith("@", StringComparison.Ordinal))
            {
                int semi = s.IndexOf(';');
                s = semi >= 0 ? s.Substring(semi + 1) : "";
                string trimmed = s.TrimEnd();
                // Templated form: "@x.inf,%D%;Port %1 on %2;(COM3,Hub)" splits at the last ";("
                // into template "Port %1 on %2" and arguments COM3 and Hub, giving "Port COM3 on
                // Hub". Text from "%0" on is cut off, and a placeholder beyond the argument count
                // becomes "".
                int at = trimmed.LastIndexOf(";(", StringComparison.Ordinal);
                if (at >= 0 && trimmed.EndsWith(")", StringComparison.Ordinal))
                {
                    string[] arg = trimmed.Substring(at + 2, trimmed.Length - at - 3).Split(',');
                    string tmpl = trimmed.Substring(0, at);
                    int cut = tmpl.IndexOf("%0", StringComparison.Ordinal);
                    if (cut >= 0) tmpl = tmpl.Substring(0, cut);
                    // Placeholders %1 to %99 are matched greedily, so "%12" is argument 12, not
                    // argument 1 followed by "2".
                    s = Regex.Replace(tmpl, @"%([1-9]\d?)", delegate(Match m) { int i = int.Parse(m.Groups[1].Value, Inv); return i <= arg.Length ? arg[i - 1].Trim() : ""; });
                }
            }
            return s.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Walks Enum three levels deep, enumerator, device and instance, and reads every instance,
        /// present or not. A failing key at any level adds one to EnumKeysUnreadable and skips only
        /// its subtree; a missing Enum key gives an empty list.
        /// </summary>
        private static List<LocalDevice> ReadDevices(RegistryKey hklm, RegistryKey classRoot, DriverInventory inv)
        {
            var list = new List<LocalDevice>();
            // Every device instance known to the system - installed or not.
            using (RegistryKey root = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum"))
            {
                if (root == null) return list;
                foreach (string bus in root.GetSubKeyNames())
                {
                    try
                    {
                        using (RegistryKey b = root.OpenSubKey(bus))
                        {
                            if (b == null) continue;
                            foreach (string dev in b.GetSubKeyNames())
                            {
                                try
                                {
                                    using (RegistryKey d = b.OpenSubKey(dev))
                                    {
                                        if (d == null) continue;
                                        foreach (string inst in d.GetSubKeyNames())
                                        {
                                            try
                                            {
                                                using (RegistryKey ik = d.OpenSubKey(inst))
                                                    if (ik != null) list.Add(ReadDevice(ik, bus + "\\" + dev + "\\" + inst, classRoot, inv));
                                            }
                                            catch
                                            {
                                                inv.EnumKeysUnreadable++;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    inv.EnumKeysUnreadable++;
                                }
                            }
                        }
                    }
                    catch
                    {
                        inv.EnumKeysUnreadable++;
                    }
                }
            }
            // Both counts come from the full list, so PresentDevices never exceeds KnownDevices.
            inv.KnownDevices = list.Count;
            foreach (LocalDevice d in list) if (d.Present) inv.PresentDevices++;
            return list;
        }

        /// <summary>
        /// Fills one device from its instance key. The driver key is read only when the instance
        /// has a Driver value, and that value also gates the extension inf query, so devices
        /// without it get no inf and are never bound to a package.
        /// </summary>
        private static LocalDevice ReadDevice(RegistryKey instanceKey, string id, RegistryKey classRoot, DriverInventory inv)
        {
            var d = new LocalDevice();
            d.Id = id;
            // Registry values may carry a resource reference ('@oem27.inf,%GenDesc%;Text'); only the text is kept.
            d.Model = CleanName(instanceKey.GetValue("DeviceDesc"));
            d.Name = CleanName(instanceKey.GetValue("FriendlyName"));
            // Name falls back to Model, later to the driver key's description and finally to the
            // instance id, so every device ends with a non-empty name.
            if (d.Name.Length == 0) d.Name = d.Model;
            // A value stored as anything but a multi-string yields an empty array rather than an
            // exception.
            d.HardwareIds = instanceKey.GetValue("HardwareID") as string[] ?? new string[0];
            d.CompatibleIds = instanceKey.GetValue("CompatibleIDs") as string[] ?? new string[0];
            d.ClassName = ClassOf(classRoot, instanceKey.GetValue("ClassGUID") as string);
            string driver = instanceKey.GetValue("Driver") as string;
            if (!string.IsNullOrEmpty(driver))
            {
                DriverKey dk = DeviceList.ReadDriverKey(classRoot, driver, d.Id);
                d.Inf = dk.Inf;
                if (d.Model.Length == 0) d.Model = dk.Description;
                if (d.Name.Length == 0) d.Name = d.Model;
                if (dk.Unreadable)
                {
                    inv.DriverKeysUnreadable++;
                    if (dk.Missing) inv.DriverKeysMissing++;
                    if (dk.FromConfigManager) inv.DriverKeysFromConfigManager++;
                    // Only the first six unreadable driver keys get a note; the counters still
                    // count every one.
                    if (inv.DriverKeyNotes.Count < 6) inv.DriverKeyNotes.Add(DriverKeyNote(d.Id, dk));
                }
            }
            if (d.Name.Length == 0) d.Name = d.Id;
            // Presence comes from Native, not from the registry; the same call fills Problem.
            d.Present = Native.Present(d.Id, out d.Problem);
            if (!string.IsNullOrEmpty(driver))
            {
                bool ok;
                string source;
                d.ExtensionInfs = Native.ExtensionInfs(d.Id, out ok, out source);
                if (!ok)
                {
                    inv.ExtensionFailures++;
                    // At most twenty notes of the form source · presence · class · enumerator are
                    // kept; ExtensionFailures counts every failure and makes extension packages
                    // Unknown in Read.
                    if (inv.ExtensionNotes.Count < 20)
                        inv.ExtensionNotes.Add(source + " · " + (d.Present ? "vorhanden" : "nicht vorhanden") + " · " + d.ClassName + " · " + d.Id.Split('\\')[0]);
                }
            }
            return d;
        }

        internal static string DriverKeyNote(string id, bool missing, bool told, string inf, string provider, string version, string date)
        {
            // Example with missing true and told false: "X · Treiberschlüssel fehlt · keine
            // Angaben aus dem Konfigurationsmanager". When told, the inf is printed as given and
            // an empty provider, version or date shows as "–".
            return id + " · Treiberschlüssel " + (missing ? "fehlt" : "nicht lesbar") + " · " + (told ? inf + " | " + Dash(provider) + " | " + Dash(version) + " | " + Dash(date) : "keine Angaben aus dem Konfigurationsmanager");
        }

        private static string DriverKeyNote(string id, DriverKey k)
        {
            return DriverKeyNote(id, k.Missing, k.FromConfigManager, k.Inf, k.Provider, k.Version, k.Date);
        }

        private static string Dash(string s) { return string.IsNullOrEmpty(s) ? "–" : s; }

        /// <summary>
        /// First maps each printer driver under every print environment and driver version by name
        /// to the folder holding its InfPath: "...\FileRepository\prn.inf_amd64_0a1b\prn.inf" gives
        /// "prn.inf_amd64_0a1b". Then each printer queue's "Printer Driver" value selects that
        /// folder, and every package with that PackageName gets the queue as a present device.
        /// Returns the number of keys that failed.
        /// </summary>
        private static int ReadPrinters(RegistryKey hklm, List<DriverPackage> packages)
        {
            int unreadable = 0;
            var folderByDriver = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            const string env = @"SYSTEM\CurrentControlSet\Control\Print\Environments";
            foreach (string[] e in SubKeys(hklm, env, ref unreadable))
            {
                foreach (string[] a in SubKeys(hklm, e[0] + @"\Drivers", ref unreadable))
                {
                    foreach (string[] d in SubKeys(hklm, a[0], ref unreadable))
                    {
                        try
                        {
                            using (RegistryKey dk = Open(hklm, d[0]))
                            {
                                string inf = dk == null ? "" : Str(dk, "InfPath");
                                // A driver of the same name in a later environment or version
                                // overwrites the folder noted earlier.
                                if (inf.Length > 0) folderByDriver[d[1]] = Path.GetFileName(Path.GetDirectoryName(inf) ?? "");
                            }
                        }
                        catch { unreadable++; }
                    }
                }
            }
            // Printer queues of the machine and the driver each one uses.
            foreach (string[] queue in SubKeys(hklm, @"SYSTEM\CurrentControlSet\Control\Print\Printers", ref unreadable))
            {
                try
                {
                    using (RegistryKey pk = Open(hklm, queue[0]))
                    {
                        if (pk == null) continue;
                        string folder;
                        string driver = Str(pk, "Printer Driver");
                        if (!folderByDriver.TryGetValue(driver, out folder)) continue;
                        foreach (DriverPackage p in packages)
                            if (string.Equals(p.PackageName, folder, StringComparison.OrdinalIgnoreCase))
                                p.AddDevice("Drucker " + Regex.Replace(queue[1], @",\d+$", ""), "Drucker " + driver, true);
                    }
                }
                catch { unreadable++; }
            }
            return unreadable;
        }

        /// <summary>
        /// Lists direct subkeys as pairs of full path and own name; a missing key gives an empty
        /// list, and a failure adds one to unreadable and returns the list as far as it got.
        /// </summary>
        private static List<string[]> SubKeys(RegistryKey hklm, string path, ref int unreadable)
        {
            var list = new List<string[]>();
            try
            {
                using (RegistryKey k = Open(hklm, path))
                {
                    if (k == null) return list;
                    foreach (string sub in k.GetSubKeyNames()) list.Add(new string[] { path + @"\" + sub, sub });
                }
            }
            catch { unreadable++; }
            return list;
        }

        /// <summary>
        /// Every printer and network binding key is opened here; with PoseUnreadableBindings set it
        /// throws a SecurityException, so each read counts as unreadable and the affected packages
        /// become Unknown instead of Unused.
        /// </summary>
        private static RegistryKey Open(RegistryKey hklm, string path)
        {
            if (PoseUnreadableBindings) throw new System.Security.SecurityException("gestellt: kein Leserecht");
            return hklm.OpenSubKey(path);
        }

        /// <summary>
        /// Each component subkey under the three network class keys names the inf it was installed
        /// from. When that inf is a published oem package, the package gets a present binding named
        /// after the component, and components from other infs are skipped. Returns the number of
        /// keys that failed.
        /// </summary>
        private static int ReadNetworkComponents(RegistryKey hklm, Dictionary<string, DriverPackage> byInf)
        {
            // Installed network services, transports and clients name the inf they came from.
            int unreadable = 0;
            foreach (string cls in new[] {
                "{4D36E973-E325-11CE-BFC1-08002BE10318}",   // service
                "{4D36E974-E325-11CE-BFC1-08002BE10318}",   // transport
                "{4D36E975-E325-11CE-BFC1-08002BE10318}" }) // client
            {
                foreach (string[] c in SubKeys(hklm, @"SYSTEM\CurrentControlSet\Control\Network\" + cls, ref unreadable))
                {
                    try
                    {
                        using (RegistryKey k = Open(hklm, c[0]))
                        {
                            DriverPackage p;
                            if (k == null || !byInf.TryGetValue(Str(k, "InfPath").ToLowerInvariant(), out p)) continue;
                            string desc = CleanName(k.GetValue("Description"));
                            // Example: description "Packet Filter" gives "Netzwerkkomponente
                            // Packet Filter", and an empty one just "Netzwerkkomponente".
                            desc = desc.Length > 0 ? "Netzwerkkomponente " + desc : "Netzwerkkomponente";
                            p.AddDevice(desc, desc, true);
                        }
                    }
                    catch { unreadable++; }
                }
            }
            return unreadable;
        }

        // Printer and network component packages are bound through their own
        // registry keys; when those are unreadable they count as unknown.
        private static bool PrinterClass(DriverPackage p)
        {
            return string.Equals(p.ClassName, "Printer", StringComparison.OrdinalIgnoreCase);
        }

        private static bool NetworkComponentClass(DriverPackage p)
        {
            // Case-insensitive match on the three network component classes whose bindings
            // ReadNetworkComponents reads.
            foreach (string c in new[] { "NetService", "NetTrans", "NetClient" })
                if (string.Equals(p.ClassName, c, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Made-up driver set for demonstration, with used, absent, older, unused and inbox packages.</summary>
        public static DriverInventory CreateSample()
        {
            // Builds a fixed inventory without touching the system; counts and timing are set
            // directly.
            var inv = new DriverInventory();
            inv.Sample = true;
            inv.PresentDevices = 152;
            inv.KnownDevices = 221;
            inv.Seconds = 1.2;
            inv.DriversHive = true;
            // Columns per row: shown name, class, provider, version, date, original inf, published
            // name, state code, size in MiB, boot-critical flag and first hardware id. State
            // codes: "v" used, "a" absent, "alt" older, "w" inbox, and any other, such as "n",
            // unused.
            object[][] rows = {
                new object[]{"Intel(R) Arc(TM) Graphics","Display","Intel Corporation","32.0.101.6078","2026-08-14","iigd_dch.inf","oem42.inf","v",   1184,false,@"PCI\VEN_8086&DEV_7D55&SUBSYS_231D17AA"},
                new object[]{"Intel(R) Arc(TM) Graphics – Erweiterung","Extension","Intel Corporation","32.0.101.6078","2026-08-14","iigd_ext.inf","oem43.inf","v",   1,false,@"PCI\VEN_8086&DEV_7D55&SUBSYS_231D17AA"},
                new object[]{"Intel(R) RST VMD Controller","SCSIAdapter","Intel Corporation","20.0.1021.0","2026-03-02","iaStorVD.inf","oem5.inf","v", 9,true,@"PCI\VEN_8086&DEV_7D0B"},
                new object[]{"Intel(R) Ethernet Connection (18) I219-LM","Net","Intel","12.19.2.60","2026-05-20","e1d.inf","oem9.inf","v", 2,false,@"PCI\VEN_8086&DEV_550A"},
                new object[]{"Intel(R) Wi-Fi 6E AX211 160MHz","Net","Intel Corporation","23.60.1.2","2026-06-11","netwtw6e.inf","oem17.inf","v",48,false,@"PCI\VEN_8086&DEV_7E40"},
                new object[]{"Intel(R) Wireless Bluetooth(R)","Bluetooth","Intel Corporation","23.60.0.1","2026-06-03","ibtusb.inf","oem21.inf","v",   6,false,@"USB\VID_8087&PID_0033"},
                new object[]{"Intel(R) Wireless Bluetooth(R)","Bluetooth","Intel Corporation","23.30.0.3","2026-01-17","ibtusb.inf","oem11.inf","alt",   6,false,@"USB\VID_8087&PID_0033"},
                new object[]{"Realtek High Definition Audio","MEDIA","Realtek Semiconductor Corp.","6.0.9621.1",  "2026-04-09","hdxrt.inf","oem30.inf","v",61,false,@"HDAUDIO\FUNC_01&VEN_10EC&DEV_0257"},
                new object[]{"Intel(R) Smart Sound Technology BUS","System","Intel(R) Corporation","10.29.0.9677",  "2026-02-26","IntcAudioBus.inf","oem28.inf","v",  1,false,@"PCI\VEN_8086&DEV_7E28"},
                new object[]{"Intel(R) Management Engine Interface #1","System","Intel","2406.5.5.0",  "2026-02-12","heci.inf","oem14.inf","v",  1,false,@"PCI\VEN_8086&DEV_7E70"},
                new object[]{"Intel(R) Serial IO I2C Host Controller","System","Intel Corporation","30.100.2405.44","2026-02-01","iaLPSS2_I2C_MTL.inf","oem33.inf","v",  1,false,@"PCI\VEN_8086&DEV_7E78"},
                new object[]{"Synaptics UWP WBDI","Biometric","Synaptics","6.0.65.1136",  "2025-11-28","synaWudfBioUsb.inf","oem25.inf","v", 14,false,@"USB\VID_06CB&PID_00F9"},
                new object[]{"ELAN TrackPoint for Thinkpad","Mouse","ELAN","15.14.2.1",   "2025-10-06","ETD.inf","oem36.inf","v", 22,false,@"HID\VEN_ELAN&DEV_0688"},
                new object[]{"Realtek USB GbE Family Controller","Net","Realtek","10.63.20.1105","2025-11-05","rtu53cx22x64.inf","oem39.inf","a",  1,false,@"USB\VID_17EF&PID_A387"},
                new object[]{"DisplayLink USB Graphics","Display","DisplayLink Corp.","11.4.9747.0",  "2026-01-30","dlidusb.inf","oem44.inf","a", 38,false,@"USB\VID_17E9&PID_6015"},
                new object[]{"HP Universal Printing PCL 6","Printer","HP","61.310.1.25920", "2025-06-23","hpcu310u.inf","oem46.inf","n",71,false,""},
                new object[]{"Lenovo System Firmware 1.16","Firmware","LENOVO","1.0.0.16",  "2026-07-29","N47ET27W.inf","oem48.inf","v",34,false,@"UEFI\RES_{6B1A0E7C-52D1-4F0B-9E0A-2C5D7A1F3B44}"},
                new object[]{"Lenovo Embedded Controller Firmware 1.10","Firmware","LENOVO","1.0.0.10",  "2026-07-29","N47HT10W.inf","oem49.inf","v", 1,false,@"UEFI\RES_{3F0E9B52-7A1C-4D6E-8B2F-91C4E5A7D013}"},
                // Microsoft's inbox drivers
                new object[]{ "Standard-NVM-Express-Controller","SCSIAdapter","Microsoft","10.0.26100.5074","2006-06-21","stornvme.inf","stornvme.inf","w",1,true,@"PCI\CC_010802" },
                new object[]{ "USB-xHCI-kompatibler Hostcontroller","USB","Microsoft","10.0.26100.5074","2026-07-08","usbxhci.inf","usbxhci.inf","w",2,false,@"PCI\CC_0C0330" },
                new object[]{ "HID-konformes Touchpad","HIDClass","Microsoft","10.0.26100.1","2006-06-21","hidi2c.inf","hidi2c.inf","w",1,false,@"ACPI\PNP0C50" },
            };
            foreach (object[] r in rows)
            {
                var p = new DriverPackage();
                p.DeviceName = (string)r[0];
                p.ClassName = (string)r[1];
                p.ClassDisplay = ClassDisplay(p.ClassName);
                p.Provider = (string)r[2];
                p.Version = (string)r[3];
                p.Date = (string)r[4];
                p.OriginalInf = (string)r[5];
                p.Published = (string)r[6];
                // Column 8 is scaled by 1048576, so 61 becomes 63963136 bytes.
                p.SizeBytes = (int)r[8] * 1048576L;
                p.BootCritical = (bool)r[9];
                // The synthetic folder name with an amd64 tail makes Architecture return "amd64"
                // for every sample row.
                p.PackageName = p.OriginalInf.ToLowerInvariant() + "_amd64_0000000000000000";
                p.Architecture = Architecture(p.PackageName);
                string state = (string)r[7];
                string hid = (string)r[10];
                p.Inbox = state == "w";
                p.Usage = state == "v" ? Usage.Used : state == "a" ? Usage.Absent : state == "alt" ? Usage.Older : state == "w" ? Usage.Inbox : Usage.Unused;
                // Inbox drivers are signed by Microsoft itself, the rest by a certified catalogue
                p.Signer = p.Inbox ? "Microsoft Windows" : "Microsoft Windows Hardware Compatibility Publisher";
                // MoreIds derives from the size column: a size of 1184 gives 1184 % 5 + 2 = 6.
                if (hid.Length > 0) { p.HardwareIds.Add(hid); p.MoreIds = (int)r[8] % 5 + 2; }
                string d = p.DeviceName.Replace(" – Erweiterung", "");
                p.ModelName = p.DeviceName;   // Sample-Werte werden nicht nochmal umgedeutet
                // Used and inbox rows get a present device named without the extension suffix,
                // absent rows an absent one; older rows are only marked as having an active newer
                // twin.
                if (p.Usage == Usage.Used || p.Inbox) p.AddDevice(d, d, true);
                else if (p.Usage == Usage.Absent) { p.AddDevice(d, d, false); }
                else if (p.Usage == Usage.Older) p.NewerActive = true;
                p.Manufacturer = p.Provider;
                p.Source = "Beispiel";
                if (p.Inbox) inv.InboxDevices += p.UsedBy.Count;
                inv.Packages.Add(p);
            }
            // an older sample package names the version of its used twin
            foreach (DriverPackage p in inv.Packages)
                if (p.Usage == Usage.Older)
                    foreach (DriverPackage q in inv.Packages)
                        if (q.Usage == Usage.Used && q.HardwareIds.Count > 0 && p.HardwareIds.Count > 0
                            && q.HardwareIds[0] == p.HardwareIds[0])
                        { p.NewerVersion = q.Version; break; }
            inv.SelectRecommended();
            Backup.AssignFolders(inv.Packages);
            return inv;
        }
    }
}
