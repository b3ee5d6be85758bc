/*
 * Checks that the uninstaller takes away what a full install made, with and without purging.
 * Files, shortcuts, tasks, the service, the firewall rule and the registry entries all go. Without
 * a purge the client config and the server ini remain. Two further cases cover a folder with no
 * install log, where only known file names are removed, and manifest removal, which must empty
 * nested folders and spare a folder that still holds other files.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DorreTro.Tests
{
    public class UninstallerTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesTheInstallAndKeepsTheDataUnlessPurging(bool purge)
        {
            using (var m = new Machine())
            {
                InstallOptions o = m.Everything();
                new Installer(o).Run();
                // It is given the same options as the install, so the paths checked below are the
                // ones the install used.
                new Uninstaller(o.InstallDir, purge).Run();

                Assert.False(File.Exists(o.ClientExe()));
                Assert.False(File.Exists(o.ServerConsoleExe()));
                Assert.False(File.Exists(Path.Combine(o.InstallDir, "Desinstalar.exe")));
                // Root is also the working folder where shortcuts are put, so this shortcut folder
                // must be gone.
                Assert.False(Directory.Exists(Path.Combine(m.Root, "GaltevioSoft")));
                Assert.False(Sys.TaskExists("GaltevioSoft PuenteLAN (inicio de sesion)"));
                Assert.False(Sys.TaskExists("PuenteLAN Servidor"));
                Assert.False(Sys.ServiceExists("PuenteLANSoporte"));
                Assert.False(m.FirewallRule("PuenteLAN Servidor"));
                string dir, version;
                Assert.False(Installer.IsInstalled(out dir, out version));
                Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GaltevioSoftPuenteLAN"));
                // A single assertion covers both cases: the data files survive exactly when purge
                // is false.
                Assert.Equal(!purge, File.Exists(Product.ClientConfigFile()));
                Assert.Equal(!purge, File.Exists(o.ServerIni()));
            }
        }

        [Fact]
        public void WithoutUninsDatTheStandardNamesGoAndOtherFilesStay()
        {
            using (var m = new Machine())
            {
                Directory.CreateDirectory(m.InstallDir);
                foreach (string f in new[] { "PuenteLAN.exe", "wintun.dll", "Desinstalar.exe", "notas.txt" })
                    File.WriteAllText(Path.Combine(m.InstallDir, f), f);
                // Only hand-written files exist here, so the three known names must go, and
                // notas.txt must be the one entry left.
                new Uninstaller(m.InstallDir, false).Run();

                Assert.Equal(new[] { Path.Combine(m.InstallDir, "notas.txt") }, Directory.GetFileSystemEntries(m.InstallDir));
            }
        }

        [Fact]
        public void ManifestRemovesDeeperFoldersFirstAndKeepsFoldersInUse()
        {
            using (var m = new Machine())
            {
                string a = Path.Combine(m.Root, "a"), b = Path.Combine(a, "b"), c = Path.Combine(b, "c"), kept = Path.Combine(m.Root, "k");
                Directory.CreateDirectory(c);
                Directory.CreateDirectory(kept);
                File.WriteAllText(Path.Combine(c, "f.txt"), "f");
                File.WriteAllText(Path.Combine(kept, "ajeno.txt"), "ajeno");
                // Folders are listed parents first, yet a, b and c must all go, which needs c
                // emptied and removed before b and b before a. kept holds a file that is not
                // listed, so it and its file must stay.
                Uninstaller.RemoveManifestItems(new List<string> { "D|" + a, "D|" + b, "D|" + c, "F|" + Path.Combine(c, "f.txt"), "D|" + kept, "D|" });

                Assert.False(Directory.Exists(a));
                Assert.True(File.Exists(Path.Combine(kept, "ajeno.txt")));
            }
        }
    }
}
