/*
 * Collects a profile of a Windows machine from WMI, the registry, the Windows Shell and helper
 * classes, and renders it as display rows, plain text and JSON. Capture starts the slow or
 * rights-dependent reads (TPM, BitLocker volumes, hardware hash, device identity) on background
 * threads, each writing into its own throwaway instance. Meanwhile the main thread runs the other
 * readers in a fixed order. It then copies results back only from threads that finished inside a
 * shared time budget. Every reader runs through Step, which turns exceptions into Errors entries
 * and records timings under a lock on Timings; the closed flag keeps late workers from writing
 * once the budget is spent. ApplyMediaRule must run after the disk, PnP and device-list readers,
 * because it removes removable media from Disks, Devices, WithoutDriver and DeviceCount; the text
 * and JSON builders then only read fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace DeviceTorravo {

/// <summary>
/// A mutable bag of public fields filled by Capture or CreateSample; the display properties and
/// builders below derive every text from these fields on each call and cache nothing.
/// </summary>
internal class DeviceFacts {

	/// <summary>
	/// Written as the "schema" value at the top of the JSON so a reader of the file can tell which
	/// layout it holds.
	/// </summary>
	public const string Schema = "device-torravo-steckbrief/2";
	public const string NeedsAdminText = "nur mit Administratorrechten";
	/// <summary>
	/// Timeout in seconds for each WMI enumeration built by Searcher and for each volume Get in
	/// ReadEncryption.
	/// </summary>
	const int QuerySeconds = 20;
	/// <summary>
	/// One budget for all four worker threads, counted from the start of Capture rather than per
	/// thread, so time spent by the main-thread readers shrinks what the Joins can still wait.
	/// </summary>
	const int SlowSeconds = 30;
	/// <summary>
	/// Written into Errors and into the detail or info field of a worker whose thread missed the
	/// budget.
	/// </summary>
	const string NoAnswer = "keine Antwort";
	/// <summary>
	/// Width of the '=' rules that frame each group heading in ToText.
	/// </summary>
	const int TextRule = 78;

	/// <summary>
	/// Set from Native.Elevated in Capture; MissingWithoutAdmin reports nothing missing when it is
	/// true.
	/// </summary>
	public bool Admin;
	public bool IsVirtual;
	/// <summary>
	/// True only for objects built by CreateSample.
	/// </summary>
	public bool Sample;
	public double Seconds;
	/// <summary>
	/// First SMBIOS chassis type from Win32_SystemEnclosure; Rows and BuildJson fall back to "Code
	/// n" when ChassisName has no label for it.
	/// </summary>
	public int ChassisCode;
	/// <summary>
	/// Set when Denied recognizes an access-denied error in the matching reader; the display
	/// properties then show NeedsAdminText instead of the raw error message.
	/// </summary>
	public bool TpmDenied, EncryptionDenied, HashDenied;
	/// <summary>
	/// Counts the device entries the media verdict left out, not the number of media;
	/// MediaOmittedText shows both.
	/// </summary>
	public int MediaOmitted { get { return Media.Omitted.Count; } }
	/// <summary>
	/// RamGB is first rounded from TotalPhysicalMemory and then replaced by the sum of module sizes
	/// when that sum is above zero; DeviceCount starts as the count of all PnP entities and is
	/// reduced by ApplyMediaRule.
	/// </summary>
	public int CpuCores, CpuThreads, RamGB, DeviceCount;
	/// <summary>
	/// Wall time of DeviceList.Capture, recorded in ReadDeviceList even when the capture fails.
	/// </summary>
	public double DeviceListSeconds;
	public bool EncryptionPartial;     // Verschlüsselung nur als Zustand bekannt, ohne Verfahren
	public bool DevicesFailed;         // die Geräteliste ist nicht erfasst worden – nicht zu verwechseln
	                                   // damit, dass sie leer ist
	public DeviceIdentity Identity;

	/// <summary>
	/// Set again at the end of Capture, so the stamp is the moment the capture finished, not when
	/// the object was created.
	/// </summary>
	public DateTime CapturedUtc = DateTime.UtcNow;
	/// <summary>
	/// Errors and Timings are written from several threads; every write goes through a lock on
	/// Timings.
	/// </summary>
	public List<string> Errors = new List<string>();
	public List<string> Timings = new List<string>();
	public string Manufacturer = "", Model = "", SystemFamily = "", SystemSku = "", Serial = "", ComputerName = "";
	public string BaseBoard = "", Chassis = "", AssetTag = "", Uuid = "", ModelKey = "";
	public string OsCaption = "", OsVersion = "", OsBuild = "", OsUbr = "", OsDisplayVersion = "", OsEdition = "";
	public string OsArchitecture = "", OsLanguage = "";
	/// <summary>
	/// DateTime.MinValue means not read; Rows shows "–" and BuildJson an empty string for it.
	/// </summary>
	public DateTime OsInstall = DateTime.MinValue;
	public DateTime LastBoot = DateTime.MinValue;
	public string BiosVersion = "", BiosRelease = "", BiosDate = "", EcVersion = "";
	/// <summary>
	/// German status texts; "unbekannt" stays when the matching reader fails or times out.
	/// </summary>
	public string SecureBoot = "unbekannt";
	public string TpmPresent = "unbekannt";
	public string TpmSpec = "", TpmDetail = "";
	public string Encryption = "unbekannt";
	public string EncryptionInfo = "", EncryptionText = "";
	public string Hash = "", HashInfo = "";
	public string Cpu = "";
	public List<RamModule> Ram = new List<RamModule>();
	public List<Gpu> Gpus = new List<Gpu>();
	public List<Disk> Disks = new List<Disk>();
	public List<Nic> Nics = new List<Nic>();
	public List<MissingDriver> WithoutDriver = new List<MissingDriver>();
	public List<string> OsLanguages = new List<string>();
	public List<PnpDevice> Devices = new List<PnpDevice>();
	public List<VolumeEncryption> Volumes = new List<VolumeEncryption>();
	/// <summary>
	/// Replaced by RemovableMedia.Classify in ApplyMediaRule; IdentityMedia and the text output
	/// read the result.
	/// </summary>
	public MediaVerdict Media = new MediaVerdict();
	/// <summary>
	/// Disks that ApplyMediaRule took out of Disks as removable media; IdentityMedia passes their
	/// ids and numbers on to the device identity.
	/// </summary>
	public List<Disk> OmittedDisks = new List<Disk>();

	/// <summary>
	/// The driverless devices before the media filter: once ApplyMediaRule has stored
	/// allWithoutDriver this returns that list, while WithoutDriver holds only the entries not left
	/// out.
	/// </summary>
	public List<MissingDriver> AllWithoutDriver { get { return allWithoutDriver ?? WithoutDriver; } }
	/// <summary>
	/// Instance ids of every PnP entity seen by ReadPnp, kept so ApplyMediaRule can recount
	/// DeviceCount without the left-out media; null when ReadPnp did not run, as in CreateSample.
	/// </summary>
	List<string> presentIds;
	List<MissingDriver> allWithoutDriver;
	/// <summary>
	/// Set under the Timings lock once the Joins are over; Step and ReadDisks check it so a worker
	/// finishing late adds no error or timing.
	/// </summary>
	bool closed;

	public static DeviceFacts Capture() {
		// Started before anything else because the worker budget below is measured from this
		// point, including the main-thread steps.
		Stopwatch total = Stopwatch.StartNew();
		var f = new DeviceFacts();
		f.Admin = Native.Elevated();

		// The workers write into their own DeviceFacts instances, not into f, so a thread that
		// overruns the budget can keep running without touching the returned object; only Step's
		// bookkeeping goes to f, guarded by closed.
		var tpm = new DeviceFacts();
		var enc = new DeviceFacts();
		var hash = new DeviceFacts();
		// A one-element array lets the anonymous delegate hand the identity back; elevated is a
		// local copy of f.Admin for the same closure.
		DeviceIdentity[] ident = new DeviceIdentity[1];
		bool elevated = f.Admin;
		// The four threads start at once; their position here is the index checked through
		// joined[0] to joined[3] below.
		Thread[] work = {
			Start("TPM", tpm.ReadTpm, f),
			Start("Verschlüsselung", enc.ReadEncryption, f),
			Start("Hardware-Hash", hash.ReadHash, f),
			Start("Geräte-Identität", delegate { ident[0] = DeviceIdentity.Capture(elevated); }, f),
		};

		// The main-thread readers run in this order because later steps read earlier results:
		// ReadDisks fills Disks, ReadPnp fills presentIds and WithoutDriver, ReadDeviceList fills
		// Devices and DevicesFailed, and ApplyMediaRule filters all of them. An exception in one
		// step is recorded and the next step still runs.
		f.Step("Windows", f.ReadWindows);
		f.Step("Gerät", f.ReadDevice);
		f.Step("Prozessor und Arbeitsspeicher", f.ReadCpuRam);
		f.Step("Grafik", f.ReadGpus);
		f.Step("Datenträger", f.ReadDisks);
		f.Step("Netzwerk", f.ReadNics);
		f.Step("Geräte ohne Treiber", f.ReadPnp);
		f.Step("Geräteliste", f.ReadDeviceList);
		f.Step("Wechselmedien", f.ApplyMediaRule);
		f.Step("Secure Boot", f.ReadSecureBoot);

		// Die Nebenläufe haben zusammen höchstens 30 Sekunden; wer dann nicht fertig ist, gilt als „keine Antwort“.
		bool[] joined = new bool[work.Length];
		// Each Join waits only for what is left of the 30 s. Example: the main steps took 18 s and
		// the first worker returns at 20 s, so the second Join waits at most 10 s; once the budget
		// is used up Math.Max gives 0 and Join only reports whether the thread already ended.
		for (int i = 0; i < work.Length; i++) joined[i] = work[i].Join((int)Math.Max(0L, SlowSeconds * 1000L - total.ElapsedMilliseconds));
		// Closing inside the same lock Step uses means a worker's bookkeeping either lands
		// completely before this point or is dropped.
		lock (f.Timings) {
			f.closed = true;
			for (int i = 0; i < work.Length; i++) if (!joined[i]) f.Errors.Add(work[i].Name + ": " + NoAnswer);
		}
		// Results come only from threads that finished; a timed-out TPM, encryption or hash reader
		// leaves f's defaults and puts NoAnswer into the detail text.
		if (joined[0]) {
			f.TpmPresent = tpm.TpmPresent; f.TpmSpec = tpm.TpmSpec; f.TpmDetail = tpm.TpmDetail; f.TpmDenied = tpm.TpmDenied;
		}
		else f.TpmDetail = NoAnswer;
		if (joined[1]) {
			f.Encryption = enc.Encryption; f.EncryptionInfo = enc.EncryptionInfo; f.EncryptionText = enc.EncryptionText;
			f.EncryptionDenied = enc.EncryptionDenied; f.EncryptionPartial = enc.EncryptionPartial; f.Volumes = enc.Volumes;
		}
		else f.EncryptionInfo = NoAnswer;
		if (joined[2]) {
			f.Hash = hash.Hash; f.HashInfo = hash.HashInfo; f.HashDenied = hash.HashDenied;
		}
		else f.HashInfo = NoAnswer;
		// A finished thread can still leave ident[0] null, because Step catches an exception from
		// DeviceIdentity.Capture; Identity then stays null and shows up in captureMissing.
		if (joined[3] && ident[0] != null) {
			f.Identity = ident[0];
			// Runs here on the main thread after ApplyMediaRule, so OmittedDisks and Media are
			// final when the identity drops the removable media.
			f.Identity.LeaveOutMedia(f.IdentityMedia());
		}

		// Both values need Manufacturer and Model from ReadDevice, so they are computed last.
		f.IsVirtual = Virtual(f.Manufacturer, f.Model);
		f.ModelKey = BuildModelKey(f.Manufacturer, f.Model);
		f.CapturedUtc = DateTime.UtcNow;
		f.Seconds = total.Elapsed.TotalSeconds;
		return f;
	}

	/// <summary>
	/// Always called on the shared f, whether on the main thread or from a worker through Start; a
	/// failing action becomes one "what: message" line in Errors, and every run adds "what N ms" to
	/// Timings.
	/// </summary>
	void Step(string what, Action action) {
		Stopwatch t = Stopwatch.StartNew();
		string error = "";
		try { action(); } catch (Exception e) { error = what + ": " + e.Message; }
		lock (Timings) {
			// After Capture closed the bookkeeping, the late result of a timed-out worker is
			// discarded here, error and timing alike.
			if (closed) return;
			if (error.Length > 0) Errors.Add(error);
			Timings.Add(what + " " + t.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");
		}
	}

	/// <summary>
	/// Each worker wraps its action in f.Step, so its errors and timing land in f even though the
	/// action fills another instance.
	/// </summary>
	static Thread Start(string what, Action action, DeviceFacts f) {
		Thread t = new Thread(delegate() { f.Step(what, action); });
		// The thread is made STA so COM objects it creates, such as the Shell object in
		// ShellProtection, live in a single-threaded apartment on that thread; IsBackground keeps
		// an overrunning thread from holding the process open at exit.
		t.SetApartmentState(ApartmentState.STA);
		t.IsBackground = true;
		t.Name = what;
		t.Start();
		return t;
	}

	// ------------------------------------------------------------- WMI

	static ManagementObjectSearcher Searcher(string ns, string query) {
		// Every query runs against the local machine (\\.\ plus the namespace) with the
		// QuerySeconds timeout.
		EnumerationOptions o = new EnumerationOptions();
		o.Timeout = TimeSpan.FromSeconds(QuerySeconds);
		return new ManagementObjectSearcher(new ManagementScope(@"\\.\" + ns), new ObjectQuery(query), o);
	}

	/// <summary>
	/// Copies every row of a query into a dictionary of property name to raw value, with
	/// case-insensitive keys, so each ManagementObject can be disposed at once. Query errors
	/// propagate; each caller decides whether to catch.
	/// </summary>
	internal static List<Dictionary<string, object>> Wmi(string ns, string query) {
		List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
		using (ManagementObjectSearcher s = Searcher(ns, query))
		using (ManagementObjectCollection rs = s.Get()) {
			foreach (ManagementObject o in rs) {
				Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
				rows.Add(row);
				o.Dispose();
			}
		}
		return rows;
	}

	/// <summary>
	/// Returns "" for a null dictionary, a missing key or a null value; otherwise the value as an
	/// invariant-culture string, trimmed, e.g. the number 17 gives "17".
	/// </summary>
	internal static string S(Dictionary<string, object> d, string key) {
		object v;
		if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
		return Convert.ToString(v, Inv).Trim();
	}

	/// <summary>
	/// Returns 0 for a missing, null or non-numeric value, so callers cannot tell 0 from absent.
	/// </summary>
	static long N(Dictionary<string,object> d, string key) {
		object v;
		if (d == null || !d.TryGetValue(key, out v) || v == null) return 0;
		try { return Convert.ToInt64(v, Inv); } catch { return 0; }
	}

	/// <summary>
	/// Parses the DMTF date text WMI returns through ManagementDateTimeConverter; empty or
	/// unparsable text gives DateTime.MinValue, which the display code treats as unknown.
	/// </summary>
	static DateTime D(Dictionary<string,object> d, string key) {
		string s = S(d, key);
		if (s.Length == 0) return DateTime.MinValue;
		try { return ManagementDateTimeConverter.ToDateTime(s); } catch { return DateTime.MinValue; }
	}

	/// <summary>
	/// Array properties: a string[] comes back as is, any other array is converted element by
	/// element, e.g. a numeric array {10} gives {"10"}; a scalar or missing value gives an empty
	/// array.
	/// </summary>
	internal static string[] A(Dictionary<string, object> d, string key) {
		object v;
		if (d == null || !d.TryGetValue(key, out v) || v == null) return new string[0];
		string[] s = v as string[];
		if (s != null) return s;
		Array arr = v as Array;
		if (arr == null) return new string[0];
		List<string> l = new List<string>();
		foreach (object o in arr) l.Add(Convert.ToString(o, Inv));
		return l.ToArray();
	}

	/// <summary>
	/// A query without rows yields an empty dictionary, so S and N then return "" and 0 instead of
	/// the caller having to test the count.
	/// </summary>
	static Dictionary<string,object> First(string ns, string query) {
		List<Dictionary<string,object>> rows = Wmi(ns, query);
		return rows.Count > 0 ? rows[0] : new Dictionary<string,object>();
	}

	/// <summary>
	/// Recognizes an access-denied error in its WMI, .NET and COM forms; the readers use it to
	/// choose between "keine Administratorrechte" and the raw message.
	/// </summary>
	static bool Denied(Exception e) {
		ManagementException me = e as ManagementException;
		if (me != null && (uint)me.ErrorCode == 0x80041003) return true;   // WBEM_E_ACCESS_DENIED
		if (e is UnauthorizedAccessException) return true;
		COMException co = e as COMException;
		return co != null && (uint)co.ErrorCode == 0x80070005;             // E_ACCESSDENIED
	}

	/// <summary>
	/// Opens the 64-bit registry view so a 32-bit process reads the same keys as a 64-bit one, not
	/// the redirected WOW64 branch.
	/// </summary>
	static RegistryKey Machine() {
		return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
	}

	// -------------------------------------------------------- einzelne Kapitel

	void ReadWindows() {
		// Win32_OperatingSystem has one row; First returns an empty dictionary when the query
		// yields none, leaving the fields empty.
		Dictionary<string,object> os = First(@"root\cimv2", "SELECT Caption,Version,BuildNumber,OSArchitecture,InstallDate,LastBootUpTime,MUILanguages,OSLanguage FROM Win32_OperatingSystem");
		OsCaption = S(os, "Caption");
		OsVersion = S(os, "Version");
		OsBuild = S(os, "BuildNumber");
		OsArchitecture = S(os, "OSArchitecture");
		OsInstall = D(os, "InstallDate");
		LastBoot = D(os, "LastBootUpTime");
		// CurrentUICulture: die Sprache, in der Windows seine Meldungen zeigt – nicht die eines zufällig
		// installierten oder als Standard genutzten Sprachpakets.
		try { OsLanguage = CultureInfo.CurrentUICulture.Name; } catch {}
		OsLanguages.AddRange(A(os, "MUILanguages"));
		// Fallback chain: UI culture, else the first MUI language, else the culture of the
		// OSLanguage number, e.g. 1031 gives "de-DE"; each step runs only while OsLanguage is
		// still empty.
		if (OsLanguage.Length == 0 && OsLanguages.Count > 0) OsLanguage = OsLanguages[0];
		if (OsLanguage.Length == 0) try { OsLanguage = CultureInfo.GetCultureInfo((int)N(os, "OSLanguage")).Name; } catch {}

		using (RegistryKey r = Machine())
		using (RegistryKey nt = r.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
			if (nt != null) {
				object ubr = nt.GetValue("UBR");
				// UBR is the update revision that OsFull appends to the build number, e.g. 26200
				// and 8894 give 26200.8894.
				if (ubr != null) OsUbr = Convert.ToString(ubr, Inv);
				// DisplayVersion falls back to ReleaseId; with both missing the field becomes "".
				OsDisplayVersion = Convert.ToString(nt.GetValue("DisplayVersion") ?? nt.GetValue("ReleaseId") ?? "", Inv);
				OsEdition = Convert.ToString(nt.GetValue("EditionID") ?? "", Inv);
			}
		}
	}

	void ReadDevice() {
		Dictionary<string,object> cs = First(@"root\cimv2", "SELECT Manufacturer,Model,SystemFamily,SystemSKUNumber,Name,TotalPhysicalMemory FROM Win32_ComputerSystem");
		Manufacturer = S(cs, "Manufacturer");
		Model        = S(cs, "Model");
		SystemFamily = S(cs, "SystemFamily");
		SystemSku    = S(cs, "SystemSKUNumber");
		ComputerName = S(cs, "Name");
		// Rounded to whole GiB, e.g. 34,084,200,448 bytes / 2^30 = 31.74 gives 32; ReadCpuRam
		// replaces it with the module sum when there is one.
		RamGB = (int)Math.Round(N(cs, "TotalPhysicalMemory") / 1073741824.0);

		Dictionary<string,object> bios = First(@"root\cimv2", "SELECT SerialNumber,SMBIOSBIOSVersion,ReleaseDate,SystemBiosMajorVersion,SystemBiosMinorVersion,EmbeddedControllerMajorVersion,EmbeddedControllerMinorVersion FROM Win32_BIOS");
		Serial = S(bios, "SerialNumber");
		BiosVersion = S(bios, "SMBIOSBIOSVersion");
		DateTime bd = D(bios, "ReleaseDate");
		// Stored as yyyy-MM-dd only when the date parsed; otherwise BiosDate stays "".
		if (bd != DateTime.MinValue) BiosDate = bd.ToString("yyyy-MM-dd", Inv);
		long biosMajor = N(bios, "SystemBiosMajorVersion"), biosMinor = N(bios, "SystemBiosMinorVersion");
		// Written only when the major version lies in 0..254, so a major of 255 gives no release
		// text; the minor value is not checked. Example: 1 and 16 give "1.16".
		if (biosMajor >= 0 && biosMajor < 255) BiosRelease = biosMajor.ToString(Inv) + "." + biosMinor.ToString(Inv);
		long ecMajor = N(bios, "EmbeddedControllerMajorVersion"), ecMinor = N(bios, "EmbeddedControllerMinorVersion");
		// Unlike the BIOS release, the EC version also requires the property to be present and
		// non-null, so an absent value is not read as 0 by N and printed as "0.0".
		if (bios.ContainsKey("EmbeddedControllerMajorVersion") && bios["EmbeddedControllerMajorVersion"] != null
			&& ecMajor >= 0 && ecMajor < 255) EcVersion = ecMajor.ToString(Inv) + "." + ecMinor.ToString(Inv);

		// Each optional query has its own catch, so a failing class leaves only its field empty
		// and does not end ReadDevice or reach Step.
		try { BaseBoard = S(First(@"root\cimv2", "SELECT Product FROM Win32_BaseBoard"), "Product"); } catch {}
		try { Uuid = S(First(@"root\cimv2", "SELECT UUID FROM Win32_ComputerSystemProduct"), "UUID"); } catch {}
		try {
			Dictionary<string,object> enc = First(@"root\cimv2", "SELECT ChassisTypes,SMBIOSAssetTag FROM Win32_SystemEnclosure");
			AssetTag = S(enc, "SMBIOSAssetTag");
			string[] ct = A(enc, "ChassisTypes");
			int code;
			// Only the first chassis type is used; ChassisCode keeps it even when ChassisName has
			// no label.
			if (ct.Length > 0 && Int32.TryParse(ct[0], NumberStyles.Integer, Inv, out code)) { ChassisCode = code; Chassis = ChassisName(code); }
		} catch {}
	}

	/// <summary>
	/// Unlisted codes return "", which Rows and BuildJson replace with "Code n".
	/// </summary>
	static string ChassisName(int code) {
		switch (code) {
			case 3:  return "Desktop";
			case 4:  return "Desktop (flach)";
			case 6:  return "Mini-Tower";
			case 7:  return "Tower";
			case 8:  return "Tragbar";
			case 9:  return "Laptop";
			case 10: return "Notebook";
			case 11: return "Handheld";
			case 13: return "All-in-One";
			case 14: return "Sub-Notebook";
			case 30: return "Tablet";
			case 31: return "Convertible";
			case 32: return "Detachable";
			case 34: return "Embedded";
			case 35: return "Mini-PC";
			default: return "";
		}
	}

	void ReadCpuRam() {
		// Only the first Win32_Processor row is read, so on several sockets the core and thread
		// counts are those of one processor.
		Dictionary<string,object> cpu = First(@"root\cimv2", "SELECT Name,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor");
		Cpu = S(cpu, "Name");
		CpuCores   = (int)N(cpu, "NumberOfCores");
		CpuThreads = (int)N(cpu, "NumberOfLogicalProcessors");

		foreach (Dictionary<string,object> row in Wmi(@"root\cimv2", "SELECT Capacity,Speed,ConfiguredClockSpeed,Manufacturer,PartNumber,BankLabel,DeviceLocator FROM Win32_PhysicalMemory")) {
			RamModule m = new RamModule();
			// Capacity rounded to whole GiB, e.g. 17,179,869,184 bytes gives 16.
			m.SizeGB       = (int)Math.Round(N(row, "Capacity") / 1073741824.0);
			m.Speed        = (int)N(row, "Speed");
			// A Speed of 0, which N also returns for an absent value, falls back to
			// ConfiguredClockSpeed.
			if (m.Speed == 0) m.Speed = (int)N(row, "ConfiguredClockSpeed");
			m.Manufacturer = S(row, "Manufacturer");
			m.PartNumber   = S(row, "PartNumber");
			m.Bank         = S(row, "BankLabel");
			m.Slot         = S(row, "DeviceLocator");
			Ram.Add(m);
		}
		// Example: two 16 GB modules give 32, even when TotalPhysicalMemory rounded to 31 in
		// ReadDevice.
		int sum = 0; foreach (RamModule m in Ram) sum += m.SizeGB;
		if (sum > 0) RamGB = sum;   // die Summe der Bausteine ist die Rohkapazität; WMI zieht den Rest ab
	}

	void ReadGpus() {
		foreach (Dictionary<string,object> row in Wmi(@"root\cimv2", "SELECT Name,DriverVersion,DriverDate,PNPDeviceID FROM Win32_VideoController")) {
			Gpu g = new Gpu();
			g.Name = S(row, "Name");
			g.DriverVersion = S(row, "DriverVersion");
			DateTime dd = D(row, "DriverDate");
			if (dd != DateTime.MinValue) g.DriverDate = dd.ToString("yyyy-MM-dd", Inv);
			// The instance id is split on backslashes and only PCI devices keep the first two
			// parts, e.g. "PCI\VEN_1234&DEV_5678&SUBSYS_…\3&…" gives
			// "PCI\VEN_1234&DEV_5678&SUBSYS_…"; other GPUs get no hardware id.
			string[] parts = S(row, "PNPDeviceID").Split(new char[] { '\\' });
			if (parts.Length >= 2 && parts[0] == "PCI") g.HardwareId = parts[0] + "\\" + parts[1];
			Gpus.Add(g);
		}
	}

	/// <summary>
	/// When MSFT_Disk gave nothing but disks were found, the boot flag came from SystemDiskNumber,
	/// and Errors says so; the closed check mirrors Step.
	/// </summary>
	void ReadDisks() {
		bool storage;
		Disks = ReadDiskList(out storage);
		if (!storage && Disks.Count > 0) lock (Timings) if (!closed)
			Errors.Add("Datenträger: MSFT_Disk keine Antwort – Systemdatenträger über das Systemlaufwerk bestimmt");
	}

	/// <summary>Die physischen Datenträger mit Bus, Medium und Startkennzeichen. Eigenständig aufrufbar,
	/// damit auch die Laufwerksprüfung die Wechselmedien bestimmen kann.</summary>
	internal static List<Disk> ReadDiskList() {
		// Convenience overload that drops the storage flag, used by MediaDrives.
		bool storage;
		return ReadDiskList(out storage);
	}
	/// <summary>
	/// Builds one Disk per Win32_DiskDrive row and enriches it from two storage-namespace classes:
	/// MSFT_PhysicalDisk by serial number for bus and medium names, MSFT_Disk by disk number for
	/// the bus code and the boot and system flags. Both enrichments fail quietly; a failing
	/// Win32_DiskDrive query propagates to the caller.
	/// </summary>
	internal static List<Disk> ReadDiskList(out bool storage) {
		Dictionary<string, string[]> media = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
		try {
			foreach (Dictionary<string,object> row in Wmi(@"root\Microsoft\Windows\Storage",
				"SELECT SerialNumber,BusType,MediaType FROM MSFT_PhysicalDisk")) {
				string sn = S(row, "SerialNumber");
				// Disks without a serial cannot be matched and get no entry; with duplicate
				// serials the last row wins.
				if (sn.Length > 0) media[sn] = new string[] { BusName((int)N(row, "BusType")), MediaName((int)N(row, "MediaType")) };
			}
		} catch {}
		// MSFT_Disk kennt IsBoot/IsSystem und BusType, je Datenträgernummer.
		Dictionary<long, Dictionary<string,object>> storageBy = new Dictionary<long, Dictionary<string,object>>();
		// storage stays true only when MSFT_Disk answered with at least one row; a throw or an
		// empty result clears it.
		storage = true;
		try {
			foreach (Dictionary<string,object> row in Wmi(@"root\Microsoft\Windows\Storage",
				"SELECT Number,BusType,IsBoot,IsSystem FROM MSFT_Disk"))
				storageBy[N(row, "Number")] = row;
		} catch { storage = false; }
		if (storageBy.Count == 0) storage = false;
		List<Disk> result = new List<Disk>();
		foreach (Dictionary<string,object> row in Wmi(@"root\cimv2",
			"SELECT Index,Model,Size,SerialNumber,InterfaceType,FirmwareRevision,MediaType,PNPDeviceID FROM Win32_DiskDrive")) {
			Disk d = new Disk();
			d.Model = S(row, "Model");
			d.Bytes = N(row, "Size");
			d.Serial = S(row, "SerialNumber");
			d.Firmware = S(row, "FirmwareRevision");
			d.Number = (int)N(row, "Index");
			d.PnpId = S(row, "PNPDeviceID");
			d.MediaType = S(row, "MediaType");
			d.Interface = S(row, "InterfaceType");
			Dictionary<string,object> st;
			if (storageBy.TryGetValue(d.Number, out st)) {
				d.BusCode = (int)N(st, "BusType");
				d.Boot = Flag(st, "IsBoot");
				d.StartPart = Flag(st, "IsSystem");
			}
			string[] bm;
			// Bus text order: the name from MSFT_PhysicalDisk by serial, else the name of the
			// MSFT_Disk bus code, else WMI's InterfaceType. Example: no serial match and bus code
			// 17 give "NVMe"; an unmapped code gives "" from BusName and the interface type is
			// used.
			if (media.TryGetValue(d.Serial, out bm)) { d.Bus = bm[0]; d.Media = bm[1]; }
			if (d.Bus.Length == 0 && d.BusCode >= 0) d.Bus = BusName(d.BusCode);
			if (d.Bus.Length == 0) d.Bus = d.Interface;
			result.Add(d);
		}
		// Without MSFT_Disk no disk got Boot from the storage flags, so the disk holding the
		// system drive letter is marked instead.
		if (!storage) {
			// Ohne MSFT_Disk gilt der Datenträger mit dem Systemlaufwerk als Startdatenträger.
			long sd = SystemDiskNumber();
			if (sd >= 0) foreach (Disk d in result) if (d.Number >= 0 && d.Number == sd) d.Boot = true;
		}
		return result;
	}

	/// <summary>Die Nummer (MSFT_Disk.Number / Win32_DiskDrive-Index) des Datenträgers, auf dem der
	/// Systemlaufwerkbuchstabe liegt, oder -1 – ohne Speicher-Cmdlet.</summary>
	static long SystemDiskNumber() {
		// Normalized to the "C:" form in upper case, with "C:" when SystemDrive is unset, to
		// compare with the letters parsed below.
		string drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\').ToUpperInvariant();
		try {
			foreach (Dictionary<string,object> row in Wmi(@"root\cimv2", "SELECT Antecedent,Dependent FROM Win32_LogicalDiskToPartition")) {
				// Parses the association paths: an Antecedent with "Disk #1, Partition #0" gives 1
				// and a Dependent with DeviceID="C:" gives C:. The first row whose letter equals
				// the system drive wins; errors or no match give -1.
				Match disk = Regex.Match(S(row, "Antecedent"), "Disk #(\\d+)");
				Match part = Regex.Match(S(row, "Dependent"), @"DeviceID=""([A-Za-z]:)""");
				if (disk.Success && part.Success && part.Groups[1].Value.ToUpperInvariant() == drive)
					return long.Parse(disk.Groups[1].Value, Inv);
			}
		} catch {}
		return -1;
	}

	/// <summary>
	/// True only for a boxed bool true; null, missing or other types give false.
	/// </summary>
	static bool Flag(Dictionary<string,object> d, string key) {
		object v;
		return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v;
	}

	/// <summary>
	/// Unmapped bus codes return "", which makes ReadDiskList fall back to the next source.
	/// </summary>
	static string BusName(int code) {
		switch (code) {
			case 17: return "NVMe";   case 11: return "SATA";   case 10: return "SAS";   case 7:  return "USB";
			case 8:  return "RAID";   case 12: return "SD";     case 13: return "MMC";   case 3:  return "ATA";
			case 1:  return "SCSI";   case 9:  return "iSCSI";  case 4:  return "FireWire"; case 15: return "VHD";
			default: return "";
		}
	}

	/// <summary>
	/// Unlisted media codes return "", leaving Disk.Media empty.
	/// </summary>
	static string MediaName(int code) {
		switch (code) { case 4: return "SSD"; case 3: return "HDD"; case 5: return "SCM"; default: return ""; }
	}

	/// <summary>
	/// Prefers MSFT_NetAdapter; any exception from it, including a missing class, switches to the
	/// Win32_NetworkAdapter query in the catch. Only adapters with a 12-hex-digit MAC are kept.
	/// </summary>
	void ReadNics() {
		try {
			foreach (Dictionary<string,object> row in Wmi(@"root\StandardCimv2",
				"SELECT Name,InterfaceDescription,PermanentAddress,NdisPhysicalMedium,ConnectorPresent,PnPDeviceID FROM MSFT_NetAdapter")) {
				int medium = (int)N(row, "NdisPhysicalMedium");
				object oc;
				// An adapter counts as physical when ConnectorPresent is true; adapters without a
				// connector are dropped unless their medium is 10, which the code types as
				// bluetooth.
				bool physical = row.TryGetValue("ConnectorPresent", out oc) && oc is bool && (bool)oc;
				if (!physical && medium != 10) continue;
				// Separators are stripped and case lowered, e.g. "6C-24-08-5A-11-C3" gives
				// "6c24085a11c3"; any other length, including empty, skips the adapter.
				string mac = Regex.Replace(S(row, "PermanentAddress"), "[^0-9A-Fa-f]", "").ToLowerInvariant();
				if (mac.Length != 12) continue;
				Nic n = new Nic();
				n.Mac = mac;
				n.Name = S(row, "Name");
				n.Description = S(row, "InterfaceDescription");
				n.PnpId = S(row, "PnPDeviceID");
				// Media 14 and 0 give "lan", 9 "wlan", 10 "bluetooth"; every other medium is typed
				// by its description in KindByName.
				n.Kind = medium == 14 || medium == 0 ? "lan" : medium == 9 ? "wlan" : medium == 10 ? "bluetooth" : KindByName(n.Description);
				Nics.Add(n);
			}
		} catch {
			// Fallback über WMI, wo MSFT_NetAdapter fehlt
			foreach (Dictionary<string,object> row in Wmi(@"root\cimv2",
				"SELECT Name,MACAddress,NetConnectionID,PNPDeviceID FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True")) {
				string mac = Regex.Replace(S(row, "MACAddress"), "[^0-9A-Fa-f]", "").ToLowerInvariant();
				if (mac.Length != 12) continue;
				Nic n = new Nic();
				n.Mac = mac;
				n.Name = S(row, "NetConnectionID");
				n.Description = S(row, "Name");
				n.PnpId = S(row, "PNPDeviceID");
				n.Kind = KindByName(n.Description);
				Nics.Add(n);
			}
		}
	}

	/// <summary>
	/// Order matters: the wireless patterns run first, so "Wireless LAN" gives "wlan", and \bLAN\b
	/// only matches LAN as a whole word, not inside "WLAN". Example: "Gigabit Ethernet Controller"
	/// gives "lan", "Virtual Adapter" gives "sonstig".
	/// </summary>
	static string KindByName(string description) {
		if (Regex.IsMatch(description, "Wi-?Fi|Wireless|WLAN", RegexOptions.IgnoreCase)) return "wlan";
		if (Regex.IsMatch(description, "Bluetooth", RegexOptions.IgnoreCase))            return "bluetooth";
		if (Regex.IsMatch(description, "Ethernet|GbE|\\bLAN\\b", RegexOptions.IgnoreCase)) return "lan";
		return "sonstig";
	}

	void ReadPnp() {
		// Alle Geräte; die ohne Treiber (Code 28) werden gesondert festgehalten.
		List<Dictionary<string,object>> rows = Wmi(@"root\cimv2",
			"SELECT PNPDeviceID,Name,HardwareID,CompatibleID,ConfigManagerErrorCode FROM Win32_PnPEntity");
		// Counts every entity, media included; ApplyMediaRule later recounts from presentIds
		// without the left-out ones.
		DeviceCount = rows.Count;
		presentIds = new List<string>();
		foreach (Dictionary<string,object> row in rows) {
			presentIds.Add(S(row, "PNPDeviceID"));
			// Devices with other problem codes are not listed as missing a driver.
			if (N(row, "ConfigManagerErrorCode") != 28) continue;
			MissingDriver m = new MissingDriver();
			m.Problem = 28;
			m.Name = S(row, "Name");
			m.InstanceId = S(row, "PNPDeviceID");
			string[] ids = A(row, "HardwareID");
			// Uses the first HardwareID, or the instance id when there is none, passed through
			// PnpIds.Normalize.
			m.HardwareId = PnpIds.Normalize(ids.Length > 0 ? ids[0] : S(row, "PNPDeviceID"));
			// Takes up to six characters after "&CC_" from every compatible id and keeps the
			// longest, e.g. "…&CC_0300" and "…&CC_030000" end with "030000".
			foreach (string comp in A(row, "CompatibleID")) {
				int k = comp.IndexOf("&CC_", StringComparison.OrdinalIgnoreCase);
				if (k < 0) continue;
				string cc = comp.Substring(k + 4);
				if (cc.Length > 6) cc = cc.Substring(0, 6);
				if (cc.Length > m.ClassCode.Length) m.ClassCode = cc;
			}
			WithoutDriver.Add(m);
		}
	}

	/// <summary>
	/// An empty device list counts as failure: the throw inside try is caught by the same catch,
	/// which resets Devices, sets DevicesFailed and rethrows so Step records the error; finally
	/// stores the elapsed time either way.
	/// </summary>
	void ReadDeviceList() {
		Stopwatch t = Stopwatch.StartNew();
		try {
			Devices = DeviceList.Capture();
			if (Devices.Count == 0) throw new InvalidOperationException("kein Gerät lesbar");
		} catch { Devices = new List<PnpDevice>(); DevicesFailed = true; throw; }
		finally { DeviceListSeconds = t.Elapsed.TotalSeconds; }
	}

	/// <summary>
	/// Removes removable media from the capture and may run more than once, since the Pose methods
	/// call it again after changing Devices and Disks. It needs Disks, WithoutDriver, presentIds
	/// and Devices filled first.
	/// </summary>
	void ApplyMediaRule() {
		// A failed device list is passed as null; Devices is only replaced by the kept entries
		// when the verdict says the list was read.
		Media = RemovableMedia.Classify(DevicesFailed ? null : Devices, Disks);
		if (Media.Read) Devices = Media.Kept;
		List<Disk> kept = new List<Disk>();
		foreach (Disk d in Disks) {
			MediaEntry entry = Media.Of(d.PnpId);
			// The container id comes from the device-list entry when there is one, else it is
			// derived from the disk's PnP id; the outside flag exists only with an entry.
			bool medium = RemovableMedia.DiskMedium(d,
				entry != null ? entry.Device.ContainerId : RemovableMedia.ContainerOf(d.PnpId),
				entry != null && entry.Outside);
			d.RemovableBoot = RemovableMedia.BootMedium(d, medium);
			// A system disk is kept even when it is a medium, which is how a removable boot disk
			// stays in Disks with RemovableBoot set.
			if (d.IsSystem || !medium) kept.Add(d);
			else OmittedDisks.Add(d);
		}
		Disks = kept;
		MediaVerdict v = Media;
		// With a read verdict an id counts as left out when the verdict marks it; without one,
		// only ids RemovableMedia.ObviousMedium recognizes from the id alone.
		Predicate<string> left = v.Read ? (Predicate<string>)delegate(string id) { return v.IsOmitted(id); }
		                                : (Predicate<string>)RemovableMedia.ObviousMedium;
		// The first call stores the unfiltered list (AllWithoutDriver falls back to WithoutDriver
		// while allWithoutDriver is null); later calls keep it, so each run filters the full list
		// rather than the already filtered one.
		allWithoutDriver = AllWithoutDriver;
		WithoutDriver = allWithoutDriver.FindAll(delegate(MissingDriver m) { return !left(m.InstanceId); });
		// Skipped when ReadPnp did not run, as in CreateSample, where DeviceCount keeps its set
		// value.
		if (presentIds != null) DeviceCount = presentIds.FindAll(delegate(string id) { return !left(id); }).Count;
	}

	/// <summary>Die Kennungen der weggelassenen und der behaltenen Datenträger, die Nummern der
	/// Systemdatenträger und die Prüfung auf weggelassene Geräte – für die Geräte-Identität.</summary>
	OmittedMedia IdentityMedia() {
		// Collects what DeviceIdentity.LeaveOutMedia needs: ids and numbers of omitted disks, ids
		// of kept disks and numbers of system disks.
		OmittedMedia m = new OmittedMedia();
		foreach (Disk d in OmittedDisks) {
			if (d.PnpId.Length > 0) m.DiskIds.Add(d.PnpId);
			if (d.Number >= 0) m.DiskNumbers.Add(d.Number);
		}
		foreach (Disk d in Disks) {
			if (d.PnpId.Length > 0) m.KeptIds.Add(d.PnpId);
			if (d.IsSystem && d.Number >= 0) m.SystemNumbers.Add(d.Number);
		}
		// Ohne Systemdatenträger aus MSFT_Disk: der Datenträger mit dem Systemlaufwerk.
		if (m.SystemNumbers.Count == 0) { long sd = SystemDiskNumber(); if (sd >= 0) m.SystemNumbers.Add(sd); }
		MediaVerdict v = Media;
		// Optical is true when the verdict left out a present device of class CDROM.
		m.Optical = v.Read && v.Omitted.Exists(delegate(PnpDevice p) {
			return p.Present && string.Equals(p.ClassName, "CDROM", StringComparison.OrdinalIgnoreCase);
		});
		// A device the verdict knows uses its own Omitted flag; unknown ids, and every id when the
		// list was not read, fall back to RemovableMedia.ObviousMedium.
		m.DeviceOmitted = v.Read ? (Predicate<string>)delegate(string id) { MediaEntry e = v.Of(id); return e != null ? e.Omitted : RemovableMedia.ObviousMedium(id); }
		                         : (Predicate<string>)RemovableMedia.ObviousMedium;
		return m;
	}

	void ReadSecureBoot() {
		using (RegistryKey r = Machine())
		using (RegistryKey k = r.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State")) {
			// A missing key gives "not available (presumably legacy BIOS)"; a DWORD of 1 gives
			// "an", any other integer "aus", and a missing value or one of another type
			// "unbekannt".
			if (k == null) { SecureBoot = "nicht verfügbar (vermutlich Legacy-BIOS)"; return; }
			object v = k.GetValue("UEFISecureBootEnabled");
			SecureBoot = v is int ? ((int)v == 1 ? "an" : "aus") : "unbekannt";
		}
	}

	void ReadTpm() {
		try {
			List<Dictionary<string,object>> rows = Wmi(@"root\cimv2\Security\MicrosoftTpm",
				"SELECT SpecVersion,ManufacturerIdTxt,ManufacturerVersion FROM Win32_Tpm");
			// Win32_Tpm answering with no rows means no TPM; an exception instead leads to the
			// fallback below.
			if (rows.Count == 0) { TpmPresent = "nein"; return; }
			TpmPresent = "ja";
			TpmSpec = S(rows[0], "SpecVersion");
			TpmDetail = "Hersteller " + S(rows[0], "ManufacturerIdTxt") + ", FW " + S(rows[0], "ManufacturerVersion");
		} catch (Exception e) {
			TpmDenied = Denied(e);
			TpmDetail = TpmDenied ? "keine Administratorrechte" : e.Message;
			// Fallback ohne WMI: wenigstens die Version
			string v = Native.TpmVersion();
			if (v.Length > 0) { TpmPresent = "ja"; TpmSpec = v; }
		}
	}

	/// <summary>
	/// Reads BitLocker state per internal volume through Win32_EncryptableVolume and sets the
	/// headline fields from the system drive. Successful paths return inside try; any rethrown
	/// error clears the volume list and falls through to the Windows Shell path, which only yields
	/// a state without the method.
	/// </summary>
	void ReadEncryption() {
		string drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
		// Alle fest eingebauten Laufwerke einschließlich des Systemlaufwerks, ohne Wechselmedien
		Dictionary<string, string> skipped;
		// drives holds the system drive plus fixed drives not on removable media, in upper case as
		// "X:".
		HashSet<string> drives = InternalDrives(drive, out skipped);
		List<string> order = new List<string>(drives);
		// Sorted so Volumes and the choice of the first volume follow drive letter order.
		order.Sort(StringComparer.OrdinalIgnoreCase);
		List<ManagementObject> opened = new List<ManagementObject>();
		try {
			ManagementScope scope = new ManagementScope(@"\\.\root\cimv2\Security\MicrosoftVolumeEncryption");
			ObjectGetOptions gop = new ObjectGetOptions(null,TimeSpan.FromSeconds(QuerySeconds),false);
			ManagementObject system = null;
			VolumeEncryption sv = null;
			foreach (string name in order) {
				// Native.VolumeKey supplies the DeviceID key; without it the system drive aborts
				// into the Shell fallback, while other drives are skipped.
				string key = Native.VolumeKey(name);
				if (key.Length == 0) {
					if (string.Equals(name, drive, StringComparison.OrdinalIgnoreCase))
						throw new InvalidOperationException("kein Volume-Pfad für " + drive);
					continue;
				}
				// Backslashes in the key are doubled because they must be escaped inside a quoted
				// key value of a WMI object path.
				ManagementObject vol = new ManagementObject(scope, new ManagementPath("Win32_EncryptableVolume.DeviceID=\"" + key.Replace("\\", "\\\\") + "\""), gop);
				// Added before Get so finally disposes every object, including those skipped
				// afterwards.
				opened.Add(vol);
				try { vol.Get(); } catch (Exception ex) {
					ManagementException me = ex as ManagementException;
					// Access denied on any drive aborts; on the system drive every error except
					// code 0x80041002 aborts as well; other drives' errors, and that one code on
					// the system drive, only skip the drive.
					if (Denied(ex) || (string.Equals(name, drive, StringComparison.OrdinalIgnoreCase) &&
					    (me == null || (uint)me.ErrorCode != 0x80041002))) throw;
					continue;
				}
				if (PortableVolume(vol)) continue;
				// system is the first non-portable volume in letter order; sv is the entry of the
				// system drive itself.
				if (system == null) system = vol;
				VolumeEncryption ve = WmiVolume(vol, name);
				Volumes.Add(ve);
				if (sv == null && string.Equals(name, drive, StringComparison.OrdinalIgnoreCase)) sv = ve;
			}
			SortVolumes();
			// Without any volume the machine is reported as not encrypted rather than unknown.
			if (sv == null && system == null) {
				Encryption = "aus";
				EncryptionInfo = "kein verschlüsselbares Volume gemeldet";
				EncryptionText = drive + " nicht verschlüsselt";
				return;
			}
			// Without an entry for the system drive, the first volume found is evaluated again
			// under the system drive's name.
			if (sv == null) sv = WmiVolume(system, drive);
			Encryption = sv.State; EncryptionInfo = sv.Info; EncryptionText = sv.Text;
			return;
		} catch (Exception e) {
			// Reached from any rethrown or unexpected error: it records the rights flag or message
			// and drops partial volume results before the Shell path below.
			EncryptionDenied = Denied(e);
			EncryptionInfo = EncryptionDenied ? "keine Administratorrechte" : e.Message;
			Volumes.Clear();
		} finally {
			foreach (ManagementObject o in opened) o.Dispose();
		}
		// Fallback über die Windows-Shell – die verschlüsselbaren Laufwerke, der Zustand das Minimum
		foreach (DriveInfo di in DriveInfo.GetDrives()) {
			try {
				string name = di.Name.TrimEnd('\\');
				if (!drives.Contains(name.ToUpperInvariant())) continue;
				if (!di.IsReady) continue;
				VolumeEncryption v = ShellVolume(name);
				if (v != null) Volumes.Add(v);
			} catch {}
		}
		SortVolumes();
		VolumeEncryption sys = Volumes.Find(delegate(VolumeEncryption v) { return string.Equals(v.Drive, drive, StringComparison.OrdinalIgnoreCase); });
		// The system drive is asked directly when DriveInfo produced no entry for it.
		if (sys == null) try { sys = ShellVolume(drive); } catch {}
		// When the Shell yields a state for the system drive it replaces the error text;
		// EncryptionDenied is cleared because the state is known, while EncryptionPartial records
		// the missing method for the Rows tip and MissingWithoutAdmin. Otherwise EncryptionText
		// stays empty and EncryptionMissing is true.
		if (sys != null && sys.Text.Length > 0) {
			Encryption = sys.State; EncryptionText = sys.Text; EncryptionInfo = sys.Info;
			EncryptionDenied = false; EncryptionPartial = true;
		}
	}

	void SortVolumes() {
		// Ordinal, case-insensitive comparison of the drive names, so "c:" and "C:" sort together.
		Volumes.Sort(delegate(VolumeEncryption a, VolumeEncryption b) { return String.Compare(a.Drive, b.Drive, StringComparison.OrdinalIgnoreCase); });
	}

	static HashSet<string> InternalDrives(string system) {
		Dictionary<string, string> skipped;
		return InternalDrives(system, out skipped);
	}
	/// <summary>
	/// Returns the system drive plus every fixed drive not on removable media; skipped maps each
	/// left-out letter to a German description of what it is.
	/// </summary>
	internal static HashSet<string> InternalDrives(string system, out Dictionary<string, string> skipped) {
		HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		skipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // Laufwerk -> was es ist
		// "c:\" becomes "C:"; the system drive is included even when DriveInfo does not list it or
		// it sits on a medium.
		string sys = (system ?? "").TrimEnd('\\').ToUpperInvariant();
		if (sys.Length > 0) result.Add(sys);
		Dictionary<string, string> media = MediaDrives();
		foreach (DriveInfo di in DriveInfo.GetDrives()) {
			try {
				string name = di.Name.TrimEnd('\\').ToUpperInvariant();
				if (name == sys) continue;                 // bereits erfasst
				// Non-fixed drives get a label by type; any type not named here gets "kein festes
				// Laufwerk".
				if (di.DriveType != DriveType.Fixed) { skipped[name] =
					di.DriveType == DriveType.CDRom    ? "CD/DVD"
					: di.DriveType == DriveType.Network ? "Netzlaufwerk"
					: di.DriveType == DriveType.Removable ? "Wechseldatenträger" : "kein festes Laufwerk"; continue; }
				string what;
				// A fixed letter on a removable disk, card or mounted image is skipped with the
				// label from MediaDrives.
				if (media.TryGetValue(name, out what)) { skipped[name] = what; continue; }
				result.Add(name);
			} catch {}
		}
		return result;
	}

	/// <summary>Die Laufwerksbuchstaben auf Wechseldatenträgern und was diese sind; ohne MSFT_Partition
	/// über Win32_LogicalDiskToPartition.</summary>
	static Dictionary<string, string> MediaDrives() {
		// Maps drive letters on removable, non-system disks to a label, first through
		// MSFT_Partition and, if that fails, through Win32_LogicalDiskToPartition.
		Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		Dictionary<long, string> media = new Dictionary<long, string>();
		try {
			foreach (Disk d in ReadDiskList())
				if (!d.IsSystem && d.Number >= 0 && RemovableMedia.DiskMedium(d, RemovableMedia.ContainerOf(d.PnpId), false)) {
					string bus = RemovableMedia.BusText(d);
					// Example labels: bus "USB" gives "Festplatte per USB", "SD" gives
					// "Speicherkarte (SD)", "VHD" a mounted image.
					media[d.Number] = bus == "VHD" ? "eingebundenes Abbild" :
					    bus == "SD" || bus == "MMC" ? "Speicherkarte (" + bus + ")"
					    : "Festplatte per " + bus;
				}
		} catch {}
		// Skips both partition queries when no disk is a medium.
		if (media.Count == 0) return result;
		try {
			foreach (Dictionary<string,object> part in Wmi(@"root\Microsoft\Windows\Storage",
				"SELECT DriveLetter,DiskNumber FROM MSFT_Partition")) {
				string letter = Letter(part, "DriveLetter");
				string what;
				// Partitions without a letter are ignored; Letter normalizes the value to "X:".
				if (letter.Length > 0 && media.TryGetValue(N(part, "DiskNumber"), out what)) result[letter] = what;
			}
		} catch {
			// Cleared so partial MSFT_Partition results do not mix with the fallback's.
			result.Clear();
			try {
				foreach (Dictionary<string,object> row in Wmi(@"root\cimv2", "SELECT Antecedent,Dependent FROM Win32_LogicalDiskToPartition")) {
					Match disk = Regex.Match(S(row, "Antecedent"), "Disk #(\\d+)");
					Match part = Regex.Match(S(row, "Dependent"), @"DeviceID=""([A-Za-z]:)""");
					string what;
					if (disk.Success && part.Success && media.TryGetValue(long.Parse(disk.Groups[1].Value, Inv), out what))
						result[part.Groups[1].Value.ToUpperInvariant()] = what;
				}
			} catch {}
		}
		return result;
	}

	/// <summary>DriveLetter liefert in WMI keine durchgehend einheitliche Datentyp-Darstellung.</summary>
	static string Letter(Dictionary<string, object> d, string key) {
		// Accepts a char, the first char of a string, or a numeric code, e.g. 68 gives "D:";
		// anything that is not an ASCII letter, such as '\0' for an empty string, gives "".
		object o;
		if (d == null || !d.TryGetValue(key, out o) || o == null) return "";
		string s = o as string;
		char c;
		try { c = o is char ? (char)o : (s != null ? (s.Length > 0 ? s[0] : '\0') : Convert.ToChar(Convert.ToInt32(o, Inv))); }
		catch { return ""; }
		return c < 128 && Char.IsLetter(c) ? Char.ToUpperInvariant(c) + ":" : "";
	}

	/// <summary>Ein tragbares Datenvolume (VolumeType 2): es bleibt in der Verschlüsselung beiseite.</summary>
	static bool PortableVolume(ManagementObject v) {
		// Reads VolumeType from the already fetched object; a missing or unconvertible value
		// counts as not portable.
		try { object vt = v["VolumeType"]; return vt != null && Convert.ToInt32(vt, Inv) == 2; } catch { return false; }
	}

	static VolumeEncryption WmiVolume(ManagementObject v, string drive) {
		// Calls three BitLocker methods independently; each failing call leaves -1, which shows in
		// Info as -1 and makes the state "unbekannt".
		VolumeEncryption r = new VolumeEncryption();
		r.Drive = drive;
		int ps = -1, em = -1, cs = -1;
		try { using (ManagementBaseObject o = v.InvokeMethod("GetProtectionStatus", null, null)) ps = Convert.ToInt32(o["ProtectionStatus"], Inv); } catch {}
		try { using (ManagementBaseObject o = v.InvokeMethod("GetEncryptionMethod", null, null)) em = Convert.ToInt32(o["EncryptionMethod"], Inv); } catch {}
		try { using (ManagementBaseObject o = v.InvokeMethod("GetConversionStatus", null, null)) cs = Convert.ToInt32(o["ConversionStatus"], Inv); } catch {}
		r.State = ps == 1 ? "an" : (ps == 0 ? "aus" : "unbekannt");
		r.Info = "ProtectionStatus=" + ps.ToString(Inv) + "; EncryptionMethod=" + em.ToString(Inv) + "; ConversionStatus=" + cs.ToString(Inv);
		int shell = 0;
		// Protection off on a fully encrypted volume (conversion 1) is ambiguous, so the Shell
		// value is asked to tell waiting from suspended; it goes into Info only when above 0.
		if (ps == 0 && cs == 1) {
			try { shell = ShellProtection(drive + "\\"); } catch {}
			if (shell > 0) r.Info += "; BitLockerProtection=" + shell.ToString(Inv);
		}
		// Example: protection 1 and method 7 give "C: BitLocker an (XTS-AES 256)".
		r.Text = drive + " " + Text(ps, cs, MethodName(em), shell);
		return r;
	}

	/// <summary>ProtectionStatus, ConversionStatus und Verfahren ergeben die Zeile – ein Beschreiber je
	/// Verfahren, eine Bedingung je Zustandspaar.</summary>
	static string Text(int protection, int conversion, string method, int shell) {
		string state = "BitLocker " + (protection == 1 ? "an" : (protection == 0 ? "aus" : "unbekannt"));
		string m = method.Length > 0 ? " (" + method + ")" : "";
		// Example: protection 0 and conversion 0 give "nicht verschlüsselt" with no method, even
		// when one is reported.
		if (protection == 0 && conversion == 0) return "nicht verschlüsselt";   // Verfahren gibt es hier nicht
		if (protection == 0 && (conversion == 2 || conversion == 4)) return "BitLocker wird verschlüsselt, Schutz aus" + m;
		if (protection == 0 && (conversion == 3 || conversion == 5)) return "BitLocker wird entschlüsselt" + m;
		if (protection == 0 && conversion == 1) {
			// Shell 8 means waiting for activation, 5 suspended; any other value, including 0 when
			// the Shell was not asked or failed, leaves both possible.
			string how = shell == 8 ? "wartet auf Aktivierung" : (shell == 5 ? "Schutz angehalten" : "Schutz angehalten oder noch nicht aktiviert");
			return "BitLocker verschlüsselt, " + how + m;
		}
		// Example: protection -1 with no method gives "BitLocker unbekannt".
		return state + m;
	}

	/// <summary>Zustand eines Laufwerks allein über die Windows-Shell, ohne Verfahren; null, wenn die Shell nichts meldet.</summary>
	static VolumeEncryption ShellVolume(string drive) {
		// Exceptions from ShellProtection propagate; callers wrap this call in try.
		int shell = ShellProtection(drive + "\\");
		VolumeEncryption r = new VolumeEncryption();
		r.Drive = drive;
		string text = "";
		switch (shell) {
			case 1: r.State = "an";  text = "BitLocker an"; break;
			case 2: r.State = "aus"; text = "BitLocker aus"; break;
			case 3: r.State = "an";  text = "BitLocker an (wird verschlüsselt)"; break;
			case 4: r.State = "aus"; text = "BitLocker wird entschlüsselt"; break;
			case 5: r.State = "aus"; text = "BitLocker angehalten"; break;
			case 6: r.State = "an";  text = "BitLocker an (gesperrt)"; break;
			case 8: r.State = "aus"; text = "BitLocker wartet auf Aktivierung"; break;
		}
		// States 0, 7 and any unlisted value produce no line, so null is returned.
		if (text.Length == 0) return null;
		r.Text = drive + " " + text;
		r.Info = "Windows-Shell: System.Volume.BitLockerProtection=" + shell.ToString(Inv) + "; Verfahren nur mit Administratorrechten";
		return r;
	}

	/// <summary>
	/// Unknown codes, including -1 from a failed call, give "", which Text then leaves out of the
	/// parentheses.
	/// </summary>
	static string MethodName(int m) {
		switch (m) {
			case 1: return "AES 128 mit Diffuser";
			case 2: return "AES 256 mit Diffuser";
			case 3: return "AES 128";
			case 4: return "AES 256";
			case 5: return "Hardwareverschlüsselung";
			case 6: return "XTS-AES 128";
			case 7: return "XTS-AES 256";
			default: return "";
		}
	}

	/// <summary>Windows-Shell-Zustand: 0 unbekannt, 1 an, 2 aus, 3 wird verschlüsselt, 4 wird entschlüsselt, 5 aus (angehalten), 6 an (gesperrt), 8 wartet.</summary>
	static int ShellProtection(string root) {
		// Late-bound COM through reflection: Shell.Application, NameSpace(root), Self,
		// ExtendedProperty; root has a trailing backslash, e.g. "C:\". Returns 0 when the ProgID
		// is not registered, the folder is null or the value is null; other errors propagate.
		Type t = Type.GetTypeFromProgID("Shell.Application");
		if (t == null) return 0;
		object app = Activator.CreateInstance(t);
		try {
			object folder = t.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, app, new object[] { root });
			if (folder == null) return 0;
			object self = folder.GetType().InvokeMember("Self", System.Reflection.BindingFlags.GetProperty, null, folder, null);
			object v = self.GetType().InvokeMember("ExtendedProperty", System.Reflection.BindingFlags.InvokeMethod, null, self, new object[] { "System.Volume.BitLockerProtection" });
			return v != null ? Convert.ToInt32(v, Inv) : 0;
		} finally { try { Marshal.FinalReleaseComObject(app); } catch {} }
	}

	void ReadHash() {
		// Auch ohne Administratorrechte wird gefragt: die Klasse kann lesbar sein.
		try {
			// The query is tried regardless of Admin; only the outcome decides between data, an
			// empty note and a rights message.
			List<Dictionary<string,object>> rows = Wmi(@"root\cimv2\mdm\dmmap",
				"SELECT DeviceHardwareData FROM MDM_DevDetail_Ext01 WHERE InstanceID='Ext' AND ParentID='./DevDetail'");
			if (rows.Count > 0) Hash = S(rows[0], "DeviceHardwareData");
			// No rows or empty data both leave Hash "" with the note that the class answered
			// without data.
			if (Hash.Length == 0) HashInfo = "WMI-Klasse vorhanden, aber ohne Daten";
		} catch (Exception e) {
			HashDenied = Denied(e);
			HashInfo = HashDenied ? "keine Administratorrechte" : e.Message;
		}
	}

	// ------------------------------------------------------------- Hilfsmittel

	public static bool Virtual(string manufacturer, string model) {
		// Two tests: the manufacturer and model pair used for Microsoft virtual machines, or any
		// listed hypervisor name as a case-insensitive substring of the manufacturer or of the
		// model.
		if (Regex.IsMatch(manufacturer, "microsoft corporation", RegexOptions.IgnoreCase) &&
			Regex.IsMatch(model, "virtual machine", RegexOptions.IgnoreCase)) return true;
		return Regex.IsMatch(manufacturer, "vmware|qemu|innotek|xen|parallels|bochs|red hat", RegexOptions.IgnoreCase) ||
		       Regex.IsMatch(model, "vmware|kvm|hvm|virtualbox", RegexOptions.IgnoreCase);
	}

	public static string BuildModelKey(string manufacturer, string model) {
		// Example: manufacturer "ABC" and model "X1 Pro 14" give the slug "abc-x1-pro-14"; empty
		// input gives "unknown". The suffix is the first three bytes of SHA-256 over the trimmed
		// "manufacturer|model" in its original case, as six hex digits, so models whose slugs
		// collide still get different keys.
		string phrase = ((manufacturer ?? "").Trim() + " " + (model ?? "").Trim()).ToLowerInvariant().Trim();
		string slug = Regex.Replace(phrase, "[^a-z0-9]+", "-").Trim('-');
		if (slug.Length == 0) slug = "unknown";
		using (SHA256 sha = new SHA256CryptoServiceProvider()) {
			byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes((manufacturer ?? "").Trim() + "|" + (model ?? "").Trim()));
			return slug + "-" + digest[0].ToString("x2", Inv) + digest[1].ToString("x2", Inv) + digest[2].ToString("x2", Inv);
		}
	}

	public static bool Placeholder(string s) {
		// Matches the whole string case-insensitively, so "Default string" or "0000" count while
		// "0000A" does not; empty counts too, and null must not be passed.
		return s.Length == 0 || Regex.IsMatch(s,
			@"^(No Asset (Information|Tag)|Default string|To be filled by O\.E\.M\.|None|N/A|Not Specified|Not Available|System Serial Number|0+)$",
			RegexOptions.IgnoreCase);
	}

	static string Dash(string s) { return !string.IsNullOrEmpty(s) ? s : "–"; }

	static string MacText(string mac) {
		// Upper-cases and puts a dash after every pair followed by more text, e.g. "6c24085a11c3"
		// gives "6C-24-08-5A-11-C3".
		return Regex.Replace(mac.ToUpperInvariant(), "(..)(?=.)", "$1-");
	}

	public static string SizeText(long bytes) {
		// Decimal units: 512,110,190,592 bytes give "512 GB"; 2,000,398,934,016 bytes reach 1000
		// GB and give "2 TB" with one optional decimal.
		double gb = bytes / 1000000000.0;
		if (gb >= 1000) return (gb / 1000.0).ToString("0.#", Lang.Numbers) + " TB";
		return Math.Round(gb).ToString("0", Lang.Numbers) + " GB";
	}

	// ------------------------------------------------------------- Darstellung

	public string ModelText {
		// Adds the family after the model unless it is empty, a placeholder or equal to the model,
		// e.g. "ABC123 · Series 5"; otherwise just the model or "–".
		get {
			return (SystemFamily.Length > 0 && !Placeholder(SystemFamily) &&
				!String.Equals(SystemFamily, Model, StringComparison.OrdinalIgnoreCase))
				? (Model + " · " + SystemFamily) : Dash(Model);
		}
	}

	/// <summary>
	/// "Microsoft Windows 11 Pro" gives "Windows 11 Pro"; the prefix check is case-sensitive.
	/// </summary>
	public string EditionText   { get { return Dash(OsCaption.StartsWith("Microsoft ", StringComparison.Ordinal) ? OsCaption.Substring(10) : OsCaption); } }
	/// <summary>
	/// Build plus UBR, e.g. "26200.8894"; VersionText puts the display version in front, e.g. "25H2
	/// · Build 26200.8894".
	/// </summary>
	public string OsFull        { get { return OsBuild + (OsUbr.Length > 0 ? "." + OsUbr : ""); } }
	public string VersionText   { get { return (OsDisplayVersion.Length > 0 ? (OsDisplayVersion + " · ") : "") + "Build " + OsFull; } }
	public string LanguageText  {
		get {
			// Example: OsLanguage "de-DE" with MUI languages de-DE and en-US gives "de-DE ·
			// installiert auch en-US".
			List<string> other = OsLanguages.FindAll(delegate (string s) { return !String.Equals(s, OsLanguage, StringComparison.OrdinalIgnoreCase); });
			return Dash(OsLanguage) + (other.Count > 0 ? (" · installiert auch " + String.Join(", ", other.ToArray())) : "");
		}
	}
	// „ARM“ zuerst: sonst träfe ARM64 die Prüfung auf „64“
	public string ArchitectureText {
		get {
			string a = OsArchitecture;
			if (a.IndexOf("ARM", StringComparison.OrdinalIgnoreCase) >= 0) return "ARM64";
			// Matching on digits also recognizes localized texts such as "64-Bit".
			if (a.IndexOf("64", StringComparison.Ordinal) >= 0) return "64-Bit";
			if (a.IndexOf("32", StringComparison.Ordinal) >= 0) return "32-Bit";
			return Dash(a);
		}
	}
	public string BiosText      { get {
		// Drops whitespace before ")" and appends the release in parentheses only when the version
		// text does not already contain it, then " · " and the BIOS date when known.
		string s = Regex.Replace(BiosVersion, "\\s+\\)", ")");
		if (BiosRelease.Length > 0 && s.IndexOf(BiosRelease, StringComparison.Ordinal) < 0) s += " (" + BiosRelease + ")";
		return Dash(s) + (BiosDate.Length > 0 ? " · " + BiosDate : "");
	} }

	public string TpmText {
		get {
			if (TpmPresent == "nein") return "nicht vorhanden";
			if (TpmPresent != "ja")   return TpmDenied ? NeedsAdminText : "unbekannt";
			// Only the part before the first comma of SpecVersion is shown, e.g. "2.0, 0, 1.59"
			// gives "2.0".
			string version = TpmSpec.Split(',')[0].Trim();
			return version + (TpmDenied ? " · Hersteller und Firmware nur mit Administratorrechten" : (TpmDetail.Length > 0 ? " · " + TpmDetail : ""));
		}
	}
	/// <summary>
	/// Dims the TPM row and enters captureMissing only when access was denied and no fallback
	/// proved a TPM.
	/// </summary>
	public bool TpmMissing { get { return TpmDenied && TpmPresent != "ja"; } }

	public string EncryptionDisplay {
		// EncryptionMissing depends only on EncryptionText, so a Shell-only state still counts as
		// present.
		get { return EncryptionText.Length > 0 ? EncryptionText : (EncryptionDenied ? NeedsAdminText : "unbekannt"); }
	}
	public bool EncryptionMissing { get { return EncryptionText.Length == 0; } }

	public string CpuText  { get { return Dash(Cpu) + (CpuCores > 0 ? " · " + CpuCores.ToString(Inv) + " Kerne / " + CpuThreads.ToString(Inv) + " Threads" : ""); } }
	public string RamText  {
		get {
			// Without module rows only the total from TotalPhysicalMemory is shown.
			if (Ram.Count == 0) return RamGB.ToString(Inv) + " GB";
			List<string> parts = new List<string>();
			List<int> sizes = new List<int>();
			int speed = 0;
			// Sizes are grouped in order of first appearance and the highest speed is shown, e.g.
			// two 16 GB modules at 5600 give "32 GB in 2 Modulen (2 × 16 GB, 5600 MT/s)".
			foreach (RamModule m in Ram) { if (!sizes.Contains(m.SizeGB)) sizes.Add(m.SizeGB); if (m.Speed > speed) speed = m.Speed; }
			foreach (int s in sizes) {
				int n = 0; foreach (RamModule m in Ram) if (m.SizeGB == s) n++;
				parts.Add(n.ToString(Inv) + " × " + s.ToString(Inv) + " GB");
			}
			return RamGB.ToString(Inv) + " GB in " + (Ram.Count == 1 ? "1 Modul" : Ram.Count.ToString(Inv) + " Modulen") + " (" + String.Join(", ", parts.ToArray()) + (speed > 0 ? ", " + speed.ToString(Inv) + " MT/s" : "") + ")";
		}
	}
	/// <summary>
	/// Suffix for the hidden rest of a list: 0 gives "", 1 " · + 1 weiterer", 3 " · + 3 weitere".
	/// </summary>
	static string More(int n) { return n > 0 ? (" · + " + n.ToString(Inv) + (n == 1 ? " weiterer" : " weitere")) : ""; }
	/// <summary>
	/// Shows only the first adapter with its driver version and counts the rest.
	/// </summary>
	public string GpuText  { get { return Gpus.Count > 0 ? (Gpus[0].Name + (Gpus[0].DriverVersion.Length > 0 ? " · " + Gpus[0].DriverVersion : "") + More(Gpus.Count - 1)) : "–"; } }
	/// <summary>Startet Windows von einem Wechselmedium, meldet die Tafel dieses.</summary>
	public string DiskText {
		get {
			// A removable boot disk takes precedence; otherwise the first non-USB disk is shown,
			// then the first disk of any bus, and "–" when none is left.
			Disk sys = Disks.Find(delegate (Disk d) { return d.RemovableBoot; });
			if (sys != null) return "Start von " + RemovableMedia.BusText(sys) + ": " + Dash(sys.Model) + " · " + SizeText(sys.Bytes) + More(Disks.Count - 1);
			List<Disk> fixedDisks = Disks.FindAll(delegate (Disk d) { return d.Bus != "USB"; });
			if (fixedDisks.Count == 0) return Disks.Count > 0 ? Disks[0].Model + " · " + SizeText(Disks[0].Bytes) + " · " + Disks[0].Bus : "–";
			return fixedDisks[0].Model + " · " + SizeText(fixedDisks[0].Bytes) + (fixedDisks[0].Bus.Length > 0 ? " · " + fixedDisks[0].Bus : "") + More(fixedDisks.Count - 1);
		}
	}
	string NicText(string kind) {
		// Adapters with a PCI instance id are sorted before the others and the first is shown; the
		// order among equal entries is not fixed by the comparison.
		List<Nic> nics = Nics.FindAll(delegate (Nic n) { return n.Kind == kind; });
		if (nics.Count == 0) return "–";
		nics.Sort(delegate (Nic a, Nic b) {
			int ra = a.PnpId.StartsWith("PCI", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
			return ra.CompareTo(b.PnpId.StartsWith("PCI", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
		});
		return nics[0].Description + " · " + MacText(nics[0].Mac) + More(nics.Count - 1);
	}
	public string BootMediumText {
		get {
			Disk d = Disks.Find(delegate (Disk x) { return x.RemovableBoot; });
			return d == null ? "" : "Windows startet von " + RemovableMedia.BusText(d) + "-Datenträger " + Dash(d.Model);
		}
	}
	public string MediaOmittedText {
		get {
			// Without a read verdict no count is possible; otherwise n omitted entries are set
			// against m media, e.g. "3 Einträge von 1 Wechselmedium".
			if (!Media.Read) return "Wechselmedien nicht bestimmt (Geräteliste nicht erfasst)";
			int n = MediaOmitted, m = Media.MediaCount;
			return n == 0
				? "Keine Wechselmedien (USB-Sticks, SD-Karten, eingebundene Abbilder, Smartphones) weggelassen"
				: (n == 1 ? "1 Eintrag von " : (n.ToString(Inv) + " Einträge von "))
					+ (m == 1 ? "1 Wechselmedium" : (m.ToString(Inv) + " Wechselmedien"))
					+ " (USB-Sticks, SD-Karten, eingebundene Abbilder, Smartphones) nicht aufgenommen";
		}
	}
	/// <summary>
	/// Cut after 51 characters with an ellipsis for the display table; the full value goes to JSON
	/// and text only with withHash.
	/// </summary>
	public string HashShort { get { return Hash.Length > 51 ? (Hash.Substring(0, 51) + "…") : Hash; } }
	public string HashText  {
		get {
			// The length is rounded to the nearest hundred, e.g. 4,017 characters give 4000; a '.'
			// group separator from Lang.Numbers is turned into a space.
			if (Hash.Length > 0) return HashShort + "   rund " + ((Math.Round(Hash.Length / 100.0) * 100.0).ToString("#,0", Lang.Numbers).Replace('.', ' ')) + " Zeichen";
			return HashDenied ? (NeedsAdminText + " · Hersteller, Modell und Seriennummer gehen auch ohne")
			                  : ("nicht lesbar (" + HashInfo + ") · Hersteller, Modell und Seriennummer gehen auch ohne");
		}
	}
	public string HashReason {
		get { return HashDenied ? "keine Administratorrechte" : "nicht lesbar"; }
	}

	public int MissingWithoutAdmin {
		// Counts the areas, at most three, that a run without rights could not fully read; a
		// Shell-only encryption state still counts because the method is missing.
		get { return Admin ? 0 : ((TpmDenied ? 1 : 0) + ((EncryptionDenied || EncryptionPartial) ? 1 : 0) + (HashDenied ? 1 : 0)); }
	}

	// ----------------------------------------------------------- Tafel und Kopie

	/// <summary>Die Zeilen der Tafel: Gerät, Windows, Firmware und Sicherheit, Hardware.</summary>
	public List<FactRow> Rows() {
		// Rows come in card order Gerät, Windows, Firmware und Sicherheit, Hardware; ToText finds
		// them again by label, so labels must match TextLayout.
		List<FactRow> r = new List<FactRow>();
		Add(r, "Gerät", "Hersteller",    Dash(Manufacturer));
		Add(r, "Gerät", "Modell",        ModelText);
		Add(r, "Gerät", "Seriennummer",  Dash(Serial));
		Add(r, "Gerät", "Rechnername",   Dash(ComputerName));
		// Falls back from the chassis name to "Code n", then to "–" when no code was read.
		Add(r, "Gerät", "Bauform",       Dash(Chassis.Length > 0 ? Chassis : (ChassisCode > 0 ? ("Code " + ChassisCode.ToString(Inv)) : "")));
		FactRow asset = Add(r, "Gerät", "Inventarnummer", (Placeholder(AssetTag) ? "– (im BIOS nicht hinterlegt)" : AssetTag));
		asset.Tip = "Asset-Tag aus dem BIOS. Später der Anknüpfpunkt für AssetMan.";

		Add(r, "Windows", "Edition",       EditionText);
		Add(r, "Windows", "Version",       VersionText);
		Add(r, "Windows", "Architektur",   ArchitectureText);
		Add(r, "Windows", "Sprache",       LanguageText);
		Add(r, "Windows", "Installiert am", (OsInstall == DateTime.MinValue ? "–" : OsInstall.ToString("yyyy-MM-dd", Inv)));
		Add(r, "Windows", "Letzter Start", (LastBoot == DateTime.MinValue ? "–" : LastBoot.ToString("yyyy-MM-dd HH:mm", Inv)));

		Add(r, "Firmware und Sicherheit", "BIOS",       BiosText);
		Add(r, "Firmware und Sicherheit", "EC-Firmware", Dash(EcVersion));
		Add(r, "Firmware und Sicherheit", "Secure Boot", SecureBoot);
		// Add returns the row, so flags and tips can be set in the same statement.
		Add(r, "Firmware und Sicherheit", "TPM",        TpmText).Dim = TpmMissing;
		FactRow enc = Add(r, "Firmware und Sicherheit", "Verschlüsselung", EncryptionDisplay);
		enc.Dim = EncryptionMissing;
		if (EncryptionPartial) enc.Tip = "Zustand laut Windows-Shell. Das Verfahren (etwa XTS-AES 256) gibt Windows nur mit Administratorrechten heraus.";
		if (Volumes.Count > 1) {
			List<string> lines = new List<string>();
			foreach (VolumeEncryption v in Volumes) lines.Add(v.Text);
			// With more than one volume the per-drive lines are appended to any existing tip, one
			// line each.
			enc.Tip = (enc.Tip.Length > 0 ? enc.Tip + "\n" : "") + "Je Laufwerk:\n" + String.Join("\n", lines.ToArray());
		}
		Add(r, "Firmware und Sicherheit", "Geräte-UUID", Dash(Uuid));

		Add(r, "Hardware", "Prozessor",      CpuText);
		Add(r, "Hardware", "Arbeitsspeicher", RamText);
		Add(r, "Hardware", "Grafik",         GpuText);
		FactRow dsk = Add(r, "Hardware", "Datenträger",      DiskText);
		// The tip is set only when a removable disk boots Windows.
		if (BootMediumText.Length > 0) dsk.Tip = BootMediumText + ". "
		  + "Er ist der Systemdatenträger dieses Geräts und bleibt im Computer-Steckbrief; andere Wechselmedien nimmt er nicht auf.";
		Add(r, "Hardware", "LAN",            NicText("lan"));
		Add(r, "Hardware", "WLAN",           NicText("wlan"));
		return r;
	}

	static FactRow Add(List<FactRow> l, string card, string label, string value) {
		FactRow r = new FactRow(); r.Card = card; r.Label = label; r.Value = value; l.Add(r); return r;
	}

	public static string MissingLead(MissingDriver m) {
		return (m.Name.Length > 0 ? m.Name : "Unbekanntes Gerät") + " ohne Treiber";
	}
	public static string MissingRest(MissingDriver m) {
		// Example: class "030000" and code 28 give " · <hardware id> · Klasse 0300 (Grafik) ·
		// Geräte-Manager meldet Code 28"; a class code shorter than four characters drops the
		// class part.
		string cls = m.ClassCode.Length >= 4 ? (" · Klasse " + m.ClassCode.Substring(0, 4) + ClassCodeName(m.ClassCode)) : "";
		return " · " + m.HardwareId + cls + " · Geräte-Manager meldet Code " + m.Problem.ToString(Inv);
	}

	static string ClassCodeName(string cc) {
		// Die Basisklasse im ersten Byte des PCI-Klassencodes.
		string b = cc.Substring(0, 2).ToUpperInvariant();
		switch (b) { case "03": return " (Grafik)"; case "02": return " (Netzwerk)"; case "01": return " (Speicher)";
		             case "04": return " (Multimedia)"; case "0C": return " (serieller Bus)"; case "07": return " (Kommunikation)";
		             case "08": return " (Systemgerät)"; case "0D": return " (Funk)"; default: return ""; }
	}

	// Zahlen und Daten stets in der invarianten Kultur.
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>
	/// Counts the values of the JSON with hash but without device list and identity, so the figure
	/// does not grow with the number of devices.
	/// </summary>
	public int ValueCount { get { return Json.CountValues(BuildJson(true, false, false)); } }
	/// <summary>
	/// Converts the UTC stamp to local time for display.
	/// </summary>
	public string CapturedText { get { return CapturedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv); } }
	public int PresentDevices  { get { return DeviceList.Count(Devices, delegate(PnpDevice d) { return d.Present; }); } }
	public int SoftwareDevices { get { return DeviceList.Count(Devices, delegate(PnpDevice d) { return d.Software; }); } }

	/// <summary>
	/// Each entry is group heading, section title, then row labels looked up in Rows by exact text;
	/// labels without a row are skipped. All HARDWARE entries must come before SOFTWARE, because
	/// ToText adds the hardware tail when the group changes.
	/// </summary>
	internal static readonly string[][] TextLayout = {
		new string[] { "HARDWARE", "Gerät", "Hersteller", "Modell", "Seriennummer", "Bauform", "Inventarnummer", "Geräte-UUID" },
		new string[] { "HARDWARE", "Firmware", "BIOS", "EC-Firmware", "TPM" },
		new string[] { "HARDWARE", "Ausstattung", "Prozessor", "Arbeitsspeicher", "Grafik", "Datenträger", "LAN", "WLAN" },
		new string[] { "SOFTWARE", "Windows", "Edition", "Version", "Architektur", "Sprache", "Installiert am", "Letzter Start", "Rechnername" },
		new string[] { "SOFTWARE", "Sicherheit", "Secure Boot", "Verschlüsselung" },
	};

	public JsonObject BuildJson(bool withHash) { return BuildJson(withHash, true); }
	/// <summary>
	/// Identity goes into the JSON exactly when the hash does, unless the three-argument form is
	/// used.
	/// </summary>
	public JsonObject BuildJson(bool withHash, bool withDevices) { return BuildJson(withHash, withDevices, withHash); }
	JsonObject BuildJson(bool withHash, bool withDevices, bool withIdentity) {
		JsonObject root = new JsonObject();
		root.Set("schema", Schema).Set("source", "device-torravo").Set("toolVersion", MainWindow.VersionNumber());
		root.Set("capturedAtUtc", CapturedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv)).Set("capturedAtLocal", CapturedUtc.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:sszzz", Inv));
		root.Set("adminRights", Admin);
		// Lists each area the capture could not supply, so a reader of the file can tell a missing
		// value from an empty one.
		List<object> missing = new List<object>();
		if (TpmMissing) missing.Add("TPM");
		if (EncryptionMissing) missing.Add("Verschlüsselung");
		if (Hash.Length == 0) missing.Add("Autopilot-4K-Hash");
		if (DevicesFailed) missing.Add("Geräteliste");
		if (Identity == null) missing.Add("Geräte-Identität");
		root.Set("captureMissing", missing);

		JsonObject hw = new JsonObject();
		hw.Set("manufacturer", Manufacturer).Set("model", Model).Set("systemFamily", SystemFamily).Set("systemSku", SystemSku);
		hw.Set("modelKey", ModelKey).Set("isVirtual", IsVirtual);
		// Combines name and code, e.g. "Notebook (Code 10)", or only "Code n" when the code has no
		// name.
		hw.Set("chassis", Chassis.Length > 0 ? (Chassis + " (Code " + ChassisCode.ToString(Inv) + ")") : (ChassisCode > 0 ? ("Code " + ChassisCode.ToString(Inv)) : ""));
		hw.Set("wmiSerial", Serial).Set("uuid", Uuid).Set("assetTag", Placeholder(AssetTag) ? "" : AssetTag).Set("baseBoard", BaseBoard);
		hw.Set("biosVersion", BiosVersion).Set("biosDate", BiosDate).Set("ecVersion", EcVersion);
		hw.Set("cpu", Cpu).Set("cpuCores", CpuCores).Set("cpuThreads", CpuThreads).Set("ramGB", RamGB);
		List<object> rams = new List<object>();
		foreach (RamModule m in Ram) rams.Add(new JsonObject().Set("sizeGB", m.SizeGB).Set("speedMTs", m.Speed).Set("manufacturer", m.Manufacturer).Set("partNumber", m.PartNumber).Set("bank", m.Bank).Set("steckplatz", m.Slot));
		hw.Set("ramModules", rams);
		List<object> gpus = new List<object>();
		foreach (Gpu g in Gpus) gpus.Add(new JsonObject().Set("name", g.Name).Set("driverVersion", g.DriverVersion).Set("driverDate", g.DriverDate).Set("hardwareId", PnpIds.Normalize(g.HardwareId)));
		hw.Set("gpus", gpus);
		List<object> disks = new List<object>();
		foreach (Disk d in Disks) {
			// sizeGB uses binary units while SizeText uses decimal ones: 512,110,190,592 bytes are
			// 477 here and "512 GB" on screen.
			JsonObject dj = new JsonObject().Set("model", d.Model).Set("sizeGB", (int)Math.Round(d.Bytes / 1073741824.0)).Set("serial", d.Serial).Set("bus", d.Bus).Set("media", d.Media).Set("firmware", d.Firmware);
			dj.Set("system", d.IsSystem);                                  // auch ohne Speicher-Cmdlet
			if (d.RemovableBoot) dj.Set("removableBoot", true);            // Systemdatenträger nur bei wechselbarem Medium
			disks.Add(dj);
		}
		hw.Set("disks", disks);
		List<object> macs = new List<object>(); List<object> nics = new List<object>();
		foreach (Nic n in Nics) {
			// macs is a deduplicated list, while nics keeps one entry per adapter.
			if (!macs.Contains(n.Mac)) macs.Add(n.Mac);
			nics.Add(new JsonObject().Set("mac", n.Mac).Set("kind", n.Kind).Set("name", n.Name).Set("desc", n.Description));
		}
		hw.Set("macs", macs).Set("nics", nics);
		hw.Set("tpm", new JsonObject().Set("present", TpmPresent).Set("specVersion", TpmSpec).Set("detail", TpmDetail));
		hw.Set("deviceCount", DeviceCount);
		List<object> missingDrivers = new List<object>();
		foreach (MissingDriver m in WithoutDriver)
			missingDrivers.Add(new JsonObject().Set("hardwareId", PnpIds.Normalize(m.HardwareId)).Set("cc", m.ClassCode).Set("fehler", m.Problem).Set("name", m.Name));
		hw.Set("devicesWithoutDriver", missingDrivers);
		// null, not 0, when the device list was not read, so "none omitted" and "unknown" stay
		// distinct.
		hw.Set("removableMediaOmitted", Media.Read ? (object)MediaOmitted : null);   // null: nicht bestimmbar
		if (withDevices) {
			// Jedes Gerät mit den Kennungen, nach denen es sich finden lässt.
			List<object> devs = new List<object>();
			foreach (PnpDevice d in Devices) devs.Add(DeviceList.ToJson(d));
			hw.Set("devices", devs);
		}
		// Without the hash the info field says it was left out deliberately; otherwise it carries
		// the reader's note.
		hw.Set("autopilotHash4k", withHash ? Hash : "").Set("autopilotHash4kInfo", !withHash && Hash.Length > 0 ? "in dieser Fassung weggelassen" : HashInfo);
		root.Set("hardware", hw);

		JsonObject software = new JsonObject();
		software.Set("osCaption", OsCaption).Set("osEdition", OsEdition).Set("osDisplayVersion", OsDisplayVersion).Set("osVersion", OsVersion);
		software.Set("osBuild", OsBuild).Set("osUbr", OsUbr).Set("osFull", OsFull);
		software.Set("osLanguage", OsLanguage).Set("osLanguages", new List<string>(OsLanguages)).Set("osArchitecture", OsArchitecture);
		// Dates are converted with ToUniversalTime and written with a Z suffix; unread dates
		// become "".
		software.Set("osInstallDateUtc", OsInstall == DateTime.MinValue ? "" : OsInstall.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", Inv));
		software.Set("lastBootUtc", LastBoot == DateTime.MinValue ? "" : LastBoot.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", Inv));
		software.Set("computerName", ComputerName);
		software.Set("secureBoot", SecureBoot);
		software.Set("encryption", Encryption).Set("encryptionInfo", EncryptionInfo);
		List<object> vols = new List<object>();
		foreach (VolumeEncryption v in Volumes) vols.Add(new JsonObject().Set("drive", v.Drive).Set("encryption", v.State).Set("text", v.Text).Set("info", v.Info));
		software.Set("encryptionVolumes", vols);
		root.Set("software", software);
		if (withIdentity && Identity != null) root.Set("identity", Identity.ToJson());
		return root;
	}

	public string ToJson() { return ToJson(true); }
	/// <summary>
	/// Serializes the full JSON including device list, and identity whenever withHash is set.
	/// </summary>
	public string ToJson(bool withHash) { return Json.Write(BuildJson(withHash)); }

	public string TextHead {
		get {
			string named = (Manufacturer + " " + Model).Trim();
			// One-line heading with manufacturer and model, serial number and capture time; ToText
			// starts with it.
			return "Computer-Steckbrief · " + Dash(named) + " · Seriennummer " + Dash(Serial) + " · Stand " + CapturedText;
		}
	}
	string HashLine(bool withHash) {
		// Tells apart a hash that could not be read from one left out of this copy.
		if (Hash.Length == 0) return "ohne Autopilot-Hardware-Hash (" + HashReason + ")";
		return withHash ? "mit Autopilot-Hardware-Hash" : "ohne Autopilot-Hardware-Hash (in dieser Fassung weggelassen)";
	}

	/// <summary>
	/// The device list is included exactly when the hash is.
	/// </summary>
	public string ToText(bool withHash) { return ToText(withHash, withHash); }
	public string ToText(bool withHash, bool withDevices) {
		StringBuilder sb = new StringBuilder();
		sb.Append(TextHead).Append("\r\n");
		sb.Append("Erfasst mit Device-TorraVo ").Append(MainWindow.VersionNumber());
		if (withDevices) sb.Append(" · ").Append(HashLine(withHash));
		sb.Append("\r\n");
		List<FactRow> rows = Rows();
		string lastGroup = "";
		foreach (string[] group in TextLayout) {
			// Leaving the HARDWARE group appends hash, identity, driverless devices and device
			// list before the first SOFTWARE heading.
			if (group[0] != lastGroup) {
				if (lastGroup == "HARDWARE") AppendHardwareEnd(sb, withHash, withDevices);
				lastGroup = group[0];
				sb.Append("\r\n").Append(new string('=', TextRule)).Append("\r\n").Append(lastGroup).Append("\r\n").Append(new string('=', TextRule)).Append("\r\n");
			}
			sb.Append("\r\n").Append(group[1]).Append("\r\n");
			for (int i = 2; i < group.Length; i++) {
				FactRow found = rows.Find(delegate (FactRow x) { return x.Label == group[i]; });
				// Labels are padded to 18 characters so values line up in one column.
				if (found != null) sb.Append("  ").Append((found.Label + ":").PadRight(18)).Append(found.Value).Append("\r\n");
				if (found != null && found.Label == "Verschlüsselung" && Volumes.Count > 1)
					for (int v = 0; v < Volumes.Count; v++) sb.Append("  ").Append((v == 0 ? "Je Laufwerk:" : "").PadRight(18)).Append(Volumes[v].Text).Append("\r\n");
				if (found != null && found.Label == "Datenträger" && BootMediumText.Length > 0)
					sb.Append("  ").Append("Hinweis:".PadRight(18)).Append(BootMediumText).Append(" – als Systemdatenträger im Computer-Steckbrief, andere Wechselmedien nicht.\r\n");
			}
		}
		// A copy without the device list ends with a note on where the list and the identity can
		// be found, or that the list was never captured.
		if (!withDevices) {
			sb.Append("\r\n");
			if (!withHash && Identity != null)
				sb.Append("Nicht in dieser Kopie: die Geräte-Identität für omniDEPLOY. Sie steht nur in der gespeicherten Datei.\r\n");
			if (DevicesFailed) sb.Append(DevicesFailedText).Append(": Auch die gespeicherte Datei enthält keine Geräteliste.\r\n");
			else sb.Append("Nicht in dieser Kopie: die Geräteliste (").Append(DevicesText)
				.Append("). Sie steht in der gespeicherten Datei – „Computer-Steckbrief speichern…“.\r\n");
		}
		return sb.ToString();
	}
	public const string DevicesFailedText = "Geräteliste nicht erfasst";
	public string DevicesText {
		// "1 Gerät" in the singular, otherwise the count, which may be 0.
		get { return DevicesFailed ? DevicesFailedText
			: (Devices.Count != 1 ? (Devices.Count.ToString(Inv) + " Geräte mit ihren Hardware-IDs") : "1 Gerät mit seinen Hardware-IDs"); }
	}

	void AppendHardwareEnd(StringBuilder sb, bool withHash, bool withDevices) {
		// The hash and identity sections appear only with withHash; the driverless devices always
		// appear when there are any.
		if (withHash) {
			sb.Append("\r\nAutopilot\r\n  ").Append("Hardware-Hash:".PadRight(18))
				.Append(Hash.Length > 0 ? Hash : ("nicht erfasst (" + HashInfo + ")")).Append("\r\n");
			if (Identity != null) Identity.AppendText(sb);
			else sb.Append("\r\nGeräte-Identität (omniDEPLOY)\r\n  nicht erfasst (siehe captureMissing in der JSON-Datei)\r\n");
		}
		if (WithoutDriver.Count > 0) {
			sb.Append("\r\nGeräte ohne Treiber\r\n");
			foreach (MissingDriver m in WithoutDriver)
				sb.Append("  ").Append(MissingLead(m)).Append(MissingRest(m)).Append("\r\n");
		}
		if (!withDevices) return;
		int present = PresentDevices;
		sb.Append("\r\nGeräteliste\r\n");
		// A failed capture prints the reason and no table.
		if (DevicesFailed) { sb.Append("  ").Append(DevicesFailedText).Append(" – die Erfassung ist an dieser Stelle gescheitert (siehe captureMissing in der JSON-Datei).\r\n"); return; }
		// Present and absent counts add up to Devices.Count; software devices are counted among
		// them.
		sb.Append("  ").Append(Devices.Count.ToString(Inv)).Append(Devices.Count == 1 ? " Gerät" : " Geräte")
			.Append(" im Computer-Steckbrief: ").Append(present.ToString(Inv)).Append(" vorhanden, ")
			.Append((Devices.Count - present).ToString(Inv)).Append(" nicht angeschlossen; darunter ")
			.Append(SoftwareDevices.ToString(Inv)).Append(" Softwaregeräte (ROOT, SWD, SW, HTREE).\r\n");
		sb.Append("  Je Gerät eine Zeile mit der ersten Hardware-ID. Die vollständigen Listen der Hardware-IDs und der kompatiblen IDs\r\n");
		sb.Append("  stehen nur in der JSON-Datei (hardware.devices).\r\n");
		sb.Append("  ").Append(MediaOmittedText).Append(".\r\n\r\n");
		DeviceList.AppendTable(sb, Devices);
	}

	// ------------------------------------------------------------- Erprobung

	public static DeviceFacts CreateSample(bool admin) {
		// Builds a complete fixed profile without touching the machine; admin decides whether TPM,
		// encryption and hash are filled or marked as denied.
		DeviceFacts f = new DeviceFacts();
		f.Sample = true;
		f.Admin = admin;
		f.Seconds = 3.4;
		f.CapturedUtc = new DateTime(2026, 12, 5, 8, 41, 0, DateTimeKind.Utc);
		f.Manufacturer = "LENOVO";
		f.Model        = "21ML0031GE";
		f.BaseBoard    = "21ML0031GE";
		f.SystemFamily = "ThinkPad T14 Gen 5";
		f.Serial       = "PF4XK2A9";
		f.ComputerName = "PC-MUSTER-0147";
		f.Chassis      = "Notebook";
		f.ChassisCode  = 10;
		f.AssetTag     = "No Asset Information";
		f.Uuid         = "A1B2C3D4-5E6F-11EF-9A3C-6C24085A11C3";
		f.SystemSku    = "LENOVO_MT_21ML_BU_Think_FM_ThinkPad T14 Gen 5";
		f.OsCaption    = "Microsoft Windows 11 Pro";
		f.OsVersion    = "10.0.26200";
		f.OsBuild      = "26200";
		f.OsUbr        = "8894";
		f.OsDisplayVersion = "25H2";
		f.OsEdition    = "Professional";
		f.OsArchitecture = "64-Bit";
		f.OsLanguage   = "de-DE";
		f.OsInstall    = new DateTime(2026, 11, 18, 9, 30, 0);
		f.LastBoot     = new DateTime(2026, 12, 5, 8, 12, 0);
		f.BiosVersion  = "N47ET27W (1.16)";
		f.BiosRelease  = "1.16";
		f.BiosDate     = "2026-07-29";
		f.EcVersion    = "1.10";
		f.SecureBoot   = "an";
		if (admin) {
			f.TpmPresent   = "ja";
			f.TpmSpec      = "2.0";
			f.TpmDetail    = "Hersteller STM, FW 1.769";
			f.Encryption   = "an";
			f.EncryptionText = "C: BitLocker an (XTS-AES 256)";
			f.EncryptionInfo = "ProtectionStatus=1; EncryptionMethod=7";
			VolumeEncryption ev = new VolumeEncryption();
			ev.Drive = "C:"; ev.State = "an"; ev.Text = f.EncryptionText; ev.Info = f.EncryptionInfo;
			f.Volumes.Add(ev);
			// Repeats a fixed block until at least 4000 characters and then cuts to exactly 4000,
			// matching the size of a real hash.
			StringBuilder sb = new StringBuilder("T0FBQUFBRUFBQUFBQUFBQUFBQUFBQUFBQUFJQUFRQUFBQVlBQUFB");
			while (sb.Length < 4000) sb.Append("QUFBQkFBQUFBQUFBQUFBQUlBQVFBQUFBWUFBQUFBQUFBQUFBQUFB");
			f.Hash = sb.ToString(0, 4000);
		} else {
			f.TpmDenied = true;  f.TpmDetail  = "keine Administratorrechte";
			f.EncryptionDenied = true; f.EncryptionInfo = "keine Administratorrechte";
			f.HashDenied = true; f.HashInfo = "keine Administratorrechte";
		}
		f.Cpu          = "Intel(R) Core(TM) Ultra 7 155U";
		f.CpuCores     = 12;
		f.CpuThreads   = 14;
		f.RamGB        = 32;
		for (int i = 0; i < 2; i++) {
			RamModule m = new RamModule();
			m.SizeGB = 16; m.Speed = 5600; m.Manufacturer = "Samsung"; m.PartNumber = "M425R2GA3BB0-CWMOD";
			m.Bank = "BANK " + (i * 2).ToString(Inv); m.Slot = "Controller" + i.ToString(Inv) + "-ChannelA-DIMM0";
			f.Ram.Add(m);
		}
		Gpu gpu = new Gpu();
		gpu.Name = "Intel(R) Arc(TM) Graphics";
		gpu.DriverVersion = "32.0.101.6078";
		gpu.DriverDate = "2026-08-14";
		gpu.HardwareId = "PCI\\VEN_8086&DEV_7D55&SUBSYS_231D17AA&REV_08";
		f.Gpus.Add(gpu);
		Disk disk = new Disk();
		disk.Model = "SAMSUNG MZVL4512HBLU";
		disk.Bytes = 512110190592L;
		disk.Bus = "NVMe"; disk.Media = "SSD";
		disk.Serial = "0025_3856_0000_0001."; disk.Firmware = "6L1QFXM7";
		disk.Number = 0; disk.BusCode = 17; disk.MediaType = "Fixed hard disk media"; disk.Interface = "SCSI";
		disk.PnpId = "SCSI\\DISK&VEN_NVME&PROD_SAMSUNG_MZVL4512\\5&1A2B3C4D&0&000000";
		disk.Boot = true; disk.StartPart = true;
		f.Disks.Add(disk);
		// Ein USB-Stick, damit die Regel für Wechselmedien greift
		Disk usb = new Disk();
		usb.Model = "SanDisk Ultra USB Device"; usb.Bytes = 61530439680L; usb.Bus = "USB";
		usb.Serial = "4C530001220528115405"; usb.Firmware = "1.00"; usb.Number = 1; usb.BusCode = 7;
		usb.MediaType = "Removable Media"; usb.Interface = "USB";
		usb.PnpId = "USBSTOR\\DISK&VEN_SANDISK&PROD_ULTRA&REV_1.00\\4C530001220528115405&0";
		f.Disks.Add(usb);
		Nic lan = new Nic(); lan.Kind = "lan"; lan.Description = "Intel I219-LM"; lan.Mac = "6c24085a11c3"; lan.Name = "Ethernet"; lan.PnpId = "PCI\\VEN_8086&DEV_550A";
		f.Nics.Add(lan);
		Nic wifi = new Nic(); wifi.Kind = "wlan"; wifi.Description = "Intel AX211"; wifi.Mac = "a0b3397e4290"; wifi.Name = "WLAN"; wifi.PnpId = "PCI\\VEN_8086&DEV_7E40";
		f.Nics.Add(wifi);
		MissingDriver md = new MissingDriver();
		md.Name = "NVIDIA-Grafik";
		md.HardwareId = "PCI\\VEN_10DE&DEV_25B8";
		md.ClassCode = "030000";
		md.Problem = 28;
		f.WithoutDriver.Add(md);
		f.DeviceCount = 148;
		// The device list comes from DeviceList.CreateSample so the media rule has entries to
		// classify.
		f.Devices = DeviceList.CreateSample(212, f.DeviceCount);
		f.DeviceListSeconds = 0.2;
		// Runs the real media rule on the sample; presentIds is null here, so DeviceCount stays
		// 148.
		f.ApplyMediaRule();
		f.ModelKey = BuildModelKey(f.Manufacturer, f.Model);
		f.Identity = DeviceIdentity.CreateSample(f);
		return f;
	}

	/// <summary>
	/// Shows the sample booting from an SD card instead of its internal disk.
	/// </summary>
	internal void PoseSdStart() { PoseStartMedium(false); }

	/// <summary>
	/// Shows the output of a failed device list, with the media rule run on the empty list.
	/// </summary>
	internal void PoseDevicesFailed() {
		Devices = new List<PnpDevice>();
		DevicesFailed = true;
		ApplyMediaRule();
	}

	/// <summary>
	/// Turns the sample into one that boots from an SD card or eMMC: it adds the card's devices and
	/// a boot disk, then reruns the media rule and rebuilds the identity.
	/// </summary>
	internal void PoseStartMedium(bool emmc) {
		// Die Geräte der Karte ersetzen ebenso viele Füllvolumes der Erprobung.
		List<PnpDevice> all = new List<PnpDevice>(Devices);
		// The entries the previous media run left out are added back so the rule can classify the
		// full set again.
		all.AddRange(Media.Omitted);
		List<PnpDevice> sd = DeviceList.SampleSdCard(emmc ? RemovableMedia.MachineContainer : "{3F7B9C2E-8D41-5B16-A0E3-7C2D9F4B1E58}", emmc);
		int drop = 0;
		// Removes filler volumes from the end, at most as many as the card brings devices, so the
		// total count stays roughly the same.
		for (int i = all.Count - 1; i >= 0 && drop < sd.Count; i--)
			if (DeviceList.SampleFillerVolume(all[i])) { all.RemoveAt(i); drop++; }
		all.AddRange(sd);
		DeviceList.Sort(all);
		Devices = all;
		// Die Karte ist der Startdatenträger: die übrigen Datenträger verlieren den Start
		foreach (Disk d in Disks) { d.Boot = false; d.StartPart = false; }
		Disk card = new Disk();
		card.Number = 2;
		card.Interface = "SCSI"; card.Boot = true; card.StartPart = true;
		if (emmc) {
			card.Model = "SanDisk DA4064"; card.Bytes = 62537072640L; card.Bus = "MMC"; card.Serial = "0x6F1A2B3C";
			card.Firmware = "0.1"; card.BusCode = 13; card.MediaType = "Fixed hard disk media";
			card.PnpId = DeviceList.SampleEmmcDisk;
		} else {
			card.Model = "SanDisk SN64G"; card.Bytes = 63864569856L; card.Bus = "SD"; card.Serial = "0xB2C8E4F1";
			card.Firmware = "8.0"; card.BusCode = 12; card.MediaType = "Removable Media";
			card.PnpId = DeviceList.SampleSdDisk;
		}
		// Inserted first so the card comes before the internal disks in Disks.
		Disks.Insert(0, card);
		// Adds the card's devices minus the removed fillers to the count before the media rule
		// recounts.
		DeviceCount += sd.Count - drop;
		ApplyMediaRule();
		Identity = DeviceIdentity.CreateSample(this);
	}
}
}
