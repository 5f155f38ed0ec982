/*
 * Builds the tray icon and its two-item menu; Initialize has to run before ShowConnectedIcon,
 * which swaps the icon and tooltip. The debug item raises the shared log level switch to Debug and
 * restores the earlier level when it is cleared.
 */
using System;
using System.Windows.Forms;
using Serilog;
using Serilog.Events;
using LanviRia.Properties;

namespace LanviRia
{
    //Tray icon showing whether the core is running, with a menu for debug mode and Exit
    public class TrayStatusAndMenu
    {
        internal NotifyIcon trayIcon;
        private LogEventLevel levelBeforeDebug;

        public void Initialize()
        {
            var debugItem = new ToolStripMenuItem("Debug mode") { CheckOnClick = true };
            debugItem.Click += (sender, e) =>
            {
                // With CheckOnClick the item is already toggled when Click runs, so Checked is the
                // new state: from Warning, the first click saves Warning and sets Debug, and the
                // second puts Warning back.
                if (debugItem.Checked)
                {
                    levelBeforeDebug = MapleLeafContext.levelSwitch.MinimumLevel;
                    MapleLeafContext.levelSwitch.MinimumLevel = LogEventLevel.Debug;
                }
                else
                {
                    MapleLeafContext.levelSwitch.MinimumLevel = levelBeforeDebug;
                }
                Log.Warning("Debug mode " + (debugItem.Checked ? "on" : "off"));
            };

            var exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (sender, e) =>
            {
                Log.Information("Exit selected from the tray menu");
                // Hiding and disposing the icon before exiting keeps it from lingering in the tray
                // after the process ends.
                trayIcon.Visible = false;
                trayIcon.Dispose();
                Environment.Exit(0);
            };

            trayIcon = new NotifyIcon()
            {
                Icon = Resources._mapleleaf_canadian,
                Text = "MapleLeaf",
                ContextMenuStrip = new ContextMenuStrip(),
                Visible = true
            };
            trayIcon.ContextMenuStrip.Items.AddRange(new ToolStripItem[] { debugItem, exitItem });
        }

        public void ShowConnectedIcon(bool connected)
        {
            trayIcon.Icon = connected ? Resources._mapleleaf_connected : Resources._mapleleaf_canadian;
            trayIcon.Text = connected ? "MapleLeaf: connected" : "MapleLeaf: disconnected";
        }
    }
}
