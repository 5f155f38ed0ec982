/*
 * Runs a local dnsmasq that answers proxy.test with a 2-second TTL to time TTLTrigger, and checks
 * which cached and blocking IP pairs make DNSTTLManager announce a core restart.
 */
using System.Net;
using System.Threading;
using LanviRia;
using LanviRia.Properties;
using Xunit;

namespace Tests
{
    public class DnsTests
    {
        [Fact]
        public void TriggerFiresWhenTheRecordsTtlRunsOut()
        {
            var dnsmasq = Env.Start("dnsmasq", "-k -C /dev/null -R -h -p 15353 --listen-address=127.0.0.1 --bind-interfaces --host-record=proxy.test,127.0.0.7,2");
            Settings.Default["DNS_SERVER"] = "127.0.0.1:15353";
            try
            {
                Thread.Sleep(500);
                var fired = new ManualResetEventSlim();
                new TTLTrigger("proxy.test").OnTtlTriggered += () => fired.Set();
                // With a TTL of 2 the trigger sleeps 2000 ms, so nothing fires by 1.5 s and it
                // fires within the next 2.5 s.
                Assert.False(fired.Wait(1500));
                Assert.True(fired.Wait(2500));
            }
            finally
            {
                dnsmasq.Kill();
                // An empty setting makes TTLTrigger fall back to the default resolver.
                Settings.Default["DNS_SERVER"] = "";
            }
        }

        [Fact]
        public void CheckRestartsTheCoreOnlyWhenTheProxysIpChanged()
        {
            Globals.ISREADY = false;
            var ip = Dns.GetHostEntry("localhost").AddressList[0].ToString();
            // A cached IP that differs from localhost's address restarts; a matching one does not,
            // and neither does a difference when the blocking IP is that address.
            foreach (var (cachedIp, blockingIp, restarts) in new[] { ("127.0.0.9", "0.0.0.0", true), (ip, "0.0.0.0", false), ("127.0.0.9", ip, false) })
            {
                Env.Key.SetValue("CachedIP", cachedIp + ":3128");
                Settings.Default["BLOCKING_IP"] = blockingIp;
                lock (Env.Logged)
                    Env.Logged.Clear();
                new DNSTTLManager("localhost").DoCheckDNS();
                Assert.Equal(restarts, Env.WasLogged("MapleLeaf will be restarted"));
            }
        }
    }
}
