using System;
using System.IO;
using System.Security.Cryptography;

namespace DeviceTorravo
{
    /// <summary>
    /// Starts with zip and command file on, the profile off, and an empty target folder.
    /// </summary>
    internal class BackupOptions
    {
        public bool Profile = false;
        public string TargetFolder = "";
        public bool Zip = true;
        public bool CommandFile = true;
    }

    /// <summary>
    /// The outcome of one backup. Path, Name and LongestFile start empty, not null.
    /// </summary>
    internal class BackupResult
    {
        public int Packages;
        public int InboxPackages;
        public int Files;
        public int InfFiles;
        public long Bytes;
        public bool ChecksumsOk;
        public int BadFiles;
        public DateTime Finished;
        public int FirmwarePackages;
        public bool Zip;              // die Sicherung ist eine Zip-Datei statt eines Ordners
        public string Path = "";
        public string Name = "";
        public string LongestFile = "";  // der längste Pfad unter dem Ziel, zur Ansicht
    }

}
