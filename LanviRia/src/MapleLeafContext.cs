/*
 * Runs the tray application's lifetime. The constructor builds the tray state, makes sure a
 * license exists in the registry, starts a watchdog timer and a core-update timer, and pulls
 * config from the server when online and not behind a captive portal. It then opens two named-pipe
 * clients, reads config.ini to set the log level and start DNS monitoring, and sends a reset
 * command over the writing pipe on session unlock. RestartMapleLeaf is the shared restart path,
 * guarded by Globals.ISREADY. updateConfig compares on-disk config bytes before and after a server
 * pull to decide whether a restart is needed.
 */
using Newtonsoft.Json;
using PipeClient;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Events;
using Serilog.Core;
using System.Windows.Forms;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using IniParser.Exceptions;
using IniParser;
using LanviRia.Properties;

namespace LanviRia
{
    public class MapleLeafContext : ApplicationContext
    {
        public delegate void NotifySylenixDelegate(string command);

        //Server to use for checking whether user is behind a captive portal
        private static readonly string expectedResponse = string.Concat(Settings.Default.expectedResponse, "\n");
        private static readonly string captivePortalCheckServer = Settings.Default.captivePortalCheckServer;
        private static readonly string cPloginPageLoadURL = Settings.Default.CP_LOGIN_PAGE_LOAD_URL;

        private NotifyIcon trayIcon;
        private Client pipeClient1;
        private Client pipeClient2;

        private DNSTTLManager dnsManager;
        private string licenseKey;  //Contains the Base64 representation of the License Key read off of the windows registry
        private Thread webSocketThread;

        private static Stopwatch MLCommandStopWatch;

        private IContainer components;
        /// <summary>
        /// Shared with Program, which sets it to Verbose before the logger is built. Because the
        /// logger is controlled by this switch, the constructor's later change to Debug or Warning
        /// takes effect on the live logger.
        /// </summary>
        internal static LoggingLevelSwitch levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
        private static readonly int MLCommandInterval = 5000;

        /// <summary>
        /// The wininet call returns true when Windows reports any connection. The connection-type
        /// flags written to Description are discarded by CheckNet.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

        //Function to initially check if connected to network
        private static bool CheckNet()
        {
            int Desc;
            return InternetGetConnectedState(out Desc, 0);
        }

