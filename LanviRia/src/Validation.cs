/*
 * A small form in which Validate, or Enter through AcceptButton, posts the trimmed key to the
 * server's licence endpoint. Only when that post completes is the key written to the License value
 * of the MapleLeaf uninstall key and the form closed.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;
using Serilog;
using LanviRia.Properties;

namespace LanviRia
{
    //Asks the user for the licence key; only a key the server accepts is stored
    public class Validation : Form
    {
        private TextBox licenseBox = new TextBox() { Location = new Point(12, 32), Width = 300 };
        private Label message = new Label() { Location = new Point(12, 60), Width = 300, Height = 40 };

        public Validation()
        {
            Text = "MapleLeaf licence";
            ClientSize = new Size(324, 140);
            Icon = Resources._mapleleaf_canadian;
            var validate = new Button() { Text = "Validate", Location = new Point(237, 105) };
            validate.Click += (sender, e) => ValidateLicense(licenseBox.Text.Trim());
            // message is added after the caption label, so it is the last Label in Controls.
            Controls.AddRange(new Control[] { new Label() { Text = "Licence key:", Location = new Point(12, 9) }, licenseBox, message, validate });
            AcceptButton = validate;
        }

        private void ValidateLicense(string licenseKey)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.UploadString(Settings.Default.SERVER_URL + "license", "license=" + WebUtility.UrlEncode(licenseKey));
                }
                Registry.LocalMachine.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MapleLeaf").SetValue("License", licenseKey);
                Log.Information("Licence key accepted");
                Close();
            }
            catch (WebException ex)
            {
                Log.Warning("Licence key refused: " + ex.Message);
                message.Text = "The licence key was refused.";
            }
        }
    }
}
