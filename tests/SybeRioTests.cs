/*
 * Runs the SybeRio program as a child process, with its native library loaded from stubs and its
 * reader folder given by WM5000_READER. Each run's result is the JSON object on the last line of
 * its output. Every test starts with a fresh reader folder holding type 7, id 12345678 and
 * password 0000. Put adds further files, such as records or finger, before a run, and tests read
 * those files afterwards to see what a command changed. The temp field sets TMPDIR for the child,
 * and a test may replace it before running the program.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SybeRio against the stand-in reader of stubs/, a folder that each test fills as a tester would.
    /// </summary>
    public class SybeRioTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own reader folder.
        /// </summary>
        private readonly string reader = Directory.CreateTempSubdirectory("reader").FullName;
        private string temp = Path.GetTempPath();

        public SybeRioTests()
        {
            File.WriteAllText(Path.Combine(reader, "type"), "7\n");
            File.WriteAllText(Path.Combine(reader, "id"), "12345678\n");
            File.WriteAllText(Path.Combine(reader, "password"), "0000\n");
        }

        private (int ExitCode, JsonElement Json) SybeRio(params string[] args)
        {
            return SybeRioWith(reader, args);
        }

        private (int ExitCode, JsonElement Json) SybeRioWith(string readerFolder, params string[] args)
        {
            // LD_LIBRARY_PATH makes the child load the library in stubs. A null readerFolder
            // removes WM5000_READER from the child's environment.
            var environment = new Dictionary<string, string>
            {
                { "LD_LIBRARY_PATH", Path.Combine(Run.Root, "stubs") },
                { "WM5000_READER", readerFolder },
                { "TMPDIR", temp }
            };
            var result = Run.Program("SybeRio", environment, args);
            // Only the last nonblank line is parsed, so earlier output lines may hold anything;
            // with no nonblank line, Last throws.
            string last = result.Out.Split('\n').Last(line => line.Trim().Length > 0);
            return (result.ExitCode, JsonDocument.Parse(last).RootElement);
        }

        private void Put(string name, string text)
        {
            File.WriteAllText(Path.Combine(reader, name), text);
        }

        [Fact]
        public void ScanIsTheDefaultAndReportsTheDeviceId()
        {
            // No arguments and an explicit scan must give the same result.
            foreach (var args in new[] { new string[0], new[] { "scan" } })
            {
                var (exitCode, json) = SybeRio(args);
                Assert.Equal(0, exitCode);
                Assert.True(json.GetProperty("ok").GetBoolean());
                Assert.True(json.GetProperty("openResult").GetInt32() > 0);
                Assert.Equal(12345678, json.GetProperty("deviceId").GetInt32());
            }
        }

        [Fact]
        public void ReadCopiesTheRecordsThenClearsThem()
        {
            // A blank line and padded spaces are included. The copied lines come back trimmed with
            // the blank one dropped, and the padded upper-case command still matches read.
            Put("records", "A1;2026-12-01 08:00\n\n  B2;2026-12-01 09:00  \n");

            var (_, json) = SybeRio(" READ ");
            Assert.Equal(new[] { "A1;2026-12-01 08:00", "B2;2026-12-01 09:00" }, json.GetProperty("lines").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal(2, json.GetProperty("recordsResult").GetInt32());
            Assert.Equal(new[] { "2/1", "2/2" }, json.GetProperty("callbackEvents").EnumerateArray().Select(e => e.GetProperty("total").GetInt32() + "/" + e.GetProperty("current").GetInt32()));
            // After the copy, the records file is left empty.
            Assert.Equal("", File.ReadAllText(Path.Combine(reader, "records")));
        }

        [Fact]
        public void ReadKeepsTheRecordsWhenTheDownloadWritesNoFile()
        {
            Put("records", "A1\n");
            // The copy is named by the second; folders in its place for the next minute leave the
            // download nowhere to write.
            temp = Directory.CreateTempSubdirectory("tmp").FullName;
            DateTime now = DateTime.Now;
            for (int second = 0; second < 60; second++)
            {
                Directory.CreateDirectory(Path.Combine(temp, "vellerix-wm5000", now.AddSeconds(second).ToString("'records-'yyyyMMdd-HHmmss'.txt'", CultureInfo.InvariantCulture)));
            }

            var (_, json) = SybeRio("read");
            // A failed download reports ok false and leaves the records untouched.
            Assert.False(json.GetProperty("ok").GetBoolean());
            Assert.Equal("A1\n", File.ReadAllText(Path.Combine(reader, "records")));
        }

        [Fact]
        public void ClearEmptiesTheRecords()
        {
            Put("records", "A1\n");
            var (_, json) = SybeRio("clear");
            Assert.True(json.GetProperty("clearResult").GetInt32() > 0);
            Assert.Equal("", File.ReadAllText(Path.Combine(reader, "records")));
        }

        [Fact]
        public void SyncTimeFallsBackToTheTwoDigitYearAndSetsTheClock()
        {
            var (_, json) = SybeRio("sync-time");
            string requested = json.GetProperty("requestedDateTime").GetString();
            // For a requested value like 2026-12-01 08:00:05, Substring(2, 2) gives 26, the
            // two-digit year the program fell back to.
            Assert.Equal(int.Parse(requested.Substring(2, 2)), json.GetProperty("requestedYear").GetInt32());
            Assert.True(json.GetProperty("setDateTimeResult").GetInt32() > 0);
            // The reader shows its clock as yy-MM-dd HH:mm:ss; it ticked at most a few seconds since.
            Assert.StartsWith(requested.Substring(2, 14), json.GetProperty("readerDateTimePreviewAscii").GetString());
        }

        [Fact]
        public void ResetClearsTheRecordsAndSetsTheClock()
        {
            Put("records", "A1\n");
            var (_, json) = SybeRio("reset");
            Assert.True(json.GetProperty("clearResult").GetInt32() > 0);
            Assert.True(json.GetProperty("setDateTimeResult").GetInt32() > 0);
            Assert.Equal("", File.ReadAllText(Path.Combine(reader, "records")));
            // Reset does both jobs: it empties the records and sets the clock to the requested
            // time, checked to the minute.
            Assert.StartsWith(json.GetProperty("requestedDateTime").GetString().Substring(2, 14), json.GetProperty("readerDateTimePreviewAscii").GetString());
        }

        [Fact]
        public void ProbeOpensOnlyTheReadersTypeAndAcceptsOnlyItsAuth()
        {
            var (_, json) = SybeRio("probe");
            var attempts = json.GetProperty("attempts").EnumerateArray().ToList();
            // Entries whose type is not a number are skipped; of the numbered ones, only type 7
            // may open.
            var opened = attempts.Where(a => a.GetProperty("type").ValueKind == JsonValueKind.Number && a.GetProperty("result").GetInt32() > 0);
            Assert.Equal(new[] { 7 }, opened.Select(a => a.GetProperty("type").GetInt32()));
            // Among attempts that carry an auth value, only 0000 may succeed.
            var accepted = attempts.Where(a => a.TryGetProperty("auth", out _) && a.GetProperty("result").GetInt32() > 0);
            Assert.Equal(new[] { "0000" }, accepted.Select(a => a.GetProperty("auth").GetString()));
        }

        [Fact]
        public void FingerprintCommandsEnrolProbeAndRemove()
        {
            Put("finger", "FEA0123456789\n");
            // Enrols id 7 with 1 as the second argument; the feature is the finger file's 13
            // characters without the newline.
            var (_, capture) = SybeRio("fingerprint-capture", "7", "1");
            Assert.True(capture.GetProperty("ok").GetBoolean());
            Assert.Equal("FEA0123456789", capture.GetProperty("feature").GetString());
            Assert.Equal(13, capture.GetProperty("featureLength").GetInt32());

            var (_, probe) = SybeRio("fingerprint-probe");
            Assert.Equal(1, probe.GetProperty("fingerResult").GetInt32());

            var (_, clear) = SybeRio("fingerprint-clear", "7");
            Assert.True(clear.GetProperty("ok").GetBoolean());
            // Id 7 is already gone, so removing it again fails.
            var (_, clearAgain) = SybeRio("fingerprint-clear", "7");
            Assert.False(clearAgain.GetProperty("ok").GetBoolean());

            // Enrolments persist between separate runs. Id 7 was removed earlier, so clear-all
            // counts only 8 and 9.
            SybeRio("fingerprint-capture", "8");
            SybeRio("fingerprint-capture", "9");
            var (_, clearAll) = SybeRio("fingerprint-clear-all");
            Assert.Equal(2, clearAll.GetProperty("removeResult").GetInt32());
        }

        [Fact]
        public void CaptureWithNoFingerFails()
        {
            // No finger file was written for this test, so capture reports a negative result.
            var (_, json) = SybeRio("fingerprint-capture", "7", "1");
            Assert.False(json.GetProperty("ok").GetBoolean());
            Assert.True(json.GetProperty("captureResult").GetInt32() < 0);
        }

        [Fact]
        public void UnknownCommandFails()
        {
            var (exitCode, json) = SybeRio("bogus");
            // An unknown command exits with code 1 and the French error message.
            Assert.Equal(1, exitCode);
            Assert.Equal("Commande inconnue", json.GetProperty("error").GetString());
        }

        [Theory]
        [InlineData("scan")]
        [InlineData("read")]
        [InlineData("clear")]
        [InlineData("sync-time")]
        [InlineData("reset")]
        [InlineData("fingerprint-probe")]
        [InlineData("fingerprint-capture")]
        [InlineData("fingerprint-clear")]
        [InlineData("fingerprint-clear-all")]
        public void EveryCommandFailsWithNoReader(string command)
        {
            // A null folder removes WM5000_READER, and every command must then fail with the same
            // open error.
            var (_, json) = SybeRioWith(null, command);
            Assert.False(json.GetProperty("ok").GetBoolean());
            Assert.Equal("Impossible d'ouvrir le lecteur", json.GetProperty("error").GetString());
        }
    }
}
