/*
 * Drives a networked camera over SSH: each command opens a fresh SSH or SCP connection with the
 * stored address and credentials, runs one shell command or moves one file, then closes it. The
 * constructor already talks to the device, logging its toolkit versions and turning off automatic
 * NUC, so an unreachable device makes construction throw. SupportedCommands pairs command names
 * with handlers and the argument types each expects, and handlers cast their list entries by
 * index. Most handlers go through SendSoclientCmd, which turns the soclient reply into a list of
 * values and throws on an error marker. File commands have the device write a file under /tmp or
 * /settings and then copy it with SCP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace WorkerDaemon.Modules
{
    public class HeatseekIRHD : IControlDevice, IDisposable
    {
        /// <summary>
        /// Address, account and port of the device, used unchanged to open every SSH and SCP
        /// connection; nothing here keeps a connection open between calls.
        /// </summary>
        private readonly string ip;
        private readonly string username;
        private readonly string password;
        private readonly int port;
        private readonly Logger logger;
        /// <summary>
        /// Applied as ConnectionInfo.Timeout on every SSH and SCP client built in this class.
        /// </summary>
        private const int ConnectionTimeoutSeconds = 60;
        /// <summary>
        /// The connection fields are stored before anything else because SendSsh and
        /// SendSoclientCmd read them; a failure in either device call below throws out of the
        /// constructor, so no instance is created.
        /// </summary>
        public HeatseekIRHD(Logger lg, string ip, string username, string password, int port)
        {
            this.logger = lg;
            this.ip = ip;
            this.username = username;
            this.password = password;
            this.port = port;

            // Goes through SendSsh rather than SendSoclientCmd, so this reply is logged as raw
            // text and not checked for an error marker.
            var sshVersionsResult = SendSsh("bdrtoolkit versions");
            logger.Log("HD camera versions:");
            logger.Log(sshVersionsResult.Result);

            // Goes through SendSoclientCmd, so an error reply throws here and the log line below
            // is written only on success.
            SendSoclientCmd("soclient ctdmaster set-param s::auto-nuc-enable::i::0");
            logger.Log("Disabled auto-nuc functionality!");
        }

        public string Type => "HeatseekIRHD";

        /// <summary>
        /// Builds a new dictionary on every read, pairing each command name with its handler and
        /// the argument types in the order the handler casts them; for example set_nuc expects two
        /// ints, slot then mode. download_config and get_config share the GetDeviceSettings
        /// handler.
        /// </summary>
        public Dictionary<string, CommandDefinition> SupportedCommands => new Dictionary<string, CommandDefinition>
        {
            {
                "get_sensor_id",
                new CommandDefinition(GetSensorId, new List<Type>())
            },
            {
                "one_point_nuc",
                new CommandDefinition(OnePointNUC, new List<Type>())
            },
            {
                "one_point_nuc_defocus",
                new CommandDefinition(OnePointNUCDefocus, new List<Type>())
            },
            {
                "set_nuc",
                new CommandDefinition(SetNUC, new List<Type>() { typeof(int), typeof(int) })
            },
            {
                "save_nuc",
                new CommandDefinition(SaveNUC, new List<Type>() { typeof(int) })
            },
            {
                "restore_nuc",
                new CommandDefinition(RestoreNUC, new List<Type>() { typeof(int) })
            },
            {
                "two_point_nuc_low",
                new CommandDefinition(TwoPointNUCLow, new List<Type>())
            },
                        {
                "two_point_nuc_high",
                new CommandDefinition(TwoPointNUCHigh, new List<Type>())
            },
            {
                "two_point_nuc_calc",
                new CommandDefinition(TwoPointNUCCalc, new List<Type>())
            },
            {
                "download_nuc_raw",
                new CommandDefinition(DownloadNUCRaw, new List<Type>() { typeof(string), typeof(string) })
            },
            {
                "download_nuc",
                new CommandDefinition(DownloadNUC, new List<Type>() { typeof(string), typeof(int) })
            },
            {
                "download_raw",
                new CommandDefinition(DownloadRaw, new List<Type>() { typeof(string) })
            },
            {
                "download_nbc",
                new CommandDefinition(DownloadNBC, new List<Type>() { typeof(string) })
            },
            {
                "upload_nuc",
                new CommandDefinition(UploadNUC, new List<Type>() { typeof(string), typeof(int) })
            },
            {
                "copy_nuc",
                new CommandDefinition(CopyNUC, new List<Type>() { typeof(int), typeof(int) })
            },
            {
                "set_fov",
                new CommandDefinition(SetFOV, new List<Type>() { typeof(int) })
            },
            {
                "get_lens_position",
                new CommandDefinition(GetLensPosition, new List<Type>())
            },
                        {
                "set_zoom_position",
                new CommandDefinition(SetZoomPosition, new List<Type>() { typeof(int) })
            },
            {
                "set_focus_position",
                new CommandDefinition(SetFocusPosition, new List<Type>() { typeof(int) })
            },
            {
                "set_integration_time",
                new CommandDefinition(SetIntegrationTime, new List<Type>() { typeof(int) })
            },
            {
                "set_fps",
                new CommandDefinition(SetFps, new List<Type>() { typeof(int) })
            },
                        {
                "get_integration_time",
                new CommandDefinition(GetIntegrationTime, new List<Type>())
            },
                        {
                "get_fps",
                new CommandDefinition(GetFps, new List<Type>())
            },
            {
                "get_image_processing_status",
                new CommandDefinition(GetVPBStats, new List<Type>())
            },
            {
                "set_digital_zoom",
                new CommandDefinition(SetDigitalZoom, new List<Type>() { typeof(float) })
            },
            {
                "get_version",
                new CommandDefinition(GetDeviceVersion, new List<Type>())
            },
            {
                "get_temperatures",
                new CommandDefinition(GetDeviceTemperatures, new List<Type>())
            },
                        {
                "set_config",
                new CommandDefinition(SetDeviceSettings, new List<Type>() {typeof(string)})
            },
            {
                "get_config",
                new CommandDefinition(GetDeviceSettings, new List<Type>() {typeof(string)})
            },
                        {
                "save_config",
                new CommandDefinition(SaveDeviceSettings, new List<Type>())
            },
            {
                "download_snapshot",
                new CommandDefinition(DownloadSnapshot, new List<Type>() {typeof(string)})
            },
            {
                "download_nuc_table",
                new CommandDefinition(DownloadNUCTable, new List<Type>() {typeof(string)})
            },
                        {
                "clean_buffer",
                new CommandDefinition(CleanBuffer, new List<Type>() { typeof(int), typeof(int), typeof(int), typeof(int) })
            },
            {
                "set_clock",
                new CommandDefinition(SetClock, new List<Type>() { typeof(int), typeof(int), typeof(int), typeof(int), typeof(int) })
            },
                        {
                "download_logs",
                new CommandDefinition(DownloadLogs, new List<Type>() {typeof(string)})
            },

            {
                "download_config",
                new CommandDefinition(GetDeviceSettings, new List<Type>() {typeof(string)})
            }
            
        };

        /// <summary>
        /// Reads the first four reply values in order and parses them as doubles with invariant
        /// culture, so a dot is the decimal separator whatever the host's settings; fewer than four
        /// values throws ArgumentOutOfRangeException.
        /// </summary>
        private Dictionary<string, object> GetDeviceTemperatures(List<object> param)
        {
            var result = SendSoclientCmd("soclient ctdmaster temp-data");
            return new Dictionary<string, object>
            {
                { "iddca", Convert.ToDouble(result[0], System.Globalization.CultureInfo.InvariantCulture) },
                { "power-board", Convert.ToDouble(result[1], System.Globalization.CultureInfo.InvariantCulture) },
                { "carrier-board", Convert.ToDouble(result[2], System.Globalization.CultureInfo.InvariantCulture) },
                { "mfc-board", Convert.ToDouble(result[3], System.Globalization.CultureInfo.InvariantCulture) },
            };
        }

        private Dictionary<string, object> SetDigitalZoom(List<object> param)
        {
            // The value is formatted with two decimals and a dot, whatever the host's culture.
            SendSoclientCmd(FormattableString.Invariant($"soclient ctdmaster set-param s::zoom-digital::f::{param[0]:0.00}"));
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Has the device write the snapshot to /tmp/snapshot, runs sync so the device's buffered
        /// writes reach its file system, then copies the file to the local path given as the only
        /// argument.
        /// </summary>
        private Dictionary<string, object> DownloadSnapshot(List<object> param)
        {
            SendSoclientCmd("soclient ctdmaster download-snapshot s::/tmp/snapshot");
            SendSsh("sync");
            DownloadFile((string)param[0], "/tmp/snapshot");
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> DownloadNUCTable(List<object> param)
        {
            // No soclient step here: the table already lives under /settings, so only a sync comes
            // before the copy.
            SendSsh("sync");
            DownloadFile((string)param[0], "/settings/nuc_table.csv");
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Maps reply values by position: indices 0 to 9 and 12 to 14 are read while 10 and 11 are
        /// skipped, so the reply must carry at least fifteen values. Integers parse with the
        /// current culture, the zoom factor with invariant culture, and current-nuc as unsigned.
        /// </summary>
        private Dictionary<string, object> GetVPBStats(List<object> param)
        {
            var result = SendSoclientCmd("soclient bdrvc vpb_get_stats");

            return new Dictionary<string, object>
            {
                { "tail-rejection-low" , Convert.ToInt32(result[0])},
                { "tail-rejection-high" , Convert.ToInt32(result[1])},
                { "agl-low", Convert.ToInt32(result[2]) },
                { "agl-high", Convert.ToInt32(result[3]) },
                { "histogram-low" , Convert.ToInt32(result[4])},
                { "histogram-high" , Convert.ToInt32(result[5])},
                { "average", Convert.ToInt32(result[6]) },
                { "offset", Convert.ToInt32(result[7]) },
                { "digital-zoom" , Convert.ToDouble(result[8], System.Globalization.CultureInfo.InvariantCulture)},
                { "current-nuc", Convert.ToUInt32(result[9]) },
                { "raw-tail-rejection-low" , Convert.ToInt32(result[12])},
                { "raw-tail-rejection-high" , Convert.ToInt32(result[13])},
                { "raw-max-peak" , Convert.ToInt32(result[14])},
            };
        }

        /// <summary>
        /// Needs at least eight reply values, each read by fixed position.
        /// </summary>
        private Dictionary<string, object> GetLensPosition(List<object> param)
        {
            var result = SendSoclientCmd("soclient bdrlens status");
            // The temperature is signed, as it may be below zero; the other fields are unsigned.
            return new Dictionary<string, object>
            {
                { "zoom" ,  Convert.ToUInt32(result[0])},
                { "focus" , Convert.ToUInt32(result[1])},
                { "temperature" , Convert.ToInt32(result[2])},
                { "bit" , Convert.ToUInt32(result[3])},
                { "work-hours" , Convert.ToUInt32(result[4])},
                { "busy" , Convert.ToUInt32(result[5])},
                { "zoom-absolute" , Convert.ToUInt32(result[6])},
                { "focus-absolute" , Convert.ToUInt32(result[7])}
            };
        }

        private Dictionary<string, object> SetZoomPosition(List<object> param)
        {
            // The argument is cast straight to int, so a boxed value of any other type throws
            // InvalidCastException before anything is sent; the same holds for every handler that
            // casts its arguments.
            SendSoclientCmd($"soclient ctdmaster set-param::s::zoom-optical::i::{(int)param[0]}");
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> GetFps(List<object> param)
        {
            // Returns the first reply value as an unsigned int; a negative or non-numeric value
            // makes Convert throw.
            var result = SendSoclientCmd("soclient ctdmaster get-param::s::fps");
            return new Dictionary<string, object>
            {
                { "fps" ,  Convert.ToUInt32(result[0])}
            };
        }

        private Dictionary<string, object> GetIntegrationTime(List<object> param)
        {
            var result = SendSoclientCmd("soclient ctdmaster get-param::s::integration-time");
            return new Dictionary<string, object>
            {
                { "integration-time" ,  Convert.ToUInt32(result[0])}
            };
        }

        private Dictionary<string, object> SetFps(List<object> param)
        {
            SendSoclientCmd($"soclient ctdmaster set-param::s::fps::i::{(int)param[0]}");
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> SetDeviceSettings(List<object> param)
        {
            // The local file named by the only argument is copied to /tmp/config.ini before the
            // device is told to load it; a missing local file throws from UploadFile, and then no
            // soclient command is sent.
            UploadFile((string)param[0], "/tmp/config.ini");
            SendSoclientCmd("soclient ctdmaster upload-config s::/tmp/config.ini");
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> GetDeviceSettings(List<object> param)
        {
            var config_file = "/tmp/config.ini";
            // The device writes its configuration to /tmp/config.ini, and the file is then copied
            // to the local path; Thread.Sleep(2) pauses for two milliseconds between the two
            // steps.
            SendSoclientCmd("soclient ctdmaster download-config s::" + config_file);
            System.Threading.Thread.Sleep(2);
            DownloadFile((string)param[0], config_file);
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> SaveDeviceSettings(List<object> param)
        {
            SendSoclientCmd("soclient ctdmaster save-config");
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> SetIntegrationTime(List<object> param)
        {
            // Unlike SetFps, this calls WaitLensMotionDone, so the call blocks until the lens
            // reports no motion.
            SendSoclientCmd($"soclient ctdmaster set-param::s::integration-time::i::{(int)param[0]}");
            WaitLensMotionDone();
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> SetFocusPosition(List<object> param)
        {
            SendSoclientCmd($"soclient ctdmaster set-param::s::focus::i::{(int)param[0]}");
            WaitLensMotionDone();
            return new Dictionary<string, object>();
        }
        private Dictionary<string, object> SetFOV(List<object> param)
        {
            SendSoclientCmd($"soclient ctdmaster goto-fov i::{(int)param[0]}");
            WaitLensMotionDone();
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Polls bdrlens move_status and returns only once its first two values both parse to zero,
        /// sleeping one millisecond between polls. Each poll opens a new SSH connection, and the
        /// number of polls has no cap. An error reply or a non-numeric value throws out of the
        /// loop.
        /// </summary>
        private void WaitLensMotionDone()
        {
            var result = SendSoclientCmd("soclient bdrlens move_status");
            while (Convert.ToUInt32(result[0]) != 0 || Convert.ToUInt32(result[1]) != 0)
            {
                System.Threading.Thread.Sleep(1);
                result = SendSoclientCmd("soclient bdrlens move_status");
            }
        }

        private Dictionary<string, object> CopyNUC(List<object> param)
        {
            // Passes the two int arguments to copy-nuc in the order given, e.g. (1, 3) sends
            // i::1::i::3.
            SendSoclientCmd($"soclient ctdmaster copy-nuc i::{(int)param[0]}::i::{(int)param[1]}");
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> UploadNUC(List<object> param)
        {
            // This remote path is shared with DownloadNBC, DownloadRaw and DownloadNUC, so each
            // overwrites whatever the previous one left there. The first argument is the local
            // file, the second the index passed to vpb_load_nuc.
            var path = "/tmp/file.nuc";
            UploadFile((string)param[0], path);
            SendSoclientCmd($"soclient bdrvc vpb_load_nuc s::{path}::i::{(int)param[1]}");

            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> DownloadNBC(List<object> param)
        {
            var path = "/tmp/file.nuc";
            SendSoclientCmd($"soclient ctdmaster download-nbc s::{path}");
            System.Threading.Thread.Sleep(2);
            DownloadFile((string)param[0], path);
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> DownloadRaw(List<object> param)
        {
            var path = "/tmp/file.nuc";
            SendSoclientCmd($"soclient ctdmaster download-raw s::{path}");
            System.Threading.Thread.Sleep(2);
            DownloadFile((string)param[0], path);
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> DownloadNUC(List<object> param)
        {
            var path = "/tmp/file.nuc";
            // The second argument goes in as the integer of vpb_download_nuc, and the first names
            // the local file the copy lands in.
            SendSoclientCmd($"soclient bdrvc vpb_download_nuc s::{path}::i::{(int)param[1]}");
            System.Threading.Thread.Sleep(2);
            DownloadFile((string)param[0], path);
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> GetSensorId(List<object> param)
        {
            // Takes the third value of the version reply, the same position GetDeviceVersion
            // reports as sensor-serial-number.
            var result = SendSoclientCmd("soclient ctdmaster version");
            return new Dictionary<string, object>
            {
                {"sensor-id", result[2]}
            };
        }

        public Dictionary<string, object> OnePointNUC(List<object> param)
        {
            SendSoclientCmd("soclient ctdmaster 1pnuc");
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> OnePointNUCDefocus(List<object> param)
        {
            SendSoclientCmd("soclient ctdmaster 1pnuc-defocus");
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> SetNUC(List<object> param)
        {
            int slot = (int)param[0];
            // A nonzero second argument sends set-nuc-params with the slot, zero sets the nuc
            // parameter instead; e.g. (2, 1) sends set-nuc-params i::2 and (2, 0) sends set-param
            // s::nuc::i::2.
            if ((int)param[1] != 0)
            {
                SendSoclientCmd($"soclient ctdmaster set-nuc-params i::{slot}");
            }
            else
            {
                SendSoclientCmd($"soclient ctdmaster set-param s::nuc::i::{slot}");
            }
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> SaveNUC(List<object> param)
        {
            int slot = (int)param[0];
            SendSoclientCmd($"soclient ctdmaster save-nuc i::{slot}");
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> RestoreNUC(List<object> param)
        {
            int slot = (int)param[0];
            SendSoclientCmd($"soclient ctdmaster restore-nuc i::{slot}");
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Each of the three two-point handlers sends one command and keeps no state, so any order
        /// between low, high and calc is left to the caller.
        /// </summary>
        public Dictionary<string, object> TwoPointNUCLow(List<object> param)
        {
            SendSoclientCmd("soclient ctdmaster 2pnuc-low");
            return new Dictionary<string, object>();
        }
        public Dictionary<string, object> TwoPointNUCHigh(List<object> param)
        {
            SendSoclientCmd("soclient ctdmaster 2pnuc-high");
            return new Dictionary<string, object>();
        }
        public Dictionary<string, object> TwoPointNUCCalc(List<object> param)
        {
            SendSoclientCmd("soclient ctdmaster 2pnuc-calc");
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> CleanBuffer(List<object> param)
        {
            int minMetadataIndex = (int)param[0];
            int maxMetadataIndex = (int)param[1];
            int optHmCode = (int)param[2];
            int ifovHmCode = (int)param[3];

            // Sent through SendSsh, so the reply is logged but not parsed or checked for an error
            // marker. The arguments are reordered: (10, 20, 3, 4) sends i::3::i::10::i::20::i::4,
            // with optHmCode first and ifovHmCode last.
            SendSsh($"soclient clean_buffer i::{optHmCode}::i::{minMetadataIndex}::i::{maxMetadataIndex}::i::{ifovHmCode}");
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> DownloadNUCRaw(List<object> param)
        {
            var path_low = "/tmp/low.nuc";
            var path_high = "/tmp/high.nuc";
            // One device command writes both files; the first argument receives the low file and
            // the second the high file, copied in that order.
            SendSoclientCmd($"soclient bdrvc vpb_download_2pnuc_raw s::{path_low}::s::{path_high}");
            System.Threading.Thread.Sleep(2);
            DownloadFile((string)param[0], path_low);
            DownloadFile((string)param[1], path_high);
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> GetDeviceVersion(List<object> param)
        {
            var result = SendSoclientCmd("soclient ctdmaster version");
            // Fixed positions 0 to 4 of the version reply; fewer than five values throws
            // ArgumentOutOfRangeException.
            return new Dictionary<string, object>
            {
                { "package-version", result[0] },
                { "vpb-fw-version", result[1] },
                { "sensor-serial-number", result[2] },
                { "lens-fw-version", result[3] },
                { "mcu-fw-version", result[4] }
            };
        }

        public Dictionary<string, object> SetClock(List<object> param)
        {
            int year = (int)param[0];
            int month = (int)param[1];
            int day = (int)param[2];
            int hour = (int)param[3];
            int minute = (int)param[4];
            // Pads each part with zeros, e.g. (7, 3, 9, 4, 6) gives "bdrtoolkit confdate 00070309
            // 04:06"; the reply goes through SendSsh and is not checked.
            SendSsh($"bdrtoolkit confdate {year:0000}{month:00}{day:00} {hour:00}:{minute:00}");
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> DownloadLogs(List<object> param)
        {
            // Runs through SendSsh, so an error from the toolkit is not detected here and the copy
            // below is attempted regardless.
            SendSsh("bdrtoolkit download-logs s::/tmp/logs.zip");
            DownloadFile((string)param[0], "/tmp/logs.zip");
            return new Dictionary<string, object>();
        }


        /// <summary>
        /// Nothing to release: every SSH and SCP client is created and disposed within a single
        /// call.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Opens a fresh SSH client per command, connects, runs the command and disconnects, with
        /// using disposing the client even when Connect or RunCommand throws. Result is read after
        /// the client is disposed, and the exit status is not inspected here.
        /// </summary>
        private SshCommand SendSsh(string cmd)
        {
            SshCommand response;
            using (var client = new SshClient(ip, port, username, password))
            {
                client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(ConnectionTimeoutSeconds);
                client.Connect();
                logger.Log($"ssh connected to device: {ip}:{port}");
                response = client.RunCommand(cmd);
                logger.Log($"BDRMWIR sent cmd: {cmd}");
                client.Disconnect();
            }
            logger.Log($"Response: {response.Result}");
            return response;
        }

        private void UploadFile(string localPath, string remotePath)
        {
            using (var client = new ScpClient(ip, port, username, password))
            {
                client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(ConnectionTimeoutSeconds);
                client.Connect();
                logger.Log($"scp connected to device: {ip}:{port}");
                // FileMode.Open makes a missing local file throw only after the SCP connection is
                // already made.
                using (FileStream fs = new FileStream(localPath, FileMode.Open))
                {
                    client.Upload(fs, remotePath);
                    logger.Log($"uploaded local file {localPath} to remote path: {remotePath}");
                }
                client.Disconnect();
            }
        }

        private void DownloadFile(string localPath, string remotePath)
        {
            using (var client = new ScpClient(ip, port, username, password))
            {
                client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(ConnectionTimeoutSeconds);
                client.Connect();
                logger.Log($"scp connected to device: {ip}:{port}");
                // FileMode.Create creates or truncates the local file before the transfer, so an
                // existing file is replaced even if the download then fails.
                using (var fs = new FileStream(localPath, FileMode.Create))
                {
                    client.Download(remotePath, fs);
                    logger.Log($"downloaded file from remote path: {remotePath}, saved to local file {localPath}");
                }
                client.Disconnect();
            }
        }

        /// <summary>
        /// Sends the command through SendSsh, then reduces the raw reply to a list of values; the
        /// characters removed are those outside printable ASCII, so line breaks and tabs go too,
        /// and each piece is trimmed after splitting.
        /// </summary>
        private List<string> SendSoclientCmd(string cmd)
        {
            var result = SendSsh(cmd);
            // remove all non-ascii characters and split with delimiter
            var words = Regex.Replace(result.Result, @"[^\x20-\x7E]", "")
                             .Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries)
                             .Select(r => r.Trim()).ToArray();
            // A third token of "e" is treated as failure and raises ApplicationException with the
            // raw reply; a reply with fewer than three tokens throws IndexOutOfRangeException
            // instead.
            if (words[2] == "e")
            {
                throw new ApplicationException($"Soclient command:<{cmd}> failed. Response: <{result.Result}>");
            }
            // Drops the first four tokens and keeps every second remaining one:
            // "a::b::c::d::k1::v1::k2::v2" yields [v1, v2].
            return words.Skip(4).
                Where((_, i) => i % 2 == 1)
                .ToList();
        }
    }
}
