using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace DeviceTorravo
{
    // Prüft, ob die Ablage in einem Ordner liegt, den OneDrive hochlädt.
    //
    //   „variable“        die Ablage liegt unter dem Ordner einer der Umgebungsvariablen
    //                     OneDriveCommercial, OneDrive, OneDriveConsumer (ohne weitere Frage)
    //   „synchronisiert“  sonst meldet Cloud-Files für den nächsten vorhandenen Ordner einen
    //                     Synchronisierungsstamm von OneDrive (etwa eine Bibliothek)
    //   „“                kein Hinweis; eine Freigabe wird nicht gefragt
    internal sealed class OneDriveCheck
    {
        public static readonly string[] VariableNames = { "OneDriveCommercial", "OneDrive", "OneDriveConsumer" };

        public string Kind = "";
        public string Variable = "";               // Name der Umgebungsvariablen bei „variable“
        public string Provider = "";               // Anbieter des Synchronisierungsstamms bei „synchronisiert“
        public bool Failed;                        // Cloud-Files gab keine Antwort
        public bool Asked;                         // Cloud-Files wurde gefragt
        public bool Handed;                        // die Antwort kommt vom Neustart als Administrator
        public string Store = "";
        public string Detail = "";
        public long Milliseconds;

        public bool Synced { get { return Kind.Length > 0; } }

        // How long the window waits for the check of its store, in milliseconds.
        private const int StoreWait = 500;

        private static readonly Dictionary<string, OneDriveCheck> stores = new Dictionary<string, OneDriveCheck>(StringComparer.OrdinalIgnoreCase);

        // The values of VariableNames in this process, by the same index; null where one is not set.
        public static string[] CurrentValues()
        {
            string[] values = new string[VariableNames.Length];
            for (int i = 0; i < VariableNames.Length; i++)
                values[i] = Environment.GetEnvironmentVariable(VariableNames[i]);
            return values;
        }

        // Decided once per store folder; later calls get the same answer.
        public static OneDriveCheck ForStore(string store)
        {
            lock (stores)
            {
                OneDriveCheck check;
                if (!stores.TryGetValue(store, out check))
                {
                    check = DecideInTime(store, StoreWait);
                    stores[store] = check;
                }
                return check;
            }
        }

        // Prüfung in einem eigenen Faden; ohne Antwort in der Frist gibt es keinen Hinweis.
        public static OneDriveCheck DecideInTime(string store, int wait)
        {
            OneDriveCheck result = null;
            Stopwatch watch = Stopwatch.StartNew();
            Thread worker = new Thread(() => { result = Decide(store, VariableNames, CurrentValues(), Native.SyncRootProvider); });
            // A hung Cloud-Files call cannot keep the process alive; its late result is dropped.
            worker.IsBackground = true;
            worker.Name = "OneDriveCheck";
            worker.Start();
            if (worker.Join(wait))
                return result;
            return new OneDriveCheck
            {
                Store = store,
                Failed = true,
                Milliseconds = watch.ElapsedMilliseconds,
                Detail = "keine Antwort in " + wait.ToString(CultureInfo.InvariantCulture) + " ms – kein Hinweis",
            };
        }

        // names and values pair by index; probe null asks Cloud-Files nothing.
        public static OneDriveCheck Decide(string store, string[] names, string[] values, Native.SyncRootProbe probe)
        {
            OneDriveCheck check = new OneDriveCheck();
            Stopwatch watch = Stopwatch.StartNew();
            List<string> notes = new List<string>();
            try
            {
                check.Store = store;
                string full = StoreCheck.LongFull(store);
                if (full.Length == 0)
                {
                    notes.Add("kein voller Pfad");
                    return check;
                }

                // The variables are read as text: the store lies under one when its folder is a
                // prefix, in the long form of both, so 8.3 names and case do not matter.
                for (int i = 0; values != null && i < values.Length; i++)
                {
                    string v = (values[i] ?? "").Trim();
                    // A bare drive root would hold every path of its drive, and a folder on a share
                    // is no OneDrive folder (and is not touched over the network).
                    if (v.TrimEnd('\\', '/').Length < 3 || Native.RemoteRoot(Native.RootOf(v))) continue;
                    // LongFull gives "" for a value that is no full path.
                    string root = StoreCheck.LongFull(v);
                    // Within compares at '\'; under Mono LongFull keeps the '/' of a real path.
                    if (root.Length > 0 && StoreCheck.Within(full.Replace('/', '\\'), root.Replace('/', '\\')))
                    {
                        check.Kind = "variable";
                        check.Variable = names[i];
                        notes.Add("unter %" + names[i] + "% (" + root + ")");
                        return check;
                    }
                }
                notes.Add("unter keiner OneDrive-Variablen");

                // Where .NET sees no root (a share under Mono), the text itself is tested.
                string storeRoot = Native.RootOf(store);
                if (Native.RemoteRoot(storeRoot.Length > 0 ? storeRoot : store))
                {
                    notes.Add("Freigabe: Cloud-Files nicht gefragt");
                    return check;
                }
                if (probe == null)
                {
                    notes.Add("Cloud-Files nicht gefragt");
                    return check;
                }
                // Cloud-Files is asked about the nearest folder that exists; where none on the way
                // does, about the path itself.
                string existing = Native.ExistingFolder(store);
                if (existing.Length == 0) existing = store;

                string provider, why;
                check.Asked = true;
                int answer = probe(existing, out provider, out why);
                if (answer == 1 && IsOneDrive(provider))
                {
                    check.Kind = "synchronisiert";
                    check.Provider = provider;
                    notes.Add("Cloud-Files für " + existing + ": Synchronisierungsstamm von „" + provider + "“");
                }
                else if (answer == 1)
                    notes.Add("Cloud-Files für " + existing + ": anderer Anbieter „" + provider + "“");
                else if (answer == 0)
                    notes.Add("Cloud-Files für " + existing + ": kein Synchronisierungsstamm");
                else
                {
                    check.Failed = true;
                    notes.Add("Cloud-Files für " + existing + ": nicht feststellbar (" + why + ")");
                }
            }
            catch (Exception ex)
            {
                // A failing check gives no hint; Failed tells that the answer is missing.
                check.Failed = true;
                notes.Add("Prüfung gescheitert: " + ex.GetType().Name);
            }
            finally
            {
                check.Milliseconds = watch.ElapsedMilliseconds;
                check.Detail = string.Join(" · ", notes.ToArray());
            }
            return check;
        }

        // A provider whose name starts with the word "OneDrive" ("OneDrive - Business", "OneDrive for Business").
        public static bool IsOneDrive(string provider)
        {
            string p = (provider ?? "").Trim();
            if (!p.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)) return false;
            return p.Length == 8 || !char.IsLetterOrDigit(p[8]);
        }

        // No check made, for the reason given.
        public static OneDriveCheck NotAsked(string place, string why)
        {
            return new OneDriveCheck { Store = place, Detail = why };
        }

        // The state a check image poses (-OneDrive), in the example folder of its kind.
        public static OneDriveCheck Posed(string kind)
        {
            OneDriveCheck check = new OneDriveCheck();
            check.Kind = kind;
            if (kind == "variable") check.Variable = VariableNames[0];
            else check.Provider = "OneDrive - Business";
            check.Store = MainWindow.StoreIn(SampleBase(check.Kind));
            check.Detail = "gestellt (-OneDrive " + check.Kind + ")";
            return check;
        }

        // The example base folder of a posed state: the desktop in OneDrive, or a synchronized library.
        public static string SampleBase(string kind)
        {
            if (kind == "synchronisiert") return MainWindow.SampleProfile + "\\Muster GmbH\\Rollout - Dokumente\\Werkzeuge";
            return MainWindow.SampleProfile + "\\OneDrive - Muster GmbH\\Desktop";
        }

        // The answer handed on by the restart as administrator, in place of the own check.
        public static OneDriveCheck HandedOn(string storeOneDrive, OneDriveCheck check)
        {
            OneDriveCheck handed = new OneDriveCheck();
            handed.Kind = storeOneDrive;
            handed.Handed = true;
            handed.Store = check.Store;
            handed.Asked = check.Asked;
            handed.Milliseconds = check.Milliseconds;
            handed.Detail = "vor dem Neustart als Administrator: " + handed.Kind + " · eigene Prüfung: " + check.Detail;
            return handed;
        }

        // The one line about the upload; "" without a hint.
        public string Note
        {
            get
            {
                if (Kind == "variable") return Lang.T("Ablage liegt in OneDrive und wird hochgeladen");
                if (Kind == "synchronisiert") return Lang.T("Ablage liegt in einem Ordner, den OneDrive synchronisiert, und wird hochgeladen");
                return "";
            }
        }

        // The tip behind the note: where the store lies, what is uploaded and how to choose another
        // place ("ziel" in the driver view, "sammeldatei" for the collection file).
        public string TipFor(string storeFolder, string place)
        {
            if (!Synced) return "";
            string cause;
            if (Handed && Kind == "variable")
                cause = Lang.T("Die Ablage {0} liegt in OneDrive – so wurde es vor dem Neustart als Administrator festgestellt.", storeFolder);
            else if (Handed)
                cause = Lang.T("Die Ablage {0} liegt in einem Ordner, den OneDrive synchronisiert –\nso wurde es vor dem Neustart als Administrator festgestellt.", storeFolder);
            else if (Kind == "variable")
                cause = Lang.T("Die Ablage {0} liegt unter %{1}% – diesen Ordner lädt OneDrive in die Cloud hoch.", storeFolder, Variable);
            else
                cause = Lang.T("Die Ablage {0} liegt in einem Ordner, den OneDrive synchronisiert\n(Anbieter „{1}“) – im eigenen OneDrive oder in einer Bibliothek; OneDrive lädt ihn hoch.", storeFolder, Provider);
            string remedy = place == "sammeldatei"
                ? Lang.T("Eine andere Sammeldatei, etwa auf dem Stick, wählt man bei „Für Intune speichern…“ über „Durchsuchen…“\nim Speicherdialog; gemerkt wird nichts.")
                : Lang.T("Ein anderes Ziel, etwa auf dem Stick, wählt man neben „Ordner“ über „Durchsuchen…“; gemerkt wird nichts.");
            return cause + "\n" + Lang.T("Hochgeladen wird alles, was dort gespeichert wird:") + "\n"
                + Lang.T("Treibersicherung, Computer-Steckbrief (mit Seriennummer, gegebenenfalls Hardware-Hash) und Sammeldatei.") + "\n"
                + remedy;
        }
    }
}
