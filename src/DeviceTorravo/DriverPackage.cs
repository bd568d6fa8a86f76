using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DeviceTorravo
{
    // Ein Treiberpaket im Treiberspeicher.
    internal class DriverPackage
    {
        public string Published = "";                 // oem17.inf (Name im Speicher)
        public string OriginalInf = "";               // ihq-wlan.inf
        public string PackageName = "";               // Anzeigename
        public string FolderPath = "";                // ...\DriverStore\FileRepository\ihq-wlan.inf_amd64_abc\
        public string ClassName = "";                 // Net
        public string ClassDisplay = "";              // Netzwerkadapter
        public string Provider = "";                  // Anbieter
        public string Version = "";                   // 107.8.107.8
        public string Date = "";                      // 2025-09-29
        public long SizeBytes;                        // Grösse des Ordners
        public string Signer = "";                    // Subjectname des Zertifikats
        public string Catalog = "";
        public bool BootCritical;                     // für den Start nötig
        public bool Inbox;                            // gehört zu Windows
        public bool Selected;
        public string DeviceName = "";                // Gerätebeschreibung
        public string Manufacturer = "";
        public string Source = "";
        public string Architecture = "";
        public string InfSha256 = "";

        /// <summary>
        /// The class name is compared ignoring case, as in Extension below.
        /// </summary>
        public bool Firmware
        {
            get
            {
                return string.Equals(ClassName, "Firmware", StringComparison.OrdinalIgnoreCase);
            }
        }
        public bool Extension { get { return string.Equals(ClassName, "Extension", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// Strips one trailing ".inf" in any letter case; names without it stay as they are.
        /// </summary>
        public string InfBase { get { return Regex.Replace(OriginalInf, "\\.inf$", "", RegexOptions.IgnoreCase); } }  // Originalname ohne «.inf»
        public bool Primitive;                        // Treiber ohne Gerät
        public bool InboxSigned;                      // mit dem Windows-Katalog des Rechners signiert
        public string SignerNote = "";                // wenn kein Hersteller feststeht: warum nicht
        public bool SignerFromCatalog;                // der Name kommt aus einem Sicherheitskatalog
        public List<string> HardwareIds = new List<string>();
        public int MoreIds = -1;                      // wie viele Kennungen hinter der ersten noch stehen (−1: nach der Liste zählen)
        public List<string> UsedBy = new List<string>();       // angeschlossene Geräte, die dieses Paket verwenden
        public List<string> AbsentDevices = new List<string>(); // nicht angeschlossene Geräte, die dieses Paket verwenden
        public string ModelName = "";
        public List<string> UsedModels = new List<string>();   // verpaart mit UsedBy: das Modell je Gerät
        public List<string> AbsentModels = new List<string>(); // verpaart mit AbsentDevices
        public Usage Usage = Usage.Unused;
        public string NewerVersion = "";              // Version des neueren Pakets, das diese Version ersetzt
        public string BackupFolder = "";
        public string UnknownWhy = "";                // warum die Verwendung nicht feststellbar ist

        /// <summary>
        /// UsageText and UsageCode must cover the same cases. Any value not listed, Unused
        /// included, falls to the default.
        /// </summary>
        public string UsageText
        {
            get
            {
                switch (Usage)
                {
                    case Usage.Used: return "verwendet";
                    case Usage.Absent: return "Gerät nicht angeschlossen";
                    case Usage.Unknown: return "nicht feststellbar";
                    case Usage.Older: return "ältere Version";
                    case Usage.Inbox: return "in Windows enthalten";
                    default: return "nicht verwendet";
                }
            }
        }

        // Der maschinenlesbare Code zum Anzeigewert.
        public string UsageCode
        {
            get
            {
                switch (Usage)
                {
                    case Usage.Used:      return "used";
                    case Usage.Absent:    return "deviceAbsent";
                    case Usage.Unknown:   return "unknown";
                    case Usage.Older:     return "older";
                    case Usage.Inbox:     return "inbox";
                    default:              return "unused";
                }
            }
        }
        /// <summary>
        /// Inbox packages leave out the name in the driver store.
        /// </summary>
        public string InfText { get { return OriginalInf + (Inbox ? "" : " · im Treiberspeicher " + Published); } }
        public string SignerText
        {
            get
            {
                // A known signer always wins. Third-party packages fall back to the note or a
                // dash; only inbox packages can report the Windows catalog.
                if (Signer.Length > 0) return Signer;
                if (!Inbox) return SignerNote.Length > 0 ? Lang.T("nicht feststellbar ({0})", SignerNote) : "–";
                return InboxSigned ? Lang.T("Microsoft Windows (Katalog des Betriebssystems)")
                                   : Lang.T("nicht feststellbar");
            }
        }
        public string HardwareIdText
        {
            get
            {
                if (HardwareIds.Count == 0) return "–";
                // Without an explicit MoreIds, every id after the first counts as extra, so 4 ids
                // give "+ 3".
                int more = MoreIds >= 0 ? MoreIds : HardwareIds.Count - 1;
                return HardwareIds[0] + (more > 0 ? " · + " + more.ToString(CultureInfo.InvariantCulture) + " weitere, die das Paket unterstützt" : "");
            }
        }

        public string UsedByText
        {
            get
            {
                return UsedByTextOf(UsedBy, AbsentDevices);
            }
        }
        public string UsedByModelText
        {
            get
            {
                return UsedByTextOf(UsedModels, AbsentModels); // das Modell statt der Gerätebeschreibung
            }
        }
        private string UsedByTextOf(List<string> used, List<string> absent)
        {
            // Connected devices are listed whatever Usage says; the Usage cases apply only when
            // none is connected.
            if (used.Count > 0)
                return Devices(used.Count) + " · " + Names(used);
            if (Usage == Usage.Absent)
                return Devices(Math.Max(1, absent.Count)) + ", zurzeit nicht angeschlossen"
                    + (absent.Count > 0 ? " · " + Names(absent) : "");
            if (Usage == Usage.Older)                     // ein neueres Paket passt auf dieses Gerät
                return "keinem Gerät · neuere Version " + NewerVersion + (NewerActive ? " ist aktiv" : " ist vorhanden");
            if (Usage == Usage.Unknown)
                return UnknownWhy.Length > 0
                    ? "nicht feststellbar (" + UnknownWhy + ")"
                    : Primitive ? "nicht feststellbar (Treiber ohne Gerät)" : "nicht feststellbar (Erweiterung zu einem Gerätetreiber)";
            return "keinem Gerät";
        }
        public bool NewerActive; // das neuere Paket ist aktiv
        public bool Recommended  // Voreinstellung: kein Windows-Paket, keine Firmware und von keinem angeschlossenen Gerät verwendet
        {
            // Used and Older packages are never preselected.
            get { return !Inbox && !Firmware && (Usage == Usage.Unused || Usage == Usage.Absent || Usage == Usage.Unknown); }
        }

        // Ein Gerät samt Modell eintragen – angeschlossen oder nicht.
        public void AddDevice(string name, string model, bool present)
        {
            (present ? UsedBy : AbsentDevices).Add(name);
            (present ? UsedModels : AbsentModels).Add(model ?? "");
        }

        private static string Devices(int n) { return n.ToString(CultureInfo.InvariantCulture) + (n == 1 ? " Gerät" : " Geräte"); }
        // Namen ohne Doppelte, höchstens drei.
        private static string Names(List<string> l)
        {
            // Duplicates are removed in first-seen order using case-sensitive comparison. The
            // count shown beside the names comes from the full list.
            List<string> list = new List<string>();
            foreach (string s in l) if (!list.Contains(s)) list.Add(s);
            if (list.Count <= 3)
                return string.Join(", ", list.ToArray());
            return string.Join(", ", list.GetRange(0, 3).ToArray()) + ", …";
        }
    }
}
