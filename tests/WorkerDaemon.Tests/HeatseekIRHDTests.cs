using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using WorkerDaemon.Modules;
using Xunit;

namespace WorkerDaemon.Tests
{
    /// <summary>
    /// Drives the camera over SSH to the stand-in camera host that stubs/camera/start.sh starts.
    /// </summary>
    public class HeatseekIRHDTests
    {
        readonly string logPath = Path.GetTempFileName();
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly Dictionary<string, IControlDevice> devices = new Dictionary<string, IControlDevice>();

        public HeatseekIRHDTests()
        {
            Program.Add(devices, new HeatseekIRHD(new Logger(logPath), "127.0.0.1", "camera", "camera", 2222));
        }

        /// <summary>
        /// HandleLine splits on whitespace, so the device type and the command arrive as separate
        /// words, just as they do from standard input.
        /// </summary>
        string Run(string command) => Program.HandleLine(devices, "HeatseekIRHD " + command);

        /// <summary>
        /// An "error: ..." reply is not JSON, so a failing command makes JsonDocument.Parse throw
        /// rather than an assertion fail.
        /// </summary>
        JsonElement Json(string command) => JsonDocument.Parse(Run(command)).RootElement;

        string File(string name) => Path.Combine(dir, name);

        [Fact]
        public void StartLogsTheVersionsAndDisablesAutoNucOrFailsOnWrongCredentials()
        {
            // These lines come from starting the device in the constructor, before the test body
            // runs.
            var log = System.IO.File.ReadAllText(logPath);
            Assert.Contains("HD camera versions:", log);
            Assert.Contains("sensor-serial-number", log);
            Assert.Contains("Disabled auto-nuc functionality!", log);

            // The wrong password makes the device's start throw. Main catches it, prints "error: "
            // with the message and returns 1, and it writes to the same log file.
            var (code, output) = ProgramRun.Main("", "--log", logPath, "--heatseek", "127.0.0.1", "camera", "wrong", "2222");
            Assert.Equal(1, code);
            Assert.StartsWith("error: ", output);
        }

        [Fact]
        public void IdentityAndHealth()
        {
            var version = Json("get_version");
            // The camera reports five version fields, and the sensor serial number among them must
            // equal the id that get_sensor_id returns.
            Assert.Equal(5, version.EnumerateObject().Count());
            Assert.Equal(version.GetProperty("sensor-serial-number").GetString(), Json("get_sensor_id").GetProperty("sensor-id").GetString());
            var temperatures = Json("get_temperatures").EnumerateObject().ToList();
            Assert.Equal(4, temperatures.Count);
            Assert.All(temperatures, t => Assert.Equal(JsonValueKind.Number, t.Value.ValueKind));
            Assert.Equal(13, Json("get_image_processing_status").EnumerateObject().Count());
        }

        [Fact]
        public void FrameRateAndIntegrationTime()
        {
            // Each setter replies with an empty JSON object, and each getter echoes the value back
            // as a JSON number, not a string.
            Assert.Equal("{}", Run("set_fps 30"));
            Assert.Equal("{\"fps\":30}", Run("get_fps"));
            Assert.Equal("{}", Run("set_integration_time 120"));
            Assert.Equal("{\"integration-time\":120}", Run("get_integration_time"));
        }

        [Fact]
        public void LensMovesWaitUntilItIsIdle()
        {
            // The test expects each lens move to reply only once the lens is idle, so a position
            // read straight after already shows 400 and 350.
            Assert.Equal("{}", Run("set_fov 2"));
            Assert.Equal("{}", Run("set_zoom_position 400"));
            Assert.Equal("{}", Run("set_focus_position 350"));
            var lens = Json("get_lens_position");
            Assert.Equal(400, lens.GetProperty("zoom").GetInt32());
            Assert.Equal(350, lens.GetProperty("focus").GetInt32());
        }

        [Fact]
        public void DigitalZoomAndNucChoice()
        {
            Assert.Equal("{}", Run("set_digital_zoom 2.5"));
            Assert.Equal("{}", Run("set_nuc 3 0"));
            var status = Json("get_image_processing_status");
            Assert.Equal(2.5, status.GetProperty("digital-zoom").GetDouble());
            Assert.Equal(3, status.GetProperty("current-nuc").GetInt32());

            // A host whose culture writes a decimal comma still sends the zoom with a dot.
            var culture = CultureInfo.CurrentCulture;
            // HandleLine converts arguments with the invariant culture, so "1.5" still parses as
            // one and a half under a comma-decimal culture. The finally puts the culture back for
            // the tests that follow in the same process.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal("{}", Run("set_digital_zoom 1.5")); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal(1.5, Json("get_image_processing_status").GetProperty("digital-zoom").GetDouble());
        }

