/*
 * Drives one motor rail device chosen by serial number and exposes its operations as named
 * commands. The constructor finds and connects the device and stores it in the single device field
 * that every command uses. Construction fails if no serial number matches. SupportedCommands maps
 * each command name to a handler that takes a list of boxed arguments and returns a result
 * dictionary. Moves block until the reading settles inside a tolerance window. Moves and position
 * reads retry up to three times, reconnecting after each failed attempt.
 */
using Inframet.RP2NUC.API;
using System;
using System.Collections.Generic;

namespace WorkerDaemon.Modules
{
    public class MotorRail : IControlDevice
    {
        private readonly Logger logger;
        private readonly IDevice device;
        public string Type { get { return "MotorRail"; } }

        public Dictionary<string, CommandDefinition> SupportedCommands
        {
            get
            {
                // A new dictionary is built on each access; each entry pairs a handler with the
                // argument types it reads from its list, in order.
                return new Dictionary<string, CommandDefinition>
                {
                    { "reset_position", new CommandDefinition(ResetPosition, new List<Type>())},
                    { "set_position", new CommandDefinition(SetPosition, new List<Type> { typeof(float) })},
                    { "get_position", new CommandDefinition(GetPosition, new List<Type>())},
                    { "get_info", new CommandDefinition(GetInfo, new List<Type>())},
                    { "set_platform_speed", new CommandDefinition(SetPlatformSpeed, new List<Type> { typeof(int) })},
                };
            }
        }

        /// <summary>
        /// Half-width of the accepted window around a target: a target of 100 accepts readings from
        /// 95 to 105.
        /// </summary>
        readonly float positionThreshold = 5.0f;
        /// <summary>
        /// Polls, 2 seconds apart, that a move may take before it counts as failed: two minutes.
        /// </summary>
        readonly int maxPositionPolls = 60;
        public MotorRail(Logger lg, string serialNumber)
        {
            logger = lg;
            var deviceRetriever = DeviceRetriever.Instance;
            deviceRetriever.RetrieveDevice(true);
            logger.Log("Found <" + deviceRetriever.Count + "> motor rail instances.");

            // The first device whose serial number matches is kept; later duplicates are ignored.
            foreach (IDevice dev in deviceRetriever)
                if (dev.SerialNumber == serialNumber)
                {
                    this.device = dev;
                    break;
                }

            // Throwing here means every other member can use device without a null check.
            if (this.device == null)
                throw new ApplicationException("Failed to find motor rail device with SN <" + serialNumber + ">");

            logger.Log("SN: " + this.device.SerialNumber);
            logger.Log("Calibration date: " + this.device.Calibration.CalibrationTime);
            logger.Log("Min allowed position: " + this.device.Calibration.MinPosition);
            logger.Log("Max allowed position: " + this.device.Calibration.MaxPosition);
            logger.Log("Resolution: " + this.device.Calibration.Resolution);

            logger.Log("Connecting to motor rail..");
            if (!this.device.IsConnected)
            {
                this.device.Connect();
                logger.Log("Connected to  motor rail.");
                logger.Log("Connected = " + this.device.IsConnected);
            }
            else
                logger.Log("Device already connected - skipping connection.");

        }

        /// <summary>
        /// Called by the retry loops between attempts; if the device still reports connected, it
        /// only logs and does not reconnect.
        /// </summary>
        private void ReconnectDevice()
        {
            logger.Log("Connecting to motor rail..");
            if (!this.device.IsConnected)
            {
                this.device.Connect();
                logger.Log("Connected to  motor rail.");
                logger.Log("Connected = " + this.device.IsConnected);
            }
            else
                logger.Log("Device already connected - skipping connection.");
        }
        public void Dispose()
        {
            // Disconnects only when connected, so a second Dispose call just logs.
            if (this.device.IsConnected)
            {
                logger.Log("MR: Disconnecting motor rail device " + this.device.SerialNumber);
                this.device.Disconnect();
            }
                
            else
                logger.Log("MR: Skipping mr device disconnect -- already disconnected");
        }

        public Dictionary<string, object> GetInfo(List<object> param)
        {
            // param is ignored. Any calibration unit other than inch is reported under the
            // millimetre label, and the speed enum is reported as its integer value.
            return new Dictionary<string, object> {
                { "serial-number", device.SerialNumber },
                { "platform-speed", (int)device.PlatformSpeed },
                { "calibration-unit", device.Calibration.UnitCalibration == Unit.inch ? "inch" : "milimeter" },
                { "min-position", device.Calibration.MinPosition },
                { "max-position", device.Calibration.MaxPosition },
                { "resolution", device.Calibration.Resolution },
            };
        }

