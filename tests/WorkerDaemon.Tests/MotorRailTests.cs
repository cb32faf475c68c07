/*
 * Drives MotorRail through Program.HandleLine and Program.Main over the simulated rails listed in
 * RP2NUC_RAILS. Each test's constructor lists two rails and starts RAIL-1 into its own device map,
 * and Dispose releases that rail when the test ends. The rail retriever keeps one device object
 * per serial number for the whole process, so position and platform speed carry over from one test
 * to the next. For that reason, tests that change them either set a known state first or undo it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WorkerDaemon;
using WorkerDaemon.Modules;
using Xunit;

namespace WorkerDaemon.Tests
{
    /// <summary>
    /// Each test starts RAIL-1 as the program does and disposes it at its end.
    /// </summary>
    public class MotorRailTests : IDisposable
    {
        readonly string logPath = Path.GetTempFileName();
        readonly Dictionary<string, IControlDevice> devices = new Dictionary<string, IControlDevice>();

        public MotorRailTests()
        {
            Environment.SetEnvironmentVariable("RP2NUC_RAILS", "RAIL-1,RAIL-2");
            Program.Add(devices, new MotorRail(new Logger(logPath), "RAIL-1"));
        }

        public void Dispose() => devices["MotorRail"].Dispose();

        string Run(string line) => Program.HandleLine(devices, line);

        [Fact]
        public void StartConnectsTheRailOrFailsOnAnUnknownSerialNumber()
        {
            var log = File.ReadAllText(logPath);
            // The count is two because RP2NUC_RAILS lists RAIL-1 and RAIL-2, and 1000 is the
            // calibration's maximum.
            Assert.Contains("Found <2> motor rail instances.", log);
            Assert.Contains("Max allowed position: 1000", log);
            Assert.Contains("Connected = True", log);

            // RAIL-9 is not in the list, so starting fails and Main returns 1 with the message.
            Assert.Equal((1, "error: Failed to find motor rail device with SN <RAIL-9>"), ProgramRun.Main("", "--log", logPath, "--motor-rail", "RAIL-9"));
        }

        [Fact]
        public void StartWithoutLogOrWithAnUnknownOptionPrintsUsage()
        {
            // The first run has no --log. In the second, an unknown option clears the log path.
            // Either way Main prints usage and returns 2.
            Assert.Equal(2, ProgramRun.Main("", "--motor-rail", "RAIL-1").Item1);
            Assert.Equal(2, ProgramRun.Main("", "--log", logPath, "--fly").Item1);
        }

        [Fact]
        public void GetInfo()
        {
            // The check is exact text, so field order counts. A platform-speed of 0 holds only
            // because SetPlatformSpeed sets it back.
            Assert.Equal("{\"serial-number\":\"RAIL-1\",\"platform-speed\":0,\"calibration-unit\":\"milimeter\",\"min-position\":0,\"max-position\":1000,\"resolution\":0.01}",
                Run("MotorRail get_info"));
        }

        [Fact]
        public void SetPositionMovesTheRailOrFailsAfterThreeTries()
        {
            Assert.Equal("{}", Run("MotorRail set_position 250.5"));
            Assert.Equal("{\"position\":250.5}", Run("MotorRail get_position"));
            // 5000 is past the 1000 maximum, so every try throws, and the log shows the retries
            // running out.
            Assert.Equal("error: Failed to move motor rail at position 5000: Failed to execute motor rail movement!", Run("MotorRail set_position 5000"));
            Assert.Contains("retries remaining: 0", File.ReadAllText(logPath));
        }

        [Fact]
        public void ResetPositionMovesTheRailToItsStart()
        {
            // Moving away from 0 first makes the reset observable.
            Run("MotorRail set_position 40");
            Assert.Equal("{}", Run("MotorRail reset_position"));
            Assert.Equal("{\"position\":0}", Run("MotorRail get_position"));
        }

        [Fact]
        public void SetPlatformSpeed()
        {
            Assert.Equal("{}", Run("MotorRail set_platform_speed 2"));
            Assert.Contains("\"platform-speed\":2", Run("MotorRail get_info"));
            Run("MotorRail set_platform_speed 0");
        }

        [Fact]
        public void EndOfInputDisconnectsTheRail()
        {
            var log = Path.GetTempFileName();
            // Main skips the leading blank line. The run uses RAIL-2, which is not the fixture's
            // rail and which Main disposes at end of input; nothing in these tests moves RAIL-2,
            // so it reads 0.
            Assert.Equal((0, "{\"position\":0}"), ProgramRun.Main("\nMotorRail get_position\n", "--log", log, "--motor-rail", "RAIL-2"));
            Assert.EndsWith("MR: Disconnecting motor rail device RAIL-2", File.ReadAllText(log).Trim());
        }

        [Fact]
        public void CommandLineErrorsAreReportedAndTheNextLineStillRuns()
        {
            Assert.Equal("error: Unknown device <Nope>", Run("Nope get_info"));
            Assert.Equal("error: Unknown MotorRail command <fly>", Run("MotorRail fly"));
            Assert.Equal("error: set_position takes 1 argument(s), got 0", Run("MotorRail set_position"));
            // "abc" fails conversion to the parameter type, and HandleLine turns the thrown
            // exception into an error reply.
            Assert.StartsWith("error: ", Run("MotorRail set_position abc"));
            // The earlier failed lines leave the device usable.
            Assert.StartsWith("{\"serial-number\":\"RAIL-1\"", Run("MotorRail get_info"));
        }
    }
}
