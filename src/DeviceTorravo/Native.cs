/*
 * Wraps Windows native calls for a device and driver tool. It reads device node status and driver
 * properties through the configuration manager, finds the catalog file that lists a file's hash,
 * reports the TPM version, inspects volumes and paths, checks whether the current account may
 * create subfolders, detects cloud sync roots, and shows a folder picker. Each device method first
 * locates the device node from an instance ID, then reads properties keyed by a DEVPROPKEY built
 * from a static GUID and a property id. Most public methods turn failures into an empty string,
 * false, zero or -1 instead of throwing. The class holds no mutable state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace DeviceTorravo
{
    internal static class Native
    {
        // ---------------------------------------------------------------
        // Konfigurationsmanager: Geraeteeigenschaften und Geraeteklasse
        // ---------------------------------------------------------------

        private const int CR_SUCCESS = 0;
        /// <summary>
        /// Return codes with special meaning: a missing devnode and a missing value count as an
        /// empty result rather than an error in ExtensionInfs, and a small buffer leads to one
        /// retry at the size the call reports.
        /// </summary>
        private const int CR_NO_SUCH_DEVNODE = 0x0D;
        private const int CR_BUFFER_SMALL = 0x1A;
        private const int CR_NO_SUCH_VALUE = 0x25;

        /// <summary>
        /// Normal lookup finds only devices that are present now. Phantom lookup also finds
        /// installed devices that are not connected, so ExtensionInfs and DriverProperties can read
        /// them while Present and DriverInf cannot.
        /// </summary>
        private const uint CM_LOCATE_DEVNODE_NORMAL = 0;
        private const uint CM_LOCATE_DEVNODE_PHANTOM = 1;

        /// <summary>
        /// These property ids pair with DeviceGuid and ClassBootGuid respectively.
        /// </summary>
        private const uint ExtendedConfigurationIds = 15; // DEVPKEY_Device_ExtendedConfigurationIds
        private const uint ClassBootCritical = 3; // DEVPKEY_DeviceClass_BootCritical

        /// <summary>
        /// Checked before buffer[0] is read as a boolean in BootCriticalClass.
        /// </summary>
        private const uint DEVPROP_TYPE_BOOLEAN = 0x11;

        // Name der Geraeteklasse
        private const uint ClassNamePid = 3; // DEVPKEY_DeviceClass_Name

        // Von Windows gepflegte Treiber-Eigenschaften, je Geraet.
        private const uint DriverDate = 2; // DEVPKEY_Device_DriverDate (DEVPROP_TYPE_FILETIME)
        /// <summary>
        /// These ids are combined with DriverGuid in DriverProperty.
        /// </summary>
        private const uint DriverVersion = 3; // DEVPKEY_Device_DriverVersion
        private const uint DriverDesc = 4; // DEVPKEY_Device_DriverDesc
        private const uint DriverInfPath = 5; // DEVPKEY_Device_DriverInfPath
        private const uint DriverProvider = 9; // DEVPKEY_Device_DriverProvider
        /// <summary>
        /// Type codes compared against the type the property call returns, so a value is decoded
        /// only when its type matches.
        /// </summary>
        private const uint DEVPROP_TYPE_STRING = 0x12;
        private const uint DEVPROP_TYPE_FILETIME = 0x10;

        // IFileOpenDialog-Optionen und der Abbruch-Code
        private const uint FOS_NOCHANGEDIR = 0x00000008;
        /// <summary>
        /// Added to the dialog's existing options in PrepareFolderDialog: pick folders, file-system
        /// items only, and leave the process current directory unchanged.
        /// </summary>
        private const uint FOS_PICKFOLDERS = 0x00000020;
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        /// <summary>
        /// Form passed to GetDisplayName so the result is a file-system path.
        /// </summary>
        private const uint SIGDN_FILESYSPATH = 0x80058000;
        /// <summary>
        /// Compared with the HRESULT from Show so that a user cancel returns empty text instead of
        /// falling back to the second dialog.
        /// </summary>
        private const int Cancelled = unchecked((int)0x800704C7);

        /// <summary>
        /// Field order matches the native key: a format GUID followed by a property id. It is
        /// passed by ref to the property calls.
        /// </summary>
        private struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        }

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint devInst,
            string deviceId, uint flags);

        /// <summary>
        /// Only the problem code is used by callers; the status bits are discarded.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_DevNode_Status(out uint status,
            out uint problem, uint devInst, uint flags);

        /// <summary>
        /// size is in/out: on entry it holds the buffer capacity in bytes, and on return the bytes
        /// written or, with CR_BUFFER_SMALL, the bytes needed.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_DevNode_PropertyW(uint devInst,
            ref DEVPROPKEY key, out uint type, byte[] buffer, ref uint size, uint flags);

        /// <summary>
        /// Same size protocol as the device call, but keyed by a device class GUID instead of a
        /// devnode.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Class_PropertyW(ref Guid classGuid,
            ref DEVPROPKEY key, out uint type, byte[] buffer, ref uint size, uint flags);

        /// <summary>
        /// Property-set format ids. Each is combined with a pid constant to form a DEVPROPKEY:
        /// DeviceGuid with ExtendedConfigurationIds, ClassBootGuid with ClassBootCritical,
        /// ClassNameGuid with ClassNamePid, and DriverGuid with the driver pids.
        /// </summary>
        private static readonly Guid DeviceGuid =
            new Guid(0x540B947E, 0x8B40, 0x45BC, 0xA8, 0xA2,
                0x6A, 0x0B, 0x89, 0x4C, 0xBD, 0xA2);

        private static readonly Guid ClassBootGuid =
            new Guid(0x6A3433F4, 0x5626, 0x40E8, 0xA9, 0xB9,
                0xDB, 0xD9, 0xEC, 0xD2, 0x88, 0x4B);

        private static readonly Guid ClassNameGuid =
            new Guid(0x259ABFFC, 0x50A7, 0x47CE, 0xAF, 0x08,
                0x68, 0xC9, 0xA7, 0xD7, 0x33, 0x66);

        private static readonly Guid DriverGuid =
            new Guid(0xA8B865DD, 0x2E3D, 0x4094, 0xAD, 0x97,
                0xE5, 0x93, 0xA7, 0x0C, 0x75, 0xD6);

        // Installationsstatus des Geraets: vorhanden, dazu der Problemcode.
        public static bool Present(string instanceId, out int problem)
        {
            // problem stays 0 when the status query fails, so only the return value separates
            // "present" from "absent".
            problem = 0;
            try
            {
                uint dev;
                // Normal lookup: an installed but unplugged device reports false here.
                if (CM_Locate_DevNodeW(out dev, instanceId, CM_LOCATE_DEVNODE_NORMAL) != CR_SUCCESS)
                {
                    return false;
                }
                uint status, code;
                // A failed status query still returns true, because locating the devnode is enough
                // to count as present.
                if (CM_Get_DevNode_Status(out status, out code, dev, 0) == CR_SUCCESS)
                {
                    problem = (int)code;
                }
                return true;
            }
            catch
            {
                // Exceptions, such as a missing cfgmgr32.dll, are reported as not present.
                return false;
            }
        }

        // Von Windows gepflegter Treiberpaket-Pfad (liefert z.B. "oem200.inf")
        public static string DriverInf(string instanceId)
        {
            try
            {
                uint dev;
                if (CM_Locate_DevNodeW(out dev, instanceId, CM_LOCATE_DEVNODE_NORMAL) != CR_SUCCESS)
                {
                    return "";
                }

                // Lower-cased to match the names from ExtensionInfs and DriverProperties. It is
                // empty when the property is unset or is not a string.
                return DriverString(dev, DriverInfPath).ToLowerInvariant();
            }
            catch
            {
                return "";
            }
        }

        // Von Windows gepflegter Wert. Ist der Puffer zu klein (CR_BUFFER_SMALL), folgt
        // ein zweiter Versuch; Fehler oder falscher Typ ergeben null.
        private static byte[] DriverProperty(uint dev, uint pid, uint wanted, out uint size)
        {
            DEVPROPKEY key = new DEVPROPKEY();
            key.fmtid = DriverGuid;
            key.pid = pid;
            // Starts with 520 bytes, which is 260 UTF-16 characters. size is reused as the in/out
            // byte count for the call.
            size = 520;
            uint type;
            byte[] buffer = new byte[size];
            int err = CM_Get_DevNode_PropertyW(dev, ref key, out type, buffer, ref size, 0);
            // After CR_BUFFER_SMALL, size holds the required byte count, so the second call gets
            // an exact buffer. There is only one retry; any error on it yields null.
            if (err == CR_BUFFER_SMALL)
            {
                buffer = new byte[size];
                err = CM_Get_DevNode_PropertyW(dev, ref key, out type, buffer, ref size, 0);
            }

            // A type mismatch yields null, so a caller expecting FILETIME never decodes a string
            // and a caller expecting a string never decodes other data.
            if (err != CR_SUCCESS || type != wanted)
            {
                size = 0;
                return null;
            }

            // Keeps the reported size within the array, so callers that decode size bytes never
            // read past its end.
            size = Math.Min(size, (uint)buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Returns a driver string property, or "" when it is missing or has another type.
        /// </summary>
        private static string DriverString(uint dev, uint pid)
        {
            uint length;
            byte[] buffer = DriverProperty(dev, pid, DEVPROP_TYPE_STRING, out length);
            if (buffer != null)
            {
                // The bytes are UTF-16 with a trailing NUL. For example, 22 bytes holding
                // "oem200.inf\0" decode to 11 characters, and trimming the NUL leaves
                // "oem200.inf".
                return Encoding.Unicode.GetString(buffer, 0, (int)length).TrimEnd('\0').Trim();
            }

            return "";
        }

        // Treiberpakete, die das Geraet erweitern (DEVPKEY_Device_ExtendedConfigurationIds).
        public static List<string> ExtensionInfs(string instanceId, out bool readable,
            out string why)
        {
            List<string> result = new List<string>();
            // readable goes false only for real failures. An absent devnode or an unset property
            // still gives an empty, readable list, and why stays empty.
            readable = true;
            why = "";
            try
            {
                uint dev;
                // Phantom lookup, so extension packages of disconnected devices are listed too.
                int err = CM_Locate_DevNodeW(out dev, instanceId, CM_LOCATE_DEVNODE_PHANTOM);
                if (err == CR_NO_SUCH_DEVNODE)
                {
                    return result;
                }
                if (err != CR_SUCCESS)
                {
                    readable = false;
                    why = "CM_Locate_DevNode " + err.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return result;
                }

                DEVPROPKEY key = new DEVPROPKEY();
                key.fmtid = DeviceGuid;
                key.pid = ExtendedConfigurationIds;
                uint type;
                // Starts at 4096 bytes and is regrown once to the reported size on
                // CR_BUFFER_SMALL.
                uint length = 4096;
                byte[] buffer = new byte[length];
                err = CM_Get_DevNode_PropertyW(dev, ref key, out type, buffer, ref length, 0);
                if (err == CR_BUFFER_SMALL)
                {
                    buffer = new byte[length];
                    err = CM_Get_DevNode_PropertyW(dev, ref key, out type, buffer, ref length, 0);
                }
                // The property is unset, meaning the device has no extension packages.
                if (err == CR_NO_SUCH_VALUE)
                {
                    return result;
                }
                if (err != CR_SUCCESS)
                {
                    readable = false;
                    why = "CM_Get_DevNode_Property " + err.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return result;
                }

                // doppelt nullterminierte Zeichenkettenliste, Listeneintraege koennen ":n" anhaengen
                string text = Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(length, (uint)buffer.Length));
                // Splitting on NUL with RemoveEmptyEntries drops the final double terminator, so
                // only the real entries remain.
                foreach (string entry in text.Split(new char[] { '\0' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    // Keeps the text before the first colon. An entry whose only colon is at index
                    // 0 is kept whole. For example, "OEM12.INF:x" becomes "oem12.inf".
                    int colon = entry.IndexOf(':');
                    string name = (colon > 0 ? entry.Substring(0, colon) : entry).Trim().ToLowerInvariant();
                    // Only names ending in ".inf" after lower-casing are kept. Duplicates are
                    // skipped, so the list holds each name once in order of first appearance.
                    if (name.EndsWith(".inf", StringComparison.Ordinal) && !result.Contains(name))
                    {
                        result.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the list may already hold entries added before the throw, and it
                // is returned with readable set to false.
                readable = false;
                why = ex.GetType().Name;
            }

            return result;
        }

        public static bool DriverProperties(string instanceId, out string inf,
            out string provider, out string version, out long fileTime, out string description)
        {
            // Every out value is set first, so every return path leaves defined values.
            inf = "";
            provider = "";
            version = "";
            fileTime = 0;
            description = "";
            try
            {
                uint dev;
                // Phantom lookup, so driver details of a disconnected device can still be read.
                if (CM_Locate_DevNodeW(out dev, instanceId,
                    CM_LOCATE_DEVNODE_PHANTOM) != CR_SUCCESS)
                {
                    return false;
                }

                // The INF path decides the result. Without it the method returns false and all
                // other outputs stay empty.
                string infPath = DriverString(dev, DriverInfPath).ToLowerInvariant();
                if (infPath.Length == 0)
                {
                    return false; // Geraet ohne vor Ort installierten Treiber
                }

                // Provider, version and description are each optional; a missing one is just empty
                // and does not fail the call.
                provider = DriverString(dev, DriverProvider);
                version = DriverString(dev, DriverVersion);
                description = DriverString(dev, DriverDesc);
                uint length;
                // The driver date is a FILETIME of 8 bytes, counted in 100-nanosecond intervals
                // since 1601 UTC. fileTime stays 0 when the date is missing or shorter than 8
                // bytes.
                byte[] buffer = DriverProperty(dev, DriverDate, DEVPROP_TYPE_FILETIME,
                    out length);
                if (buffer != null && length >= 8)
                {
                    fileTime = BitConverter.ToInt64(buffer, 0);
                }

                // inf is assigned only once all reads have succeeded, so a non-empty inf always
                // goes with a true result.
                inf = infPath;
                return true;
            }
            catch
            {
                // The outputs are cleared again because some may already hold values from before
                // the exception.
                inf = "";
                provider = "";
                version = "";
                fileTime = 0;
                description = "";
                return false;
            }
        }

        public static bool BootCriticalClass(Guid classGuid)
        {
            try
            {
                DEVPROPKEY key = new DEVPROPKEY();
                key.fmtid = ClassBootGuid;
                key.pid = ClassBootCritical;
                // A single call into a 16-byte buffer, without a retry.
                uint type, length = 16;
                byte[] buffer = new byte[length];
                int err = CM_Get_Class_PropertyW(ref classGuid, ref key, out type, buffer,
                    ref length, 0);
                // All four conditions must hold. A failed call, another type, an empty value or a
                // zero byte all give false.
                return err == CR_SUCCESS && type == DEVPROP_TYPE_BOOLEAN && length >= 1
                    && buffer[0] != 0;
            }
            catch
            {
                return false;
            }
        }

        public static string ClassName(Guid classGuid)
        {
            try
            {
                DEVPROPKEY key = new DEVPROPKEY();
                key.fmtid = ClassNameGuid;
                key.pid = ClassNamePid;
                // Starts at 260 bytes, which is 130 UTF-16 characters, and retries once at the
                // reported size.
                uint type, length = 260;
                byte[] buffer = new byte[length];
                int err = CM_Get_Class_PropertyW(ref classGuid, ref key, out type, buffer,
                    ref length, 0);
                if (err == CR_BUFFER_SMALL)
                {
                    buffer = new byte[length];
                    err = CM_Get_Class_PropertyW(ref classGuid, ref key, out type, buffer,
                        ref length, 0);
                }

                // A failed call or a non-string value yields "".
                if (err != CR_SUCCESS || type != DEVPROP_TYPE_STRING)
                {
                    return "";
                }

                // Decodes the returned byte count, clamped to the array, and strips the trailing
                // NUL and whitespace.
                return Encoding.Unicode.GetString(buffer, 0,
                    (int)Math.Min(length, (uint)buffer.Length)).TrimEnd('\0').Trim();
            }
            catch
            {
                return "";
            }
        }

        // Winverify-Herkunft: welche Katalogdatei listet die Pruefsumme des Treibers.
        private static readonly Guid DriverCatalogs =
            new Guid(0xF750E6C3, 0x38EE, 0x11D1, 0x85, 0xE5,
                0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE);

        /// <summary>
        /// size must hold the marshalled size of this struct before the info call. file is a fixed
        /// inline buffer of 260 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CATALOG_INFO
        {
            public uint size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string file;
        }

        /// <summary>
        /// The context is bound to a subsystem GUID and a hash algorithm name. Each successful
        /// acquire is released in SystemCatalog's finally block.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern bool CryptCATAdminAcquireContext2(out IntPtr admin,
            ref Guid subsystem, string hashAlgorithm, IntPtr hashPolicy, uint flags);

        [DllImport("wintrust.dll")]
        private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin,
            SafeFileHandle file, ref uint size, byte[] hash, uint flags);

        /// <summary>
        /// previous set to IntPtr.Zero starts the enumeration, and the result is the first catalog
        /// that lists the hash.
        /// </summary>
        [DllImport("wintrust.dll")]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin,
            byte[] hash, uint size, uint flags, IntPtr previous);

        [DllImport("wintrust.dll")]
        private static extern bool CryptCATCatalogInfoFromContext(IntPtr catalog,
            ref CATALOG_INFO info, uint flags);

        /// <summary>
        /// The catalog context is released through the admin context it came from, so it must go
        /// before that admin context is released.
        /// </summary>
        [DllImport("wintrust.dll")]
        private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin,
            IntPtr catalog, uint flags);

        [DllImport("wintrust.dll")]
        private static extern bool CryptCATAdminReleaseContext(IntPtr admin, uint flags);

        // Katalog mit einem Eintrag zur Pruefsumme der Datei.
        public static string SystemCatalog(string file)
        {
            // Tries SHA256 first and then SHA1; the first algorithm whose hash appears in a
            // catalog wins. If both fail, the result is "".
            foreach (string algorithm in new string[] { "SHA256", "SHA1" })
            {
                IntPtr admin = IntPtr.Zero;
                IntPtr catalog = IntPtr.Zero;
                // Copied into a local because the GUID is passed by ref.
                Guid subsystem = DriverCatalogs;
                try
                {
                    // continue inside try still runs finally, which releases only the handles that
                    // are non-zero.
                    if (!CryptCATAdminAcquireContext2(out admin, ref subsystem, algorithm,
                        IntPtr.Zero, 0))
                    {
                        continue;
                    }

                    // 64 bytes leave room for a digest of up to 512 bits. length is in/out and
                    // becomes the real digest size, for example 32 bytes for SHA256.
                    byte[] digest = new byte[64];
                    uint length = (uint)digest.Length;
                    // The file is open only while its hash is computed. A missing or locked file
                    // throws, which is caught, so the next algorithm is tried.
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                        FileShare.Read))
                    {
                        if (!CryptCATAdminCalcHashFromFileHandle2(admin, stream.SafeFileHandle,
                            ref length, digest, 0))
                        {
                            continue;
                        }
                    }

                    // Only the first matching catalog is used; the enumeration is not continued.
                    catalog = CryptCATAdminEnumCatalogFromHash(admin, digest, length, 0,
                        IntPtr.Zero);
                    if (catalog == IntPtr.Zero)
                    {
                        continue;
                    }

                    CATALOG_INFO info = new CATALOG_INFO();
                    // One uint plus 260 inline UTF-16 characters gives 4 + 520 = 524 bytes.
                    info.size = (uint)Marshal.SizeOf(typeof(CATALOG_INFO));
                    if (CryptCATCatalogInfoFromContext(catalog, ref info, 0)
                        && !String.IsNullOrEmpty(info.file))
                    {
                        return info.file;
                    }
                }
                catch (Exception)
                {
                    // naechstes Hashverfahren
                }
                finally
                {
                    // admin and catalog are declared inside the loop, so each pass starts from
                    // zero. The catalog is released first because its release needs the admin
                    // handle.
                    if (catalog != IntPtr.Zero)
                    {
                        CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
                    }
                    if (admin != IntPtr.Zero)
                    {
                        CryptCATAdminReleaseContext(admin, 0);
                    }
                }
            }

            return "";
        }

        // ---------------------------------------------------------------
        // TPM-Version nach dem TCG-TBS-Dienst
        // ---------------------------------------------------------------

        [StructLayout(LayoutKind.Sequential)]
        private struct TPM_DEVICE_INFO
        {
            public uint structVersion;
            /// <summary>
            /// Any value other than 1 or 2 maps to an empty version string.
            /// </summary>
            public uint tpmVersion; // 1 = TPM 1.2, 2 = TPM 2.0
            public uint tpmInterfaceType;
            public uint tpmImpRevision;
        }

        /// <summary>
        /// The first argument is the size of the output structure in bytes.
        /// </summary>
        [DllImport("tbs.dll")]
        private static extern uint Tbsi_GetDeviceInfo(uint size, out TPM_DEVICE_INFO info);

        // TPM-Version aus Windows, leere Angabe bei Fehler oder unbekannter Version.
        public static string TpmVersion()
        {
            try
            {
                TPM_DEVICE_INFO info;
                // 16 bytes is four uint fields. A non-zero result is an error and gives "".
                if (Tbsi_GetDeviceInfo(16, out info) != 0)
                {
                    return "";
                }

                return info.tpmVersion == 2 ? "2.0" : info.tpmVersion == 1 ? "1.2" : "";
            }
            catch
            {
                // Also covers a missing tbs.dll.
                return "";
            }
        }

        // ---------------------------------------------------------------
        // Volumes: Volumeschluessel, Dateisystemeigenschaften, Pfadnormalisierung
        // ---------------------------------------------------------------

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint,
            StringBuilder volumeName, uint size);

        // Volumeschluessel des Laufwerks, leer ohne gueltigen Laufwerksbuchstaben.
        public static string VolumeKey(string drive)
        {
            try
            {
                // A 64-character buffer whose capacity is passed as the size.
                StringBuilder name = new StringBuilder(64);
                // Normalises the input to one trailing backslash: "C:" and "C:\\" both become
                // "C:\", and null becomes "\".
                string root = (drive ?? "").TrimEnd('\\') + "\\";
                // Length 3 accepts only drive-letter roots such as "C:\". UNC or folder paths
                // return "" without calling the API, because the && stops early.
                return root.Length == 3 && GetVolumeNameForVolumeMountPointW(root, name, (uint)name.Capacity)
                    ? name.ToString()
                    : "";
            }
            catch
            {
                return "";
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathNameW(string path, StringBuilder root, uint size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationW(string root, StringBuilder name,
            uint nameSize, out uint serial, out uint maxComponent, out uint flags,
            StringBuilder fileSystem, uint fileSystemSize);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathNameW(string path, StringBuilder longPath,
            uint size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetShortPathNameW(string path, StringBuilder shortPath,
            uint size);

        /// <summary>
        /// Public so that callers can test the flags returned by VolumeFlags.
        /// </summary>
        public const uint FILE_PERSISTENT_ACLS = 0x00000008;
        public const uint FILE_READ_ONLY_VOLUME = 0x00080000;
        /// <summary>
        /// Compared with GetDriveTypeW in RemoteRoot.
        /// </summary>
        private const uint DRIVE_REMOTE = 4;

        // Stamm des Volumes, zu dem der Pfad gehoert, sonst der Stamm des Pfades.
        public static string VolumeRoot(string path)
        {
            try
            {
                // Finds the mount point that contains the path, which can be a folder on a mounted
                // volume rather than a drive root.
                StringBuilder root = new StringBuilder(1024);
                if (GetVolumePathNameW(path, root, (uint)root.Capacity) && root.Length > 0)
                {
                    // Normalised to exactly one trailing backslash, like RootOf.
                    return root.ToString().TrimEnd('\\') + "\\";
                }
            }
            catch
            {
            }

            // Reached when the call fails, returns empty text or throws.
            return RootOf(path);
        }

        public static string RootOf(string path)
        {
            try
            {
                // "C:\x\y" gives "C:\" and "\\server\share\x" gives "\\server\share\". A relative
                // path has an empty root and gives "". Exceptions from an invalid path also give
                // "".
                string root = Path.GetPathRoot(path ?? "") ?? "";
                return root.Length == 0 ? "" : root.TrimEnd('\\') + "\\";
            }
            catch
            {
                return "";
            }
        }

        public static bool VolumeFlags(string root, out uint flags, out string fileSystem)
        {
            flags = 0;
            fileSystem = "";
            try
            {
                uint serial, maxComponent;
                StringBuilder fileSystemName = new StringBuilder(64);
                // A null name buffer with size 0 skips the volume label. flags receives the file
                // system flag bits.
                if (!GetVolumeInformationW(root, null, 0, out serial, out maxComponent,
                    out flags, fileSystemName, (uint)fileSystemName.Capacity))
                {
                    // Cleared because the failed call may have written to flags.
                    flags = 0;
                    return false;
                }

                fileSystem = fileSystemName.ToString();
                return true;
            }
            catch
            {
                flags = 0;
                fileSystem = "";
                return false;
            }
        }

        // Netzlaufwerk, sowohl ein zugeordneter Buchstabe als auch ein UNC-Pfad
        public static bool RemoteRoot(string root)
        {
            string value = root ?? "";
            // The long UNC form "\\?\UNC\server\share" is remote.
            if (value.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // A plain "\\server\share" is remote. The "\\?\" and "\\.\" prefixes are left to
            // GetDriveTypeW below.
            if (value.StartsWith("\\\\", StringComparison.Ordinal)
                && !value.StartsWith("\\\\?\\", StringComparison.Ordinal)
                && !value.StartsWith("\\\\.\\", StringComparison.Ordinal))
            {
                return true;
            }
            // Empty input is false without an API call.
            if (value.Length == 0)
            {
                return false;
            }

            try
            {
                // A mapped letter such as "Z:\" reports DRIVE_REMOTE.
                return GetDriveTypeW(value) == DRIVE_REMOTE;
            }
            catch
            {
                return false;
            }
        }

        public static string LongPath(string path)
        {
            try
            {
                StringBuilder buffer = new StringBuilder(1024);
                // The return value is the number of characters copied without the NUL on success,
                // the size needed including the NUL when the buffer is too small, or 0 on failure.
                uint length = GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
                // A result above the capacity is the needed size, so the call is retried once with
                // one extra character.
                if (length > buffer.Capacity)
                {
                    buffer = new StringBuilder((int)length + 1);
                    length = GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
                }

                // Any failure returns the input unchanged, so callers always get a usable path
                // back.
                return length > 0 && length <= buffer.Capacity ? buffer.ToString() : path;
            }
            catch
            {
                return path;
            }
        }

        public static string ShortPath(string path)
        {
            try
            {
                StringBuilder buffer = new StringBuilder(1024);
                // A single call without a retry. A result that needs more than 1024 characters, or
                // any failure, returns the input.
                uint length = GetShortPathNameW(path, buffer, (uint)buffer.Capacity);
                return length > 0 && length <= buffer.Capacity ? buffer.ToString() : path;
            }
            catch
            {
                return path;
            }
        }

        // ---------------------------------------------------------------
        // Berechtigung des Anmeldekontos fuer Unterordnerpfade
        // ---------------------------------------------------------------

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateToken(IntPtr token, int level, out IntPtr duplicate);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetFileSecurityW(string file, uint information,
            byte[] descriptor, uint length, out uint needed);

        [DllImport("advapi32.dll")]
        private static extern void MapGenericMask(ref uint mask, ref GENERIC_MAPPING mapping);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AccessCheck(byte[] descriptor, IntPtr token, uint desired,
            ref GENERIC_MAPPING mapping, byte[] privileges, ref uint privilegesLength,
            out uint granted, out bool status);

        /// <summary>
        /// The field order must match the native structure, because it is passed by ref to
        /// MapGenericMask and AccessCheck.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GENERIC_MAPPING
        {
            public uint GenericRead;
            public uint GenericWrite;
            public uint GenericExecute;
            public uint GenericAll;
        }

        /// <summary>
        /// Enough access to duplicate the process token and to query it.
        /// </summary>
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_QUERY = 0x0008;
        private const int SecurityImpersonation = 2;

        /// <summary>
        /// Security parts requested from GetFileSecurityW. The label part is optional and is
        /// dropped on the second attempt in MayAddSubfolder.
        /// </summary>
        private const uint OWNER_SECURITY_INFORMATION = 0x00000001;
        private const uint GROUP_SECURITY_INFORMATION = 0x00000002;
        private const uint DACL_SECURITY_INFORMATION = 0x00000004;
        private const uint LABEL_SECURITY_INFORMATION = 0x00000010;

        private const uint FILE_ADD_SUBDIRECTORY = 0x00000004;

        /// <summary>
        /// The generic-to-specific mapping for file objects, handed to MapGenericMask and
        /// AccessCheck.
        /// </summary>
        private const uint FileGenericRead = 0x00120089;
        private const uint FileGenericWrite = 0x00120116;
        private const uint FileGenericExecute = 0x001200A0;
        private const uint FileAllAccess = 0x001F01FF;

        // Darf das laufende Konto im Ordner Unterordner anlegen:
        // 1 ja, 0 nein, -1 nicht pruefbar.
        public static int MayAddSubfolder(string folder, out string why)
        {
            why = "";
            IntPtr token = IntPtr.Zero;
            IntPtr impersonation = IntPtr.Zero;
            try
            {
                // The first attempt also reads the integrity label, so AccessCheck takes it into
                // account. If that read fails, the descriptor is read again without the label, and
                // why then comes from the second attempt.
                byte[] descriptor = FileSecurity(folder,
                    DACL_SECURITY_INFORMATION | OWNER_SECURITY_INFORMATION
                    | GROUP_SECURITY_INFORMATION | LABEL_SECURITY_INFORMATION, out why);
                if (descriptor == null)
                {
                    descriptor = FileSecurity(folder, DACL_SECURITY_INFORMATION
                        | OWNER_SECURITY_INFORMATION | GROUP_SECURITY_INFORMATION, out why);
                }

                if (descriptor == null)
                {
                    // Neither read worked, so the result is -1 with the last GetFileSecurity error
                    // in why.
                    return -1;
                }

                // AccessCheck needs an impersonation token, so the primary process token is opened
                // only in order to be duplicated below.
                if (!OpenProcessToken(GetCurrentProcess(),
                    TOKEN_DUPLICATE | TOKEN_QUERY, out token))
                {
                    why = "OpenProcessToken " + Marshal.GetLastWin32Error()
                        .ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return -1;
                }

                if (!DuplicateToken(token, SecurityImpersonation, out impersonation))
                {
                    why = "DuplicateToken " + Marshal.GetLastWin32Error()
                        .ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return -1;
                }

                GENERIC_MAPPING mapping = new GENERIC_MAPPING();
                mapping.GenericRead = FileGenericRead;
                mapping.GenericWrite = FileGenericWrite;
                mapping.GenericExecute = FileGenericExecute;
                mapping.GenericAll = FileAllAccess;
                // desired holds only a specific right. MapGenericMask changes only generic bits,
                // so the mask still asks just for adding a subdirectory.
                uint desired = FILE_ADD_SUBDIRECTORY;
                MapGenericMask(ref desired, ref mapping);

                // A 256-byte buffer for the privilege set, with its length passed in/out.
                uint privilegesLength = 256;
                byte[] privileges = new byte[privilegesLength];
                uint granted;
                bool status;
                // A false return means the check itself failed and gives -1. A denied right comes
                // back as success with status false.
                if (!AccessCheck(descriptor, impersonation, desired, ref mapping,
                    privileges, ref privilegesLength, out granted, out status))
                {
                    why = "AccessCheck " + Marshal.GetLastWin32Error()
                        .ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return -1;
                }

                // The result is 1 only if the check passed and the granted mask contains the
                // add-subdirectory bit; otherwise it is 0.
                return status && (granted & FILE_ADD_SUBDIRECTORY) != 0 ? 1 : 0;
            }
            catch (Exception ex)
            {
                why = ex.GetType().Name;
                return -1;
            }
            finally
            {
                // Whichever path returned, each handle that was opened is closed here.
                if (impersonation != IntPtr.Zero)
                {
                    CloseHandle(impersonation);
                }

                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
        }

        private static byte[] FileSecurity(string path, uint information, out string why)
        {
            why = "";
            uint length;
            // A size probe with no buffer. The call fails and reports the descriptor length in
            // length.
            GetFileSecurityW(path, information, null, 0, out length);
            // The error is read straight after the probe, before any other call can overwrite it.
            int err = Marshal.GetLastWin32Error();
            // A length of zero means the probe failed for a reason other than buffer size, so
            // there is no descriptor to read.
            if (length == 0)
            {
                why = "GetFileSecurity " + err.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                return null;
            }

            byte[] descriptor = new byte[length];
            // The second call uses the exact size from the probe.
            if (!GetFileSecurityW(path, information, descriptor, length, out length))
            {
                why = "GetFileSecurity " + Marshal.GetLastWin32Error()
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                return null;
            }

            return descriptor;
        }

        // ---------------------------------------------------------------
        // Dateisystemfilter (Filtertreiber, cldflt)
        // ---------------------------------------------------------------

        // Cloud-Dateifilter: Syncstamm eines Ordners, etwa unter OneDrive.
        private const int CF_SYNC_ROOT_INFO_PROVIDER = 2;
        private const int ProviderNameChars = 256;
        /// <summary>
        /// Public so that a SyncRootCall implementation can return it to signal a folder outside
        /// any sync root.
        /// </summary>
        public const int NotUnderSyncRoot = unchecked((int)0x80070186);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CfGetSyncRootInfoByPath(string filePath, int infoClass,
            byte[] infoBuffer, uint infoBufferLength, out uint returnedLength);

        // Anbieter des Syncstamms ueber dem Ordner: 1 gefunden, 0 kein Syncstamm
        // (NotUnderSyncRoot), -1 Fehler mit Begruendung.
        public delegate int SyncRootCall(string path, int infoClass,
            byte[] buffer, uint length, out uint returned);
        /// <summary>
        /// Has the same shape as the simple SyncRootProvider overload, so that method can be passed
        /// where this delegate is expected.
        /// </summary>
        public delegate int SyncRootProbe(string folder, out string provider, out string why);

        /// <summary>
        /// Adapts the cldapi import to the SyncRootCall shape.
        /// </summary>
        private static int AskCloudFiles(string path, int infoClass, byte[] buffer, uint length,
            out uint returned)
        {
            return CfGetSyncRootInfoByPath(path, infoClass, buffer, length, out returned);
        }

        public static int SyncRootProvider(string folder, out string provider, out string why)
        {
            // Binds the real cldapi call to the overload that does the work.
            return SyncRootProvider(AskCloudFiles, folder, out provider, out why);
        }

        /// <summary>
        /// call is any function of the SyncRootCall shape, so the buffer parsing below can run
        /// against a different call.
        /// </summary>
        public static int SyncRootProvider(SyncRootCall call, string folder, out string provider,
            out string why)
        {
            provider = "";
            why = "";
            try
            {
                // 4 leading bytes, then a 256-character name and a 256-character version in
                // UTF-16: 4 + 256 * 2 + 256 * 2 = 1028 bytes.
                byte[] buffer = new byte[ProviderNameChars * 2 * 2 + 4];
                uint returned;
                int err = call(folder, CF_SYNC_ROOT_INFO_PROVIDER, buffer, (uint)buffer.Length,
                    out returned);
                // Outside any sync root: returns 0 with an empty provider and empty why.
                if (err == NotUnderSyncRoot)
                {
                    return 0;
                }
                if (err != 0)
                {
                    // Other HRESULTs are shown as eight hex digits; for example, err =
                    // unchecked((int)0x80004005) gives "HRESULT 0x80004005".
                    why = "HRESULT 0x" + err.ToString("X8",
                        System.Globalization.CultureInfo.InvariantCulture);
                    return -1;
                }

                // Decodes the 256-character name at offset 4 and ignores the version part that
                // follows.
                string name = Encoding.Unicode.GetString(buffer, 4, ProviderNameChars * 2);
                // Cuts at the first NUL, since shorter names are padded inside the fixed field.
                int terminator = name.IndexOf('\0');
                provider = (terminator >= 0 ? name.Substring(0, terminator) : name).Trim();
                return 1;
            }
            catch (DllNotFoundException)
            {
                // Thrown when cldapi.dll cannot be loaded, so the result is -1 with a reason.
                why = "cldapi.dll fehlt";
                return -1;
            }
            catch (EntryPointNotFoundException)
            {
                // Thrown when the DLL loads but lacks the export.
                why = "CfGetSyncRootInfoByPath fehlt";
                return -1;
            }
            catch (Exception ex)
            {
                why = ex.GetType().Name;
                return -1;
            }
        }

        /// <summary>
        /// Used by RemoteRoot for roots that are not recognised by their prefix.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetDriveTypeW(string root);

        // ---------------------------------------------------------------
        // Benutzerkonto und Administratorrechte
        // ---------------------------------------------------------------

        // Wahr, wenn der Prozess mit Administratorrechten laeuft.
        public static bool Elevated()
        {
            try
            {
                // Checks the current process token. Under UAC, an administrator running unelevated
                // has a filtered token and gets false.
                using (System.Security.Principal.WindowsIdentity identity
                    = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    return new System.Security.Principal.WindowsPrincipal(identity).IsInRole(
                        System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                // Any failure reading the identity is treated as not elevated.
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Ordnerwahl: IFileOpenDialog mit Ordneroption, leerer Text bei Abbruch
        // ---------------------------------------------------------------

        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }

        /// <summary>
        /// Members must follow the native vtable order. Calls use GetDisplayName to read the chosen
        /// path.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
            InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr context, ref Guid handler, ref Guid id, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        }

        /// <summary>
        /// Declared flat, with the modal Show first and the file dialog methods after it, in vtable
        /// order.
        /// </summary>
        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"),
            InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so PickFolder can tell a cancel
            /// apart from a failure.
            /// </summary>
            [PreserveSig]
            int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr types);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
        }

        /// <summary>
        /// PreserveSig = false turns a failed HRESULT into an exception, which PickFolder's catch
        /// handles.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(string path, IntPtr context,
            ref Guid id, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

        private static IFileOpenDialog PrepareFolderDialog(string title, string start)
        {
            // Casting the ComImport class creates the COM dialog object, and the caller must
            // release it.
            IFileOpenDialog dialog = (IFileOpenDialog)new FileOpenDialog();
            uint options;
            // Existing options are kept and the folder-picking flags are added to them.
            dialog.GetOptions(out options);
            dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_NOCHANGEDIR);
            if (!String.IsNullOrEmpty(title))
            {
                dialog.SetTitle(title);
            }

            // The start folder is set only when it exists. The shell item is released here once it
            // has been handed to SetFolder.
            if (!String.IsNullOrEmpty(start) && Directory.Exists(start))
            {
                Guid id = typeof(IShellItem).GUID;
                IShellItem item;
                SHCreateItemFromParsingName(start, IntPtr.Zero, ref id, out item);
                dialog.SetFolder(item);
                Marshal.ReleaseComObject(item);
            }

            return dialog;
        }

        // Zielordner per Dialog, Abbruch ergibt leeren Text. Bei COM-Fehlern dient
        // der FolderBrowserDialog als Ersatz.
        public static string PickFolder(IWin32Window owner, string title, string start)
        {
            IFileOpenDialog dialog = null;
            try
            {
                dialog = PrepareFolderDialog(title, start);
                // A null owner shows the dialog without a parent window.
                int hr = dialog.Show(owner == null ? IntPtr.Zero : owner.Handle);
                if (hr == Cancelled)
                {
                    return "";
                }

                // Other failures are thrown, so the catch block shows the FolderBrowserDialog
                // instead.
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                IShellItem item;
                dialog.GetResult(out item);
                string path;
                item.GetDisplayName(SIGDN_FILESYSPATH, out path);
                Marshal.ReleaseComObject(item);
                // GetDisplayName may give null, which is returned as "".
                return path ?? "";
            }
            catch (Exception)
            {
                // Any exception, from preparation, Show or reading the result, leads to this
                // second dialog. A user cancel in the COM dialog never gets here.
                using (FolderBrowserDialog folder = new FolderBrowserDialog())
                {
                    folder.Description = title ?? "";
                    // A start path the fallback dialog rejects is ignored, so the dialog opens at
                    // its default folder.
                    try
                    {
                        if (!String.IsNullOrEmpty(start) && Directory.Exists(start))
                        {
                            folder.SelectedPath = start;
                        }
                    }
                    catch
                    {
                    }

                    return folder.ShowDialog(owner) == DialogResult.OK ? folder.SelectedPath : "";
                }
            }
            finally
            {
                // The COM dialog is released even when the fallback was used, and release errors
                // are swallowed.
                if (dialog != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(dialog);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // Verwertbarer Start fuer den Ordnerdialog: vorhandener Ordner, sonst der
        // naechste vorhandene uebergeordnete Ordner.
        public static string ExistingFolder(string path)
        {
            try
            {
                string candidate = (path ?? "").Trim();
                // Relative or empty input returns "" because no folder can be searched for.
                if (candidate.Length == 0 || !Path.IsPathRooted(candidate))
                {
                    return "";
                }

                // Walks up one level at a time. If only "C:\a" exists, "C:\a\b\c" goes to "C:\a\b"
                // and then to "C:\a". A missing drive ends at a null parent of the root, which
                // gives "".
                while (candidate.Length > 0 && !Directory.Exists(candidate))
                {
                    candidate = Path.GetDirectoryName(candidate) ?? "";
                }

                return candidate;
            }
            catch
            {
                return "";
            }
        }

        // Prueft, was der COM-Dialog hergibt, ohne ihn anzuzeigen.
        public static string FolderDialogProbe(string title, string start)
        {
            // Unlike PickFolder, this method lets exceptions reach the caller and has no fallback
            // dialog.
            IFileOpenDialog dialog = PrepareFolderDialog(title, start);
            try
            {
                IShellItem item;
                // Reads the folder the dialog would open in, without showing it.
                dialog.GetFolder(out item);
                string path;
                item.GetDisplayName(SIGDN_FILESYSPATH, out path);
                Marshal.ReleaseComObject(item);
                return path ?? "";
            }
            finally
            {
                // Released on every path, including when reading the folder throws.
                Marshal.ReleaseComObject(dialog);
            }
        }
    }
}
