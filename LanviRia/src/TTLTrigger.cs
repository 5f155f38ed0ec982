using System;
using System.Linq;
using System.Net;
using System.Threading;
using DnsClient;
using Serilog;
using LanviRia.Properties;

namespace LanviRia
{
    //Raises OnTtlTriggered once the TTL of the host's DNS A record has run out
    public class TTLTrigger
    {
        public event Action OnTtlTriggered;

        public TTLTrigger(string hostName)
        {
            var nameServer = Settings.Default.DNS_SERVER.Split(':');
            var lookup = nameServer[0] == "" ? new LookupClient() : new LookupClient(IPAddress.Parse(nameServer[0]), int.Parse(nameServer[1]));
            int ttl = lookup.Query(hostName, QueryType.A).Answers.ARecords().First().TimeToLive;
            Log.Debug("TTL of " + hostName + " is " + ttl + " s");
            //At least one second, so the caller has subscribed before the trigger fires
            new Thread(() =>
            {
                Thread.Sleep(Math.Max(ttl, 1) * 1000);
                OnTtlTriggered?.Invoke();
            }) { IsBackground = true }.Start();
        }
    }
}
