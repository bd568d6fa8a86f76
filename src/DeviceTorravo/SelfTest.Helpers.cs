/*
 * Provides static helpers for SelfTest: predicates and a size comparer over driver packages,
 * devices, fact rows and backup items; methods that always throw DllNotFoundException or
 * EntryPointNotFoundException, or always return a fixed failure code; and small classes that
 * answer calls with fixed values while recording what they were asked (paths, info class, buffer
 * length, number of decisions), so the results can be checked afterwards. SyncRootStage and
 * ProbeRecorder route these answers into Native.SyncRootProvider and OneDriveCheck.Decide. Fixed
 * arrays hold field names of the manifest and of the identity record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace DeviceTorravo
{
    internal static partial class SelfTest
    {
        // Name der Umgebungsvariablen, deren OneDrive-Ordner den Pfad enthält – "" wenn keiner.
        private static string VariableAbove(string path)
        {
            // Both sides get a trailing backslash so a folder only matches whole path segments:
            // "C:\Users\a\OneDrive2" does not match the value "C:\Users\a\OneDrive". If the path
            // cannot be resolved, the result is "".
            string want;
            try { want = Path.GetFullPath(path).TrimEnd('\\') + "\\"; } catch { return ""; }
            // The index i must line up with OneDriveCheck.VariableNames, because the name returned
            // is taken from the same position. The first value that matches wins.
            string[] values = OneDriveCheck.CurrentValues();
            for (int i = 0; i < values.Length; i++)
            {
                string v = (values[i] ?? "").Trim();
                // Empty and relative values are skipped, so an unset variable never matches.
                if (!Options.FullPath(v)) continue;
                string rs;
                try { rs = Path.GetFullPath(v).TrimEnd('\\') + "\\"; } catch { continue; }
                // The length check over 3 rules out a bare drive root such as "C:\", which would
                // contain every path on the drive. Example: value "C:\Users\a\OneDrive" gives rs
                // "C:\Users\a\OneDrive\", and the path "C:\Users\a\OneDrive\Docs" gives want
                // "C:\Users\a\OneDrive\Docs\", which starts with rs, so this variable's name is
                // returned.
                if (rs.Length > 3 && want.StartsWith(rs, StringComparison.OrdinalIgnoreCase))
                    return OneDriveCheck.VariableNames[i];
            }
            return "";
        }

        private static bool isDiskRow(FactRow r)
        {
            return r.Label == "Datenträger";
        }

        private static bool isPresent(PnpDevice d)
        {
            return d.Present;
        }

        private static bool picked(DriverPackage p)
        {
            // A package counts only if it is selected, not an inbox driver, and has a folder path.
            return p.Selected && !p.Inbox && p.FolderPath.Length > 0;
        }

        /// <summary>
        /// Sorts packages in ascending order of SizeBytes when used as a Comparison.
        /// </summary>
        private static int bySize(DriverPackage a, DriverPackage b)
        {
            return a.SizeBytes.CompareTo(b.SizeBytes);
        }

        private static bool isFirmware(DriverPackage p)
        {
            return p.Firmware;
        }

        private static bool hasInfHash(BackupItem i)
        {
            // 64 characters is the length of a SHA-256 digest written as hex, so an empty or
            // shortened hash does not count.
            return i.Package.InfSha256.Length == 64;
        }

        private static bool fits(DriverPackage p)
        {
            try
            {
                // The limit is 80 MiB and the folder must hold at least one subfolder. A missing
                // or unreadable folder throws, which lands in the catch and yields false.
                return p.SizeBytes < 80L * 1024 * 1024 && Directory.GetDirectories(p.FolderPath).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool expBlocked(DriverPackage p)
        {
            // Uses the same test as expUsed below.
            return p.Selected && p.FolderPath.Length > 0;
        }

        private static bool expUsed(DriverPackage p)
        {
            return p.Selected && p.FolderPath.Length > 0;
        }

        private sealed class EncryptionMatch
        {
            /// <summary>
            /// Must be set before SameText is used, since SameText reads facts on every call.
            /// </summary>
            public DeviceFacts facts;

            public bool SameText(VolumeEncryption v)
            {
                // Compares with ==, so the match is exact and case-sensitive.
                return v.Text == facts.EncryptionText;
            }
        }

        private static int providerNoDll(string path, out string provider, out string why)
        {
            // Throws on every call, so the caller's handling of a missing library is exercised;
            // the out parameters are never set.
            throw new DllNotFoundException("gestellt");
        }

        private static int infoNoDll(string path, int infoClass, byte[] buf, uint len, out uint written)
        {
            throw new DllNotFoundException("gestellt");
        }

        private static int infoNoEntry(string path, int infoClass, byte[] buf, uint len, out uint written)
        {
            throw new EntryPointNotFoundException("gestellt");
        }

        private static int infoFailed(string path, int infoClass, byte[] buf, uint len, out uint written)
        {
            written = 0;
            // Sets written to 0 and returns a fixed negative code, so the caller takes its failure
            // path without any exception.
            return unchecked((int)0x80070186);
        }

        private static int infoDenied(string path, int infoClass, byte[] buf, uint len, out uint written)
        {
            written = 0;
            return unchecked((int)0x80070005);          // E_ACCESSDENIED
        }

        /// <summary>
        /// Static, so its contents are shared by every test in the run until they are cleared.
        /// </summary>
        private static List<string> givenValues = new List<string>();

        private static readonly string[] ManifestHead = new string[]
        {
            "schema", "basedOn", "tool", "modelKey", "manufacturer", "model", "systemFamily", "isVirtual",
            "osCaption", "osVersion", "osDisplayVersion", "osFull", "osArchitecture", "driverCount",
            "inboxCount", "infCount", "fileCount", "totalBytes", "format", "harvestedAtLocal",
            "_comment_time", "drivers",
        };

        private static readonly string[] IdentityFields = new string[]
        {
            "identitySchema", "capturedAtUtc", "captureEnv", "smbiosUuid", "biosSerial", "baseboardSerial",
            "baseboardProduct", "systemSku", "chassisType", "cpuModel", "enclosureSerial", "assetTag",
            "productSerial", "ramModuleSerials", "diskIds", "mediaSerials", "nics", "tpmEkSha256",
            "tpmEkSource", "errors",
        };

        /// <summary>
        /// SanitizeScalars holds 14 names and SanitizeLists holds 6; together they cover each of
        /// the 20 IdentityFields names exactly once, in a different order.
        /// </summary>
        private static readonly string[] SanitizeScalars = new string[]
        {
            "capturedAtUtc", "captureEnv", "smbiosUuid", "biosSerial", "baseboardSerial", "baseboardProduct",
            "systemSku", "chassisType", "cpuModel", "tpmEkSha256", "tpmEkSource", "enclosureSerial",
            "assetTag", "productSerial",
        };

        private static readonly string[] SanitizeLists = new string[]
        {
            "identitySchema", "ramModuleSerials", "mediaSerials", "diskIds", "nics", "errors",
        };

        // gestellter Anbieter eines Sync-Ordners
        private sealed class PosedProvider
        {
            public int answer;                          // < 0 = Fehler mit Begründung „gestellt“
            public string provider;                     // der angegebene Anbieter
            /// <summary>
            /// Must be set before Provide is called; every path asked is appended in call order.
            /// </summary>
            public List<string> asked;

            public int Provide(string p, out string name, out string why)
            {
                asked.Add(p);
                name = provider;
                // A negative answer comes with the reason "gestellt"; otherwise the reason is
                // empty.
                why = answer < 0 ? "gestellt" : "";
                return answer;
            }
        }

        // gestellte Aufrufe der OneDrive-Prüfung
        private sealed class SyncRootStage
        {
            public string[] names;            // die aktuellen Namen
            public string[] commercial;
            /// <summary>
            /// The two delegates are handed to Native.SyncRootProvider, so its handling of a
            /// missing library or a missing entry point can be checked.
            /// </summary>
            public Native.SyncRootCall noDll;
            public Native.SyncRootCall noEntry;
            public int askedClass;
            public uint askedLength;
            public int calls;                 // Anzahl der Entscheidungen
            public string handedStore;

            public int ProviderNoDll(string p, out string name, out string why)
            {
                return Native.SyncRootProvider(noDll, p, out name, out why);
            }

            public int ProviderNoEntry(string p, out string name, out string why)
            {
                return Native.SyncRootProvider(noEntry, p, out name, out why);
            }

            public int PosedInfo(string path, int infoClass, byte[] buf, uint len, out uint written)
            {
                // Records the info class and buffer length so the test can check what the caller
                // asked for.
                askedClass = infoClass;
                askedLength = len;
                byte[] s = Encoding.Unicode.GetBytes(@"OneDrive - Business");
                // Writes UTF-16 text at byte offsets 4 and 516. The 8 bytes of "26.0" end at byte
                // 524, so buf must be at least 524 bytes long or Array.Copy throws.
                Array.Copy(s, 0, buf, 4, s.Length);
                byte[] ver = Encoding.Unicode.GetBytes(@"26.0");
                Array.Copy(ver, 0, buf, 516, ver.Length);
                // Reports the whole buffer as written and returns 0 for success.
                written = len;
                return 0;
            }

            public OneDriveCheck DecideCommercial(string p)
            {
                calls++;
                return OneDriveCheck.Decide(p, names, commercial, null);
            }

            public OneDriveCheck DecideWithoutCommercial(string p)
            {
                calls++;
                // Passes a three-element array whose entries are all null in place of the
                // commercial list.
                return OneDriveCheck.Decide(p, names, new string[3], null);
            }

            public OneDriveCheck DecideHanded(string p)
            {
                // Keeps the path that was handed in, so the test can check which folder reached
                // the decision.
                handedStore = p;
                return OneDriveCheck.Decide(p, names, commercial, null);
            }

            public OneDriveCheck DecidePosed(string p)
            {
                return OneDriveCheck.Decide(p, names, new string[3], SelfTest.PosedProbe(1, @"OneDrive - Business", new List<string>()));
            }
        }

        private sealed class ProbeRecorder
        {
            public SyncRootStage stage;
            public List<string> probeAsked;
            public Native.SyncRootProbe probe;

            public int Probe(string p, out string name, out string why)
            {
                // Records every path before forwarding to the wrapped probe, so probe must be set
                // before the first call.
                probeAsked.Add(p);
                return probe(p, out name, out why);
            }
        }
    }
}
