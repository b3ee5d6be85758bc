/*
 * Checks the ini helpers in Sys. Writing keys rewrites existing lines where they stand and appends
 * new ones, and reading a missing key gives null. The server key is passed through ProtectServer
 * before it is stored, and ServerIniKey returns it in clear. The port falls back to 7600 when it
 * is absent or invalid, and the contract text must match the embedded terms file exactly. Each
 * test that touches files gets a fresh Machine, so its ini sits in that test's scratch folder.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DorreTro.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void IniSetReplacesAndAppendsKeysAndKeepsTheOtherLines()
        {
            using (var m = new Machine())
            {
                string ini = Path.Combine(m.Root, "servidor.ini");
                File.WriteAllLines(ini, new[] { "; comentario", "puerto=7600", "otra=1" });
                // puerto already exists, so its line is rewritten in place from 7600 to 7610.
                // subred is new, so it goes at the end, and the comment and otra lines stay as
                // they were.
                Sys.IniSet(ini, new Dictionary<string, string> { { "puerto", "7610" }, { "subred", "10.250.0.0/16" } });

                Assert.Equal(new[] { "; comentario", "puerto=7610", "otra=1", "subred=10.250.0.0/16" }, File.ReadAllLines(ini));
                Assert.Equal(7610, Sys.ServerIniPort(ini));
                // A key absent from the file reads as null.
                Assert.Null(Sys.IniGet(ini, "clave"));
            }
        }

        [Fact]
        public void ServerKeyIsStoredProtectedAndReadBackInClear()
        {
            using (var m = new Machine())
            {
                string ini = Path.Combine(m.Root, "servidor.ini");
                Sys.IniSet(ini, new Dictionary<string, string> { { "clave", Sys.ProtectServer("clave-segura-1") } });

                // The file must not hold the clear text, only the protected form.
                Assert.DoesNotContain("clave-segura-1", File.ReadAllText(ini));
                Assert.Equal("clave-segura-1", Sys.ServerIniKey(ini));
                Sys.IniSet(ini, new Dictionary<string, string> { { "clave", Sys.ProtectServer("") } });
                Assert.Equal("", Sys.ServerIniKey(ini));
            }
        }

        /// <summary>
        /// null writes no puerto line at all and "abc" is not a number. 0 and 65536 sit just
        /// outside the TCP port range 1–65535, so both bounds are checked.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("abc")]
        [InlineData("0")]
        [InlineData("65536")]
        public void ServerPortIs7600WhenMissingOrInvalid(string port)
        {
            using (var m = new Machine())
            {
                string ini = Path.Combine(m.Root, "servidor.ini");
                File.WriteAllText(ini, port == null ? "otra=1" : "puerto=" + port);
                Assert.Equal(7600, Sys.ServerIniPort(ini));
            }
        }

        [Fact]
        public void ContractComesFromTheEmbeddedTermsFile()
        {
            // There is no Machine here, because only an embedded resource is read.
            string file = Sys.ResourceText("NORMAS-DE-USO.txt");
            Assert.Contains("NORMAS DE USO Y RESPONSABILIDAD", file);
            Assert.Equal(file, Texts.Contract);
        }
    }
}
