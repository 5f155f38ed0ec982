/*
 * Starts the tray application with a rolling file log whose level begins at Verbose and is later
 * lowered by MapleLeafContext through the shared switch. It exits when another instance for the
 * same user holds the mutex or when the WMI user name contains "System". It then watches the
 * root-level filter executable and copies a backup over it on change, deletion or rename, and
 * finally runs MapleLeafContext on the STA UI thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using System.Management;
using Serilog;
using Serilog.Events;
using Serilog.Core;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using LanviRia.Properties;


namespace LanviRia
{
    static class Program
    {
        /// <summary>
        /// Joins the root of the current directory, for example "C:\", with the configured
        /// executable name. This runs during type initialization, before Main changes the current
        /// directory.
        /// </summary>
        static string filePathToWatchFilterExe = Path.Combine(Path.GetPathRoot(Directory.GetCurrentDirectory()), Settings.Default.FILTER_EXE_NAME);
        static string backupFilePathFilterExe = "C:\\Windows\\WinHandle.exe";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Reads the interactive user from Win32_ComputerSystem. A null user name counts as
            // logged on, and any WMI failure also returns true, so startup continues.
            bool isAnybodyLoggedOn()
            {

                try
                {
                    var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                    var collection = searcher.Get();
                    var username = (string)collection.Cast<ManagementBaseObject>().First()["UserName"];
                    if (username == null)
                    {
                        Log.Debug("Logged on as RDP");
                        return true;
                    }
                    else
                    {
                        Log.Debug("Logged on User: " + username);
                        // Only a user name containing "System" stops startup.
                        if (username.Contains("System"))
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex.ToString());
                    return true;

                }
            }


            LoggingLevelSwitch levelSwitch = MapleLeafContext.levelSwitch;
            levelSwitch.MinimumLevel = LogEventLevel.Verbose;
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File("MapleLeafGUI.log", fileSizeLimitBytes: 5000000, shared: true, rollOnFileSizeLimit: true, retainedFileCountLimit: 1)
                .MinimumLevel.ControlledBy(levelSwitch)
                .CreateLogger();

            Mutex mutex = null;

            bool IsSingleInstanceRunning()
            {
                bool isOnlyInstance;

                // The name joins the process name with the user name, so each user gets one
                // instance. With initiallyOwned true, the calling thread holds the mutex whenever
                // isOnlyInstance comes back true.
                mutex = new Mutex(true, Process.GetCurrentProcess().ProcessName + Environment.UserName, out isOnlyInstance);
                Log.Debug("isSingleInstanceRunning = " + isOnlyInstance.ToString());
                return isOnlyInstance;
            }

            // Short-circuit evaluation: the WMI query runs only when this is the sole instance.
            if (!IsSingleInstanceRunning() || !isAnybodyLoggedOn())
            {
                Log.Debug("Found an instance of Mapleleaf running, exiting");
                System.Environment.Exit(0);
            }

            // Releasing ownership does not destroy the named mutex. The open handle keeps it in
            // existence, so later launches still see isOnlyInstance as false.
            mutex.ReleaseMutex();

            // Watches the drive root for file name and attribute changes to that one file name.
            var filter = new System.IO.FileSystemWatcher(System.IO.Path.GetPathRoot(filePathToWatchFilterExe))
            {
                NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.Attributes,
                Filter = System.IO.Path.GetFileName(filePathToWatchFilterExe)
            };
            filter.Changed += OnChangedFilterExe;
            filter.Deleted += OnDeleteFilterExe;
            filter.Renamed += OnRenamedFilterExe;
            filter.Error += OnError;
            filter.EnableRaisingEvents = true;

            // Switches to the executable's folder so relative paths such as config.ini, read later
            // by the context, resolve there.
            System.IO.Directory.SetCurrentDirectory(new System.IO.FileInfo(Application.ExecutablePath).DirectoryName);
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            //Start the GUI context
            Application.Run(new MapleLeafContext());
            // Keeps the mutex handle reachable until the message loop ends, so the named mutex
            // lasts as long as the application.
            GC.KeepAlive(mutex);

        }

        static void OnChangedFilterExe(object sender, FileSystemEventArgs e)
        {
            // With this NotifyFilter, Changed events come from attribute changes; any other change
            // type is ignored here.
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                return;
            }
            restoreFilterExe(e.FullPath);
        }

        static void OnDeleteFilterExe(object sender, FileSystemEventArgs e)
        {
            restoreFilterExe(e.FullPath);
        }

        static void OnRenamedFilterExe(object sender, RenamedEventArgs e)
        {
            restoreFilterExe(e.FullPath);
        }

        static void OnError(object sender, ErrorEventArgs e) =>
            PrintException(e.GetException());

        private static void PrintException(Exception ex)
        {
            if (ex != null)
            {
                Log.Debug($"Message: { ex.Message }");
                Log.Debug("Stacktrace:");
                Log.Debug(ex.StackTrace);
                // Recurses through inner exceptions, logging each message and stack trace until it
                // reaches null.
                PrintException(ex.InnerException);
            }
        }

        /// <summary>
        /// File.Copy does not overwrite, so it throws if the target still exists and only logs. It
        /// restores the file after a deletion or after a rename away from the watched name.
        /// </summary>
        private static bool restoreFilterExe(string newName)
        {
            try
            {
                System.IO.File.Copy(backupFilePathFilterExe, filePathToWatchFilterExe);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message);
                return false;
            }
        }
    }
}
