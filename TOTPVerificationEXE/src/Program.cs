/*
 * Checks a one-time code against a license string read from the registry. Main takes the code and
 * step length from the arguments, scrambles the license with mask, turns it into a TOTP key and
 * writes True or False to output.txt. mask and unMask undo each other, and both use ROT13.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using OtpNet;
using ByteDev.Encoding;
using ByteDev.Encoding.Base32;

namespace TOTPVerificationEXE
{
    class Program
    {
        public static void Main(string[] args)
        {
            bool result = false;
            try
            {
                // args[0] is the code and args[1] the step in seconds. A missing or non-numeric
                // argument, or a missing registry key, falls to the catch and yields False.
                int timeStep = Int32.Parse(args[1]);
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MapleLeaf", true);
                string license = (string)key.GetValue("License");

                license = mask(license);

                // The masked text is Base32-encoded and then decoded back to bytes, so its own
                // bytes become the HMAC key.
                var totp = new Totp(OtpNet.Base32Encoding.ToBytes(new Base32Encoder().Encode(license)), timeStep);
                DateTime time = DateTime.UtcNow;
                long timeStepMatched;
                // Window (1,1) also accepts the codes of the steps just before and after the
                // current one.
                result = totp.VerifyTotp(time, args[0], out timeStepMatched, new VerificationWindow(1,1));
            }
            catch(Exception e)
            {
                result = false;
            }

            // Runs after the try, so output.txt in the working directory is written even on
            // failure.
            using (StreamWriter sw = new StreamWriter("output.txt"))
            {
                sw.WriteLine(result.ToString());
            }
        }

        static string mask(string input)
        {
            char[] charArray = input.ToCharArray();
            Array.Reverse(charArray);
            // Swapping case after ROT13 gives the same result as swapping before it.
            var newString = new string(ROT13(new string(charArray)).Select(c => char.IsLetter(c) ? (char.IsUpper(c) ? char.ToLower(c) : char.ToUpper(c)) : c).ToArray());
            var bytes = Encoding.ASCII.GetBytes(newString);
            return Convert.ToBase64String(bytes);
        }
        static string unMask(string input)
        {
            try
            {
                byte[] encodedBytes = Convert.FromBase64String(input);
                // Undoes mask's steps in reverse order. Input that is not valid Base64 is returned
                // unchanged.
                var newString = ROT13(new string(System.Text.Encoding.UTF8.GetString(encodedBytes, 0, encodedBytes.Length).Select(c => char.IsLetter(c) ? (char.IsUpper(c) ? char.ToLower(c) : char.ToUpper(c)) : c).ToArray()));
                char[] charArray = newString.ToCharArray();
                Array.Reverse(charArray);
                return new string(charArray);
            }
            catch(Exception e)
            {
                return input;
            }
        }

        public static string ROT13(string input)
        {
            StringBuilder result = new StringBuilder();

            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[A-Za-z]");
            foreach (var c in input)
            {
                if (regex.IsMatch(c.ToString()))
                {
                    // c & 223 uppercases the letter, and adding c & 32 restores its case. For 'A'
                    // (65): (65 - 52) % 26 = 13, and 13 + 0 + 65 = 78, which is 'N'.
                    var charCode = ((c & 223) - 52) % 26 + (c & 32) + 65;
                    result.Append((char)charCode);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
