/*
 * Copies a selection of driver-store packages into a dated folder or ZIP file on a background
 * thread. The output includes per-package folders, a JSON manifest, an optional device profile and
 * install script, and a SHA-256 list of every file. Start runs Write on a worker thread and shares
 * progress, cancellation and the outcome through a BackupRun. Write gathers everything under a
 * working name beside the target, checks every file against the hashes taken while copying, and
 * only then moves it to its final name; on any failure it deletes the working copy. Paths come
 * from BackupFolder, which AssignFolders sets. BackupItem turns a package's comparison state into
 * display text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DeviceTorravo
{
    internal static class Backup
    {
        /// <summary>
        /// The top-level folder for third-party drivers. The generated script installs only from
        /// this folder, and verification requires every file under it to be listed.
        /// </summary>
        public const string ThirdPartyRoot = "Treiber";

        /// <summary>
        /// Inbox packages go here. The script does not install them, but they are verified like
        /// third-party drivers.
        /// </summary>
        public const string InboxRoot = "In Windows enthalten";
        /// <summary>
        /// Written as "schema" in manifest.json.
        /// </summary>
        public const string ManifestSchema = "device-torravo-drivers/2";

        public const string ManifestSchemaV1 = "device-torravo-drivers/1";
        /// <summary>
        /// Written as "basedOn" in manifest.json.
        /// </summary>
        public const string BasedOn = "p18-drivers/2";

        /// <summary>
        /// A word-boundary cut shorter than this is discarded in favour of a hard cut. PathCost
        /// also assumes file names are at least this long.
        /// </summary>
        private const int WordCutMinimum = 12;
        private const int ClassLength = 24;
        private const int DeviceLength = 32;
        private const int LeafLength = 64;
        private const int MarkLength = 24;

        /// <summary>
        /// The longest full file path allowed for folder output, as used by CheckPathLength.
        /// </summary>
        public const int MaxFilePath = 259;

        /// <summary>
        /// The same text as the firmware prompt in the script that CommandFile produces.
        /// </summary>
        internal const string FirmwareQuestion = "Alle Treiber MIT Firmware jetzt einspielen? [J/N] ";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The top-level files a backup can contain besides the drivers. Verification treats any of
        /// them that is present but not listed as an error.
        /// </summary>
        private static readonly string[] OwnFiles = { "steckbrief.json", "steckbrief.txt", "manifest.json", "Treiber-einspielen.cmd" };

        public static string CleanName(string? s, int max)
        {
            return CleanName(s, max, false);
        }

        /// <summary>
        /// Removes (R), (TM) and (C) markers and their symbols, then characters not allowed in
        /// Windows file names along with '#' and control characters, then collapses white space.
        /// </summary>
        public static string CleanName(string? s, int max, bool wholeWords)
        {
            s = Regex.Replace(s ?? "", @"\((R|TM|C)\)", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"[®™©]", "");
            s = Regex.Replace(s, @"[\\/:*?""<>|#\x00-\x1F]", "");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            // With max 20 and wholeWords, "Intel Wireless Bluetooth Adapter" has 'o' at index 20,
            // so it is cut at the space at 14, giving "Intel Wireless". At 14 characters that is
            // at least 12, so the cut is kept; a shorter cut would fall back to the first 20
            // characters.
            if (s.Length > max)
            {
                int p = wholeWords && s[max] != ' ' ? s.LastIndexOf(' ', max - 1) : -1;
                string cut = p > 0 ? s.Substring(0, p).TrimEnd(' ', '-', '–', '(', '[', ',', '&', '+') : "";
                s = cut.Length >= WordCutMinimum ? cut : s.Substring(0, max).Trim();
            }
            // Trailing dots and spaces are removed because Windows drops them from file and folder
            // names.
            s = s.TrimEnd('.', ' ');
            // Reserved device names such as CON or COM1 get an underscore prefix. This is the only
            // case in which the result can exceed max, by one character.
            if (Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|COM\d|LPT\d)$", RegexOptions.IgnoreCase))
            {
                s = "_" + s;
            }
            return s.Length > 0 ? s : "_";
        }

        public static void AssignFolders(List<DriverPackage> packages)
        {
            // Names are compared ignoring case, as Windows does, so two packages never share a
            // folder that differs only in case.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DriverPackage p in packages)
            {
                string root = p.Inbox ? InboxRoot : ThirdPartyRoot;
                string cls = CleanName(p.ClassDisplay, ClassLength);
                string version = CleanName(p.Version + " (" + p.InfBase + ")", 55);
                string dev = CleanName(ModelOf(p), Math.Max(8, Math.Min(DeviceLength, LeafLength - 1 - version.Length)), true) + " " + version;
                string leaf = root + "\\" + cls + "\\" + dev;
                // On a collision the published INF name without ".inf" is added in brackets, for
                // example " [oem12]". If that is also taken, " 2", " 3" and so on follow.
                if (taken.Contains(leaf))
                {
                    string mark = " [" + CleanName(Regex.Replace(p.Published, @"\.inf$", "", RegexOptions.IgnoreCase), MarkLength) + "]";
                    leaf = root + "\\" + cls + "\\" + dev + mark;
                    for (int i = 2; taken.Contains(leaf); i++)
                    {
                        leaf = root + "\\" + cls + "\\" + dev + mark + " " + i.ToString(Inv);
                    }
                }
                taken.Add(leaf);
                p.BackupFolder = leaf;
            }
        }

        public static string ModelOf(DriverPackage p)
        {
            // Falls back to the provider plus the INF base name, and to the INF base name alone
            // when there is no provider.
            if (p.ModelName.Trim().Length > 0)
            {
                return p.ModelName.Trim();
            }
            return p.Provider.Length > 0 ? p.Provider + " (" + p.InfBase + ")" : p.InfBase;
        }

        public static string FreeName(string folder, bool zip, DateTime now)
        {
            // Tries the date alone, then the date with hours and minutes, then with seconds plus a
            // counter -2, -3 and so on. Each name is checked against both files and folders.
            string ext = zip ? ".zip" : "";
            string stem = "treiber-" + now.ToString("yyyy-MM-dd", Inv);
            if (!Exists(Path.Combine(folder, stem + ext)))
            {
                return stem + ext;
            }
            stem = "treiber-" + now.ToString("yyyy-MM-dd-HHmm", Inv);
            if (!Exists(Path.Combine(folder, stem + ext)))
            {
                return stem + ext;
            }
            stem = "treiber-" + now.ToString("yyyy-MM-dd-HHmmss", Inv);
            int n = 2;
            string s = stem;
            while (Exists(Path.Combine(folder, s + ext)))
            {
                s = stem + "-" + n.ToString(Inv);
                n++;
            }
            return s + ext;
        }

        private static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>Läuft im Hintergrund. Am Ende liegt der fertige Ordner oder die fertige ZIP-Datei am vorgeschriebenen Stell.</summary>
        public static BackupRun Start(List<DriverPackage> selection, DeviceFacts? facts, BackupOptions options)
        {
            // Count is set before the thread starts, so a progress display can read it
            // immediately.
            var run = new BackupRun { Count = selection.Count };
            run.Worker = new Thread(delegate ()
            {
                try
                {
                    // Result is filled only on success. Each failure path records either Cancelled
                    // or Error instead.
                    run.Result = Write(selection, facts, options, run);
                }
                catch (OperationCanceledException)
                {
                    run.Cancelled = true;
                }
                catch (IOException e)
                {
                    run.Error = e.Message;
                }
                catch (UnauthorizedAccessException e)
                {
                    run.Error = e.Message;
                }
                catch (Exception e)
                {
                    // Unexpected exceptions keep their type name in the message. IO and access
                    // errors report the message alone.
                    run.Error = e.GetType().Name + ": " + e.Message;
                }
                // Done is set last, after the outcome fields, so a caller polling the volatile
                // flag finds them already filled in.
                run.Done = true;
            });
            // As a background thread, the worker does not keep the process alive when the
            // application exits.
            run.Worker.IsBackground = true;
            run.Worker.Name = "Backup";
            run.Worker.Start();
            return run;
        }

        private static int PathCost(string relative)
        {
            // Estimates a path as at least its real length and at least its folder part plus 12.
            // For example "A\B\x.sys" has length 9 and its last backslash at 3, so its cost is 15.
            return Math.Max(relative.Length, relative.LastIndexOf('\\') + WordCutMinimum);
        }

        /// <summary>
        /// Skips packages whose folder is missing. With no files at all it returns "" and leaves
        /// package null. The first file is always taken, and on a tie the earlier file wins.
        /// </summary>
        public static string LongestFile(List<DriverPackage> selection, out DriverPackage package)
        {
            string best = "";
            package = null!;
            foreach (DriverPackage p in selection)
            {
                if (p.FolderPath.Length == 0 || !Directory.Exists(p.FolderPath))
                {
                    continue;
                }
                string folder = p.FolderPath.TrimEnd('\\') + "\\";
                foreach (string path in DriverStore.PackageFiles(p.FolderPath))
                {
                    string relative = p.BackupFolder + "\\" + path.Substring(folder.Length);
                    if (best.Length <= 0 || PathCost(relative) > PathCost(best))
                    {
                        best = relative;
                        package = p;
                    }
                }
            }
            return best;
        }

        private static void CheckPathLength(string baseFolder, string longest, DriverPackage package)
        {
            if (longest.Length == 0)
            {
                return;
            }
            // For example, a 200-character base folder plus one separator plus a cost of 70 gives
            // 271, which is 12 over 259, so the backup stops before copying anything.
            int overflow = baseFolder.Length + 1 + PathCost(longest) - MaxFilePath;
            if (overflow <= 0)
            {
                return;
            }
            throw new IOException(Lang.T("Zielordner zu tief: Für {0} wäre der Pfad um {1} Zeichen zu lang. Bitte einen kürzeren Zielordner wählen oder als ZIP-Datei speichern.", package.DeviceName + " (" + package.Published + ")", overflow));
        }

        private static BackupResult Write(List<DriverPackage> selection, DeviceFacts? facts, BackupOptions options, BackupRun run)
        {
            // The same local time names the output and is recorded in the manifest.
            DateTime now = DateTime.Now;
            string folder = Path.GetFullPath(options.TargetFolder);
            // The final name is chosen first, but content is written under "~teil-" plus the
            // process ID, with a counter if that name exists. This keeps an incomplete backup from
            // ever carrying the final name.
            string name = FreeName(folder, options.Zip, now);
            string final = Path.Combine(folder, name);
            string stem;
            using (Process self = Process.GetCurrentProcess())
            {
                stem = "~teil-" + self.Id.ToString(Inv);
            }
            string work = Path.Combine(folder, stem);
            for (int i = 2; Exists(work); i++)
            {
                work = Path.Combine(folder, stem + "-" + i.ToString(Inv));
            }

            var sums = new List<KeyValuePair<string, string>>();
            var infSums = new Dictionary<DriverPackage, string>();
            var result = new BackupResult
            {
                Path = final,
                Name = name,
                Zip = options.Zip
            };
            result.LongestFile = LongestFile(selection, out DriverPackage longestPackage);
            if (!options.Zip)
            {
                // Files exist under both the working and the final name, so the longer of the two
                // base paths is checked. ZIP output stores paths inside the archive and skips this
                // check.
                CheckPathLength(work.Length > final.Length ? work : final, result.LongestFile, longestPackage);
            }
            Directory.CreateDirectory(folder);
            Target? target = null;
            bool done = false;
            try
            {
                if (options.Zip)
                {
                    target = new ZipTarget(work);
                }
                else
                {
                    target = new FolderTarget(work);
                }

                // One 64 KB buffer is reused for every file copy.
                var buffer = new byte[65536];
                for (int i = 0; i < selection.Count; i++)
                {
                    DriverPackage p = selection[i];
                    run.Index = i;
                    run.Current = p.DeviceName;
                    // Cancellation is checked once per package here and once per block inside
                    // Copy.
                    if (run.Cancel)
                    {
                        throw new OperationCanceledException();
                    }
                    // A missing package folder aborts the whole backup rather than producing an
                    // incomplete one.
                    if (p.FolderPath.Length == 0 || !Directory.Exists(p.FolderPath))
                    {
                        throw new IOException("Paketordner fehlt: " + p.Published);
                    }
                    string folderSource = p.FolderPath.TrimEnd('\\') + "\\";
                    string infPath = DriverStore.InfPath(p);
                    bool hasInf = false;
                    foreach (string path in DriverStore.PackageFiles(p.FolderPath))
                    {
                        string relative = p.BackupFolder + "\\" + path.Substring(folderSource.Length);
                        if (path.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                        {
                            hasInf = true;
                            result.InfFiles++;
                        }
                        // The share flags still allow the source to be read while other processes
                        // hold it open for writing or deletion.
                        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536))
                        using (Stream dest = target.Create(relative, File.GetLastWriteTimeUtc(path)))
                        {
                            string hash = Copy(source, dest, buffer, run);
                            sums.Add(new KeyValuePair<string, string>(relative, hash));
                            // The hash of the package's main INF file is recorded separately for
                            // the manifest's infSha256 field.
                            if (infPath.Length > 0 && string.Equals(path, infPath, StringComparison.OrdinalIgnoreCase))
                            {
                                infSums[p] = hash;
                            }
                        }
                        result.Bytes += new FileInfo(path).Length;
                        result.Files++;
                    }
                    // A package that yields no .inf file at all aborts the backup.
                    if (!hasInf)
                    {
                        throw new IOException("Paket ohne INF-Datei: " + p.Published);
                    }
                    if (p.Inbox)
                    {
                        result.InboxPackages++;
                    }
                    // Firmware is counted only for non-inbox packages, since the script skips the
                    // inbox folder.
                    if (p.Firmware && !p.Inbox)
                    {
                        result.FirmwarePackages++;
                    }
                    result.Packages++;
                }

                // An index equal to Count tells a progress display that copying has finished.
                run.Index = selection.Count;
                // All generated files share a single timestamp.
                DateTime stampUtc = DateTime.UtcNow;
                if (options.Profile && facts is not null)
                {
                    // The JSON profile is written without a byte-order mark, and the text profile
                    // with one.
                    AddText(target, sums, "steckbrief.json", facts.ToJson(false), new UTF8Encoding(false), stampUtc);
                    AddText(target, sums, "steckbrief.txt", facts.ToText(false, true), new UTF8Encoding(true), stampUtc);
                }
                // The manifest is built after copying because it needs the final counts and the
                // INF hashes.
                AddText(target, sums, "manifest.json", Json.Write(Manifest(selection, facts, options, result, now, infSums)), new UTF8Encoding(false), stampUtc);
                if (options.CommandFile)
                {
                    // The script is plain ASCII, which is why its text spells umlauts as ae, oe
                    // and so on.
                    AddText(target, sums, "Treiber-einspielen.cmd", CommandFile(), Encoding.ASCII, stampUtc);
                }

                // Each line is the hash, two spaces and the forward-slash path, the layout that
                // sha256sum reads.
                var list = new StringBuilder();
                foreach (KeyValuePair<string, string> sum in sums)
                {
                    list.Append(sum.Value).Append("  ").Append(sum.Key.Replace('\\', '/')).Append('\n');
                }
                // The checksum file's own hash goes into a throwaway list, so it is neither listed
                // in itself nor verified.
                var own = new List<KeyValuePair<string, string>>();
                AddText(target, own, "MANIFEST.sha256", list.ToString(), new UTF8Encoding(false), stampUtc);
                // Closing completes the archive or the last file's timestamp before anything is
                // read back.
                target.Close();

                if (run.Cancel)
                {
                    throw new OperationCanceledException();
                }
                run.Verifying = true;
                run.Current = "";
                var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> sum in sums)
                {
                    expected[sum.Key.Replace('\\', '/')] = sum.Value;
                }
                // Every file is read back from the working copy and hashed again.
                result.BadFiles = VerifyAgainst(work, options.Zip, expected, run);
                result.ChecksumsOk = result.BadFiles == 0;
                if (run.Cancel)
                {
                    throw new OperationCanceledException();
                }
                if (!result.ChecksumsOk)
                {
                    // A mismatch throws, and the finally block then deletes the working copy.
                    throw new IOException("Prüfsummen stimmen nicht: " + result.BadFiles.ToString(Inv) + " Dateien weichen ab. Die Sicherung wurde verworfen.");
                }
                // The backup gets its final name only after verification has passed.
                if (options.Zip)
                {
                    File.Move(work, final);
                }
                else
                {
                    Directory.Move(work, final);
                }
                done = true;
                result.Finished = DateTime.Now;
                return result;
            }
            finally
            {
                // Dispose also runs after Close; ZipTarget ignores errors from the second release.
                if (target is not null)
                {
                    target.Dispose();
                }
                // Any failure or cancellation removes the working file or folder. Errors during
                // removal are ignored so that the original exception propagates.
                if (!done)
                {
                    try
                    {
                        if (File.Exists(work))
                        {
                            File.Delete(work);
                        }
                        else if (Directory.Exists(work))
                        {
                            Directory.Delete(work, true);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static string Copy(Stream source, Stream dest, byte[] buffer, BackupRun? run)
        {
            // The hash is taken from the same bytes that are written, in a single pass over the
            // source.
            using var sha = new SHA256CryptoServiceProvider();
            int n;
            while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (run is not null && run.Cancel)
                {
                    throw new OperationCanceledException();
                }
                sha.TransformBlock(buffer, 0, n, null, 0);
                dest.Write(buffer, 0, n);
            }
            // Finishing with an empty final block completes the hash of everything fed in.
            sha.TransformFinalBlock(buffer, 0, 0);
            return Hex(sha.Hash!);
        }

        private static void AddText(Target target, List<KeyValuePair<string, string>> sums, string name, string text, Encoding encoding, DateTime stampUtc)
        {
            // For an encoding built to emit one, this is the byte-order mark; otherwise it is
            // empty. The stored hash covers the mark as well, so it matches the exact bytes on
            // disk.
            byte[] preamble = encoding.GetPreamble();
            byte[] body = encoding.GetBytes(text);
            var all = new byte[preamble.Length + body.Length];
            Array.Copy(preamble, all, preamble.Length);
            Array.Copy(body, 0, all, preamble.Length, body.Length);
            using (Stream stream = target.Create(name, stampUtc))
            {
                stream.Write(all, 0, all.Length);
            }
            using (var sha = new SHA256CryptoServiceProvider())
            {
                sums.Add(new KeyValuePair<string, string>(name, Hex(sha.ComputeHash(all))));
            }
        }

        private static string Hex(byte[] b)
        {
            // Two lowercase hex digits per byte, so a 32-byte SHA-256 becomes 64 characters.
            var s = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
            {
                s.Append(x.ToString("x2", Inv));
            }
            return s.ToString();
        }

        private static string HashOf(Stream s, BackupRun? run)
        {
            // Reads the stream to its end in 64 KB blocks and checks for cancellation between
            // blocks.
            using var sha = new SHA256CryptoServiceProvider();
            byte[] buffer = new byte[65536];
            int n;
            while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (run is not null && run.Cancel)
                {
                    throw new OperationCanceledException();
                }
                sha.TransformBlock(buffer, 0, n, null, 0);
            }
            sha.TransformFinalBlock(buffer, 0, 0);
            return Hex(sha.Hash!);
        }

        public static bool DriverPath(string key)
        {
            // Accepts keys with either kind of slash.
            key = key.Replace('\\', '/');
            return key.StartsWith(ThirdPartyRoot + "/", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith(InboxRoot + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static bool MustBeListed(string key)
        {
            // Files that must appear in the checksum list. MANIFEST.sha256 is not among them, so
            // its own absence from the list is not an error.
            if (DriverPath(key))
            {
                return true;
            }
            foreach (string own in OwnFiles)
            {
                if (string.Equals(key, own, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string? Inside(string root, string key)
        {
            string relative = key.Replace('/', '\\');
            try
            {
                // Empty keys, rooted keys and keys containing a colon, which could name a drive or
                // a stream, are rejected.
                if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0)
                {
                    return null;
                }
                string full = Path.GetFullPath(Path.Combine(root, relative));
                // After ".." segments are resolved, the path must still lie under root. Root ends
                // in a backslash, so a sibling folder with the same prefix does not pass.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void FilesBelow(string folder, List<string> files)
        {
            // Missing folders yield nothing. Folders that are reparse points, such as junctions,
            // are not followed.
            if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            {
                return;
            }
            files.AddRange(Directory.GetFiles(folder));
            foreach (string sub in Directory.GetDirectories(folder))
            {
                FilesBelow(sub, files);
            }
        }

        public static int VerifyAgainst(string path, bool zip, Dictionary<string, string> expected, BackupRun? run)
        {
            // Counts problems: wrong hashes, unlisted driver or own files, and listed files that
            // are missing. For example, one altered file plus one extra driver file gives 2.
            int bad = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (zip)
            {
                using ZipArchive archive = ZipFile.OpenRead(path);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries with an empty name are folder entries and have no content to check.
                    if (entry.Name.Length == 0)
                    {
                        continue;
                    }
                    // An unlisted entry is an error only if it is a driver file or one of the own
                    // files.
                    if (!expected.TryGetValue(entry.FullName, out string? want))
                    {
                        if (MustBeListed(entry.FullName))
                        {
                            bad++;
                        }
                        continue;
                    }
                    seen.Add(entry.FullName);
                    using Stream data = entry.Open();
                    if (HashOf(data, run) != want)
                    {
                        bad++;
                    }
                }
            }
            else
            {
                string root = Path.GetFullPath(path).TrimEnd('\\') + "\\";
                foreach (KeyValuePair<string, string> item in expected)
                {
                    string? full = Inside(root, item.Key);
                    // Missing files are skipped here and counted by the final loop, because they
                    // never reach seen.
                    if (full is null || !File.Exists(full))
                    {
                        continue;
                    }
                    seen.Add(item.Key);
                    using Stream data = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                    if (HashOf(data, run) != item.Value)
                    {
                        bad++;
                    }
                }
                // These files are found by scanning the disk, which catches files present in the
                // folder but absent from the list.
                var leftover = new List<string>();
                FilesBelow(root + ThirdPartyRoot, leftover);
                FilesBelow(root + InboxRoot, leftover);
                foreach (string own in OwnFiles)
                {
                    if (File.Exists(root + own))
                    {
                        leftover.Add(root + own);
                    }
                }
                foreach (string file in leftover)
                {
                    if (!expected.ContainsKey(file.Substring(root.Length).Replace('\\', '/')))
                    {
                        bad++;
                    }
                }
            }
            // Every listed key that was never found adds one.
            foreach (string key in expected.Keys)
            {
                if (!seen.Contains(key))
                {
                    bad++;
                }
            }
            return bad;
        }

        private static JsonObject Manifest(List<DriverPackage> selection, DeviceFacts? facts, BackupOptions options, BackupResult result, DateTime now, Dictionary<DriverPackage, string> infSums)
        {
            var root = new JsonObject();
            root.Set("schema", ManifestSchema);
            root.Set("basedOn", BasedOn);
            root.Set("tool", "Device-TorraVo " + MainWindow.VersionNumber());
            if (facts is not null)
            {
                root.Set("modelKey", facts.ModelKey);
                root.Set("manufacturer", facts.Manufacturer);
                root.Set("model", facts.Model);
                root.Set("systemFamily", facts.SystemFamily);
                root.Set("isVirtual", facts.IsVirtual);
                root.Set("osCaption", facts.OsCaption);
                root.Set("osVersion", facts.OsVersion);
                root.Set("osDisplayVersion", facts.OsDisplayVersion);
                root.Set("osFull", facts.OsFull);
                root.Set("osArchitecture", facts.OsArchitecture);
            }
            root.Set("driverCount", result.Packages);
            root.Set("inboxCount", result.InboxPackages);
            root.Set("infCount", result.InfFiles);
            root.Set("fileCount", result.Files);
            root.Set("totalBytes", result.Bytes);
            root.Set("format", options.Zip ? "zip" : "folder");
            // Local time with its UTC offset.
            root.Set("harvestedAtLocal", now.ToString("yyyy-MM-ddTHH:mm:sszzz", Inv));
            root.Set("_comment_time", "Zeit aus der Uhr des Rechners -- informativ, nicht forensisch.");
            var drivers = new List<object>();
            foreach (DriverPackage p in selection)
            {
                var entry = new JsonObject();
                entry.Set("published", p.Published);
                entry.Set("originalInf", p.OriginalInf);
                entry.Set("class", p.ClassName);
                entry.Set("provider", p.Provider);
                entry.Set("version", p.Version);
                entry.Set("date", p.Date);
                entry.Set("bootCritical", p.BootCritical);
                entry.Set("deviceName", ModelOf(p));
                entry.Set("manufacturer", p.Manufacturer);
                entry.Set("classDisplay", p.ClassDisplay);
                entry.Set("usage", p.UsageCode);
                entry.Set("inbox", p.Inbox);
                entry.Set("folder", p.BackupFolder.Replace('\\', '/'));
                entry.Set("sizeBytes", p.SizeBytes);
                entry.Set("signer", p.Signer);
                entry.Set("architecture", p.Architecture);
                // Empty when the package's INF path is unknown or was not among the copied files.
                entry.Set("infSha256", infSums is not null && infSums.TryGetValue(p, out string? sum) ? sum : "");
                entry.Set("hardwareIds", PnpIds.NormalizeAll(p.HardwareIds));
                drivers.Add(entry);
            }
            root.Set("drivers", drivers);
            return root;
        }

        internal static string CommandFile()
        {
            // The script requires elevation, as tested through fltmc, and a "Treiber" folder next
            // to it. A "Treiber\Firmware" folder triggers a warning and the firmware prompt.
            // choice returns 1 for J and 2 for N, and anything other than J ends without
            // installing. pnputil results 0, 259, 3010 and 1641 count as success; for the last two
            // the script adds that a restart is needed.
            string[] lines =
            {
                "@echo off",
                "rem Treiber-einspielen.cmd -- erzeugt von Device-TorraVo " + MainWindow.VersionNumber(),
                "rem Spielt alle Treiber aus dem Ordner \"Treiber\" neben dieser Datei ein, auch Firmware - nach eigener Warnung.",
                "rem Liegt die Sicherung als ZIP-Datei vor: erst entpacken. Als Administrator starten.",
                "rem Der Ordner \"In Windows enthalten\" wird nicht eingespielt.",
                "fltmc >nul 2>&1 || (echo Bitte mit Rechtsklick \"Als Administrator ausfuehren\" starten. Es wurde nichts eingespielt. & pause & exit /b 1)",
                "if not exist \"%~dp0Treiber\\\" (echo Der Ordner \"Treiber\" fehlt neben dieser Datei. Eine ZIP-Datei erst entpacken. Es wurde nichts eingespielt. & pause & exit /b 1)",
                "if not exist \"%~dp0Treiber\\Firmware\\\" goto ask",
                "echo ACHTUNG: Diese Sicherung enthaelt Firmware - Ordner Treiber\\Firmware.",
                "echo Firmware wird nach dem naechsten Neustart aufgespielt und laesst sich nicht zuruecknehmen.",
                "echo Netzteil anschliessen, den Neustart nicht unterbrechen, BitLocker-Wiederherstellungsschluessel bereithalten.",
                "choice /c JN /n /m \"Alle Treiber MIT Firmware jetzt einspielen? [J/N] \"",
                "goto answer",
                ":ask",
                "choice /c JN /n /m \"Alle Treiber aus dem Ordner Treiber jetzt einspielen? [J/N] \"",
                ":answer",
                "if errorlevel 2 goto no",
                "if not errorlevel 1 goto no",
                "echo Treiber aus \"%~dp0Treiber\" werden eingespielt ...",
                "pnputil /add-driver \"%~dp0Treiber\\*.inf\" /subdirs /install",
                "set \"RC=%errorlevel%\"",
                "echo.",
                "if \"%RC%\"==\"0\" goto ok",
                "if \"%RC%\"==\"259\" goto ok",
                "if \"%RC%\"==\"3010\" goto ok",
                "if \"%RC%\"==\"1641\" goto ok",
                "echo Fehler: pnputil meldet %RC%. Siehe Ausgabe oben.",
                "pause",
                "exit /b %RC%",
                ":no",
                "echo Abgebrochen. Es wurde nichts eingespielt.",
                "pause",
                "exit /b 1",
                ":ok",
                "echo Fertig. Windows verwendet einen Treiber nur, wenn er besser passt als der vorhandene.",
                "if exist \"%~dp0Treiber\\Firmware\\\" echo Die Firmware wird beim naechsten Neustart aufgespielt: Netzteil angeschlossen lassen.",
                "if \"%RC%\"==\"3010\" echo Ein Neustart ist noetig.",
                "if \"%RC%\"==\"1641\" echo Ein Neustart ist noetig.",
                "pause"
            };
            // CRLF line endings with a final line break, as cmd scripts expect.
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        /// Create returns a writable stream for one file at a relative path, Close completes the
        /// output so it can be read back, and Dispose releases everything after success or failure.
        /// </summary>
        private abstract class Target : IDisposable
        {
            public abstract Stream Create(string relative, DateTime modifiedUtc);
            public abstract void Close();
            public abstract void Dispose();
        }

        private class FolderTarget : Target
        {
            private readonly string root;
            /// <summary>
            /// A file's timestamp is set only once its stream has been closed, that is, when the
            /// next file is created or on Close. Writing after setting the time would overwrite it.
            /// </summary>
            private string? lastPath;
            private DateTime lastTime;

            public FolderTarget(string root)
            {
                this.root = root;
                Directory.CreateDirectory(root);
            }

            public override Stream Create(string relative, DateTime modifiedUtc)
            {
                Stamp();
                string path = Path.Combine(root, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                lastPath = path;
                lastTime = modifiedUtc;
                // CreateNew means an existing file is never overwritten.
                return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
            }

            private void Stamp()
            {
                if (lastPath is not null)
                {
                    try
                    {
                        // A timestamp that cannot be set is skipped without failing the backup.
                        File.SetLastWriteTimeUtc(lastPath, lastTime);
                    }
                    catch
                    {
                    }
                    lastPath = null;
                }
            }

            public override void Close()
            {
                Stamp();
            }

            public override void Dispose()
            {
            }
        }

        private class ZipTarget : Target
        {
            private readonly FileStream file;
            private readonly ZipArchive zip;

            public ZipTarget(string path)
            {
                file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536);
                // leaveOpen is true, so Close can flush and dispose the file itself after the
                // archive. Entry names are stored as UTF-8.
                zip = new ZipArchive(file, ZipArchiveMode.Create, true, Encoding.UTF8);
            }

            public override Stream Create(string relative, DateTime modifiedUtc)
            {
                // Entry paths use forward slashes, and the fastest compression level keeps large
                // driver sets quick to pack.
                ZipArchiveEntry entry = zip.CreateEntry(relative.Replace('\\', '/'), CompressionLevel.Fastest);
                DateTime local = modifiedUtc.ToLocalTime();
                // ZIP timestamps can only represent the years 1980 to 2107, so a time outside that
                // range keeps the entry's default.
                if (local.Year >= 1980 && local.Year <= 2107)
                {
                    entry.LastWriteTime = new DateTimeOffset(local);
                }
                // In create mode only one entry stream can be open at a time, so the caller closes
                // each stream before creating the next entry.
                return entry.Open();
            }

            public override void Close()
            {
                // Disposing the archive writes its directory into the file, which is then flushed
                // and closed before verification opens it.
                zip.Dispose();
                file.Flush();
                file.Dispose();
            }

            public override void Dispose()
            {
                // Errors are swallowed because Dispose runs after Close as well as after failures.
                try
                {
                    zip.Dispose();
                }
                catch
                {
                }
                try
                {
                    file.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    internal class BackupItem
    {
        public DriverPackage Package = new DriverPackage();
        public bool Selected;
        /// <summary>
        /// State holds "missing", "missingAbsent", "older", "same" or "newer". The texts treat any
        /// other value as "missing", but Missing itself is true only for the two missing states.
        /// </summary>
        public string State = "missing";
        public string LocalVersion = "";
        /// <summary>
        /// Builds a German label, adding the installed version in parentheses when it is known.
        /// </summary>
        public string StateText
        {
            get
            {
                switch (State)
                {
                    case "missingAbsent": return "fehlt · Gerät nicht angeschlossen";
                    case "older": return "älter" + (LocalVersion.Length > 0 ? " (" + LocalVersion + ")" : "");
                    case "same": return "gleich";
                    case "newer": return "neuer" + (LocalVersion.Length > 0 ? " (" + LocalVersion + ")" : "");
                    default: return "fehlt";
                }
            }
        }

        public bool Missing => State == "missing" || State == "missingAbsent";

        /// <summary>
        /// "older" means the installed LocalVersion is older and gets replaced, while "newer" means
        /// installing the package is a downgrade. Firmware packages get their own wording about the
        /// restart.
        /// </summary>
        public string Effect
        {
            get
            {
                if (Package.Firmware)
                {
                    switch (State)
                    {
                        case "older": return Lang.T("Firmware · ersetzt {0} nach dem nächsten Neustart", LocalVersion);
                        case "newer": return Lang.T("Firmware · älter als die vorhandene ({0}); das Gerät kann sie ablehnen", LocalVersion);
                        case "same": return Lang.T("Firmware · ist schon vorhanden");
                        case "missingAbsent": return Lang.T("Firmware · wird bereitgelegt");
                        default: return Lang.T("Firmware · wird nach dem nächsten Neustart aufgespielt");
                    }
                }
                switch (State)
                {
                    case "older": return "ersetzt " + LocalVersion;
                    case "newer": return "Herabstufung von " + LocalVersion + ", Windows kann sie ablehnen";
                    case "same": return "ist schon vorhanden";
                    case "missingAbsent": return "wird bereitgelegt";
                    default: return "wird installiert";
                }
            }
        }
    }
}
