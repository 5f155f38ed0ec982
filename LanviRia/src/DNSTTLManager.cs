using LanviRia.Properties;
using Microsoft.Win32;
using Serilog;
using System;
using System.Linq;
using System.Net;
using System.ServiceProcess;

namespace LanviRia
{
    //Calculates the TTL till the DNS entry of the configured proxy goes to Expiry
    //Once that happens, restart logic is triggered
    internal class DNSTTLManager
    {
        string proxyServer;

        public void DoMonitor()
        {
            System.Threading.Thread DNSMonitorThread = new System.Threading.Thread(DnsCheckFunction);
            DNSMonitorThread.Start();
        }

        public DNSTTLManager(string hostName)
        {
            proxyServer = hostName;
        }


        public void DoCheckDNS()
        {
            CheckDNS();
        }

        private void DnsCheckFunction()
        {
            bool isDone = true;
            try
            {
                while (true)
                {
                    if (isDone == true)
                    {
                        Log.Debug("Setting Up TTL Trigger");
                        TTLTrigger ttlTrigger = new TTLTrigger(proxyServer);
                        isDone = false;
                        ttlTrigger.OnTtlTriggered += () =>
                        {
                            Log.Debug("DNS TTL has expired, checking to see whether MapleLeaf needs to be restarted or not.");
                            CheckDNS();
                            isDone = true;
                        };
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch(Exception e)
            {
                Log.Warning(e.Message);
            }
        }

       //Function to initially check the DNS TTL and trigget a MapleLeaf restart as needed
        private void CheckDNS()
        {
            //DNS Proxy Server configured on the customers' windows AD policies to have their users' traffic routed through the MapleLeaf Proxy
            try
            {
                string cachedIp = "";

                try
                {
                    // Reading the cached IP address from the Registry
                    using (var key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MapleLeaf", true))
                        cachedIp = ((string)key.GetValue("CachedIP")).Split(':')[0];
                    //Function that gets the current IP associated with the ProxyServer
                    string proxyIp = Dns.GetHostEntry(proxyServer).AddressList[0].ToString();
                    Log.Debug("Checking IP address of proxy " + proxyServer + " against cached value " + cachedIp);
                    if (proxyIp != "")
                    {
                        Log.Debug("Lookup IP = " + proxyIp);
                    }
                    else
                    {
                        Log.Debug("Cannot resolve IP for " + proxyServer);
                    }

                    //Compare the Proxy's current IP with the cached value. If they do not match,
                    //and the Proxy is not pointing to a blocking server, trigger a MapleLeaf Restart

                    if (proxyIp != cachedIp)
                    {
                        //We're pointing at the blocking server, we're not really interested in change
                        if (proxyIp != Settings.Default.BLOCKING_IP)
                        {
                            Log.Debug("MapleLeaf will be restarted");
                            MapleLeafContext.RestartMapleLeaf();
                        }


                    }
                    else
                    {
                        Log.Debug("MapleLeaf will not be restarted");
                    }
                }
                catch (Exception exDns)
                {
                    Log.Warning("Error in calculating DNS TTL " + exDns.Message);
                }


            }
            catch (Exception exCheckDns)
            {
                Log.Warning("Error in calculating DNS TTL " + exCheckDns.Message);
            }
        }

    }
}
