using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace DeviceTorravo
{
    // Ein Gerät unter Windows: was es ist, von welchem Treiber es bedient wird.
    internal class LocalDevice
    {
        public string Id = "";
        public string Name = "";
        public string Model = "";
        public string ClassName = "";    // PnP-Klasse des Geräts
        public bool Present;
        public int Problem;
        public string Inf = "";
        /// <summary>
        /// Both id arrays start empty, so a device without ids needs no null check.
        /// </summary>
        public string[] HardwareIds = new string[0];
        public string[] CompatibleIds = new string[0];

        public List<string> ExtensionInfs = new List<string>();
    }
}
