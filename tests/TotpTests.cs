/*
 * Runs the TOTP verifier's Main in-process and reads its verdict from output.txt in the current
 * directory.
 */
using System.IO;
using System.Reflection;
using ByteDev.Encoding.Base32;
using OtpNet;
using Xunit;

namespace Tests
{
    public class TotpTests
    {
        static string Verify(params string[] args)
        {
            TOTPVerificationEXE.Program.Main(args);
            return File.ReadAllText("output.txt").Trim();
        }

        [Fact]
        public void CodeIsCheckedAgainstTheLicenceInTheRegistry()
        {
            Env.Key.SetValue("License", "TOTP-LICENCE-7");
            var mask = typeof(TOTPVerificationEXE.Program).GetMethod("mask", BindingFlags.NonPublic | BindingFlags.Static);
            // The secret is the masked licence, Base32-encoded, and the code is computed with a
            // 30-second step.
            var secret = new Base32Encoder().Encode((string)mask.Invoke(null, new object[] { "TOTP-LICENCE-7" }));
            var code = new Totp(Base32Encoding.ToBytes(secret), 30).ComputeTotp();

            Assert.Equal("True", Verify(code, "30"));
            Assert.Equal("False", Verify(code));
            // Either fixed code differs from the real one; 111111 is used when the real code
            // happens to be 000000.
            Assert.Equal("False", Verify(code == "000000" ? "111111" : "000000", "30"));
        }
    }
}
