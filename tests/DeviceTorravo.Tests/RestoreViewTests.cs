/*
 * Checks how RestoreView finds and opens a driver backup. Look gets a Search that names the
 * candidate folders and sets Path, Done and Session. The checks show the order of preference: a
 * zip in the Store beats newer zips elsewhere, and a Last that names an existing zip beats both.
 * Look must also leave the directory tree unchanged. OldPlaces only composes paths. The view test
 * builds a MainWindow on sample data, lets Tick run until Busy clears, and opens first a missing
 * path, then a folder that holds a manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DeviceTorravo.Tests
{
    public class RestoreViewTests : TempFolders
    {
        /// <summary>
        /// Creates the folder and its parents, writes a placeholder file and sets its write time to
        /// now plus the given minutes. The minutes alone decide which file counts as newer: +10
        /// beats +5, and -60 is older than both. Returns the full path so it can be compared with
        /// s.Path.
        /// </summary>
        static string Zip(string folder, string name, int minutes)
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, "zip");
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(minutes));
            return file;
        }

        /// <summary>
        /// Lists every subdirectory under root, sorted ordinally so two snapshots compare equal
        /// whatever the enumeration order. Files are not included, so the check only proves that no
        /// folder was created.
        /// </summary>
        static string Tree(string root)
        {
            List<string> all = new List<string>(Directory.GetDirectories(root, "*", SearchOption.AllDirectories));
            all.Sort(StringComparer.Ordinal);
            return string.Join("|", all.ToArray());
        }

        [Fact]
        public void LookTakesTheStoreFirstThenTheNewestElsewhereAndCreatesNoFolder()
        {
            string root = NewFolder();
            RestoreView.Search s = new RestoreView.Search();
            s.Key = "lenovo-21ml";
            s.Exe = Path.Combine(root, "exe");
            s.Root = Path.Combine(root, "laufwerk");
            s.Profile = Path.Combine(root, "profil");
            s.Documents = Path.Combine(root, "dokumente");
            // The Store is derived from Profile, so it lies inside the profile folder and does not
            // exist yet at this point.
            s.Store = MainWindow.DriversIn(s.Profile);
            // This zip under the drive root is 5 minutes ahead, and the one under Documents is 10,
            // so the Documents zip is the newest outside the Store.
            Zip(Path.Combine(s.Root, "Treiber", s.Key), "treiber-2026-01-01.zip", 5);
            string newest = Zip(Path.Combine(MainWindow.DriversIn(s.Documents), s.Key), "treiber-2026-02-01.zip", 10);
            // A folder without manifest.json is no backup, however new.
            Directory.CreateDirectory(Path.Combine(s.Exe, "Treiber", s.Key, "treiber-2026-03-01"));
            // The snapshot is taken after every fixture is in place. Any directory that Look
            // creates, such as the still missing Store folder, makes the assertion two lines below
            // fail.
            string before = Tree(root);
            RestoreView.Look(s);
            Assert.True(s.Done);
            Assert.False(s.Session);
            Assert.Equal(newest, s.Path);
            Assert.Equal(before, Tree(root));

            // The Store zip is an hour older than the others yet is chosen, so the Store takes
            // precedence over age. Zip creates the Store folder only here, after the no-creation
            // check.
            string stored = Zip(Path.Combine(s.Store, s.Key), "treiber-2025-12-01.zip", -60);
            RestoreView.Look(s);
            Assert.Equal(stored, s.Path);

            // With Last pointing at the Documents zip, Look returns it over the Store zip and
            // flags the result as coming from the session.
            s.Last = newest;
            RestoreView.Look(s);
            Assert.True(s.Session);
            Assert.Equal(newest, s.Path);
        }

        [Fact]
        public void OldPlacesNamesEachFolderOnceAndNeverTheStore()
        {
            // A fixed temp path that is never created, because OldPlaces only builds path strings.
            // Root equals Exe and Documents equals Profile, so the duplicates must collapse.
            string root = Path.Combine(Path.GetTempPath(), "rv-orte");
            RestoreView.Search s = new RestoreView.Search();
            s.Exe = Path.Combine(root, "exe");
            s.Root = s.Exe;
            s.Profile = Path.Combine(root, "profil");
            s.Documents = s.Profile;
            s.Store = MainWindow.DriversIn(s.Profile);
            // The expected order is the Exe Treiber folder, then the Profile Treiber folder, then
            // DriversIn(Exe). DriversIn(Profile) is the Store and must be missing from the list.
            Assert.Equal(new List<string> { Path.Combine(s.Exe, "Treiber"), Path.Combine(s.Profile, "Treiber"), MainWindow.DriversIn(s.Exe) },
                RestoreView.OldPlaces(s));
        }

        /// <summary>
        /// Calls Tick at least once, then keeps calling it every 10 ms while Busy, for at most 1000
        /// rounds (about 10 s). A stuck step then shows up as failed assertions rather than a hung
        /// run.
        /// </summary>
        static void Settle(RestoreView view)
        {
            int n = 0;
            do { Thread.Sleep(10); view.Tick(); } while (view.Busy && ++n < 1000);
        }

        /// <summary>
        /// Collects the Text of a control and all its descendants, depth first and one per line, so
        /// Contains can find a text anywhere in the view.
        /// </summary>
        static string Texts(Control c)
        {
            StringBuilder sb = new StringBuilder(c.Text).Append('\n');
            foreach (Control child in c.Controls) sb.Append(Texts(child));
            return sb.ToString();
        }

        /// <summary>
        /// A manifest in the current Backup.ManifestSchema that lists two drivers: one of class Net
        /// with a hardware id, and one of class Firmware without hardware ids.
        /// </summary>
        const string Manifest = "{\"schema\": \"" + Backup.ManifestSchema + "\", \"manufacturer\": \"LENOVO\", \"model\": \"21ML0031GE\","
            + " \"harvestedAtLocal\": \"2026-01-01T10:00:00+01:00\", \"drivers\": ["
            + "{\"deviceName\": \"Realtek USB GbE Family Controller\", \"originalInf\": \"rtu53cx22x64.inf\", \"class\": \"Net\", \"provider\": \"Realtek\", \"version\": \"10.63.20.1105\", \"architecture\": \"amd64\", \"hardwareIds\": [\"USB\\\\VID_17EF&PID_A387\"]},"
            + "{\"deviceName\": \"Lenovo System Firmware 1.16\", \"originalInf\": \"N47ET27W.inf\", \"class\": \"Firmware\", \"provider\": \"LENOVO\", \"version\": \"1.0.0.16\", \"architecture\": \"amd64\"}]}";

        [Fact]
        public void OpeningShowsWhyNotOrTicksTheMissingForTheConfirmation()
        {
            string root = NewFolder();
            using (MainWindow win = new MainWindow(Options.Parse(new string[] { "-Beispiel" })))
            {
                win.Facts = DeviceFacts.CreateSample(false);
                win.Inventory = DriverStore.CreateSample();
                RestoreView view = new RestoreView(win);
                view.SetBounds(0, 0, 1100, 700);
                Settle(view);
                // A path that does not exist: the view shows the German error text and leaves
                // OpenedPath empty.
                view.Open(Path.Combine(root, "gibt-es-nicht"));
                Settle(view);
                Assert.Contains("Die Treibersicherung gibt es nicht", Texts(view));
                Assert.Equal("", view.OpenedPath);

                string backup = Path.Combine(root, "treiber-2026-01-01");
                Directory.CreateDirectory(backup);
                File.WriteAllText(Path.Combine(backup, "manifest.json"), Manifest);
                // The parent folder is opened, not the backup itself. The view must find the
                // subfolder that holds manifest.json and report that subfolder as OpenedPath.
                view.Open(root);
                Settle(view);
                Assert.Equal(backup, view.OpenedPath);
                // The missing driver is ticked, the firmware never.
                using (DialogWindow d = view.CreateConfirmation())
                {
                    string text = Texts(d);
                    // The count is 1 because only the missing network driver is ticked. The dialog
                    // is disposed by the using block.
                    Assert.Contains("1 Treiberpaket auf diesem Rechner einspielen?", text);
                    Assert.Contains("Realtek USB GbE Family Controller", text);
                    Assert.DoesNotContain("Lenovo System Firmware", text);
                }
            }
        }
    }
}
