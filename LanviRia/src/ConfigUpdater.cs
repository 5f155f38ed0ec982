/*
 * Moves config.ini, resolved against the process's current directory, between the server and disc:
 * getConfigFromServer overwrites it with the server's copy for a licence, the two disc methods
 * read it back, and postConfigChanged reports a change to the server.
 */
using System.IO;
using System.Net;
using IniParser;
using LanviRia.Properties;

namespace LanviRia
{
    //Pulls config.ini for the licence from the server and keeps the server told of changes
    public class ConfigUpdater
    {
        private const string configFile = "config.ini";

        public byte[] getConfigDataFromDisc()
        {
            // A missing file gives an empty array rather than an exception.
            return File.Exists(configFile) ? File.ReadAllBytes(configFile) : new byte[0];
        }

        public void getConfigFromServer(string licenseKey)
        {
            using (var client = new WebClient())
            {
                File.WriteAllBytes(configFile, client.DownloadData(Settings.Default.SERVER_URL + "config?license=" + WebUtility.UrlEncode(licenseKey)));
            }
        }

        public bool checkConfigOnDisc()
        {
            try
            {
                // Any failure, such as a missing or unparsable file, lands in the catch and gives
                // false.
                var settings = new FileIniDataParser().ReadFile(configFile, System.Text.Encoding.ASCII)["Settings"];
                return settings != null;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public void postConfigChanged(string licenseKey)
        {
            using (var client = new WebClient())
            {
                client.UploadString(Settings.Default.SERVER_URL + "config-changed", "license=" + WebUtility.UrlEncode(licenseKey));
            }
        }
    }
}
