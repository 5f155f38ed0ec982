/*
 * Starts the core service whenever Patrol finds it not running, unless the global watchdog flag is
 * off, and then shows the result on the tray icon, so Globals.TrayStatusAndMenu must be
 * initialized first. Starting and stopping each wait up to 30 seconds for the new state.
 */
using System;
using System.ServiceProcess;
using Serilog;
using LanviRia.Properties;

namespace LanviRia
{
    //Keeps the MapleLeaf core service running and the tray icon showing its state
    public class Watchdog
    {
        private static readonly TimeSpan serviceTimeout = TimeSpan.FromSeconds(30);
        private ServiceController service = new ServiceController(Settings.Default.CORE_SERVICE_NAME);

        public void Patrol()
        {
            if (!Globals.WATCHDOG_ENABLED)
            {
                return;
            }
            try
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    Log.Warning("MapleLeaf core is not running, starting it");
                    startService();
                }
                // Status is read again so the icon reflects the state after any start.
                Globals.TrayStatusAndMenu.ShowConnectedIcon(service.Status == ServiceControllerStatus.Running);
            }
            catch (Exception e)
            {
                Log.Error("Error in starting MapleLeaf core " + e.Message);
                // A start that fails or times out ends here, leaving the icon showing
                // disconnected.
                Globals.TrayStatusAndMenu.ShowConnectedIcon(false);
            }
        }

        public void stopService()
        {
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, serviceTimeout);
            }
        }

        public void startService()
        {
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, serviceTimeout);
        }
    }
}
