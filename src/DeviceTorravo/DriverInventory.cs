/*
 * Holds the driver packages found on the machine, together with the counters and notes of the scan
 * that collected them. The totals below are not stored. They are recounted on every read by
 * walking Packages with a predicate, and SelectRecommended turns each package's Recommended rule
 * into its Selected flag.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using Microsoft.Win32;

namespace DeviceTorravo
{
    // Die Treiberpakete des Rechners samt den Zählern des Suchlaufs.
    internal class DriverInventory
    {
        public List<DriverPackage> Packages = new List<DriverPackage>();
        public string Error = "";
        public bool Sample;
        public double Seconds;
        public int OemInfFiles;
        public int FromRegistry;
        public int FromInf;
        public int WithoutFolder;
        public int KnownDevices, PresentDevices;
        public int ExtensionFailures;

        public int InboxWithoutFolder;
        public int InboxFromRegistry;
        public int InboxFromFolder;
        public int InboxByContent;
        public int InboxYoungest;
        public int SignerFromRegistry;
        public int SignerFromCatalog;
        public int SignerUnknown;
        public double SignerSeconds;
        public int InboxDevices;

        public int RepositoryUnreadable;
        public int DriverKeysUnreadable;
        public int DriverKeysMissing;
        public int DriverKeysFromConfigManager;
        public int EnumKeysUnreadable;
        public int ClassNamesUnknown;

        public int PrinterKeysUnreadable;
        public int NetworkKeysUnreadable;

        public List<string> ExtensionNotes = new List<string>();
        public List<string> DriverKeyNotes = new List<string>();

        /// <summary>
        /// Counts the packages for which the predicate returns true; an empty list gives 0.
        /// </summary>
        public int Count(Predicate<DriverPackage> p)
        { int n = 0; foreach (DriverPackage d in Packages) if (p(d)) n++; return n; }
        public int ThirdParty { get { return Count(delegate (DriverPackage d) { return !d.Inbox; }); } }
        public int InboxCount { get { return Count(delegate (DriverPackage d) { return d.Inbox; }); } }
        /// <summary>
        /// Only third-party packages count here, so an inbox package marked Used is left out.
        /// </summary>
        public int UsedCount  { get { return Count(delegate (DriverPackage d) { return !d.Inbox && d.Usage == Usage.Used; }); } }

        /// <summary>
        /// Overwrites every flag, so a package selected earlier but not recommended ends up
        /// deselected.
        /// </summary>
        public void SelectRecommended() { foreach (DriverPackage d in Packages) d.Selected = d.Recommended; }

        /// <summary>
        /// Both collections compare keys ordinally without case, so two keys that differ only in
        /// case are one entry.
        /// </summary>
        public Dictionary<string, string> LocalVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> PresentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool DriversHive;
    }
}
