using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DeviceTorravo
{
    // Die Schalter der Befehlszeile.
    //
    //   -Beispiel                 Beispieldaten statt dieses Rechners
    //   -BeispielAdmin            Beispieldaten wie mit Administratorrechten erfasst
    //   -Farbschema hell|dunkel   Design beim Start
    //   -Ansicht geraet|treiber|wieder
    //   -Ziel <Ordner>            Ziel der Treibersicherung
    //   -Sicherung <Pfad>         diese Treibersicherung öffnen
    //   -Ablage <Ordner>          Basisordner der Ablage (vom Neustart als Administrator)
    //   -AblageOneDrive variable|synchronisiert
    //   -Selbsttest <Ordner>      Selbsttest in diesem Arbeitsordner
    //
    // Prüfbild (-Bild <png> schaltet den Prüfmodus ein):
    //   -Zustand <Name>, -Dialog <Name>, -Auswahl <Name+Name>, -WindowsTreiber, -Schmal, -Niedrig,
    //   -Leer, -Skalierung <Faktor>, -Rueckfall <Regel>, -OneDrive [variable|synchronisiert]
    internal sealed class Options
    {
        public bool Sample;
        public bool SampleAdmin;
        public string Image = "";
        public bool CheckMode;
        public string Theme = "";
        public string View = "";
        public string State = "";
        public string Dialog = "";
        public string Selection = "";
        public bool WindowsDrivers;
        public bool Narrow;
        public bool Low;
        public bool Empty;
        public double Scale;                        // 0 = nach der Anzeige
        public string TargetFolder = "";
        public string BackupPath = "";
        public string StoreBase = "";
        public string StoreOneDrive = "";           // "" | variable | synchronisiert
        public string OneDrive = "";                // "" | variable | synchronisiert
        public string Fallback = "";                // "" | eine der StoreCheck.Rules
        public string SelfTestFolder = "";

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i].ToLowerInvariant();
                // A switch that needs a value takes the next argument; at the end it stays "".
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (name)
                {
                    case "-beispiel": o.Sample = true; break;
                    case "-beispieladmin": o.Sample = true; o.SampleAdmin = true; break;
                    case "-bild": o.Image = value; o.CheckMode = true; i++; break;
                    case "-farbschema": o.Theme = value; i++; break;
                    case "-ansicht": o.View = value; i++; break;
                    case "-zustand": o.State = value; i++; break;
                    case "-dialog": o.Dialog = value; i++; break;
                    case "-auswahl": o.Selection = value; i++; break;
                    case "-windowstreiber": o.WindowsDrivers = true; break;
                    case "-schmal": o.Narrow = true; break;
                    case "-niedrig": o.Low = true; break;
                    case "-leer": o.Empty = true; break;
                    case "-skalierung":
                        // "1,5" and "1.5" both give 1.5; anything else leaves the system DPI.
                        double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out o.Scale);
                        i++;
                        break;
                    case "-ziel": o.TargetFolder = value; i++; break;
                    case "-sicherung": o.BackupPath = value; i++; break;
                    case "-ablage": o.StoreBase = value; i++; break;
                    case "-ablageonedrive":
                        // Only the two answers a restart hands on count; any other value gives "".
                        o.StoreOneDrive = OneDriveKind(value);
                        i++;
                        break;
                    case "-onedrive":
                        // The value is optional: without one of the two kinds the switch means
                        // "variable" and the next argument is read as a switch of its own.
                        o.OneDrive = OneDriveKind(value);
                        if (o.OneDrive.Length > 0) i++;
                        else o.OneDrive = "variable";
                        break;
                    case "-rueckfall":
                        o.Fallback = Array.IndexOf(StoreCheck.Rules, value.ToLowerInvariant()) >= 0 ? value.ToLowerInvariant() : "";
                        i++;
                        break;
                    case "-selbsttest": o.SelfTestFolder = value; i++; break;
                }
            }
            return o;
        }

        private static string OneDriveKind(string value)
        {
            string kind = value.ToLowerInvariant();
            return kind == "variable" || kind == "synchronisiert" ? kind : "";
        }

        // A usable absolute path: "C:\…" or a share "\\server\…". "C:", "C:x" and "\x" depend on the
        // current folder and do not count. Under Mono on Linux a path from "/" is absolute as well.
        public static bool FullPath(string path)
        {
            string p = path ?? "";
            if (p.Length >= 3 && ((p[0] >= 'A' && p[0] <= 'Z') || (p[0] >= 'a' && p[0] <= 'z')) && p[1] == ':' && (p[2] == '\\' || p[2] == '/'))
                return true;
            if (p.Length >= 3 && p[0] == '\\' && p[1] == '\\' && p[2] != '\\')
                return true;
            return Path.DirectorySeparatorChar == '/' && p.StartsWith("/", StringComparison.Ordinal);
        }

        // The arguments for the restart as administrator, read back by Parse; empty values are left out.
        public static string Restart(string theme, string view, string targetFolder, string backupPath, string storeBase)
        {
            return Restart(theme, view, targetFolder, backupPath, storeBase, "");
        }

        public static string Restart(string theme, string view, string targetFolder, string backupPath, string storeBase, string oneDriveKind)
        {
            List<string> parts = new List<string>();
            Add(parts, "-Farbschema", theme);
            Add(parts, "-Ansicht", view);
            Add(parts, "-Ziel", targetFolder);
            Add(parts, "-Sicherung", backupPath);
            Add(parts, "-Ablage", storeBase);
            // The OneDrive answer belongs to the store base and is handed on only with it.
            if (!String.IsNullOrEmpty(storeBase)) Add(parts, "-AblageOneDrive", OneDriveKind(oneDriveKind));
            return string.Join(" ", parts.ToArray());
        }

        private static void Add(List<string> parts, string name, string value)
        {
            if (String.IsNullOrEmpty(value)) return;
            // A backslash before the closing quote would escape it on the Windows command line,
            // so a trailing one is doubled: "E:\\" arrives as E:\.
            parts.Add(name + " \"" + value + (value.EndsWith("\\", StringComparison.Ordinal) ? "\\" : "") + "\"");
        }
    }
}