        [Fact]
        public void NucCalibration()
        {
            foreach (var command in new[] { "one_point_nuc", "one_point_nuc_defocus", "two_point_nuc_low", "two_point_nuc_high", "two_point_nuc_calc" })
                Assert.Equal("{}", Run(command));
            Assert.Equal("{}", Run($"download_nuc_raw {File("low.nuc")} {File("high.nuc")}"));
            Assert.StartsWith("low", System.IO.File.ReadAllText(File("low.nuc")));
            Assert.StartsWith("high", System.IO.File.ReadAllText(File("high.nuc")));
        }

        [Fact]
        public void NucSlotsAndFiles()
        {
            var table = new byte[300];
            // Random contents let the byte-for-byte comparison show that an upload to slot 2 and a
            // download from it carry exactly the same table.
            new Random().NextBytes(table);
            System.IO.File.WriteAllBytes(File("my.nuc"), table);
            Assert.Equal("{}", Run($"upload_nuc {File("my.nuc")} 2"));
            Assert.Equal("{}", Run($"download_nuc {File("back.nuc")} 2"));
            Assert.Equal(table, System.IO.File.ReadAllBytes(File("back.nuc")));

            foreach (var command in new[] { "copy_nuc 2 5", "save_nuc 5", "restore_nuc 5", "set_nuc 5 1" })
                Assert.Equal("{}", Run(command));
            Assert.Equal("{}", Run($"download_nuc_table {File("table.csv")}"));
            // Slot 5, filled by copy_nuc and then saved, is expected as a line of the CSV that
            // starts with 5.
            Assert.Contains("\n5,", System.IO.File.ReadAllText(File("table.csv")));
            // Slot 7 is expected to fail. The camera's multi-line message is flattened by
            // HandleLine, so the error reply stays on one line.
            var error = Run("restore_nuc 7");
            Assert.StartsWith("error: Soclient command:<soclient ctdmaster restore-nuc i::7> failed.", error);
            Assert.DoesNotContain("\n", error);
        }

        [Fact]
        public void FramesAreDownloaded()
        {
            foreach (var command in new[] { "download_snapshot", "download_raw", "download_nbc" })
            {
                // Each frame type is saved under a file named after its command.
                Assert.Equal("{}", Run($"{command} {File(command)}"));
                Assert.NotEmpty(System.IO.File.ReadAllBytes(File(command)));
            }
        }

        [Fact]
        public void Configuration()
        {
            Assert.Equal("{}", Run($"get_config {File("a.ini")}"));
            Assert.Contains("fps=", System.IO.File.ReadAllText(File("a.ini")));
            System.IO.File.WriteAllText(File("b.ini"), "fps=25\n");
            // A loaded config with fps=25 takes effect at once, and save_config followed by
            // download_config shows that the stored config keeps it.
            Assert.Equal("{}", Run($"set_config {File("b.ini")}"));
            Assert.Equal("{\"fps\":25}", Run("get_fps"));
            Assert.Equal("{}", Run("save_config"));
            Assert.Equal("{}", Run($"download_config {File("c.ini")}"));
            Assert.Contains("fps=25", System.IO.File.ReadAllText(File("c.ini")));
        }

        [Fact]
        public void Upkeep()
        {
            Assert.Equal("{}", Run("set_clock 2027 3 5 9 7"));
            Assert.Equal("{}", Run("clean_buffer 1 2 3 4"));
            Assert.Equal("{}", Run($"download_logs {File("logs.zip")}"));
            using var zip = ZipFile.OpenRead(File("logs.zip"));
            var log = new StreamReader(zip.Entries[0].Open()).ReadToEnd();
            // The five clock numbers reach the camera as one zero-padded stamp: year, month and
            // day, then hour:minute.
            Assert.Contains("bdrtoolkit confdate 20270305 09:07", log);
            // The four buffer arguments are expected to reach the camera reordered as 3, 1, 2, 4,
            // each tagged i::.
            Assert.Contains("soclient clean_buffer i::3::i::1::i::2::i::4", log);
        }
    }
}
