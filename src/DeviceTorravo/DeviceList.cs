/*
 * Builds one record per Plug and Play device instance by walking HKLM
 * SYSTEM\CurrentControlSet\Enum three levels deep (enumerator, device id, instance) and passing
 * each instance key to Read. Read takes names, IDs and the setup class from the instance key and
 * the driver from its Class subkey, with Native.DriverProperties as a fallback. For oem packages
 * it looks up the source inf in the driver database, through a cache shared across one capture,
 * and takes presence and problem code from Native.Present. Capture sorts the list. ProblemText,
 * StatusText, ToJson and AppendTable then render it, and the Sample methods build fixed lists in
 * the same shape for tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace DeviceTorravo
{
  // Every device known to the system as its own record – with all of its hardware IDs,
  // its PnP problem state and the driver that serves it. Together with Associations this
  // answers which hardware runs which software, for every device rather than only for the
  // ones grouped into one container of a profile.
  internal static class DeviceList {
    // The Device Manager's "absent" flag: no problem code, the device is not plugged in.
    public const int ProblemAbsent = 45;
    // Test harness values: the disk of a sample SD card and of a sample eMMC (DA4064).
    public const string SampleSdDisk = @"SD\DISK&GENERIC&SN64G&8.0\5&2B9C8E1&0&1";
    /// <summary>
    /// SampleSdCard uses one of these two as the disk's instance id; both share the instance part
    /// after the last backslash and differ only in the model segment.
    /// </summary>
    public const string SampleEmmcDisk = @"SD\DISK&GENERIC&DA4064&0.1\5&2B9C8E1&0&1";
    // The instance id of the sample media's VHD loopback controller.
    private const string SampleVhdController = @"{8E7BD593-6E6C-4C52-86A6-77175494DD8E}\MSVHDHBA\1&3030E83&0&01";
    // Test hook: make every raw driver key read fail – as for the driver of an
    // offline machine – while the ConfigManager keeps answering.
    internal static bool PoseUnreadableDriverKeys;

    // Every setup class with its devices, from the instance enumeration in the registry.
    public static List<PnpDevice> Capture() {
      // Convenience overload that throws away the count of subkeys that could not be read.
      int unreadable;
      return Capture(out unreadable);
    }
    /// <summary>
    /// unreadable grows by one per exception at any of the three levels, so a failure on an
    /// enumerator key counts once even though it skips every device under it. If the Enum key is
    /// missing, the result is an empty list with a count of zero.
    /// </summary>
    public static List<PnpDevice> Capture(out int unreadable) {
      List<PnpDevice> l = new List<PnpDevice>();
      unreadable = 0;
      // Opens the 64-bit view explicitly, so the keys read are the same whatever the bitness of
      // the running process.
      using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
        using (RegistryKey classRoot = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class"))
        using (RegistryKey enumRoot = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum")) {
          if (enumRoot == null) return l;
          // Shared by every Read call of this capture, so each oem inf is resolved against the
          // driver database at most once per Capture.
          Dictionary<string, string> originalInfs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
          foreach (string enumerator in enumRoot.GetSubKeyNames()) {
            try {
              using (RegistryKey enumeratorKey = enumRoot.OpenSubKey(enumerator)) {
                if (enumeratorKey == null) continue;
                foreach (string id in enumeratorKey.GetSubKeyNames()) {
                  try {
                    using (RegistryKey deviceKey = enumeratorKey.OpenSubKey(id)) {
                      if (deviceKey == null) continue;
                      foreach (string instance in deviceKey.GetSubKeyNames()) {
                        try {
                          // The instance id is rebuilt from the three key names, for example
                          // enumerator USB, id VID_x&PID_y and instance serial become
                          // USB\VID_x&PID_y\serial. If Read throws, the device is left out and
                          // counted as unreadable.
                          using (RegistryKey k = deviceKey.OpenSubKey(instance)) if (k != null) l.Add(Read(k, enumerator + @"\" + id + @"\" + instance, root, classRoot, originalInfs));
                        } catch { unreadable++; }
                      }
                    }
                  } catch { unreadable++; }
                }
              }
            } catch { unreadable++; }
          }
        }
      }
      // Sorted only after every instance is in, so the order never depends on registry enumeration
      // order.
      Sort(l);
      return l;
    }

    /// <summary>
    /// A missing value becomes an empty string; any other value is converted with the invariant
    /// culture and trimmed.
    /// </summary>
    static string Str(RegistryKey k, string name) {
      object v = k.GetValue(name);
      return v == null ? "" : Convert.ToString(v, Inv).Trim();
    }

    /// <summary>
    /// The display name falls back in four steps: FriendlyName, then DeviceDesc, then the driver
    /// key's DriverDesc, and last the instance id itself. The record therefore never ends with an
    /// empty name.
    /// </summary>
    static PnpDevice Read(RegistryKey instanceKey, string id, RegistryKey hklm, RegistryKey classRoot, Dictionary<string, string> originalInfs) {
      PnpDevice d = new PnpDevice();
      d.InstanceId = id;
      d.Software = DriverStore.SoftwareDevice(id);
      d.Name = DriverStore.CleanName(instanceKey.GetValue("FriendlyName"));
      if (d.Name.Length == 0) d.Name = DriverStore.CleanName(instanceKey.GetValue("DeviceDesc"));
      d.Manufacturer = DriverStore.CleanName(instanceKey.GetValue("Mfg"));
      d.Service = Str(instanceKey, "Service");
      // Container id and parent prefix are upper-cased like the class GUID, so identical values
      // read with different casing compare equal as strings.
      d.ContainerId = Str(instanceKey, "ContainerID").ToUpperInvariant();
      d.ParentIdPrefix = Str(instanceKey, "ParentIdPrefix").ToUpperInvariant();
      // HardwareID and CompatibleIDs are multi-string values; a value of any other type reaches
      // NormalizeAll as null.
      d.HardwareIds = PnpIds.NormalizeAll(instanceKey.GetValue("HardwareID") as string[]);
      d.CompatibleIds = PnpIds.NormalizeAll(instanceKey.GetValue("CompatibleIDs") as string[]);
      // The raw, trimmed GUID is what the class lookup receives; only the stored copy is
      // upper-cased.
      string classGuid = (instanceKey.GetValue("ClassGUID") as string ?? "").Trim();
      d.ClassGuid = classGuid.ToUpperInvariant();
      d.ClassName = DriverStore.ClassOf(classRoot, classGuid);
      // The Driver value names a subkey under Control\Class, which ReadDriverKey opens relative to
      // classRoot.
      string driver = instanceKey.GetValue("Driver") as string;
      if (!string.IsNullOrEmpty(driver)) {
        DriverKey dk = ReadDriverKey(classRoot, driver, id);
        // The three flags are copied even when no driver record results, so a device can report an
        // unreadable or missing key while Driver stays null.
        d.DriverKeyUnreadable = dk.Unreadable;
        d.DriverKeyMissing = dk.Missing;
        d.DriverFromConfigManager = dk.FromConfigManager;
        if (d.Name.Length == 0) d.Name = dk.Description;
        // A driver record is built only when some inf name was found, from the registry or from
        // the configuration manager.
        if (dk.Inf.Length > 0) {
          PnpDriver p = new PnpDriver();
          p.Inf = dk.Inf;
          p.Provider = dk.Provider;
          p.Version = dk.Version;
          p.Date = dk.Date;
          // Any inf not named oem<digits>.inf counts as inbox. For example, oem12.inf is a
          // third-party package, while usbstor.inf is inbox.
          p.Inbox = !System.Text.RegularExpressions.Regex.IsMatch(dk.Inf, @"^oem\d+\.inf$");
          // An inbox inf is its own original; only oem packages need the driver database lookup.
          p.OriginalInf = p.Inbox ? dk.Inf : OriginalInf(hklm, dk.Inf, originalInfs);
          d.Driver = p;
        }
      }
      if (d.Name.Length == 0) d.Name = id;
      int code;
      // An absent device gets ProblemAbsent, whatever code the native query returned.
      d.Present = Native.Present(id, out code);
      d.Problem = d.Present ? code : ProblemAbsent;
      return d;
    }

    // The driver of one instance – from the registry, or, for a driver key that cannot
    // be read at all, from the configuration manager. Missing means that the driver key
    // was absent when opened.
    internal static DriverKey ReadDriverKey(RegistryKey classRoot, string key, string instanceId) {
      // The registry read has three outcomes. An opened key returns at once with Unreadable false.
      // A null key sets missing and falls through. An exception falls through with missing still
      // false. When the test hook is set or classRoot is null, the registry is skipped and Missing
      // stays false.
      bool missing = false;
      if (!PoseUnreadableDriverKeys && classRoot != null) {
        try {
          using (RegistryKey k = classRoot.OpenSubKey(key)) {
            if (k != null) return new DriverKey {
              Inf = Str(k, "InfPath").ToLowerInvariant(), Provider = Str(k, "ProviderName"), Version = Str(k, "DriverVersion"),
              Date = DriverDate(k), Description = DriverStore.CleanName(k.GetValue("DriverDesc"))
            };
            missing = true;
          }
        } catch { }
      }
      // Every result from this point on is marked Unreadable. FromConfigManager and the driver
      // fields are set only if the native query succeeds.
      DriverKey dk = new DriverKey();
      dk.Unreadable = true;
      dk.Missing = missing;
      string inf, provider, version, description;
      long date;
      if (Native.DriverProperties(instanceId, out inf, out provider, out version, out date, out description)) {
        // The configuration manager's date is a FILETIME count, converted the same way as the
        // registry's binary DriverDateData.
        dk.Inf = inf; dk.Provider = provider; dk.Version = version; dk.Date = FileTimeDate(date);
        dk.Description = DriverStore.CleanName(description); dk.FromConfigManager = true;
      }
      return dk;
    }

    /// <summary>
    /// The binary DriverDateData is preferred: its first eight bytes are read as a FILETIME. If it
    /// is absent, short or not positive, the DriverDate text is parsed as M-d-yyyy or M/d/yyyy and
    /// rewritten as yyyy-MM-dd. Text in neither format is returned as it stands.
    /// </summary>
    static string DriverDate(RegistryKey k) {
      byte[] raw = k.GetValue("DriverDateData") as byte[];
      if (raw != null && raw.Length >= 8) {
        string d = FileTimeDate(BitConverter.ToInt64(raw, 0));
        if (d.Length > 0) return d;
      }
      string text = Str(k, "DriverDate");
      DateTime parsed;
      return DateTime.TryParseExact(text, new[] { "M-d-yyyy", "M/d/yyyy" }, Inv, DateTimeStyles.None, out parsed)
        ? parsed.ToString("yyyy-MM-dd", Inv) : text;
    }

    static string FileTimeDate(long ft) {
      // Zero or negative values, and values outside the range FromFileTimeUtc accepts, all yield
      // an empty string instead of an exception.
      if (ft > 0) try { return DateTime.FromFileTimeUtc(ft).ToString("yyyy-MM-dd", Inv); } catch { }
      return "";
    }

    // The inf a package of the driver database came from – read at the packages an installed
    // package was expanded from: <database>\DriverInfFiles\<inf>.
    static string OriginalInf(RegistryKey hklm, string inf, Dictionary<string, string> cache) {
      // Empty results are cached too, so an inf that cannot be resolved is not looked up again in
      // the same capture.
      string original;
      if (cache.TryGetValue(inf, out original)) return original;
      original = "";
      // The two database roots are tried in order, and the first one that yields a non-empty name
      // ends the search.
      foreach (string database in new[] { @"DRIVERS\DriverDatabase", @"SYSTEM\DriverDatabase" }) {
        try {
          string active = "";
          using (RegistryKey infKey = hklm.OpenSubKey(database + @"\DriverInfFiles\" + inf)) {
            if (infKey == null) continue;
            // The package is named by the Active value, or failing that by the first entry of the
            // key's default multi-string value.
            active = Str(infKey, "Active");
            if (active.Length == 0) {
              string[] packages = infKey.GetValue("") as string[];
              if (packages != null && packages.Length > 0) active = packages[0];
            }
          }
          if (active.Length == 0) continue;
          // The package key's InfName value is the preferred answer.
          using (RegistryKey pkg = hklm.OpenSubKey(database + @"\DriverPackages\" + active)) if (pkg != null) original = Str(pkg, "InfName");
          // Without an InfName the package key's name (inf_provider_hash) still holds the inf.
          if (original.Length == 0) {
            // For example, a package key named usbdev.inf_amd64_0123abcd yields usbdev.inf. The
            // trailing segment must be hex digits and the middle one must contain no underscore.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(active, @"^(.+\.inf)_[^_]+_[0-9a-f]+$",
              System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success) original = m.Groups[1].Value;
          }
          if (original.Length > 0) break;
        } catch { }
      }
      cache[inf] = original;
      return original;
    }

    /// <summary>
    /// Devices with a setup class come first, because false sorts before true. Ties are then broken
    /// by class, then name, then instance id, all case-insensitive ordinal. A device without a
    /// class such as the sample GPU therefore lands after every classed one.
    /// </summary>
    public static void Sort(List<PnpDevice> l) {
      l.Sort(delegate(PnpDevice a, PnpDevice b) {
        int c = (a.ClassName.Length == 0).CompareTo(b.ClassName.Length == 0);
        if (c == 0) c = string.Compare(a.ClassName, b.ClassName, StringComparison.OrdinalIgnoreCase);
        if (c == 0) c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        if (c == 0) c = string.Compare(a.InstanceId, b.InstanceId, StringComparison.OrdinalIgnoreCase);
        return c;
      });
    }

    // How many of the records satisfy a condition.
    public static int Count(List<PnpDevice> l, Predicate<PnpDevice> p) { int n = 0; foreach (PnpDevice d in l) if (p(d)) n++; return n; }

    // The Device Manager's status text for a PnP problem code.
    public static string ProblemText(int code) {
      // Codes not listed here, like code 0, give an empty text, which StatusText and ToJson both
      // rely on.
      switch (code) {
        case 0: return "";
        case 1: return "nicht richtig konfiguriert";
        case 3: return "Treiber beschädigt oder zu wenig Speicher";
        case 10: return "Gerät kann nicht gestartet werden";
        case 12: return "nicht genügend freie Ressourcen";
        case 14: return "Neustart erforderlich";
        case 18: return "Treiber muss neu installiert werden";
        case 21: return "Gerät wird entfernt";
        case 22: return "Gerät ist deaktiviert";
        case 24: return "Gerät fehlt oder arbeitet nicht richtig";
        case 28: return "kein Treiber installiert";
        case 29: return "in der Firmware deaktiviert";
        case 31: return "Treiber kann nicht geladen werden";
        case 32: return "Dienst des Treibers ist deaktiviert";
        case 37: return "Treiber lässt sich nicht initialisieren";
        case 39: return "Treiber beschädigt oder fehlt";
        case 43: return "angehalten, das Gerät hat Fehler gemeldet";
        case ProblemAbsent: return "nicht angeschlossen";
        case 47: return "zum sicheren Entfernen vorbereitet";
        case 48: return "Treiber von Windows blockiert";
        case 52: return "Signatur des Treibers nicht prüfbar";
      }
      return "";
    }

    // One word for the state – ok, problem or absent.
    public static string StatusCode(PnpDevice d) { return d.Present ? (d.Problem == 0 ? "ok" : "problem") : "absent"; }

    /// <summary>
    /// Absent devices report the absent text whatever their code. For example, a present device
    /// with problem 28 gives "Code 28 · kein Treiber installiert", while an unlisted code 2 gives
    /// just "Code 2".
    /// </summary>
    public static string StatusText(PnpDevice d) {
      if (!d.Present) return ProblemText(ProblemAbsent);
      if (d.Problem == 0) return "ok";
      string t = ProblemText(d.Problem);
      return "Code " + d.Problem.ToString(Inv) + (t.Length > 0 ? " · " + t : "");
    }

    /// <summary>
    /// The ID lists are copied into new lists before being stored. A device without a driver gets
    /// an explicit null driver member instead of omitting it.
    /// </summary>
    public static JsonObject ToJson(PnpDevice d) {
      JsonObject o = new JsonObject();
      o.Set("name", d.Name).Set("class", d.ClassName).Set("classGuid", d.ClassGuid).Set("manufacturer", d.Manufacturer)
        .Set("instanceId", d.InstanceId)
        .Set("hardwareIds", new List<string>(d.HardwareIds)).Set("compatibleIds", new List<string>(d.CompatibleIds))
        .Set("present", d.Present).Set("software", d.Software).Set("status", StatusCode(d)).Set("problemCode", d.Problem)
        .Set("problemText", ProblemText(d.Problem));
      if (d.Driver == null) o.Set("driver", null);
      else o.Set("driver", new JsonObject().Set("inf", d.Driver.Inf).Set("originalInf", d.Driver.OriginalInf)
        .Set("provider", d.Driver.Provider).Set("version", d.Driver.Version).Set("date", d.Driver.Date).Set("inbox", d.Driver.Inbox));
      return o;
    }

    /// <summary>
    /// The result is never longer than width. For example, "abcdefg" cut to 5 becomes "abcd…", with
    /// four characters plus the ellipsis. A width of 0 would fail in Substring.
    /// </summary>
    static string Cut(string s, int width) { return s.Length <= width ? s : s.Substring(0, width - 1) + "…"; }

    /// <summary>
    /// Works in two passes: every cell, the header included, is first cut to its column cap and the
    /// widest cut value is recorded. The rows are then padded to those widths, so columns are only
    /// as wide as their longest cell.
    /// </summary>
    public static void AppendTable(System.Text.StringBuilder sb, List<PnpDevice> devices) {
      string[] head = { "Klasse", "Name", "Erste Hardware-ID", "Treiber (INF, Version)", "Zustand" };
      int[] width = { 22, 44, 58, 40, 60 };
      int[] widest = new int[head.Length];
      List<string[]> rows = new List<string[]>();
      rows.Add(head);
      foreach (PnpDevice d in devices)
        rows.Add(new[] {
          d.ClassName.Length > 0 ? d.ClassName : "–", d.Name,
          d.HardwareIds.Count > 0 ? d.HardwareIds[0] : "–",
          d.Driver == null ? "–" : (d.Driver.Inf + " " + d.Driver.Version).Trim(),
          StatusText(d)
        });
      foreach (string[] r in rows)
        for (int i = 0; i < r.Length; i++) {
          r[i] = Cut(r[i], width[i]);
          if (r[i].Length > widest[i]) widest[i] = r[i].Length;
        }
      for (int i = 0; i < rows.Count; i++) {
        System.Text.StringBuilder row = new System.Text.StringBuilder("  ");
        // Each column but the last is padded to its widest cell plus two spaces. The last is
        // appended unpadded and trailing blanks are trimmed, so lines carry no trailing spaces.
        for (int j = 0; j < head.Length; j++) row.Append(j + 1 < head.Length ? rows[i][j].PadRight(widest[j] + 2) : rows[i][j]);
        sb.Append(row.ToString().TrimEnd()).Append("\r\n");
        // A dash rule as wide as each column goes under the header row only. Lines end in CRLF.
        if (i == 0) {
          row = new System.Text.StringBuilder("  ");
          for (int j = 0; j < head.Length; j++) row.Append(new string('-', widest[j])).Append(j + 1 < head.Length ? "  " : "");
          sb.Append(row).Append("\r\n");
        }
      }
    }

    // Setup-class GUIDs of the generated list – name-derived rather than a table, so
    // the sample driver store is not needed to fill them in.
    static string SampleGuid(string className) {
      // Matching is case-insensitive through lowercasing. Any class not listed, including the
      // empty class of the sample GPU, gets an empty GUID.
      switch (className.ToLowerInvariant()) {
        case "display": return "{4D36E968-E325-11CE-BFC1-08002BE10318}";
        case "net": return "{4D36E972-E325-11CE-BFC1-08002BE10318}";
        case "system": return "{4D36E97D-E325-11CE-BFC1-08002BE10318}";
        case "scsiadapter": return "{4D36E97B-E325-11CE-BFC1-08002BE10318}";
        case "bluetooth": return "{E0CBF06C-CD8B-4647-BB8A-263B43F0F974}";
        case "media": return "{4D36E96C-E325-11CE-BFC1-08002BE10318}";
        case "biometric": return "{53D29EF7-377C-4D14-864B-EB3A85769359}";
        case "mouse": return "{4D36E96F-E325-11CE-BFC1-08002BE10318}";
        case "keyboard": return "{4D36E96B-E325-11CE-BFC1-08002BE10318}";
        case "firmware": return "{F2E7DD72-6468-4E36-B6F1-6488F42C1B52}";
        case "usb": return "{36FC9E60-C465-11CF-8056-444553540000}";
        case "hidclass": return "{745A17A0-74D3-11D0-B6FE-00A0C90F57DA}";
        case "monitor": return "{4D36E96E-E325-11CE-BFC1-08002BE10318}";
        case "battery": return "{72631E54-78A4-11D0-BCF7-00AA00B7B32A}";
        case "processor": return "{50127DC3-0F36-415E-A6CC-4CB3BE910B65}";
        case "diskdrive": return "{4D36E967-E325-11CE-BFC1-08002BE10318}";
        case "volume": return "{71A27CDD-812A-11D0-BEC7-08002BE2092F}";
        case "audioendpoint": return "{C166523C-FE0C-4A94-A586-F1A80CFBBF3E}";
        case "wpd": return "{EEC5AD98-8080-425F-922A-DABF3DE3F69A}";
      }
      return "";
    }

    static PnpDevice Sample(string className, string name, string manufacturer, string path, string hardwareId, string compatibleId, int number, bool present,
      string inf, string originalInf, string provider, string version, string date) {
      PnpDevice d = new PnpDevice();
      d.ClassName = className; d.ClassGuid = SampleGuid(className); d.Name = name; d.Manufacturer = manufacturer;
      // The id is derived from number. For example, number 2 gives suffix 3&1A2B3E02&0&0002: 2 % 7
      // + 1 = 3, 0x1A2B3C00 + 2 * 257 = 0x1A2B3E02, and 2 as four hex digits. Distinct numbers
      // give distinct ids for the same path.
      d.InstanceId = path + "\\" + (number % 7 + 1).ToString(Inv) + "&" + (0x1A2B3C00 + number * 257).ToString("X8", Inv) + "&0&" + number.ToString("X4", Inv);
      d.Software = DriverStore.SoftwareDevice(d.InstanceId);
      d.HardwareIds = PnpIds.NormalizeAll(new[] { hardwareId });
      d.CompatibleIds = PnpIds.NormalizeAll(new[] { compatibleId });
      d.Present = present;
      // Sample records are either problem-free or absent; a different problem must be set
      // afterwards, as done for the GPU.
      d.Problem = present ? 0 : ProblemAbsent;
      if (inf.Length > 0) {
        d.Driver = new PnpDriver();
        d.Driver.Inf = inf.ToLowerInvariant();
        d.Driver.OriginalInf = originalInf;
        d.Driver.Provider = provider;
        d.Driver.Version = version;
        d.Driver.Date = date;
        d.Driver.Inbox = !System.Text.RegularExpressions.Regex.IsMatch(d.Driver.Inf, @"^oem\d+\.inf$");
      }
      return d;
    }

    // Test harness: a device list of known records, present of them up, built from the
    // sample driver store, a GPU without a driver, a VHD loopback controller and filler
    // devices, plus the records of the media profile.
    public static List<PnpDevice> CreateSample(int known, int present) {
      // Record order is: driver store packages, the driverless GPU, the loopback controller, then
      // fillers up to known records. Each of these gets the machine container, and the media
      // records are appended last.
      List<PnpDevice> l = new List<PnpDevice>();
      // presentAdded counts the present records added so far, which the filler loop compares with present.
      int number = 0, presentAdded = 0;
      foreach (DriverPackage p in DriverStore.CreateSample().Packages) {
        // Only packages that serve a device with a hardware ID become records, and only those
        // whose usage is used, absent or inbox. Absent usage yields a record that is not present.
        if (p.Extension || p.HardwareIds.Count == 0) continue;
        if (p.Usage != Usage.Used && p.Usage != Usage.Absent && p.Usage != Usage.Inbox) continue;
        bool up = p.Usage != Usage.Absent;
        // The package's first hardware ID serves as both the instance path and the hardware ID.
        l.Add(Sample(p.ClassName, p.DeviceName, p.Manufacturer, p.HardwareIds[0], p.HardwareIds[0], "",
          number++, up, p.Published, p.OriginalInf, p.Provider, p.Version, p.Date));
        if (up) presentAdded++;
      }
      // A GPU without a driver and without a setup class.
      PnpDevice gpu = Sample("", "NVIDIA-Grafik", "", @"PCI\VEN_10DE&DEV_25B8", @"PCI\VEN_10DE&DEV_25B8&SUBSYS_231D17AA&REV_A1",
        @"PCI\VEN_10DE&CC_030000", number++, true, "", "", "", "", "");
      // These IDs are appended after normalization, so the GPU carries one more hardware and one
      // more compatible ID than the Sample call gives.
      gpu.HardwareIds.Add(@"PCI\VEN_10DE&DEV_25B8");
      gpu.CompatibleIds.Add(@"PCI\CC_030000");
      // Code 28 on a present device makes its status "problem" with the no-driver text.
      gpu.Problem = 28;
      l.Add(gpu);
      presentAdded++;
      // The loopback controller whose child is the media profile's virtual disk.
      PnpDevice controller = SampleEntry("SCSIAdapter", "Microsoft VHD Loopback Controller", "Microsoft",
        SampleVhdController, "MS_VHDHBA", "", true, "vhdmp", "", "vhdmp.inf");
      // This prefix matches the start of the virtual disk's instance id in SampleMedia, which
      // links that disk as the controller's child.
      controller.ParentIdPrefix = "2&1F4ADFFE&0";
      l.Add(controller);
      // The controller has a fixed id but still uses up a number, so later fillers keep the same
      // numbering as before.
      number++;
      presentAdded++;
      // Fillers for present devices.
      string[][] presentFillers = {
        new[] { "System", "ACPI-Wärmezone", "(Standardsystemgeräte)", @"ACPI\THERMALZONE", @"ACPI\THERMALZONE", "", "machine.inf", "10.0.26100.1", "2006-06-21" },
        new[] { "HIDClass", "HID-konformes, vom Hersteller definiertes Gerät", "(Standardsystemgeräte)", @"HID\VEN_ELAN&DEV_0688&COL02", @"HID\VEN_ELAN&DEV_0688&COL02", "HID_DEVICE", "input.inf", "10.0.26100.1", "2006-06-21" },
        new[] { "Processor", "Intel(R) Core(TM) Ultra 7 155U", "Intel", @"ACPI\GENUINEINTEL_-_INTEL64_FAMILY_6_MODEL_170", @"ACPI\GENUINEINTEL_-_INTEL64_FAMILY_6_MODEL_170", @"ACPI\PROCESSOR", "cpu.inf", "10.0.26100.1", "2009-04-21" },
        new[] { "USB", "USB-Root-Hub (USB 3.0)", "(Standard-USB-Hubs)", @"USB\ROOT_HUB30", @"USB\ROOT_HUB30&VID8086&PID7E7D&REV0000", @"USB\ROOT_HUB30", "usbhub3.inf", "10.0.26100.5074", "2026-07-08" },
        new[] { "Volume", "Volume", "Microsoft", @"STORAGE\VOLUME", @"STORAGE\VOLUME", "", "volume.inf", "10.0.26100.1", "2006-06-21" },
        new[] { "Net", "WAN Miniport (IKEv2)", "Microsoft", @"SWD\MSRRAS", @"MS_AGILEVPNMINIPORT", "", "netavpna.inf", "10.0.26100.1", "2006-06-21" },
        new[] { "AudioEndpoint", "Lautsprecher (Realtek(R) Audio)", "Microsoft", @"SWD\MMDEVAPI", @"MMDEVAPI\AUDIOENDPOINTS", "", "audioendpoint.inf", "10.0.26100.1", "2006-06-21" },
        new[] { "System", "Microsoft-Systemverwaltungs-BIOS-Treiber", "(Standardsystemgeräte)", @"ROOT\SYSTEM", @"ROOT\MSSMBIOS", "", "mssmbios.inf", "10.0.26100.1", "2006-06-21" },
        new[] { "Battery", "Microsoft-ACPI-Kontrollmethodenkompatibler Akku", "Microsoft", @"ACPI\PNP0C0A", @"ACPI\PNP0C0A", @"*PNP0C0A", "cmbatt.inf", "10.0.26100.1", "2006-06-21" },
      };
      // Fillers for devices that are not plugged in.
      string[][] absentFillers = {
        new[] { "AudioEndpoint", "Kopfhörer (Jabra Evolve2 65)", "Microsoft", @"SWD\MMDEVAPI", @"MMDEVAPI\AUDIOENDPOINTS", "", "audioendpoint.inf", "10.0.26100.1", "2006-06-21" },
        new[] { "HIDClass", "USB-Eingabegerät", "(Standardsystemgeräte)", @"USB\VID_046D&PID_C52B&MI_00", @"USB\VID_046D&PID_C52B&REV_2411&MI_00", @"USB\CLASS_03&SUBCLASS_01&PROT_01", "input.inf", "10.0.26100.1", "2006-06-21" },
        new[] { "Monitor", "PnP-Monitor (Standard)", "(Standardmonitortypen)", @"DISPLAY\DEL41B0", @"MONITOR\DEL41B0", @"*PNP09FF", "monitor.inf", "10.0.26100.1", "2006-06-21" },
      };
      // Present fillers are added until presentAdded reaches present, then absent ones until the list
      // holds known records. If known is already reached, none are added. The media records come
      // on top, so the result is larger than known.
      for (int i = 0; l.Count < known; i++) {
        // Example: with present 12 and 10 present records so far, i = 0 and 1 add present fillers
        // 0 and 1. From i = 2 on, absent fillers are taken at i % 3, starting with absent filler 2
        // instead of 0.
        bool addPresent = presentAdded < present;
        string[] s = addPresent ? presentFillers[i % presentFillers.Length] : absentFillers[i % absentFillers.Length];
        // The filler's inf doubles as its original inf, and the provider is always Microsoft.
        l.Add(Sample(s[0], s[1], s[2], s[3], s[4], s[5], number++, addPresent, s[6], s[6], "Microsoft", s[7], s[8]));
        if (addPresent) presentAdded++;
      }
      // Every record so far gets the machine container; the media records added next keep their
      // own containers.
      foreach (PnpDevice d in l) d.ContainerId = RemovableMedia.MachineContainer;
      l.AddRange(SampleMedia());
      Sort(l);
      return l;
    }

    // One device of a setup class with an inbox driver – the shapes the entries of the
    // media profile need.
    static PnpDevice SampleEntry(string className, string name, string manufacturer, string instanceId, string hardwareId, string compatibleId,
      bool present, string service, string container, string inf) {
      // Every entry gets the same inbox Microsoft driver record with a fixed version and date. The
      // container is stored exactly as passed, without upper-casing.
      PnpDevice d = new PnpDevice();
      d.ClassName = className; d.ClassGuid = SampleGuid(className); d.Name = name; d.Manufacturer = manufacturer;
      d.InstanceId = instanceId;
      d.Software = DriverStore.SoftwareDevice(instanceId);
      d.HardwareIds = PnpIds.NormalizeAll(new[] { hardwareId });
      d.CompatibleIds = PnpIds.NormalizeAll(new[] { compatibleId });
      d.Present = present;
      d.Problem = present ? 0 : ProblemAbsent;
      d.Service = service;
      d.ContainerId = container;
      d.Driver = new PnpDriver();
      d.Driver.Inf = inf; d.Driver.OriginalInf = inf; d.Driver.Provider = "Microsoft"; d.Driver.Version = "10.0.26100.1"; d.Driver.Date = "2006-06-21"; d.Driver.Inbox = true;
      return d;
    }

    // Stick arrival: the devices a storage stick introduces, under one container.
    static void SampleStick(List<PnpDevice> l, string usbId, string diskId, string hardwareId, string model, string label, string container, bool present) {
      // The disk id becomes an interface path: backslashes turn into '#', with a _??_ prefix and
      // the disk interface GUID as suffix. For example, USBSTOR\DISK&X\Y gives
      // _??_USBSTOR#DISK&X#Y#{53F56307-B6BF-11D0-94F2-00A0C91EFB8B}. The volume and WPD ids embed
      // this path.
      string diskInterface = "_??_" + diskId.Replace('\\', '#') + "#{53F56307-B6BF-11D0-94F2-00A0C91EFB8B}";
      l.Add(SampleEntry("USB", "USB-Massenspeichergerät", "Kompatibles USB-Speichergerät", usbId,
        usbId.Substring(0, usbId.LastIndexOf('\\')) + "&REV_0100", @"USB\CLASS_08&SUBCLASS_06&PROT_50", present, "USBSTOR", container, "usbstor.inf"));
      // All four records share the container and the present flag, so a stick appears or
      // disappears as one group.
      l.Add(SampleEntry("DiskDrive", model, "(Standardlaufwerke)", diskId, hardwareId, @"USBSTOR\DISK", present, "disk", container, "disk.inf"));
      l.Add(SampleEntry("Volume", "Volume", "Microsoft", @"STORAGE\VOLUME\" + diskInterface, @"STORAGE\VOLUME", "", present, "volume", container, "volume.inf"));
      l.Add(SampleEntry("WPD", label, "Microsoft", @"SWD\WPDBUSENUM\" + diskInterface, @"WPDBUSENUM\FS", @"SWD\GENERIC", present, "WUDFWpdFs", container, "wpdfs.inf"));
    }

    // The media-streaming profile: two sticks side by side – one present, one not – and
    // the virtual disk a loopback controller leaves behind, not present.
    public static List<PnpDevice> SampleMedia() {
      // The two sticks get different containers, one present and one absent. The absent virtual
      // disk is in the machine container, and its id starts with the loopback controller's
      // ParentIdPrefix.
      List<PnpDevice> l = new List<PnpDevice>();
      SampleStick(l,
        @"USB\VID_0781&PID_5581\4C530001220528115405", @"USBSTOR\DISK&VEN_SANDISK&PROD_ULTRA&REV_1.00\4C530001220528115405&0", @"USBSTOR\DISKSANDISK_ULTRA___________1.00",
        "SanDisk Ultra USB Device", "TRANSFER", "{6D1F2B7A-31C4-5E0B-9A47-2F8C1D3E5B60}", true);
      SampleStick(l,
        @"USB\VID_0951&PID_1666\60A44C3FAE22EEC0B9C5009B", @"USBSTOR\DISK&VEN_KINGSTON&PROD_DATATRAVELER_3.0&REV_PMAP\60A44C3FAE22EEC0B9C5009B&0", @"USBSTOR\DISKKINGSTONDATATRAVELER_3.0PMAP",
        "Kingston DataTraveler 3.0 USB Device", "ANGEBOTE", "{A4C9E1D2-7B3F-5A68-8E21-0D5F6B7C9A13}", false);
      l.Add(SampleEntry("DiskDrive", "Microsoft Virtual Disk", "(Standardlaufwerke)",
        @"SCSI\DISK&VEN_MSFT&PROD_VIRTUAL_DISK\2&1F4ADFFE&0&000001", @"SCSI\DISKMSFT____VIRTUAL_DISK____1.0_",
        @"SCSI\DISK", false, "disk", RemovableMedia.MachineContainer, "disk.inf"));
      return l;
    }

    // The SD-card readout: two records of a card or an eMMC – its SCSI adapter and its
    // disk – and two volumes on it.
    public static List<PnpDevice> SampleSdCard(string container, bool emmc) {
      // All four records are present and share the given container. The disk id is one of the two
      // public constants, so callers can find it.
      List<PnpDevice> l = new List<PnpDevice>();
      string model = emmc ? "DA4064" : "SN64G";
      string root = emmc ? @"SD\VID_45&OID_0100&PID_DA4064&REV_0.1" : @"SD\VID_03&OID_5344&PID_SN64G&REV_8.0";
      l.Add(SampleEntry("SCSIAdapter", "SD-Speicherklassencontroller", "Microsoft", root + @"\5&2B9C8E1&0&1", root, @"SD\CLASS_MEMORY", true, "sdstor", container, "sdstor.inf"));
      l.Add(SampleEntry("DiskDrive", "SanDisk " + model, "(Standardlaufwerke)", emmc ? SampleEmmcDisk : SampleSdDisk, @"SD\DISK&GENERIC&" + model, @"SD\DISK", true, "disk", container, "disk.inf"));
      // The two volumes differ only in the offset after '#'; both ids contain a braced GUID.
      l.Add(SampleEntry("Volume", "Volume", "Microsoft", @"STORAGE\VOLUME\{5A1B2C3D-0000-0000-0000-100000000000}#0000000000100000", @"STORAGE\VOLUME", "", true, "volume", container, "volume.inf"));
      l.Add(SampleEntry("Volume", "Volume", "Microsoft", @"STORAGE\VOLUME\{5A1B2C3D-0000-0000-0000-100000000000}#0000000006500000", @"STORAGE\VOLUME", "", true, "volume", container, "volume.inf"));
      return l;
    }

    // A present anonymous storage volume: its instance id carries neither a volume guid
    // nor a stick's device path.
    public static bool SampleFillerVolume(PnpDevice d) {
      // Filler volumes such as STORAGE\VOLUME\3&… match. Stick volumes contain _??_ and the
      // SD-card volumes contain '{', so both are excluded, as is any absent volume.
      return d.Present && d.InstanceId.StartsWith(@"STORAGE\VOLUME\", StringComparison.Ordinal)
        && d.InstanceId.IndexOf('{') < 0 && d.InstanceId.IndexOf(@"_??_", StringComparison.Ordinal) < 0;
    }

    /// <summary>
    /// Used for all number formatting and date parsing here, so output does not follow the current
    /// culture. No other static initializer reads it, so its place at the end is harmless.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  }
}
