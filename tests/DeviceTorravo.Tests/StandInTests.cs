using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DeviceTorravo.Tests
{
    // Changes the working directory of the whole process, so it runs apart from the parallel tests.
    [CollectionDefinition("Stand-in-Windows", DisableParallelization = true)]
    public class StandInCollection { }

    [Collection("Stand-in-Windows")]
    public class StandInTests
    {
        // The stand-in Windows computer of stubs/make-windows.sh: capture its driver store, back all
        // packages up to a ZIP, then open, verify and compare that backup as the restore view does.
        [Fact]
        public void StandInPackagesBackUpToZipAndReopen()
        {
            string script = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(script, "stubs", "make-windows.sh"))) script = Path.GetDirectoryName(script);
            string win = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            string cwd = Directory.GetCurrentDirectory();
            try
            {
                using (Process sh = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(script, "stubs", "make-windows.sh") + "\" \"" + win + "\"") { UseShellExecute = false }))
                {
                    sh.WaitForExit();
                    Assert.Equal(0, sh.ExitCode);
                }
                // Mono fixes its registry folder at the first registry access of the process. When
                // another test came first, the driver database is not seen and the packages are
                // found by content; both routes must give the three packages with their folders.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(win, "registry"));
                Directory.SetCurrentDirectory(win);
                DriverInventory inv = DriverStore.Capture();
                Assert.True(string.IsNullOrEmpty(inv.Error), inv.Error);
                Assert.Equal(3, inv.Packages.Count);
                Assert.All(inv.Packages, p => Assert.True(Directory.Exists(p.FolderPath), p.Published));

                BackupRun run = Backup.Start(inv.Packages, null, new BackupOptions { TargetFolder = Path.Combine(win, "Sicherung") });
                run.Worker.Join();
                Assert.Equal("", run.Error);
                Assert.True(File.Exists(run.Result.Path));

                BackupContent content = BackupContent.Open(run.Result.Path);
                if (content.Checksums == 0) content.Verify();
                Assert.Equal(1, content.Checksums);
                content.Compare(inv, null, true);
                Assert.Equal(3, content.Items.Count);
                Assert.All(content.Items, i => Assert.Equal("same", i.State));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                try { Directory.Delete(win, true); } catch { }
            }
        }
    }
}