        /// <summary>
        /// param is ignored; any reset failure is logged and rethrown as an ApplicationException
        /// that carries only the message.
        /// </summary>
        public Dictionary<string, object> ResetPosition(List<object> param)
        {
            try
            {
                logger.Log("Resetting motor rail position");
                device.Reset();
                return new Dictionary<string, object>();
            }
            catch (Exception e)
            {
                string msg = "Failed to reset motor rail: " + e.Message;
                logger.Log(msg);
                throw new ApplicationException(msg);
            }
        }


        /// <summary>
        /// Blocks until the reading falls inside the tolerance window, polling every 2 seconds. It
        /// returns on arrival and throws when the rail has not arrived after maxPositionPolls
        /// polls; device exceptions propagate to the caller.
        /// </summary>
        void TrySetPos(float position)
        {
            logger.Log($"Moving rail to position: {position} ...");

            device.SetPosition(position);
            // For a target of 200, the loop accepts readings from 195 to 205 inclusive.
            float min = position - positionThreshold;
            float max = position + positionThreshold;

            var currPosition = device.Position;
            int polls = 0;
            // The reading is checked before the first sleep, so a rail already inside the window
            // returns at once.
            while (currPosition < min || currPosition > max)
            {
                // The pre-increment means the 61st pass throws, after at most 60 sleeps of 2
                // seconds each.
                if (++polls > maxPositionPolls)
                    throw new ApplicationException("Motor rail did not reach the position in time!");
                System.Threading.Thread.Sleep(2000);
                currPosition = device.Position;
            }

            logger.Log("Motor rail motion complete");
        }

        public Dictionary<string, object> SetPosition(List<object> param)
        {
            // Unboxing to float needs a boxed float; a boxed double or int throws
            // InvalidCastException here, before the try, so it is not wrapped.
            float position = (float)param[0];
            try
            {
                // Up to three attempts. Success returns at once; each failure logs and then
                // reconnects before the next try, including after the last one.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        TrySetPos(position);
                        return new Dictionary<string, object>();
                    }
                    catch (Exception e)
                    {
                        string msg = $"Failed to move motor rail at position {position}: " + e.Message + "Will try to recover!";
                        logger.Log(msg);
                    }

                    logger.Log($"Motor rail position command retries remaining: {3 - i - 1}");
                    ReconnectDevice();
                }

                throw new ApplicationException("Failed to execute motor rail movement!");
            }
            catch (Exception e)
            {
                // Also catches the final failure thrown just above and any reconnect failure, so
                // each reaches the caller with this prefix added.
                string msg = $"Failed to move motor rail at position {position}: " + e.Message;
                logger.Log(msg);
                throw new ApplicationException(msg);
            }
        }

        public Dictionary<string, object> GetPosition(List<object> param)
        {
            // -1 marks that no read succeeded; since the check below treats any negative value as
            // failure, a genuinely negative reading also throws.
            float pos = -1.0f;
            // Up to three reads, stopping at the first success; each failed read is followed by a
            // reconnect.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    pos = device.Position;
                    break;
                }
                catch (Exception e)
                {
                    string msg = "Failed to read position of rail." + e.Message + "Will try to recover!";
                    logger.Log(msg);
                }

                logger.Log($"Motor rail position command retries remaining: {3 - i - 1}");
                ReconnectDevice();
            }

            if (pos < 0)
                throw new ApplicationException("Failed to read rail position!");

            return new Dictionary<string, object>
            {
                { "position", pos}
            };
        }

        public Dictionary<string, object> SetPlatformSpeed(List<object> arg)
        {
            try
            {
                // Unboxes the argument straight into the enum; no range check is made before it
                // reaches the device.
                PlatformSpeed platformSpeed = (PlatformSpeed)arg[0];

                device.SetPlatformSpeed(platformSpeed);
            }
            catch (Exception ex)
            {
                // The message embeds the full exception text, including its stack trace, and the
                // new exception is a plain Exception.
                throw new Exception($"Failed to set motor rail platform speed: {ex}");
            }

            return new Dictionary<string, object>();
        }
    }
}
