using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DorreTro.Tests
{
    public class InstallerTests
    {
        private const string LogonTask = "GaltevioSoft PuenteLAN (inicio de sesion)";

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
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GaltevioSoft\PuenteLAN"))
                    Assert.Equal("cliente,servidor,consola,manuales", k.GetValue("Components"));
                Assert.Equal("127.0.0.1:7600", Sys.IniGet(Product.ClientConfigFile(), "servidor"));
                Assert.Equal("clave-segura-1", Sys.ServerIniKey(o.ServerIni()));
                Assert.Equal(7600, Sys.ServerIniPort(o.ServerIni()));
                Assert.True(Sys.TaskExists(LogonTask));
                Assert.True(Sys.TaskExists("PuenteLAN Servidor"));
                Assert.True(Sys.ServiceExists("PuenteLANSoporte"));
                Assert.True(m.FirewallRule("PuenteLAN Servidor"));
            }
        }

        [Fact]
        public void UpdateKeepsTheStoredServerKeyAndTheClientSettings()
        {
            using (var m = new Machine())
            {
                new Installer(m.Everything()).Run();
                InstallOptions update = m.Everything();
                update.ServerKeyChange = false;
                update.ServerKey = null;
                update.ClientServer = "otro.example:7600";
                var installer = new Installer(update);
                installer.Run();

                Assert.Equal("clave-segura-1", Sys.ServerIniKey(update.ServerIni()));
                Assert.DoesNotContain(installer.Warnings, w => w.Contains("SIN clave"));
                Assert.Equal("127.0.0.1:7600", Sys.IniGet(Product.ClientConfigFile(), "servidor"));
            }
        }

        [Fact]
        public void UpdateKeepsAServerKeyThatThisMachineCannotRead()
        {
            using (var m = new Machine())
            {
                InstallOptions o = m.Everything();
                o.ServerKeyChange = false;
                o.ServerAutoStart = ServerStart.Gui;
                string fromAnotherMachine = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("clave de otro equipo"));
                Directory.CreateDirectory(o.ServerDataDir());
                File.WriteAllLines(o.ServerIni(), new[] { "puerto=7600", "clave=" + fromAnotherMachine });
                new Installer(o).Run();

                Assert.Equal(fromAnotherMachine, Sys.IniGet(o.ServerIni(), "clave"));
                Assert.Equal("", Sys.ServerIniKey(o.ServerIni()));
            }
        }

        [Fact]
        public void AnEmptyRegisteredFolderCountsAsNoInstall()
        {
            using (var m = new Machine())
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GaltevioSoft\PuenteLAN"))
                    k.SetValue("InstallDir", "");
                string dir, version;
                Assert.False(Installer.IsInstalled(out dir, out version));
                Assert.Null(dir);
                InstallOptions o = m.Everything();
                new Installer(o).Run();
                Assert.True(File.Exists(o.ClientExe()));
            }
        }

        [Fact]
        public void FailedFreshInstallRollsBackWhatItCreated()
        {
            using (var m = new Machine())
            {
                InstallOptions o = m.Everything();
                // A folder in the way of unins.dat makes the last step fail.
                Directory.CreateDirectory(Path.Combine(o.InstallDir, "unins.dat"));
                Assert.ThrowsAny<Exception>(() => new Installer(o).Run());

                Assert.False(File.Exists(o.ClientExe()));
                Assert.False(File.Exists(o.ServerGuiExe()));
                Assert.False(Sys.TaskExists(LogonTask));
                Assert.False(Sys.TaskExists("PuenteLAN Servidor"));
                Assert.False(Sys.ServiceExists("PuenteLANSoporte"));
                Assert.False(m.FirewallRule("PuenteLAN Servidor"));
            }
        }

        [Fact]
        public void FailedUpdateRollsNothingBack()
        {
            using (var m = new Machine())
            {
                InstallOptions o = m.Everything();
                new Installer(o).Run();
                string list = Path.Combine(o.InstallDir, "unins.dat");
                File.Delete(list);
                Directory.CreateDirectory(list);
                Assert.ThrowsAny<Exception>(() => new Installer(m.Everything()).Run());

                Assert.True(File.Exists(o.ClientExe()));
                Assert.True(Sys.TaskExists(LogonTask));
                Assert.True(Sys.ServiceExists("PuenteLANSoporte"));
                Assert.True(m.FirewallRule("PuenteLAN Servidor"));
            }
        }

        [Fact]
        public void ServerStartFallsBackToNoneWithoutItsProgram()
        {
            using (var m = new Machine())
            {
                var o = new InstallOptions { InstallDir = m.InstallDir, Client = false, ServerGui = true, Manuals = false,
                    ServerKeyChange = true, ServerKey = "clave-segura-1", ServerAutoStart = ServerStart.Console };
                new Installer(o).Run();

                Assert.False(Sys.TaskExists("PuenteLAN Servidor"));
                Assert.False(Sys.TaskExists("PuenteLAN Servidor (ventana)"));
            }
        }

        [Fact]
        public void ConsoleServerWithAShortKeyIsWarnedAbout()
        {
            using (var m = new Machine())
            {
                var o = new InstallOptions { InstallDir = m.InstallDir, Client = false, ServerConsole = true, Manuals = false,
                    ServerKeyChange = true, ServerKey = "corta", ServerAutoStart = ServerStart.Console };
                var installer = new Installer(o);
                installer.Run();

                Assert.Contains(installer.Warnings, w => w.Contains("SIN clave"));
                Assert.True(Sys.TaskExists("PuenteLAN Servidor"));
            }
        }

        [Fact]
        public void FreshClientGetsThePreloadedServerThatTheWizardShows()
        {
            using (var m = new Machine())
            {
                var installer = new Installer(new InstallOptions { InstallDir = m.InstallDir, Manuals = false });
                installer.Run();

                Assert.Equal("coordinador.example:7600", Sys.IniGet(Product.ClientConfigFile(), "servidor"));
                Assert.Contains(installer.Warnings, w => w.Contains("servidor precargado"));
            }
        }

        [Theory]
        [InlineData("coordinador.example:7600", "", true)]
        [InlineData("otro.example:7600", "", false)]
        [InlineData("coordinador.example:7600", "guardada", false)]
        public void ExistingClientConfigGetsOnlyAMissingKeyForThePreloadedServer(string server, string key, bool added)
        {
            using (var m = new Machine())
            {
                string cfg = Product.ClientConfigFile();
                Directory.CreateDirectory(Product.ClientDataDir());
                File.WriteAllLines(cfg, new[] { "servidor=" + server, "clave=" + key, "nombre=pc-de-prueba" });
                new Installer(new InstallOptions { InstallDir = m.InstallDir, Manuals = false, ClientKey = "clave-cliente-1" }).Run();

                Assert.Equal(added, Sys.IniGet(cfg, "clave") != key);
                Assert.Equal(server, Sys.IniGet(cfg, "servidor"));
                Assert.Equal("pc-de-prueba", Sys.IniGet(cfg, "nombre"));
            }
        }

        [Fact]
        public void RequiredBytesCountsOnlyTheChosenComponents()
        {
            long none = Installer.RequiredBytes(new InstallOptions { Client = false, Manuals = false });
            Assert.Equal(none + Sys.ResourceSize("PuenteLAN.exe") + Sys.ResourceSize("wintun.dll"),
                Installer.RequiredBytes(new InstallOptions { Manuals = false }));
            Assert.Equal(none + Sys.ResourceSize("PuenteLAN.Servidor.exe"),
                Installer.RequiredBytes(new InstallOptions { Client = false, Manuals = false, ServerGui = true }));
            Assert.Equal(none + Sys.ResourceSize("PuenteLAN.Server.exe"),
                Installer.RequiredBytes(new InstallOptions { Client = false, Manuals = false, ServerConsole = true }));
            Assert.Equal(none + Sys.ResourceSize("Manual_PuenteLAN_Cliente.pdf") + Sys.ResourceSize("Manual_PuenteLAN_Servidor.pdf"),
                Installer.RequiredBytes(new InstallOptions { Client = false }));
        }
    }
}
