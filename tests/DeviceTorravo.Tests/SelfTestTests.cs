/*
 * Runs the program the way a user would, through its real entry point with -Selbsttest and a new
 * folder beside the assembly, while capturing console output. The report file written there must
 * match the console echo exactly. The exit code must be 0 exactly when the report contains the
 * pass line. Selected staged and sample check lines must end in their "ja" verdicts.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace DeviceTorravo.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void SwitchRunsTheSelfTestAndItsPosedAndSampleChecksPass()
        {
            // The self test wants its folder directly beside the EXE; it is started as a user
            // starts it, through Main with -Selbsttest.
            string exeFolder = Path.GetDirectoryName(typeof(SelfTest).Assembly.Location);
            // A random 8-character suffix keeps runs from meeting leftovers of earlier runs. The
            // finally block deletes the folder.
            string folder = Path.Combine(exeFolder, "selbsttest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            TextWriter console = Console.Out;
            var echo = new StringWriter();
            try
            {
                Console.SetOut(echo);
                // Calls Main by reflection with the same arguments a user would type. The cast to
                // int relies on Main returning an exit code.
                int code = (int)typeof(SelfTest).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-Selbsttest", folder } });
                string report = File.ReadAllText(Path.Combine(folder, "selbsttest.txt"), Encoding.UTF8);
                // Line endings are normalised so the prefix search works whether the report uses
                // CRLF or LF.
                string[] lines = report.Replace("\r\n", "\n").Split('\n');
                // Returns the first line that starts with the prefix. If the check is absent, it
                // returns "(fehlt) " plus the prefix, so the failing assertion names the missing
                // check instead of getting null.
                Func<string, string> line = start => Array.Find(lines, l => l.StartsWith(start, StringComparison.Ordinal)) ?? "(fehlt) " + start;

                Assert.Equal(report.Contains("\nErgebnis: bestanden") ? 0 : 1, code);
                Assert.Equal(report, echo.ToString());
                Assert.EndsWith("stimmig: ja · Namen und Seriennummern der Medien in JSON/Text: keine", line("  Beispieldaten, Wechselmedien: "));
                Assert.EndsWith("stimmig: ja", line("  Gestellter Start von der SD-Karte"));
                Assert.EndsWith("stimmig: ja", line("  Gestellter Start von der verlöteten eMMC"));
                Assert.DoesNotContain("NEIN", line("  Gestellte Fälle der Regel: "));
                Assert.EndsWith("stimmig: ja", line("  Geräteliste gescheitert (-Zustand luecken)"));
                Assert.EndsWith(": ja", line("  Beispieldaten, Geräte-Identität: "));
                Assert.EndsWith(": ja", line("  Geräte-Identität, Regeln für Wechselmedien gestellt"));
                Assert.EndsWith("Anbieter von OneDrive erkannt, andere nicht: ja", line("  Aufruf der Cloud-Files-API (Native.SyncRootProvider, gestellt): "));
            }
            finally
            {
                // The real console is restored before the folder is deleted, even when an
                // assertion failed, so later output is not lost in the StringWriter.
                Console.SetOut(console);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
