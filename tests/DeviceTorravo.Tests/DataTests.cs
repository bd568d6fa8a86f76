/*
 * Tests the small data helpers with inline input and exact expected strings. Json is checked for
 * writing and parsing, Lang for number formatting, InfFile for reading UTF-16 and ANSI files, and
 * DeviceFacts for the media rule on the built-in sample. Json.Write output is fed straight back
 * into Json.Parse, so both directions must agree on the format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace DeviceTorravo.Tests
{
    public class DataTests
    {
        [Fact]
        public void JsonWritesTheFormatTheReadersExpectAndReadsItBack()
        {
            // The values cover quote, backslash, newline and control-character escapes, an int, a
            // long beyond int range, a bool, a null, a string list, an empty list, a list of
            // objects and a nested object.
            var o = new JsonObject().Set("name", "Gerät \"A\"\\B\n\u0001").Set("count", 7).Set("bytes", 5000000000L)
                .Set("on", true).Set("driver", null).Set("ids", new List<string> { "PCI\\VEN_1" }).Set("none", new List<object>())
                .Set("disks", new List<object> { new JsonObject().Set("system", false) }).Set("identity", new JsonObject().Set("identitySchema", 1));
            string text = Json.Write(o);
            Assert.Contains("\n  \"name\": \"Gerät \\\"A\\\"\\\\B\\n\\u0001\",\n  \"count\": 7,\n", text);
            Assert.Contains("\n  \"none\": [],\n", text);
            Assert.Contains("\n  \"identity\": {\n    \"identitySchema\": 1\n  }\n}", text);

            Dictionary<string, object> d = Json.Parse(text);
            // The keys come back in written order, so the parsed dictionary must keep insertion
            // order for this assertion to hold.
            Assert.Equal(new[] { "name", "count", "bytes", "on", "driver", "ids", "none", "disks", "identity" }, d.Keys);
            Assert.Equal("Gerät \"A\"\\B\n\u0001", Json.Str(d, "name"));
            // Numbers that fit in an int parse as int and larger ones as long. 5000000000 exceeds
            // int.MaxValue, 2147483647.
            Assert.IsType<int>(d["count"]);
            Assert.IsType<long>(d["bytes"]);
            Assert.Equal(5000000000L, Json.Number(d, "bytes"));
            Assert.True(Json.Flag(d, "on"));
            // A JSON null stays as a key with a null value, and Str on that key yields an empty
            // string.
            Assert.True(d.ContainsKey("driver") && d["driver"] == null);
            Assert.Equal(new object[] { "PCI\\VEN_1" }, Json.Array(d, "ids"));
            Assert.False(Json.Flag((Dictionary<string, object>)Json.Array(d, "disks")[0], "system"));
            Assert.IsType<int>(((Dictionary<string, object>)d["identity"])["identitySchema"]);
            // Callers use Length and Str unchecked on missing parts.
            Assert.Empty(Json.Array(null, "devices"));
            Assert.Equal("", Json.Str(d, "driver"));

            // Parse returns null instead of throwing on empty text, a trailing comma, or the
            // written text cut three characters short.
            Assert.Null(Json.Parse(""));
            Assert.Null(Json.Parse("{\"a\": 1,}"));
            Assert.Null(Json.Parse(text.Substring(0, text.Length - 3)));
        }

        [Fact]
        public void LangFormatsLikeStringFormatAndKeepsPlainTextAsIs()
        {
            // Placeholders are filled as with string.Format, and Lang.Numbers writes 1.5 with a
            // decimal comma as 1,5.
            Assert.Equal("64 Angaben in 1,5 s", Lang.T("{0} Angaben in {1} s", 64, 1.5.ToString("0.0", Lang.Numbers)));
            // Called without arguments, T returns the text unchanged, so braces that are not
            // placeholders survive.
            Assert.Equal("Klammern {bleiben}", Lang.T("Klammern {bleiben}"));
            // After the dots are replaced, 3960 reads 3 960, so Lang.Numbers groups thousands with
            // a dot or a space.
            Assert.Equal("3 960", 3960.ToString("#,0", Lang.Numbers).Replace('.', ' '));
        }

        [Fact]
        public void InfFileReadsUtf16AndAnsiFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), "data-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string wide = Path.Combine(dir, "net.inf");
                // The file is UTF-16 LE with a byte order mark. It mixes a leading comment,
                // %token% values resolved from [Strings], a comment after DriverVer, a decorated
                // CatalogFile key and a lowercase repeat of an id.
                File.WriteAllText(wide, "; Kopf\r\n[Version]\r\nSignature=\"$WINDOWS NT$\"\r\nClass=Net\r\nClassGuid={4d36e972-e325-11ce-bfc1-08002be10318}\r\n"
                    + "Provider=%Intel%\r\nCatalogFile.NTamd64=net.cat\r\nDriverVer = 7/18/2023,23.60.1.2 ; Stand\r\n"
                    + "[Manufacturer]\r\n%Intel% = Intel, NTamd64.10.0\r\n"
                    + "[Intel.NTamd64.10.0]\r\n%Wifi% = Install, PCI\\VEN_8086&DEV_7E40&SUBSYS_00948086, PCI\\VEN_8086&DEV_7E40\r\n"
                    + "%Other% = Install, pci\\ven_8086&dev_7e40\r\n"
                    + "[Strings]\r\nIntel = \"Intel; Corporation\"\r\nWifi = \"Wi-Fi 6E AX211\"\r\n", new UnicodeEncoding(false, true));
                InfFile i = InfFile.Read(wide);
                // A semicolon inside a quoted value is kept, while the one after DriverVer starts
                // a comment.
                Assert.Equal("Intel; Corporation", i.Provider);
                Assert.Equal("Intel; Corporation", i.Manufacturer);
                // The month/day/year date becomes year-month-day with padding, so 7/18/2023 gives
                // 2023-07-18.
                Assert.Equal("2023-07-18", i.Date);
                Assert.Equal("23.60.1.2", i.Version);
                Assert.Equal("net.cat", i.Catalog);
                Assert.Equal("Net", i.ClassName);
                Assert.Equal("{4d36e972-e325-11ce-bfc1-08002be10318}", i.ClassGuid);
                // The lowercase repeat of the second id is dropped. Ids stay unique regardless of
                // case, in first-seen order.
                Assert.Equal(new[] { "PCI\\VEN_8086&DEV_7E40&SUBSYS_00948086", "PCI\\VEN_8086&DEV_7E40" }, i.HardwareIds);
                Assert.Equal("Wi-Fi 6E AX211", i.FirstDescription);
                Assert.True(i.HasVersion && i.HasModels);

                // ANSI without device lists: a class driver; an unknown token stays visible.
                string ansi = Path.Combine(dir, "klasse.inf");
                // These are bytes in code page 1252 with no byte order mark. %Cls% has no
                // [Strings] entry, so it stays as written.
                File.WriteAllBytes(ansi, Encoding.GetEncoding(1252).GetBytes("[Version]\r\nProvider=\"Müller\"\r\nClass=%Cls%\r\n"));
                i = InfFile.Read(ansi);
                Assert.Equal("Müller", i.Provider);
                Assert.Equal("%Cls%", i.ClassName);
                Assert.True(i.HasVersion && !i.HasModels);
                // A missing ClassGuid line yields an empty string, not null.
                Assert.Equal("", i.ClassGuid);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void MediaRuleLeavesOutTheSampleMediaButKeepsAStartMedium()
        {
            // The sample built with true has 212 devices, 148 of them present. It has 3 media and
            // 9 omitted entries, 4 of which are present, and no doubts.
            DeviceFacts sample = DeviceFacts.CreateSample(true);
            Assert.Equal(9, sample.MediaOmitted);
            Assert.Equal(4, sample.Media.OmittedPresent);
            Assert.Equal(3, sample.Media.MediaCount);
            Assert.Empty(sample.Media.Doubts);
            Assert.Equal(212, sample.Devices.Count);
            Assert.Equal(148, sample.PresentDevices);
            // Registry ids and WMI ids differ in case.
            Assert.True(sample.Media.IsOmitted(sample.Media.Omitted[0].InstanceId.ToLowerInvariant()));

            DeviceFacts started = DeviceFacts.CreateSample(true);
            // After PoseStartMedium(false), the SD disk counts as the system medium and lies
            // outside, yet it is not omitted. The omitted total stays at 9.
            started.PoseStartMedium(false);
            const string sd = "SD\\DISK&GENERIC&SN64G&8.0\\5&2B9C8E1&0&1";
            Assert.True(started.Media.IsSystem(sd) && started.Media.Of(sd).Outside && !started.Media.IsOmitted(sd));
            Assert.Equal(9, started.MediaOmitted);
        }
    }
}
