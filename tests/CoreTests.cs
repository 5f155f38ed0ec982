/*
 * Drives the core service named MapleLeaf through Watchdog and MapleLeafContext, and checks both
 * directions of the pipe client against pipe servers made here. Each test gets a fresh tray and a
 * cleared log, and Dispose stops the core again so the next test begins with a stopped service.
 */
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using LanviRia;
using PipeClient;
using Xunit;

namespace Tests
{
    public class CoreTests : System.IDisposable
    {
        static ServiceController Core = new ServiceController("MapleLeaf");

        public CoreTests()
        {
            lock (Env.Logged)
                Env.Logged.Clear();
            Globals.TrayStatusAndMenu = new TrayStatusAndMenu();
            Globals.TrayStatusAndMenu.Initialize();
        }

        //Stops the core; Mono's test host may hang at exit on a tray icon left to the finalizer
        public void Dispose()
        {
            new Watchdog().stopService();
            Globals.TrayStatusAndMenu.trayIcon.Dispose();
        }

        [Fact]
        public void PatrolStartsAStoppedCoreUnlessTheWatchdogIsDisabled()
        {
            // Stopping first gives a known starting state, whatever earlier tests left behind.
            new Watchdog().stopService();
            Globals.WATCHDOG_ENABLED = false;
            new Watchdog().Patrol();
            Assert.Equal(ServiceControllerStatus.Stopped, Core.Status);

            Globals.WATCHDOG_ENABLED = true;
            new Watchdog().Patrol();
            Assert.Equal(ServiceControllerStatus.Running, Core.Status);
            Assert.Equal("MapleLeaf: connected", Globals.TrayStatusAndMenu.trayIcon.Text);
        }

        [Fact]
        public void RestartStopsAndStartsTheCore()
        {
            new Watchdog().Patrol();
            // Each start writes the new process id here, so a changed file shows that the restart
            // made a new process.
            var pidFile = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "MapleLeaf.pid");
            var before = File.ReadAllText(pidFile);
            Globals.ISREADY = true;
            MapleLeafContext.RestartMapleLeaf();
            Assert.NotEqual(before, File.ReadAllText(pidFile));
            Assert.Equal(ServiceControllerStatus.Running, Core.Status);

            //A restart that fails leaves the watchdog on
            LanviRia.Properties.Settings.Default["CORE_SERVICE_NAME"] = "NoSuchCore";
            // No program has this name, so the restart fails; the setting is put back before the
            // assertion so a failure there cannot leave later tests with the wrong name.
            MapleLeafContext.RestartMapleLeaf();
            LanviRia.Properties.Settings.Default["CORE_SERVICE_NAME"] = "MapleLeaf";
            Assert.True(Globals.WATCHDOG_ENABLED);
        }

        [Fact]
        public void PipeClientLogsWhatTheCoreSendsAndSendsToIt()
        {
            using (var toAgent = new NamedPipeServerStream("TestPipe1", PipeDirection.Out))
            using (var toCore = new NamedPipeServerStream("TestPipe2", PipeDirection.In))
            {
                new Client() { PipeName = @"\\.\pipe\TestPipe1" }.MonitorPipe();
                // The client connects on its own thread; waiting here ensures the line goes to a
                // connected pipe.
                toAgent.WaitForConnection();
                new StreamWriter(toAgent) { AutoFlush = true }.WriteLine("core status ok");
                Assert.True(Env.WaitFor(() => Env.WasLogged("Message from TestPipe1: core status ok")));

                var sender = new Client() { PipeName = @"\\.\pipe\TestPipe2" };
                sender.ConfigureForWriting();
                toCore.WaitForConnection();
                // Connected is set on the background thread only after Connect returns, which can
                // be later than WaitForConnection, so sending before it could fail.
                Assert.True(Env.WaitFor(() => sender.Connected));
                sender.SendMessage("CMDCentrifugoReset");
                Assert.Equal("CMDCentrifugoReset", new StreamReader(toCore).ReadLine());
            }
        }
    }
}
