/*
 * Tests the command-line side of the program. Options.Parse reads every switch, and
 * Options.Restart builds a line that Parse reads back after a local splitter applies Windows
 * quoting. FullPath decides which paths count as absolute. OneDriveCheck.Decide gets environment
 * values and a probe delegate that record calls, which shows the order of its checks and how it
 * handles failures. ListExport runs on the sample packages to check the CSV bytes and the JSON
 * head.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace DeviceTorravo.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void ParseReadsTheSwitchesOfTheProgramAndTheCheckImage()
        {
            // Every switch at once. -Skalierung takes a decimal comma, and -Farbschema comes last
            // with no value.
            Options o = Options.Parse(new[] { "-BeispielAdmin", "-Bild", "x.png", "-OneDrive", "-Ansicht", "treiber", "-Zustand", "liste",
                "-Dialog", "rueckfrage", "-Auswahl", "alle+umkehren", "-WindowsTreiber", "-Schmal", "-Niedrig", "-Leer", "-Skalierung", "1,5",
                "-Ziel", @"D:\Ziel", "-Sicherung", @"D:\treiber-1.zip", "-Ablage", @"C:\Users\m", "-AblageOneDrive", "Synchronisiert",
                "-Rueckfall", "Rechte", "-Selbsttest", @"D:\st", "-Farbschema" });
            Assert.True(o.Sample && o.SampleAdmin && o.CheckMode && o.WindowsDrivers && o.Narrow && o.Low && o.Empty);
            // -OneDrive followed by another switch reads as variable. The OneDrive-store and
            // fallback values come back lowercased, and the valueless final -Farbschema gives an
            // empty Theme.
            Assert.Equal(new[] { "x.png", "variable", "treiber", "liste", "rueckfrage", "alle+umkehren", @"D:\Ziel", @"D:\treiber-1.zip", @"C:\Users\m", "synchronisiert", "rechte", @"D:\st", "" },
                new[] { o.Image, o.OneDrive, o.View, o.State, o.Dialog, o.Selection, o.TargetFolder, o.BackupPath, o.StoreBase, o.StoreOneDrive, o.Fallback, o.SelfTestFolder, o.Theme });
            Assert.Equal(1.5, o.Scale);

            // Unknown values for -AblageOneDrive and -Rueckfall become empty, while -OneDrive
            // keeps its value. Without -Bild or a sample switch, both modes stay off.
            Options bad = Options.Parse(new[] { "-OneDrive", "synchronisiert", "-AblageOneDrive", "quatsch", "-Rueckfall", "quatsch" });
            Assert.Equal(new[] { "synchronisiert", "", "" }, new[] { bad.OneDrive, bad.StoreOneDrive, bad.Fallback });
            Assert.False(bad.CheckMode || bad.Sample);
            // Without its switch, SelfTestFolder is empty rather than null.
            Assert.Equal("", Options.Parse(new string[0]).SelfTestFolder);
        }

        [Fact]
        public void RestartHandsOnWhatParseReadsBack()
        {
            // E:\ ends in a backslash right before its closing quote. Restart must write it
            // doubled for the splitter to return E:\ and not an escaped quote.
            string line = Options.Restart("dunkel", "wieder", @"D:\Ziel", @"D:\Sicherung\treiber-1.zip", @"E:\", "Synchronisiert");
            Options o = Options.Parse(Split(line));
            Assert.Equal(new[] { "dunkel", "wieder", @"D:\Ziel", @"D:\Sicherung\treiber-1.zip", @"E:\", "synchronisiert" },
                new[] { o.Theme, o.View, o.TargetFolder, o.BackupPath, o.StoreBase, o.StoreOneDrive });

            // Empty target and backup paths are left out entirely. The order is theme, view, store
            // base, then the OneDrive answer.
            Assert.Equal("-Farbschema \"hell\" -Ansicht \"geraet\" -Ablage \"C:\\Users\\m\" -AblageOneDrive \"variable\"",
                Options.Restart("hell", "geraet", "", "", @"C:\Users\m", "variable"));
            // Without a store base no OneDrive answer, and the short form hands on none.
            Assert.Equal("-Farbschema \"hell\" -Ansicht \"geraet\"", Options.Restart("hell", "geraet", "", "", "", "variable"));
            // The five-argument overload gives no OneDrive answer, so StoreOneDrive and BackupPath
            // come back empty.
            Options five = Options.Parse(Split(Options.Restart("hell", "treiber", "", "", @"C:\Users\m")));
            Assert.Equal(new[] { "treiber", @"C:\Users\m", "", "" }, new[] { five.View, five.StoreBase, five.StoreOneDrive, five.BackupPath });
        }

        // Splits like the Windows command line: 2n backslashes before a quote give n, 2n+1 give n and a quote.
        private static string[] Split(string line)
        {
            // args collects finished arguments, cur builds the current one, and slashes counts
            // backslashes not yet resolved.
            List<string> args = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool quoted = false, any = false;
            int slashes = 0;
            // The appended space lets the last argument end through the same branch as all the
            // others.
            foreach (char c in line + " ")
            {
                // Backslashes are only counted here, because their meaning depends on whether a
                // quote follows.
                if (c == '\\') { slashes++; continue; }
                if (c == '"')
                {
                    cur.Append('\\', slashes / 2);
                    // Three backslashes and a quote give one backslash and a literal quote. Four
                    // and a quote give two backslashes and toggle quoting.
                    if (slashes % 2 == 1) cur.Append('"'); else quoted = !quoted;
                    // any records that a quote was seen, so a bare "" still yields an empty
                    // argument.
                    slashes = 0; any = true; continue;
                }
                // Backslashes not followed by a quote are copied as they are.
                cur.Append('\\', slashes); slashes = 0;
                // An unquoted space ends the argument. Runs of spaces add nothing because cur is
                // then empty and any is false.
                if (c == ' ' && !quoted) { if (any || cur.Length > 0) args.Add(cur.ToString()); cur.Length = 0; any = false; }
                else cur.Append(c);
            }
            return args.ToArray();
        }

        [Fact]
        public void FullPathTakesDriveAndSharePathsButNoneThatDependOnTheCurrentFolder()
        {
            // Drive-rooted paths in either letter case and UNC paths with server and share count
            // as full.
            foreach (string p in new[] { @"C:\", @"c:\Users\m", @"\\server\freigabe\x" }) Assert.True(Options.FullPath(p), p);
            // Rejected: a bare drive, a drive-relative path, a root-relative path, a lone double
            // backslash, a relative name, empty, null and a quoted path.
            foreach (string p in new[] { "C:", @"C:x", @"\x", @"\\", "x", "", null, "\"C:\\x\"" }) Assert.False(Options.FullPath(p), p);
            // Under Mono on Linux a path from the root is the real absolute path.
            Assert.Equal(Path.DirectorySeparatorChar == '/', Options.FullPath("/tmp/x"));
        }

        [Fact]
        public void OneDriveDecidesByVariableFirstThenAsksCloudFilesAboutTheNearestFolder()
        {
            string[] names = OneDriveCheck.VariableNames;
            // Values by position, matching VariableNames. Only the first is set, and the match
            // below reports its name as OneDriveCommercial.
            string[] commercial = { @"C:\Users\m\OneDrive - Muster GmbH\", null, null };
            List<string> asked = new List<string>();
            // This probe records each path it is asked about and then throws, so any call shows up
            // in asked.
            Native.SyncRootProbe throwing = delegate (string p, out string provider, out string why) { asked.Add(p); throw new InvalidOperationException(); };

            // Upper-case USERS still matches, so the comparison ignores case. The variable decides
            // on its own and the probe is never called.
            OneDriveCheck under = OneDriveCheck.Decide(@"C:\USERS\m\OneDrive - Muster GmbH\Desktop\Device-TorraVo", names, commercial, throwing);
            Assert.True(under.Kind == "variable" && under.Variable == "OneDriveCommercial" && !under.Failed);
            Assert.Equal("Ablage liegt in OneDrive und wird hochgeladen", under.Note);
            Assert.Empty(asked);
            // A sibling folder whose name only extends the variable's folder name does not count
            // as inside it.
            Assert.False(OneDriveCheck.Decide(@"C:\Users\m\OneDrive - Muster GmbH2\Device-TorraVo", names, commercial, null).Synced);
            // A variable holding a drive root or a relative value does not mark the store as
            // synced.
            Assert.False(OneDriveCheck.Decide(@"C:\Users\m\Device-TorraVo", names, new[] { @"C:\", "OneDrive", null }, null).Synced);

            // A share is not asked.
            OneDriveCheck share = OneDriveCheck.Decide(@"\\server\freigabe\Device-TorraVo", names, commercial, throwing);
            // For a share, neither the probe nor failure handling comes into play.
            Assert.True(!share.Synced && !share.Failed && asked.Count == 0);

            string folder = Path.Combine(Path.GetTempPath(), "opt-od-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string store = Path.Combine(folder, "Device-TorraVo");
                // Each row holds the probe result, the provider, the expected Kind and Failed. 1
                // with a OneDrive provider gives synchronisiert, 1 with another provider or 0
                // gives no kind, and -1 sets Failed.
                foreach (object[] row in new[] {
                    new object[] { 1, "OneDrive - Business", "synchronisiert", false },
                    new object[] { 1, "Dropbox", "", false },
                    new object[] { 0, "", "", false },
                    new object[] { -1, "", "", true } })
                {
                    Native.SyncRootProbe posed = delegate (string p, out string provider, out string why)
                    {
                        asked.Add(p); provider = (string)row[1]; why = "gestellt"; return (int)row[0];
                    };
                    asked.Clear();
                    OneDriveCheck d = OneDriveCheck.Decide(store, names, commercial, posed);
                    // The store does not exist yet, so the probe is asked about its nearest
                    // existing parent. Decide never creates the store folder.
                    Assert.Equal(new object[] { row[2], row[3], folder }, new object[] { d.Kind, d.Failed, asked[0].TrimEnd('\\') });
                    Assert.False(Directory.Exists(store));
                }
                // An exception from the probe comes back as Failed and not synced, instead of
                // propagating.
                OneDriveCheck broke = OneDriveCheck.Decide(store, names, commercial, throwing);
                Assert.True(broke.Failed && !broke.Synced);
            }
            finally { Directory.Delete(folder, true); }

            // Case and leading spaces are ignored, but a name that merely continues the word, or
            // another provider, is not taken.
            Assert.True(OneDriveCheck.IsOneDrive("OneDrive - Personal") && OneDriveCheck.IsOneDrive(" onedrive"));
            foreach (string p in new[] { "OneDriveSync", "OneDrive2Go", "Dropbox", "", null }) Assert.False(OneDriveCheck.IsOneDrive(p), p);
        }

        [Fact]
        public void OneDriveTipNamesTheStoreAndTheWayOutInShortLines()
        {
            // With no variable set and no probe, this check found nothing. It serves as the base
            // for HandedOn.
            OneDriveCheck none = OneDriveCheck.Decide(@"C:\Users\m\Device-TorraVo", OneDriveCheck.VariableNames, new string[3], null);
            // Both kinds are built twice: once set directly with Posed, once by HandedOn around
            // the empty check.
            OneDriveCheck[] checks = { OneDriveCheck.Posed("variable"), OneDriveCheck.Posed("synchronisiert"),
                OneDriveCheck.HandedOn("variable", none), OneDriveCheck.HandedOn("synchronisiert", none) };
            foreach (OneDriveCheck c in checks)
                foreach (string place in new[] { "ziel", "sammeldatei" })
                {
                    string store = @"C:\Users\m\OneDrive - Muster GmbH\Desktop\Device-TorraVo";
                    string tip = c.TipFor(store, place);
                    Assert.Contains(store, tip);
                    Assert.Contains(place == "ziel" ? "neben „Ordner“ über „Durchsuchen…“" : "„Für Intune speichern…“ über „Durchsuchen…“", tip);
                    // With the store path replaced by a short marker, every tip line stays within
                    // 110 characters.
                    foreach (string line in tip.Replace(store, "<Ablage>").Split('\n')) Assert.True(line.Length <= 110, line);
                }
            // A check that found nothing gives neither a tip nor a note.
            Assert.Equal("", none.TipFor(@"C:\x", "ziel") + none.Note);
        }

        [Fact]
        public void ListExportWritesTheCsvForExcelAndTheJsonWithOnlyTheModelInItsHead()
        {
            string folder = Path.Combine(Path.GetTempPath(), "opt-liste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                List<DriverPackage> packages = DriverStore.CreateSample().Packages;
                string csv = Path.Combine(folder, "treiberliste.csv");
                bool csvWritten;
                // csvWritten is an out flag, set apart from any exception, telling whether the CSV
                // reached disk.
                ListExport.Save(csv, packages, DeviceFacts.CreateSample(false), out csvWritten);
                Assert.True(csvWritten);
                byte[] bytes = File.ReadAllBytes(csv);
                // EF BB BF is the UTF-8 byte order mark, which lets Excel detect the encoding.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
                // One header line plus one line per package, split on CR LF.
                Assert.Equal(packages.Count + 1, File.ReadAllText(csv, Encoding.UTF8).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);

                // The JSON path is the CSV path with a .json extension.
                Assert.Equal(Path.Combine(folder, "treiberliste.json"), ListExport.JsonPath(csv));
                Dictionary<string, object> doc = Json.Parse(File.ReadAllText(ListExport.JsonPath(csv), Encoding.UTF8));
                Assert.Equal(new[] { "schema", "tool", "createdAtLocal", "manufacturer", "model", "modelKey", "drivers" }, doc.Keys);
                Assert.Equal("device-torravo-treiberliste/2", Json.Str(doc, "schema"));
                // Local time with its UTC offset and whole seconds, without a fraction.
                Assert.Matches("^\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d[+-]\\d\\d:\\d\\d$", Json.Str(doc, "createdAtLocal"));
                object[] drivers = Json.Array(doc, "drivers");
                Assert.Equal(packages.Count, drivers.Length);
                var first = (Dictionary<string, object>)drivers[0];
                // Hardware ids are written in upper case.
                Assert.Equal(packages[0].HardwareIds[0].ToUpperInvariant(), (string)Json.Array(first, "hardwareIds")[0]);
                Assert.True(first.ContainsKey("architecture") && first.ContainsKey("infSha256"));
                Assert.NotEqual("", packages[0].DeviceName);
                // Device name and version are written unchanged from the package.
                Assert.Equal(packages[0].DeviceName + " " + packages[0].Version, Json.Str(first, "deviceName") + " " + Json.Str(first, "version"));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