        /// <summary>
        /// Returns true only when the probe server answers with a body different from
        /// expectedResponse. Any exception, such as a failed lookup or an HTTP error status that
        /// WebRequest raises as WebException, returns false, so a failed probe counts as not being
        /// in a portal.
        /// </summary>
        private static bool IsInCaptivePortal()
        {
            try
            {
                //Checking if the user is the captive portal by downloading content from a server and comparing to a pre-populated value
                WebRequest request = WebRequest.Create(captivePortalCheckServer);
                request.Credentials = CredentialCache.DefaultCredentials;
                WebResponse tempResponse = request.GetResponse();
                using (System.IO.Stream data = tempResponse.GetResponseStream())
                {
                    var reader = new StreamReader(data);
                    string responseFromServer = reader.ReadToEnd();
                    if (responseFromServer == expectedResponse)
                    {
                        // The response is closed in both branches before returning.
                        tempResponse.Close();
                        return false;
                    }
                    else
                    {
                        tempResponse.Close();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }

        }


        /// <summary>
        /// InitializeContext must run first: it creates Globals.TrayStatusAndMenu, which the next
        /// line uses, and sets ISREADY to true, which the config-pull guard below checks.
        /// </summary>
        public MapleLeafContext()
        {

            MLCommandStopWatch = new Stopwatch();
            InitializeContext();
            Globals.TrayStatusAndMenu.ShowConnectedIcon(false);

            try
            {
                // If the uninstall key is absent, OpenSubKey returns null and GetValue throws.
                // That lands in the catch, which shows the Validation dialog without posting to
                // the server. Opening the key writable can also throw on insufficient rights.
                licenseKey = (string)Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MapleLeaf", true).GetValue("License");
                var displayName = (string)Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MapleLeaf", true).GetValue("DisplayName");


                // When the key exists but has no License value, the dialog runs first, then the
                // license is read again and posted as a configuration change.
                if (licenseKey == null)
                {
                    using (var verifier = new Validation())
                    {
                        verifier.ShowDialog();
                    }

                    Log.Debug("Posting to Odoo because no config file found at install time.");
                    NotifyPopup("Updating configuration update time on server.");
                    ConfigUpdater configUpdater = new ConfigUpdater();
                    licenseKey = (string)Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MapleLeaf", true).GetValue("License");
                    configUpdater.postConfigChanged(licenseKey);
                }

            }
            catch (Exception e)
            {
                using (var verifier = new Validation())
                {
                    verifier.ShowDialog();
                }
            }

            // System.Timers.Timer raises Elapsed on thread-pool threads, so a watchdog patrol
            // starts every 15000 ms independent of the UI thread.
            var WatchDogTimer = new System.Timers.Timer(15000);
            WatchDogTimer.Elapsed += OnWatchDogTimedEvent;
            WatchDogTimer.AutoReset = true;
            WatchDogTimer.Enabled = true;

            // The interval comes from settings, in milliseconds.
            var UpdateCoreTimer = new System.Timers.Timer(Settings.Default.UPDATE_CORE_INTERVAL);
            UpdateCoreTimer.Elapsed += OnUpdateCoreTimedEvent;
            UpdateCoreTimer.AutoReset = true;
            UpdateCoreTimer.Enabled = true;

            try
            {
                if (Globals.ISREADY)  //Only execute the config pull action if we're not trying to stop...
                {


                    if (CheckNet())  //Only execute the config pull action if we have a network...
                    {
                        if (!IsInCaptivePortal()) //Only execute the config pull action if we're not behind a captive portal...
                        {
                            NotifyPopup("Connecting to server...");
                            // true means the on-disk config bytes changed during the pull, so a
                            // restart is needed to apply them.
                            var success = updateConfig();
                            if (success)
                            {
                                RestartMapleLeaf();
                                NotifyPopup("Successfully pulled config and changes applied.");
                            }
                            else
                                NotifyPopup("No changes found in configuration pull from server");
                        }
                        else
                        {
                            NotifyPopup("Captive Portal Detected During Startup.");

                            // Opens the configured login page so the user can sign in to the
                            // captive portal.
                            var processStartInfo = new ProcessStartInfo(cPloginPageLoadURL)
                            {
                                WindowStyle = ProcessWindowStyle.Normal,
                            };

                            var process = new Process { StartInfo = processStartInfo };
                            process.Start();
                           
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in retrieving configuration at startup " + ex.Message);
                Log.Error(ex.StackTrace);
                NotifyPopup("Error in retrieving configuration at startup. " + ex.Message);

            }

            //Start the PIPE client 
            try
            {
                
                // Pipe 1 is monitored for incoming messages. Pipe 2 is configured for writing and
                // is used by the session-unlock handler below.
                pipeClient1 = new Client();
                if (!(pipeClient1.Connected))
                {
                    pipeClient1.PipeName = @"\\.\pipe\MapleLeafPipe1";
                    pipeClient1.MonitorPipe();
                }
                
                pipeClient2 = new Client();
                if (!(pipeClient2.Connected))
                {
                    pipeClient2.PipeName = @"\\.\pipe\MapleLeafPipe2";
                    pipeClient2.ConfigureForWriting();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in receiving command from pipe server. " + ex.Message);
                Log.Error(ex.StackTrace);
                NotifyPopup("Error in receivng command from pipe server. " + ex.Message);
            }

            //Start the DNS Monitor client 
            try
            {
                //Reading the configuration file hosted in the MapleLeaf Agent folder to see 
                // what our proxy configurations are. Using .NET ini-file-parser.

                Log.Debug("Ready to read config file");
                var parser = new FileIniDataParser();
                var configFile = parser.ReadFile("config.ini", System.Text.Encoding.ASCII);
                // Config values are stored in the form produced by EncryptionManager.encrypt. A
                // missing key yields null, which makes decrypt throw; the catch below then skips
                // DNS monitoring as well.
                string enableLogging = EncryptionManager.decrypt(configFile.GetKey("Settings.enable-logging"));
                if (enableLogging.ToLower() == "true")
                {
                    levelSwitch.MinimumLevel = LogEventLevel.Debug;
                    Log.Debug("Logging Set to Debug.");

                }
                else
                {
                    levelSwitch.MinimumLevel = LogEventLevel.Warning;
                    Log.Warning("Logging Set to Warning.");
                }

                Log.Debug("Done reading config file");

                // Drops any port: for example "host:8080" becomes "host".
                string proxyServer = EncryptionManager.decrypt(configFile["Settings"]["proxy"]).Split(':')[0];
                dnsManager = new DNSTTLManager(proxyServer);
                // Checks once immediately, then starts the background thread that rechecks
                // whenever the DNS TTL trigger fires.
                dnsManager.DoCheckDNS();
                dnsManager.DoMonitor();
                Log.Debug("Done starting DNSManager");

            }
            catch (Exception ex)
            {

                Log.Error("Problem parsing config file during config startup" + "\n" + ex.Message);
            }

            // Locking only logs. Unlocking sends CMDCentrifugoReset through the writing pipe
            // client.
            SystemEvents.SessionSwitch += (object sender, SessionSwitchEventArgs e) =>
            {
                if (e.Reason == SessionSwitchReason.SessionLock)
                {
                    //I left my desk
                    Log.Debug("System is locking or going to sleep.");
                }
                else if (e.Reason == SessionSwitchReason.SessionUnlock)
                {
                    //I returned to my desk
                    Log.Debug("System is unlocking or resuming.");
                    pipeClient2.SendMessage("CMDCentrifugoReset");
                }
            };
        }

        #region Main Module Class Interfaces

        /// <summary>
        /// A new Watchdog is created on every tick. Because the timer auto-resets on pool threads,
        /// a patrol longer than 15 seconds can overlap the next one.
        /// </summary>
        private static void OnWatchDogTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            Watchdog watchdog = new Watchdog();
            watchdog.Patrol();
        }

        private static void OnUpdateCoreTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Runs the periodic core update check on a pool thread at the configured interval.
            CoreUpdater.checkForUpdate(false);

        }
        /// <summary>
        /// Creates the shared tray object and marks the application ready; RestartMapleLeaf and the
        /// startup config pull both require ISREADY.
        /// </summary>
        private void InitializeContext()
        {
            //Simple context menu strip with option for setting debug mode, & Exit
            components = new System.ComponentModel.Container();
            Globals.TrayStatusAndMenu = new TrayStatusAndMenu();
            Globals.TrayStatusAndMenu.Initialize();
            Globals.ISREADY = true;

        }

        #endregion

        #region Main Module Miscellaneous Functions

        /// <summary>
        /// A call made while ISREADY is false does nothing. WATCHDOG_ENABLED is false only across
        /// the stop and start pair and is set back on both success and failure. ISREADY is restored
        /// after either outcome, so a later call can restart again.
        /// </summary>
        public static void RestartMapleLeaf()
        {
            //One more layer of safety to avoid MapleLeaf restart jamming...
            if (Globals.ISREADY)
            {
                Globals.ISREADY = false;
                try
                {
                    Globals.WATCHDOG_ENABLED = false;
                    Watchdog watchdog = new Watchdog();
                    watchdog.stopService();
                    watchdog.startService();
                    Globals.WATCHDOG_ENABLED = true;
                    watchdog.Patrol();
                    NotifyPopup("MapleLeaf has been restarted");

                }
                catch (Exception e)
                {
                    Globals.WATCHDOG_ENABLED = true;
                    NotifyPopup("Error in reading config file. There may be a syntax error in the file." + e.Message);

                }
                Globals.ISREADY = true;
            }

        }

        //Copy settings from server and compare with what's on disc. Goal being to not bother Core with the POST to firewall.
        public static bool updateConfig()
        {

            var configUpdater = new ConfigUpdater();
            bool bIsChangeNeeded = false;

            do
            {
                try
                {
                    var prevConfigurationData = configUpdater.getConfigDataFromDisc();
                    var licenseKey = (string)Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MapleLeaf", true).GetValue("License");
                    configUpdater.getConfigFromServer(licenseKey);
                    var newConfigurationData = configUpdater.getConfigDataFromDisc();

                    if (FileEquals(prevConfigurationData, newConfigurationData))
                    {
                        bIsChangeNeeded = false;
                    }
                    else
                    {

                        bIsChangeNeeded = true;
                        configUpdater.postConfigChanged(licenseKey);
                    }
                }
                catch (Exception e)
                {
                    NotifyPopup("Error in updating config file. " + e.Message);
                    return false;
                }

            } while (!configUpdater.checkConfigOnDisc());

            return bIsChangeNeeded;

        }

        /// <summary>
        /// Compares byte by byte: {1,2} against {1,3} fails at index 1, and arrays of different
        /// lengths fail at once. A null array throws, which updateConfig catches.
        /// </summary>
        private static bool FileEquals(byte[] file1, byte[] file2)
        {

            if (file1.Length == file2.Length)
            {

                for (int i = 0; i < file1.Length; i++)
                {
                    if (file1[i] != file2[i])
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// async void, so callers return at once. Each message gets its own NotifyIcon, shown for
        /// 3000 ms and then disposed, so several messages in a row appear as separate balloons.
        /// </summary>
        public static async void NotifyPopup(string message)
        {
            if (Globals.SHOW_NOTIFICATIONS)
            {
                NotifyIcon notification = new NotifyIcon()
                {
                    Visible = true,
                    Icon = Properties.Resources._mapleleaf_canadian,
                    BalloonTipTitle = "MapleLeaf",
                    BalloonTipText = message
                };
                notification.ShowBalloonTip(3000);
                await Task.Delay(3000);
                notification.Dispose();
            }

        }

        /// <summary>
        /// Sends a 32-byte zero-filled ping with a 1000 ms timeout to the configured endpoint. A
        /// non-success status or any exception yields false.
        /// </summary>
        public bool IsConnectedToInternet()
        {

            try
            {
                Ping myPing = new Ping();
                string host = Settings.Default.PING_TEST_ENDPOINT;
                byte[] buffer = new byte[32];
                int timeout = 1000;
                PingOptions pingOptions = new PingOptions();
                PingReply reply = myPing.Send(host, timeout, buffer, pingOptions);
                return (reply.Status == IPStatus.Success);
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
    }


}
