/*
 * Checks the agent's dealings with the local backend started by Env: licence refusal, config pull
 * and change report, captive-portal detection, core update notices and ping, plus fixed outputs of
 * EncryptionManager. The backend's answers come from files the tests write under Env.Backend.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using LanviRia;
using LanviRia.Properties;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        [Fact]
        public void LicenceDialogStoresNoKeyTheCheckRefuses()
        {
            // false keeps DeleteValue from throwing when no key is stored yet.
            Env.Key.DeleteValue("License", false);
            using (var dialog = new Validation())
            {
                // Show makes the button visible, which PerformClick needs before it raises Click.
                dialog.Show();
                dialog.Controls.OfType<TextBox>().Single().Text = "TYPED-KEY";
                dialog.Controls.OfType<Button>().Single().PerformClick();
                Assert.Equal("The licence key was refused.", dialog.Controls.OfType<Label>().Last().Text);
            }
            Assert.Null(Env.Key.GetValue("License"));
        }

        [Fact]
        public void ConfigPullWritesAndPostsOnlyAChangedConfig()
        {
            // ConfigUpdater resolves config.ini against the current directory, so the test works
            // in its own folder.
            Directory.SetCurrentDirectory(Env.Dir);
            File.Delete("config.ini");
            var config = "[Settings]\nproxy = " + EncryptionManager.encrypt("proxy.test:3128") + "\nenable-logging = " + EncryptionManager.encrypt("true") + "\n";
            File.WriteAllText(Path.Combine(Env.Backend, "configs", "PULL-LICENCE.ini"), config);
            Env.Key.SetValue("License", "PULL-LICENCE");

            Assert.True(MapleLeafContext.updateConfig());
            Assert.Equal(config, File.ReadAllText("config.ini"));
            Assert.Contains("license=PULL-LICENCE", File.ReadAllText(Path.Combine(Env.Backend, "config-changed.log")));
            // Nothing has changed since the last pull, so no update is reported.
            Assert.False(MapleLeafContext.updateConfig());
            //A config lacking a key is pulled once, not again and again
            File.WriteAllText(Path.Combine(Env.Backend, "configs", "PULL-LICENCE.ini"), "[Settings]\nproxy = " + EncryptionManager.encrypt("proxy.test:3128") + "\n");
            // Run on a task with a 5-second limit so that repeated pulling shows up as a failure
            // rather than a hung test.
            Assert.True(System.Threading.Tasks.Task.Run(() => MapleLeafContext.updateConfig()).Wait(5000));
            Env.Key.SetValue("License", "UNKNOWN-LICENCE");
            // The backend holds no config for this licence, so there is no update.
            Assert.False(MapleLeafContext.updateConfig());
        }

        [Fact]
        public void CaptivePortalIsSeenWhenTheCheckTextDiffers()
        {
            var check = typeof(MapleLeafContext).GetMethod("IsInCaptivePortal", BindingFlags.NonPublic | BindingFlags.Static);
            // The trailing newline must not count as a difference from the expected response.
            File.WriteAllText(Path.Combine(Env.Backend, "portal.txt"), Settings.Default.expectedResponse + "\n");
            Assert.False((bool)check.Invoke(null, null));
            File.WriteAllText(Path.Combine(Env.Backend, "portal.txt"), "<html>Log in to the hotspot</html>");
            Assert.True((bool)check.Invoke(null, null));
        }

        [Fact]
        public void CoreUpdateIsReportedOnlyWhenTheServerHasANewerVersion()
        {
            Env.Key.SetValue("DisplayVersion", "1.2.0");
            // Chosen so that a text comparison would get the order wrong.
            File.WriteAllText(Path.Combine(Env.Backend, "core-version"), "1.10.0\n");
            CoreUpdater.checkForUpdate(false);
            Assert.True(Env.WasLogged("A new version of MapleLeaf (1.10.0) is available."), string.Join("|", Env.Logged));
            File.WriteAllText(Path.Combine(Env.Backend, "core-version"), "1.2.0\n");
            lock (Env.Logged)
                Env.Logged.Clear();
            CoreUpdater.checkForUpdate(false);
            // The version line is still logged when the versions are equal, showing the check ran.
            Assert.True(Env.WasLogged("newest 1.2.0"));
            Assert.False(Env.WasLogged("A new version"));
        }

        [Fact]
        public void ConfigValuesAndPasswordsAreEncodedAsTheAgentReadsThem()
        {
            Assert.Equal("LjczPw==", EncryptionManager.encrypt("true"));
            Assert.Equal("proxy.test:3128", EncryptionManager.decrypt(EncryptionManager.encrypt("proxy.test:3128")));
            Assert.Equal("lpWtaVj2ke4BJCVmdOvr4qxJqAWR79rzwz/N4FwHhr3=", EncryptionManager.hashPassword("pw"));
        }

        [Fact]
        public void PingTellsWhetherTheTestEndpointAnswers()
        {
            // GetUninitializedObject skips the constructor, so none of the context's own setup
            // runs.
            var context = (MapleLeafContext)FormatterServices.GetUninitializedObject(typeof(MapleLeafContext));
            Assert.True(context.IsConnectedToInternet());
            Settings.Default["PING_TEST_ENDPOINT"] = "no-such-host.invalid";
            Assert.False(context.IsConnectedToInternet());
            // Put back so later tests ping the local address again.
            Settings.Default["PING_TEST_ENDPOINT"] = "127.0.0.1";
        }
    }
}
