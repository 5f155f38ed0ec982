/*
 * Sets up, once, before the first test that touches it, what every test shares: a per-process temp
 * folder, a Mono registry kept in it, server settings pointing at a local backend.py on port
 * 18089, and Serilog writing into the Logged list. Tests run one at a time because they all share
 * this state, the registry key and the core service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using LanviRia.Properties;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    //The tests' own registry, the back-end stand-in on a port of their own, and a log they read
    static class Env
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "mapleleaf-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Backend = Path.Combine(Dir, "backend");
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        public static readonly List<string> Logged = new List<string>();

        static Env()
        {
            Directory.CreateDirectory(Path.Combine(Backend, "configs"));
            // Set in the static constructor so it is in place before Env.Key first opens the
            // registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            Settings.Default["SERVER_URL"] = "http://127.0.0.1:18089/";
            Settings.Default["captivePortalCheckServer"] = "http://127.0.0.1:18089/portal";
            //A balloon shown from a thread with no message loop keeps Mono's test host from exiting
            LanviRia.Globals.SHOW_NOTIFICATIONS = false;
            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(new Sink()).CreateLogger();
            // A backend left on the port by an earlier run is killed first; WaitFor then holds
            // until the new one accepts connections.
            Start("pkill", "-f \"backend.py 18089\"").WaitForExit();
            Start("python3", Path.Combine(Stubs, "backend.py") + " 18089 " + Backend);
            WaitFor(() => { try { new TcpClient("127.0.0.1", 18089).Close(); return true; } catch (SocketException) { return false; } });
        }

        public static RegistryKey Key
        {
            get { return Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MapleLeaf"); }
        }

        public static Process Start(string program, string arguments, string display = null)
        {
            // Output is redirected and read asynchronously so a chatty child cannot block on a
            // full pipe.
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            if (display != null)
                info.EnvironmentVariables["DISPLAY"] = display;
            var process = Process.Start(info);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            // Polls every 100 ms; the last check after the deadline lets a condition that turns
            // true just then still count.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
                if (condition())
                    return true;
            return condition();
        }

        public static bool WasLogged(string text)
        {
            // Logged is locked on every access because the sink can be called from background
            // threads, such as the pipe monitor's.
            lock (Logged)
                return Logged.Exists(line => line.Contains(text));
        }

        class Sink : ILogEventSink
        {
            public void Emit(LogEvent e)
            {
                lock (Logged)
                    Logged.Add(e.RenderMessage());
            }
        }
    }
}
