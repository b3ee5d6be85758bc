using System.IO;
using Xunit;

namespace DorreTro.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallPutsEverythingInPlace()
        {
            using (var m = new Machine())
            {
                InstallOptions o = m.Everything();
                new Installer(o).Run();

                foreach (string f in new[] { o.ClientExe(), o.WintunDll(), o.ServerGuiExe(), o.ServerConsoleExe(), o.ClientManual(), o.ServerManual() })
                    Assert.True(File.Exists(f), f);
                Assert.True(File.Exists(Path.Combine(o.InstallDir, "Desinstalar.exe")));
                Assert.Contains("F|" + o.ClientExe(), File.ReadAllLines(Path.Combine(o.InstallDir, "unins.dat")));
                string dir, version;
                Assert.True(Installer.IsInstalled(out dir, out version));
                Assert.Equal(o.InstallDir, dir);
                Assert.Equal("127.0.0.1:7600", Sys.IniGet(Product.ClientConfigFile(), "servidor"));
                Assert.Equal("clave-segura-1", Sys.ServerIniKey(o.ServerIni()));
                Assert.True(Sys.TaskExists("GaltevioSoft PuenteLAN (inicio de sesion)"));
                Assert.True(Sys.TaskExists("PuenteLAN Servidor"));
                Assert.True(Sys.ServiceExists("PuenteLANSoporte"));
                Assert.True(m.FirewallRule("PuenteLAN Servidor"));
            }
        }
    }
}
