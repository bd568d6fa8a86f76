/*
 * Builds real driver backups and reopens them through BackupContent to check Open, Verify, Compare
 * and Locate. Each test makes tiny package folders under a temp root and runs Backup.Start on
 * them. It joins the worker thread and then loads the resulting ZIP or unpacked folder. Replace
 * and Read edit or read single ZIP entries in place, so a test can damage a finished backup and
 * open it again. Dispose removes the whole root afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace DeviceTorravo.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each fact and calls Dispose after it, so every test gets and
    /// then loses its own root folder.
    /// </summary>
    public class BackupContentTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps parallel or repeated runs apart. Every file the tests write lies
        /// below this folder, so one recursive delete clears it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "bc-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These same facts are later passed to Compare, where the first test expects SameModel to
        /// be true and Origin to start with manufacturer and model.
        /// </summary>
        private readonly DeviceFacts facts = new DeviceFacts { Manufacturer = "ACME", Model = "X1", ModelKey = DeviceFacts.BuildModelKey("ACME", "X1") };

        public void Dispose()
        {
            // Any deletion error is swallowed, so a file still held open cannot fail a test that
            // has already passed. The folder then simply stays in the temp path.
            try { Directory.Delete(root, true); } catch { }
        }

        // A tiny package folder filled as DriverStore.Capture fills a record: inf, catalog, sys.
        private DriverPackage Package(string inf, string cls, string version, string arch, string id)
        {
            // An empty architecture becomes x, so the name never has an empty part. For example,
            // older.inf with "" gives older.inf_x_0123abcd. Distinct inf names keep the five
            // folders apart inside the shared store folder.
            string folder = Path.Combine(root, "store", inf + "_" + (arch.Length > 0 ? arch : "x") + "_0123abcd");
            Directory.CreateDirectory(folder);
            // Only the version part of DriverVer varies, so the version written into the inf
            // always equals Version on the record.
            File.WriteAllText(Path.Combine(folder, inf), "[Version]\r\nDriverVer=01/02/2025," + version + "\r\n");
            File.WriteAllText(Path.Combine(folder, Path.ChangeExtension(inf, ".cat")), "cat " + inf);
            File.WriteAllBytes(Path.Combine(folder, Path.ChangeExtension(inf, ".sys")), new byte[] { 1, 2, 3 });
            // Published is the inf name with the prefix "oem-", which is unique because every inf
            // name in the list differs.
            var p = new DriverPackage { Published = "oem-" + inf, OriginalInf = inf, ClassName = cls, ClassDisplay = cls, Provider = "Acme",
                Version = version, Architecture = arch, FolderPath = folder, DeviceName = inf, Usage = Usage.Used };
            // One hardware id per package. The first test puts the fourth one, lowercased, into
            // PresentIds.
            p.HardwareIds.Add(id);
            return p;
        }

        // Five packages in a ZIP: backed up by the program itself, waited for.
        private string ZipBackup(string target)
        {
            // The five packages line up with the first test's inventory: equal, installed older,
            // installed newer, absent but with the device present, and a firmware package whose
            // device is absent. older.inf has no architecture, which exercises the two-argument
            // VersionKey.
            var list = new List<DriverPackage>
            {
                Package("same.inf", "Net", "2.0.0.0", "amd64", "PCI\\VEN_1"),
                Package("older.inf", "Display", "3.0.0.0", "", "PCI\\VEN_2"),
                Package("newer.inf", "Media", "1.0.0.0", "amd64", "PCI\\VEN_3"),
                Package("missing.inf", "Net", "1.0.0.0", "amd64", "PCI\\VEN_4"),
                Package("firmware.inf", "Firmware", "1.0.0.0", "amd64", "UEFI\\RES_5"),
            };
            Backup.AssignFolders(list);
            BackupRun run = Backup.Start(list, facts, new BackupOptions { TargetFolder = target });
            // Start returns with a running worker. Join blocks until it ends, so Error and Result
            // are read only after the backup has finished.
            run.Worker.Join();
            // An empty Error and ChecksumsOk must hold before the path is returned, so every test
            // starts from an intact backup.
            Assert.Equal("", run.Error);
            Assert.True(run.Result.ChecksumsOk);
            return run.Result.Path;
        }

        private static void Replace(string zip, string entry, string text)
        {
            // Update mode writes the archive back when it is disposed, so the ZIP is complete
            // again before the next Open.
            using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Update))
            {
                // CreateEntry would add a second entry with the same name rather than overwrite,
                // so the old entry is deleted first. A missing entry is skipped.
                a.GetEntry(entry)?.Delete();
                // A null text only removes the entry. An empty string leaves an empty entry.
                // UTF8Encoding(false) writes no byte order mark, so the entry holds exactly the
                // text.
                if (text != null)
                    using (var w = new StreamWriter(a.CreateEntry(entry).Open(), new UTF8Encoding(false)))
                        w.Write(text);
            }
        }

        private static string Read(string zip, string entry)
        {
            // GetEntry returns null for a missing name, so reading an absent entry ends in a
            // NullReferenceException.
            using (ZipArchive a = ZipFile.OpenRead(zip))
            using (var r = new StreamReader(a.GetEntry(entry).Open()))
                return r.ReadToEnd();
        }

        [Fact]
        public void ZipBackupReopensVerifiesAndComparesWithTheInstalledDrivers()
        {
            // The ZIP is written into a target subfolder, and Open reports its path unchanged as
            // Source.
            string zip = ZipBackup(Path.Combine(root, "ziel"));
            BackupContent c = BackupContent.Open(zip);
            Assert.Equal(zip, c.Source);
            Assert.Equal(2, c.SchemaVersion);
            Assert.Equal(5, c.Items.Count);
            // Checksums is a state code that stays 0 until Verify runs. A clean check sets it to
            // 1, and the next test shows the values 2, 3 and 4.
            Assert.Equal(0, c.Checksums);
            c.Verify();
            Assert.Equal(1, c.Checksums);
            Assert.Equal(0, c.BadFiles);
            // A SHA-256 digest written as hex has 64 characters.
            Assert.Equal(64, c.Items[0].Package.InfSha256.Length);
            Assert.StartsWith("ACME X1", c.Origin);

            var inv = new DriverInventory();
            inv.LocalVersions[DriverStore.VersionKey("same.inf", "Acme", "amd64")] = "2.0.0.0";
            inv.LocalVersions[DriverStore.VersionKey("older.inf", "Acme")] = "2.5.0.0";
            inv.LocalVersions[DriverStore.VersionKey("newer.inf", "Acme", "amd64")] = "1.1.0.0";
            // Same inf and provider, but another architecture: does not count as installed.
            inv.LocalVersions[DriverStore.VersionKey("missing.inf", "Acme", "x86")] = "1.0.0.0";
            // The package lists PCI\VEN_4 while this id is lowercase. The expected state missing,
            // rather than missingAbsent, therefore depends on a match that ignores case.
            inv.PresentIds.Add("pci\\ven_4");
            // With preselection on, only the older package and the missing one whose device is
            // present get ticked.
            c.Compare(inv, facts, true);
            var states = new List<string>();
            var ticks = new List<bool>();
            foreach (BackupItem i in c.Items) { states.Add(i.State); ticks.Add(i.Selected); }
            // firmware.inf has no local version and its UEFI id is not in PresentIds, hence
            // missingAbsent. It is also the one package that FirmwareCount counts.
            Assert.Equal(new[] { "same", "older", "newer", "missing", "missingAbsent" }, states);
            Assert.Equal(new[] { false, true, false, true, false }, ticks);
            Assert.Equal("2.5.0.0", c.Items[1].LocalVersion);
            Assert.Equal(1, c.FirmwareCount);
            Assert.True(c.SameModel);

            // Without preselection the ticks stay, only the states are set anew.
            c.Items[0].Selected = true;
            c.Items[1].Selected = false;
            inv.LocalVersions[DriverStore.VersionKey("same.inf", "Acme", "amd64")] = "2.0.0.1";
            c.Compare(inv, facts, false);
            Assert.Equal("newer", c.Items[0].State);
            Assert.True(c.Items[0].Selected);
            Assert.False(c.Items[1].Selected);
        }

        [Fact]
        public void ChecksumListDeviationsAndMissingLists()
        {
            string zip = ZipBackup(Path.Combine(root, "ziel"));
            // Each manifest line holds the 64-character hash, two spaces, then the entry path,
            // ending in \n. So offset 66 is where the path of the first line starts.
            string list = Read(zip, "MANIFEST.sha256");
            string line = list.Substring(0, list.IndexOf('\n') + 1);
            string hash = line.Substring(0, 64);

            // One changed driver file and two lines pointing out of the backup.
            string first = line.Substring(66).TrimEnd('\n');
            // Overwriting the first listed file makes its stored hash stale. The next call adds
            // two lines that reuse a valid hash but point above the root and to an absolute path.
            Replace(zip, first, "; geändert\r\n");
            Replace(zip, "MANIFEST.sha256", list + hash + "  ../../x.inf\n" + hash + "  /etc/x.inf\n");
            BackupContent c = BackupContent.Open(zip);
            c.Verify();
            // State 2 means deviations were found. The three bad files are the changed entry and
            // the two lines leaving the backup.
            Assert.Equal(2, c.Checksums);
            Assert.Equal(3, c.BadFiles);

            // An empty checksum list in a schema 2 backup gives state 4, and ChecksumText names
            // MANIFEST.sha256 as missing.
            Replace(zip, "MANIFEST.sha256", "");
            c = BackupContent.Open(zip);
            c.Verify();
            Assert.Equal(4, c.Checksums);
            Assert.Contains("MANIFEST.sha256 fehlt", c.ChecksumText);

            // The old schema had no list: that is no damage of its own.
            Replace(zip, "MANIFEST.sha256", null);
            // The list is removed entirely and the schema string in manifest.json is relabelled to
            // version 1. A missing list then gives state 3 instead of 4.
            Replace(zip, "manifest.json", Read(zip, "manifest.json").Replace("device-torravo-drivers/2", "device-torravo-drivers/1"));
            c = BackupContent.Open(zip);
            c.Verify();
            Assert.Equal(1, c.SchemaVersion);
            Assert.Equal(3, c.Checksums);
        }

        [Fact]
        public void LocateFindsOneBackupAndNamesTheProblemOtherwise()
        {
            // The ZIP goes into its own folder. Extracting it into a subfolder of a second folder
            // gives an unpacked copy there.
            string zip = ZipBackup(Path.Combine(root, "nur-zip"));
            string folderOnly = Path.Combine(root, "eine");
            string dir = Path.Combine(folderOnly, "treiber-ordner");
            ZipFile.ExtractToDirectory(zip, dir);
            // A file named .zip that is none is no backup.
            File.WriteAllText(Path.Combine(root, "nur-zip", "andere.zip"), "kein ZIP");

            // Locate picks the only real backup although a fake .zip lies beside it. It also finds
            // the unpacked folder one level down. Open on a manifest.json path reports the
            // containing folder as Source.
            Assert.Equal(zip, BackupContent.Locate(Path.Combine(root, "nur-zip")));
            Assert.Equal(dir, BackupContent.Locate(folderOnly));
            Assert.Equal(dir, BackupContent.Open(Path.Combine(dir, "manifest.json")).Source);

            // Once a ZIP and an unpacked folder lie side by side, Locate refuses and names both
            // candidates in its message.
            File.Copy(zip, Path.Combine(folderOnly, "treiber-b.zip"));
            var several = Assert.Throws<IOException>(() => BackupContent.Locate(folderOnly));
            Assert.StartsWith("In diesem Ordner liegen mehrere Treibersicherungen.", several.Message);
            Assert.Contains("„treiber-b.zip“", several.Message);
            Assert.Contains("„treiber-ordner“", several.Message);
            // The store folder holds only package folders and no manifest.json, so Locate names
            // that as the reason. A path that does not exist makes Open throw.
            Assert.Equal("In diesem Ordner liegt keine Treibersicherung (manifest.json fehlt).",
                Assert.Throws<IOException>(() => BackupContent.Locate(Path.Combine(root, "store"))).Message);
            Assert.StartsWith("Die Treibersicherung gibt es nicht: ",
                Assert.Throws<IOException>(() => BackupContent.Open(Path.Combine(root, "gibt-es-nicht"))).Message);
        }
    }
}
