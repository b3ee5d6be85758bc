using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share this machine's registry and client data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorreTro.Tests
{
    /// <summary>
    /// A scratch folder for one test, with the state of the Windows tool stand-ins in it. It is
    /// also the working folder, where Mono's empty Start menu and desktop put the shortcuts. The
    /// registry keys and the client data folder that an install makes are removed before and after.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public readonly string Root, State;
        private readonly string oldDir;

        public Machine()
        {
            Root = Path.Combine(Path.GetTempPath(), "puentelan-test-" + Guid.NewGuid().ToString("N"));
            State = Path.Combine(Root, "windows");
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("PUENTELAN_WINDOWS_STATE", State);
            oldDir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Root;
            Clean();
        }

        public string InstallDir { get { return Path.Combine(Root, "PuenteLAN"); } }

        /// <summary>Every component, the client at logon with the support service, the console server at start-up.</summary>
        public InstallOptions Everything()
        {
            return new InstallOptions
            {
                InstallDir = InstallDir, Client = true, ServerGui = true, ServerConsole = true, Manuals = true,
                ClientCustomServer = true, ClientServer = "127.0.0.1:7600", ClientKey = "clave-segura-1",
                ClientAutoStart = true, SupportService = true, ServerKeyChange = true, ServerKey = "clave-segura-1",
                ServerAutoStart = ServerStart.Console, ServerFirewall = true, DesktopIcons = true
            };
        }

        public bool FirewallRule(string name) { return File.Exists(Path.Combine(State, "firewall", name)); }

        private static void Clean()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GaltevioSoft", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GaltevioSoftPuenteLAN", false);
            if (Directory.Exists(Product.ClientDataDir())) Directory.Delete(Product.ClientDataDir(), true);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDir;
            Clean();
            Directory.Delete(Root, true);
        }
    }
}
