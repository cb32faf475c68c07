// Stand-in for the rail maker's SDK (Inframet.RP2NUC.API), which is not to be had: it simulates
// rails. The rails are the serial numbers listed, comma-separated, in the environment variable
// RP2NUC_RAILS. Only the members that MotorRail calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inframet.RP2NUC.API
{
    public enum Unit { milimeter, inch }

    public enum PlatformSpeed : int { }

    public class Calibration
    {
        public DateTime CalibrationTime { get; } = DateTime.Now;
        public float MinPosition { get; } = 0;
        public float MaxPosition { get; } = 1000;
        public float Resolution { get; } = 0.01f;
        public Unit UnitCalibration { get; } = Unit.milimeter;
    }

    public interface IDevice
    {
        string SerialNumber { get; }
        Calibration Calibration { get; }
        bool IsConnected { get; }
        float Position { get; }
        PlatformSpeed PlatformSpeed { get; }
        void Connect();
        void Disconnect();
        void SetPosition(float position);
        void Reset();
        void SetPlatformSpeed(PlatformSpeed speed);
    }

    /// <summary>
    /// A simulated rail: the carriage reaches its target at once.
    /// </summary>
    class SimulatedRail : IDevice
    {
        float position;
        PlatformSpeed platformSpeed;

        public SimulatedRail(string serialNumber) { SerialNumber = serialNumber; }

        public string SerialNumber { get; }
        public Calibration Calibration { get; } = new Calibration();
        public bool IsConnected { get; private set; }
        public float Position { get { RequireConnected(); return position; } }
        public PlatformSpeed PlatformSpeed => platformSpeed;

        public void Connect() { IsConnected = true; }
        public void Disconnect() { IsConnected = false; }

        public void SetPosition(float target)
        {
            RequireConnected();
            if (target < Calibration.MinPosition || target > Calibration.MaxPosition)
                throw new ArgumentOutOfRangeException(nameof(target), target, "Position is outside the rail's range");
            position = target;
        }

        public void Reset() { SetPosition(Calibration.MinPosition); }

        public void SetPlatformSpeed(PlatformSpeed speed)
        {
            RequireConnected();
            platformSpeed = speed;
        }

        void RequireConnected()
        {
            if (!IsConnected)
                throw new InvalidOperationException($"Motor rail {SerialNumber} is not connected");
        }
    }

    public class DeviceRetriever : IEnumerable<IDevice>
    {
        public static DeviceRetriever Instance { get; } = new DeviceRetriever();

        // A serial number keeps its device object for the process, so its state lasts.
        readonly Dictionary<string, IDevice> known = new Dictionary<string, IDevice>();
        List<IDevice> devices = new List<IDevice>();

        public int Count => devices.Count;

        /// <summary>
        /// Reads the rails listed in RP2NUC_RAILS again.
        /// </summary>
        public void RetrieveDevice(bool rescan)
        {
            var serials = (Environment.GetEnvironmentVariable("RP2NUC_RAILS") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            devices = serials.Select(sn => known.TryGetValue(sn, out var dev) ? dev : known[sn] = new SimulatedRail(sn)).ToList();
        }

        public IEnumerator<IDevice> GetEnumerator() => devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
