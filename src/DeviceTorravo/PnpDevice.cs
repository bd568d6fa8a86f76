/*
 * Holds plain data for Plug and Play devices, their installed drivers and what was read from a
 * driver's registry key, plus helpers that bring device ids into one comparable form. Normalize
 * trims and upper-cases a single id, and NormalizeAll applies it to a sequence.
 */
using System;
using System.Collections.Generic;

namespace DeviceTorravo
{
    internal static class PnpIds
    {
        /// <summary>
        /// Null becomes an empty string, so callers can compare results without null checks.
        /// </summary>
        public static string Normalize(string id)
        {
            return (id ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Keeps first-seen order and drops empty ids and ids that repeat after normalization, e.g.
        /// " pci\ven_1 " and "PCI\VEN_1" give one entry "PCI\VEN_1". A null sequence gives an empty
        /// list.
        /// </summary>
        public static List<string> NormalizeAll(IEnumerable<string> ids)
        {
            List<string> result = new List<string>();
            if (ids == null) return result;
            foreach (string id in ids)
            {
                string n = Normalize(id);
                if (n.Length > 0 && !result.Contains(n)) result.Add(n);
            }
            return result;
        }
    }

    internal class PnpDevice
    {
        public string InstanceId = "";
        public string Name = "";
        public string ClassName = "";
        public string ClassGuid = "";
        public string Manufacturer = "";
        public bool Present;
        public bool Software;
        public int Problem;
        public List<string> HardwareIds = new List<string>();
        public List<string> CompatibleIds = new List<string>();
        public string Service = "";
        public string ContainerId = "";
        public string ParentIdPrefix = "";
        public PnpDriver Driver;
        public bool DriverKeyUnreadable;
        public bool DriverKeyMissing;
        public bool DriverFromConfigManager;
    }

    internal class PnpDriver
    {
        public string Inf = "";
        public string Provider = "";
        public string Version = "";
        public string Date = "";
        public bool Inbox;
        public string OriginalInf = "";
    }

    internal class DriverKey
    {
        public string Inf = "";
        public string Provider = "";
        public string Version = "";
        public string Date = "";
        public string Description = "";
        public bool Unreadable;
        public bool Missing;
        public bool FromConfigManager;
    }
}
