using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DeviceTorravo
{
    // Die angezeigte Treiberliste als CSV für Excel und daneben als treiberliste.json.
    // Der Kopf der JSON-Fassung nennt Hersteller, Modell und Modellschlüssel, nichts, was das
    // einzelne Gerät kennzeichnet (keine Seriennummer, kein Computername).
    internal static class ListExport
    {
        private const string Schema = "device-torravo-treiberliste/2";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The JSON version lies beside the CSV under the same name.
        public static string JsonPath(string csv)
        {
            return Path.ChangeExtension(csv, ".json");
        }

        // The CSV first, then the JSON; csvWritten tells a caller whose JSON failed that the CSV exists.
        public static void Save(string csv, List<DriverPackage> packages, DeviceFacts facts, out bool csvWritten)
        {
            csvWritten = false;
            // German Excel splits at ';' and reads umlauts from UTF-8 only with the byte order mark.
            StringBuilder b = new StringBuilder();
            b.Append(Lang.T("Gerät;Klasse;Anbieter;Version;Datum;Verwendung;Größe (Bytes);INF-Datei;Im Treiberspeicher;Architektur")).Append("\r\n");
            foreach (DriverPackage p in packages)
            {
                b.Append(string.Join(";", new string[] {
                    Cell(p.DeviceName), Cell(p.ClassDisplay), Cell(p.Provider), Cell(p.Version), Cell(p.Date), Cell(p.UsageText),
                    p.SizeBytes.ToString(Inv), Cell(p.OriginalInf), Cell(p.Inbox ? "" : p.Published), Cell(p.Architecture) })).Append("\r\n");
            }
            Output.WriteNew(csv, Encoding.UTF8.GetBytes("\uFEFF" + b.ToString())); // "\uFEFF" gives the mark EF BB BF
            csvWritten = true;

            JsonObject root = new JsonObject();
            root.Set("schema", Schema);
            root.Set("tool", "Device-TorraVo " + MainWindow.VersionNumber());
            root.Set("createdAtLocal", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", Inv));
            root.Set("manufacturer", facts != null ? facts.Manufacturer : "");
            root.Set("model", facts != null ? facts.Model : "");
            root.Set("modelKey", facts != null ? facts.ModelKey : "");
            List<object> drivers = new List<object>();
            foreach (DriverPackage p in packages)
            {
                // What the CSV row holds, under the manifest's names, then the key: the INF's checksum and the hardware IDs.
                drivers.Add(new JsonObject().Set("published", p.Published).Set("originalInf", p.OriginalInf)
                    .Set("deviceName", p.DeviceName).Set("class", p.ClassName).Set("classDisplay", p.ClassDisplay)
                    .Set("provider", p.Provider).Set("version", p.Version).Set("date", p.Date).Set("usage", p.UsageCode)
                    .Set("inbox", p.Inbox).Set("sizeBytes", p.SizeBytes).Set("architecture", p.Architecture)
                    .Set("infSha256", DriverStore.InfSha256(p)).Set("hardwareIds", PnpIds.NormalizeAll(p.HardwareIds)));
            }
            root.Set("drivers", drivers);
            Output.WriteNew(JsonPath(csv), new UTF8Encoding(false).GetBytes(Json.Write(root)));
        }

        // A cell with ';', a quote or a line break goes in quotes, inner quotes doubled.
        private static string Cell(string v)
        {
            if (v.IndexOfAny(new char[] { ';', '"', '\r', '\n' }) < 0) return v;
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }
    }
}
