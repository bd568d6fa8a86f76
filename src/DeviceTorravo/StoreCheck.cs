/*
 * Decides whether the program's folder can take the store folder and explains the outcome. Decide
 * resolves the path, reads the volume flags, and applies its rules in order, returning at the
 * first one that holds; the notes it gathers are joined into Detail in a finally block, so early
 * returns carry them too. DecideInTime runs Decide on a background thread and treats a late or
 * missing answer as writable. TemporaryFolders, LongFull and Within serve the last rule by
 * comparing long-form paths. ReasonText, ReasonSentence and Remedy map a Rule value to translated
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace DeviceTorravo
{
    // Prüft, ob der Ordner, in dem das Programm läuft, die Sicherung aufnehmen kann.
    //
    // Reihenfolge nach Schwere (genau eine Regel greift):
    //   „unbekannt“          kein voller Pfad
    //   „schreibgeschuetzt“  das Volume meldet FILE_READ_ONLY_VOLUME
    //   „datei“              im Ordner liegt eine Datei „Device-TorraVo“
    //   „rechte“             im vorhandenen Ordner darf kein Unterordner angelegt werden
    //                        (auf einer Freigabe nicht geprüft)
    //   „voruebergehend“     unter einem vorübergehenden Ordner von Windows
    //
    // Antwortet die Prüfung nicht in der Frist, gilt der Ort als beschreibbar.
    internal sealed class StoreCheck
    {
        /// <summary>
        /// These values are stored in Rule and are the case labels of the three text methods below.
        /// </summary>
        public const string Unknown = "unbekannt";
        public const string ReadOnly = "schreibgeschuetzt";
        public const string NoRights = "rechte";
        public const string IsFile = "datei";
        public const string Temporary = "voruebergehend";

        public string Folder = "";
        public string Rule = "";                   // "" = beschreibbar
        public string Detail = "";
        /// <summary>
        /// Marks that something could not be determined. It can be true while Rule is empty, for
        /// example after a timeout, unreadable volume flags or an exception, and the place then
        /// still counts as writable.
        /// </summary>
        public bool Failed;
        public long Milliseconds;

        public bool Writable { get { return Rule.Length == 0; } }

        /// <summary>
        /// All five rules, in a different order from the one Decide checks them in.
        /// </summary>
        public static readonly string[] Rules =
        {
            Unknown, ReadOnly, NoRights, IsFile, Temporary,
        };

        public static string ReasonText(string rule)
        {
            // A null or empty rule, or any unknown value, falls to default and gives "", so a
            // writable result has no text.
            switch (rule ?? "")
            {
                case Unknown: return Lang.T("Ordner des Programms unbekannt");
                case ReadOnly: return Lang.T("Laufwerk schreibgeschützt");
                case NoRights: return Lang.T("keine Schreibrechte");
                case IsFile: return Lang.T("dort liegt eine Datei „Device-TorraVo“");
                case Temporary: return Lang.T("vorübergehender Ordner von Windows");
                default: return "";
            }
        }

        public static string ReasonSentence(string rule)
        {
            switch (rule ?? "")
            {
                case Unknown: return Lang.T("Windows nennt den Ordner des Programms nicht.");
                case ReadOnly: return Lang.T("Das Laufwerk des Programms ist schreibgeschützt (CD/DVD, eingebundenes Abbild oder gesperrte Speicherkarte).");
                case NoRights: return Lang.T("Der angemeldete Benutzer darf im Ordner des Programms keinen Ordner anlegen.");
                case IsFile: return Lang.T("Im Ordner des Programms liegt eine Datei mit dem Namen „Device-TorraVo“.");
                case Temporary: return Lang.T("Das Programm läuft aus einem vorübergehenden Ordner, den Windows wieder löscht (aus einer ZIP-Datei oder einem Mailanhang gestartet).");
                default: return "";
            }
        }

        public static string Remedy(string rule)
        {
            switch (rule ?? "")
            {
                case Unknown: return Lang.T("Abhilfe: das Programm in einen eigenen Ordner kopieren und von dort starten.");
                case ReadOnly: return Lang.T("Abhilfe: das Programm auf einen beschreibbaren Stick oder in einen beschreibbaren Ordner kopieren und von dort starten.");
                case NoRights: return Lang.T("Abhilfe: das Programm in einen Ordner kopieren, in dem der Anwender schreiben darf (etwa auf den Stick), und von dort starten.");
                case IsFile: return Lang.T("Abhilfe: die Datei „Device-TorraVo“ neben dem Programm umbenennen oder verschieben.");
                case Temporary: return Lang.T("Abhilfe: die ZIP-Datei zuerst in einen eigenen Ordner entpacken – etwa auf den Stick oder eine Freigabe, nicht in den Ordner des Mailanhangs – und das Programm von dort starten.");
                default: return "";
            }
        }

        // Prüfung in einem eigenen Faden; ohne Antwort in der Frist gilt der Ort als beschreibbar.
        public static StoreCheck DecideInTime(string folder, int wait)
        {
            StoreCheck result = null;
            Stopwatch watch = Stopwatch.StartNew();
            // Passing -1 to Decide means the real volume flags are read. The worker writes result,
            // which is read here only after Join has returned true.
            Thread worker = new Thread(() => { result = Decide(folder, -1L); });
            // As a background thread, a worker that hangs does not keep the process alive; if Join
            // times out, its late result is simply dropped.
            worker.IsBackground = true;
            worker.Name = "StoreCheck";
            worker.Start();
            if (worker.Join(wait) && result != null)
                return result;
            // The fallback leaves Rule empty, so Writable is true while Failed records the missing
            // answer.
            return new StoreCheck
            {
                Folder = folder ?? "",
                Failed = true,
                Milliseconds = watch.ElapsedMilliseconds,
                Detail = "keine Antwort in " + wait.ToString(CultureInfo.InvariantCulture) + " ms – gilt als beschreibbar",
            };
        }

        public static StoreCheck Decide(string folder, long posedFlags)
        {
            return Decide(folder, posedFlags, false);
        }

        // posedFlags >= 0 ersetzt die Flags des Volumes, posedShare stellt eine Freigabe.
        public static StoreCheck Decide(string folder, long posedFlags, bool posedShare)
        {
            StoreCheck check = new StoreCheck();
            Stopwatch watch = Stopwatch.StartNew();
            List<string> notes = new List<string>();
            try
            {
                // A null folder becomes "", which fails FullPath and leads to Unknown with the
                // note "Ordner unbekannt"; a relative path such as "Tools" gets "kein voller
                // Pfad".
                string given = (folder ?? "").Trim();
                check.Folder = given;
                if (!Options.FullPath(given))
                {
                    check.Rule = Unknown;
                    notes.Add(given.Length == 0 ? "Ordner unbekannt" : "kein voller Pfad");
                    return check;
                }

                string full = Path.GetFullPath(given);
                string marker = Path.Combine(full, MainWindow.StoreName);
                bool markerIsFile = File.Exists(marker);
                string existing;
                // Picks the folder whose rights are tested: none if the marker is a file, the
                // marker itself if it already exists as a folder, otherwise what
                // Native.ExistingFolder returns for full.
                if (markerIsFile)
                    existing = "";
                else if (Directory.Exists(marker))
                    existing = marker;
                else
                    existing = Native.ExistingFolder(full);
                // The volume root is taken from the existing folder when there is one.
                string root = Native.VolumeRoot(existing.Length > 0 ? existing : full);

                uint flags = 0;
                string fileSystem = "";
                bool known;
                // A non-negative posedFlags replaces the volume's flags and counts as known. With
                // -1 and no root, known is false and VolumeFlags is not called.
                if (posedFlags >= 0)
                {
                    flags = (uint)posedFlags;
                    fileSystem = "gestellt";
                    known = true;
                }
                else
                {
                    known = root.Length > 0 && Native.VolumeFlags(root, out flags, out fileSystem);
                }

                bool hasAcls = (flags & Native.FILE_PERSISTENT_ACLS) != 0;
                bool readOnly = (flags & Native.FILE_READ_ONLY_VOLUME) != 0;
                bool share = posedShare || Native.RemoteRoot(root);

                notes.Add("Volume " + root + (share ? " (Freigabe)" : "")
                    + (known
                        ? " · " + fileSystem + " · Rechte im Dateisystem " + (hasAcls ? "ja" : "nein") + " · schreibgeschützt " + (readOnly ? "ja" : "nein")
                        : " · Angaben nicht lesbar"));
                // Unreadable flags only set Failed. The read-only and rights rules are then
                // skipped because they need known, but the temporary-folder rule still applies.
                if (!known)
                    check.Failed = true;

                if (known && readOnly)
                {
                    check.Rule = ReadOnly;
                    return check;
                }

                if (markerIsFile)
                {
                    check.Rule = IsFile;
                    notes.Add("Device-TorraVo ist eine Datei");
                    return check;
                }

                // On a share the rights test is skipped, and the place counts as writable.
                if (known && hasAcls && share)
                {
                    notes.Add("Rechte auf einer Freigabe nicht geprüft (der Server kann eine andere Anmeldung sehen als dieser Rechner): beschreibbar");
                }
                else if (known && hasAcls)
                {
                    // Marks the result as failed when there is no existing folder to test, and
                    // carries on.
                    if (existing.Length == 0)
                    {
                        check.Failed = true;
                        notes.Add("kein vorhandener Ordner auf dem Weg");
                    }
                    else
                    {
                        string why;
                        // MayAddSubfolder returns 1 for yes, 0 for no, and a negative value when
                        // this cannot be decided. Only 0 gives NoRights; a negative value just
                        // sets Failed and the checks go on.
                        int may = Native.MayAddSubfolder(existing, out why);
                        string answer = may == 1 ? "ja" : may == 0 ? "nein" : "nicht feststellbar (" + why + ")";
                        notes.Add("Ordner anlegen in " + existing + ": " + answer);
                        if (may == 0)
                        {
                            check.Rule = NoRights;
                            return check;
                        }
                        if (may < 0)
                            check.Failed = true;
                    }
                }
                else if (known)
                {
                    // A volume without persistent ACLs is treated as writable without any test.
                    notes.Add("ohne Rechte im Dateisystem: beschreibbar");
                }

                // Both this path and the temporary folders are in long form, so a short spelling
                // of the same folder still matches.
                string longPath = LongFull(full);
                foreach (string temp in TemporaryFolders())
                {
                    if (Within(longPath, temp))
                    {
                        check.Rule = Temporary;
                        notes.Add("liegt unter " + temp);
                        return check;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves Rule empty, so the place counts as writable; only the
                // exception's type name is noted.
                check.Rule = "";
                check.Failed = true;
                notes.Add("Prüfung gescheitert: " + ex.GetType().Name);
            }
            finally
            {
                // Runs after every return inside try, so Milliseconds and Detail are always
                // filled, with notes joined by " · " in the order they were added.
                check.Milliseconds = watch.ElapsedMilliseconds;
                check.Detail = string.Join(" · ", notes.ToArray());
            }
            return check;
        }

        // die vorübergehenden Ordner von Windows: TEMP und der Cache des Internets
        public static List<string> TemporaryFolders()
        {
            List<string> folders = new List<string>();
            string temp = "";
            string cache = "";
            // Each lookup swallows its own exception, and empty results are left out, so the list
            // holds between 0 and 2 entries.
            try { temp = LongFull(Path.GetTempPath()); } catch { }
            try
            {
                // DoNotVerify returns the path even if that folder does not exist yet.
                cache = LongFull(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache, Environment.SpecialFolderOption.DoNotVerify));
            }
            catch { }
            if (temp.Length > 0) folders.Add(temp);
            if (cache.Length > 0) folders.Add(cache);
            return folders;
        }

        // voller Pfad in langer Schreibweise, ohne abschließenden Backslash; "" wenn kein voller Pfad
        public static string LongFull(string path)
        {
            try
            {
                string full = (path ?? "").Trim();
                if (!Options.FullPath(full)) return "";
                full = Path.GetFullPath(full);
                string root = Path.GetPathRoot(full) ?? "";
                // Strips trailing backslashes but stops at the root, so "C:\Temp\" becomes
                // "C:\Temp" while "C:\" stays "C:\".
                while (full.Length > root.Length && full.EndsWith("\\", StringComparison.Ordinal))
                    full = full.Substring(0, full.Length - 1);

                // bis zum ersten vorhandenen Teil hinaufgehen, den Rest merken
                string existing = full;
                string rest = "";
                // Climbs to the nearest existing part and keeps the missing tail in rest. Example:
                // if "C:\T\new\sub" does not exist but "C:\T" does, existing ends as "C:\T" and
                // rest as "new\sub".
                while (existing.Length > 0 && !Directory.Exists(existing) && !File.Exists(existing))
                {
                    string parent = Path.GetDirectoryName(existing);
                    if (string.IsNullOrEmpty(parent))
                    {
                        existing = "";
                        break;
                    }
                    string name = Path.GetFileName(existing);
                    rest = rest.Length == 0 ? name : name + "\\" + rest;
                    existing = parent;
                }
                // When no part exists, the full path is returned unchanged, not in long form.
                if (existing.Length == 0) return full;

                // Only the existing part is passed to Native.LongPath; the missing tail is
                // appended unchanged.
                string result = Native.LongPath(existing);
                if (rest.Length > 0)
                    result = Path.Combine(result, rest);
                string resultRoot = Path.GetPathRoot(result) ?? "";
                // Trims again, since combining with rest or the long form may leave a trailing
                // backslash.
                while (result.Length > resultRoot.Length && result.EndsWith("\\", StringComparison.Ordinal))
                    result = result.Substring(0, result.Length - 1);
                return result;
            }
            catch
            {
                return "";
            }
        }

        public static bool Within(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
            // Both get exactly one trailing backslash, so "C:\Temp2" is not within "C:\Temp",
            // while "C:\Temp" is within itself.
            string p = path.TrimEnd('\\') + "\\";
            string f = folder.TrimEnd('\\') + "\\";
            // A folder made only of backslashes shrinks to "\" (length 1) and matches nothing; the
            // comparison ignores case.
            return f.Length > 1 && p.StartsWith(f, StringComparison.OrdinalIgnoreCase);
        }
    }
}
