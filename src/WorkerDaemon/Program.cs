using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using WorkerDaemon.Modules;

namespace WorkerDaemon
{
    /// <summary>
    /// Starts the devices named on the command line, then runs one command a line from standard
    /// input: "device-type command [arg ...]". Each reply is one line of JSON or "error: ...".
    /// </summary>
    public static class Program
    {
        const string Usage = "usage: WorkerDaemon --log <file> [--motor-rail <serial-number>] [--heatseek <ip> <username> <password> <port>]";

        public static int Main(string[] args)
        {
            string logPath = null, serialNumber = null;
            string[] heatseek = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--log" && i + 1 < args.Length)
                    logPath = args[++i];
                else if (args[i] == "--motor-rail" && i + 1 < args.Length)
                    serialNumber = args[++i];
                else if (args[i] == "--heatseek" && i + 4 < args.Length)
                {
                    heatseek = args.Skip(i + 1).Take(4).ToArray();
                    i += 4;
                }
                else
                {
                    logPath = null;
                    break;
                }
            }
            if (logPath == null)
            {
                Console.WriteLine(Usage);
                return 2;
            }

            var devices = new Dictionary<string, IControlDevice>();
            try
            {
                var logger = new Logger(logPath);
                if (serialNumber != null)
                    Add(devices, new MotorRail(logger, serialNumber));
                if (heatseek != null)
                    Add(devices, new HeatseekIRHD(logger, heatseek[0], heatseek[1], heatseek[2], int.Parse(heatseek[3])));
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                return 1;
            }

            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Trim().Length > 0)
                    Console.WriteLine(HandleLine(devices, line));

            foreach (var device in devices.Values)
                device.Dispose();
            return 0;
        }

        public static void Add(Dictionary<string, IControlDevice> devices, IControlDevice device)
        {
            devices[device.Type] = device;
        }

        /// <summary>
        /// Runs one command line on its device and returns the reply as one line of JSON, or
        /// "error: ..." when the line or the command fails.
        /// </summary>
        public static string HandleLine(Dictionary<string, IControlDevice> devices, string line)
        {
            try
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (!devices.TryGetValue(words[0], out var device))
                    return $"error: Unknown device <{words[0]}>";
                if (words.Length < 2 || !device.SupportedCommands.TryGetValue(words[1], out var command))
                    return $"error: Unknown {device.Type} command <{words.ElementAtOrDefault(1)}>";
                if (words.Length - 2 != command.ParameterTypes.Count)
                    return $"error: {words[1]} takes {command.ParameterTypes.Count} argument(s), got {words.Length - 2}";
                var param = command.ParameterTypes
                    .Select((type, i) => Convert.ChangeType(words[i + 2], type, CultureInfo.InvariantCulture))
                    .ToList();
                return JsonSerializer.Serialize(command.Handler(param));
            }
            catch (Exception e)
            {
                // A message may span lines, such as a device's reply; the reply stays one line.
                return "error: " + e.Message.ReplaceLineEndings(" ");
            }
        }
    }
}
