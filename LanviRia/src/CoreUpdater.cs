/*
 * Compares the core version the server reports with the DisplayVersion in the MapleLeaf uninstall
 * key, and pops up a notice when the server's is newer; notifyWhenUpToDate adds a popup for the
 * equal-or-older case. Any failure along the way, such as a missing key or version text that does
 * not parse, is only logged.
 */
using System;
using System.Net;
using Microsoft.Win32;
using Serilog;
using LanviRia.Properties;

namespace LanviRia
{
    //Tells the user when the server has a newer MapleLeaf core than the one installed
    public static class CoreUpdater
    {
        public static void checkForUpdate(bool notifyWhenUpToDate)
        {
            try
            {
                Version newest;
                using (var client = new WebClient())
                {
                    newest = new Version(client.DownloadString(Settings.Default.SERVER_URL + "core-version").Trim());
                }
                var installed = new Version((string)Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MapleLeaf").GetValue("DisplayVersion"));
                Log.Information("Core version installed " + installed + ", newest " + newest);
                // Version compares part by part as numbers, so 1.10.0 counts as newer than 1.2.0,
                // though as text it would sort lower.
                if (newest > installed)
                {
                    var message = "A new version of MapleLeaf (" + newest + ") is available.";
                    Log.Information(message);
                    MapleLeafContext.NotifyPopup(message);
                }
                else if (notifyWhenUpToDate)
                {
                    MapleLeafContext.NotifyPopup("MapleLeaf is up to date.");
                }
            }
            catch (Exception e)
            {
                Log.Error("Error in checking for a MapleLeaf core update " + e.Message);
            }
        }
    }
}
