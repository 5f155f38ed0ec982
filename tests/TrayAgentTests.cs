/*
 * Checks the tray menu and icon directly, then runs the whole agent as a separate mono process on
 * an Xvfb display with trayer providing the tray, and drives its menu with xdotool.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LanviRia;
using Serilog.Events;
using Xunit;

namespace Tests
{
    public class TrayAgentTests
    {
        [Fact]
        public void MenuSwitchesDebugModeAndTheIconShowsTheConnection()
        {
            var tray = new TrayStatusAndMenu();
            tray.Initialize();
            var items = tray.trayIcon.ContextMenuStrip.Items;
            Assert.Equal(new[] { "Debug mode", "Exit" }, new[] { items[0].Text, items[1].Text });

            // Starting from Warning shows that the second click restores the saved level.
            MapleLeafContext.levelSwitch.MinimumLevel = LogEventLevel.Warning;
            items[0].PerformClick();
            Assert.Equal(LogEventLevel.Debug, MapleLeafContext.levelSwitch.MinimumLevel);
            items[0].PerformClick();
            Assert.Equal(LogEventLevel.Warning, MapleLeafContext.levelSwitch.MinimumLevel);

            tray.ShowConnectedIcon(true);
            Assert.Equal("MapleLeaf: connected", tray.trayIcon.Text);
            // Sampling a pixel checks that the icon itself changed, not only the tooltip.
            var connected = tray.trayIcon.Icon.ToBitmap().GetPixel(8, 8);
            tray.ShowConnectedIcon(false);
            Assert.Equal("MapleLeaf: disconnected", tray.trayIcon.Text);
            Assert.NotEqual(connected, tray.trayIcon.Icon.ToBitmap().GetPixel(8, 8));
            tray.trayIcon.Dispose();
        }

        //Program.Main in its own process, on a display of its own with a tray to click in
        [Fact]
        public void AgentLogsAtTheConfiguredLevelGuardsTheFilterAndExitsFromItsMenu()
        {
            var key = Env.Key;
            key.SetValue("License", "AGENT-LICENCE");
            // Flushed so the separate agent process finds the licence in the registry.
            key.Flush();
            var app = AppDomain.CurrentDomain.BaseDirectory;
            var log = Path.Combine(app, "MapleLeafGUI.log");
            File.Delete(log);
            // The proxy is left unencoded while enable-logging is encoded, so only the proxy fails
            // to parse.
            File.WriteAllText(Path.Combine(app, "config.ini"), "[Settings]\nproxy = localhost:3128\nenable-logging = " + EncryptionManager.encrypt("false") + "\n");
            File.WriteAllText(Path.Combine(app, @"C:\Windows\WinHandle.exe"), "filter");
            File.WriteAllText("/WinHandle.exe", "filter");
            Func<string> logged = () =>
            {
                // FileShare.ReadWrite lets the agent keep writing while this reads; OpenOrCreate
                // gives empty text instead of an exception before the log exists.
                using (var reader = new StreamReader(new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            };

            var display = Env.Start("Xvfb", ":51 -screen 0 320x240x24");
            // The socket file appears once Xvfb accepts clients.
            Assert.True(Env.WaitFor(() => File.Exists("/tmp/.X11-unix/X51")));
            var tray = Env.Start("trayer", "--edge top --align left --widthtype pixel --width 24 --height 24", ":51");
            var agent = Env.Start("mono", "LanviRia.exe", ":51");
            try
            {
                Assert.True(Env.WaitFor(() => logged().Contains("Logging Set to Warning."), 30));
                // The failed parse means the read is never reported as done.
                Assert.DoesNotContain("Done reading config file", logged());
                //The proxy is not Base64: the agent logs it and goes on
                Assert.True(Env.WaitFor(() => logged().Contains("Problem parsing config file")));
                File.Delete("/WinHandle.exe");
                // The agent has to put the deleted file back.
                Assert.True(Env.WaitFor(() => File.Exists("/WinHandle.exe")));
                // After 4 s for the icon to appear, a right-click at 12,12 inside the 24-pixel
                // tray opens the menu, and Up then Return picks Exit, the last item.
                Env.Start("xdotool", "sleep 4 mousemove 12 12 click 3 sleep 1 key Up Return", ":51");
                Assert.True(agent.WaitForExit(15000));
            }
            finally
            {
                // Kills whatever is still running, so a failed step leaves no display, tray or
                // agent behind.
                foreach (var process in new[] { agent, tray, display })
                    if (!process.HasExited)
                        process.Kill();
            }
            File.Delete("/WinHandle.exe");
        }
    }
}
