using System;
using System.IO;

namespace DorreTro
{
    /// <summary>
    /// Lo que el asistente eligió instalar y cómo configurarlo. Las rutas salen de InstallDir.
    /// </summary>
    public class InstallOptions
    {
        public string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PuenteLAN");
        public bool Client = true, ServerGui, ServerConsole, Manuals = true;
        public bool ClientCustomServer;
        public string ClientServer, ClientKey;
        public bool ClientAutoStart, SupportService;
        public int Port = 7600;
        public bool ServerKeyChange;
        public string ServerKey;
        public ServerStart ServerAutoStart;
        public bool ServerFirewall = true;
        public bool DesktopIcons = true;

        public bool AnyServer { get { return ServerGui || ServerConsole; } }

        public string ClientExe() { return Path.Combine(InstallDir, "PuenteLAN.exe"); }
        public string WintunDll() { return Path.Combine(InstallDir, "wintun.dll"); }
        public string ServerDir() { return Path.Combine(InstallDir, "Servidor"); }
        public string ServerGuiExe() { return Path.Combine(ServerDir(), "PuenteLAN.Servidor.exe"); }
        public string ServerConsoleExe() { return Path.Combine(ServerDir(), "PuenteLAN.Server.exe"); }
        public string ManualsDir() { return Path.Combine(InstallDir, "Manuales"); }
        public string ClientManual() { return Path.Combine(ManualsDir(), "Manual - GaltevioSoft PuenteLAN.pdf"); }
        public string ServerManual() { return Path.Combine(ManualsDir(), "Manual - GaltevioSoft PuenteLAN Servidor.pdf"); }
        public string ServerDataDir() { return Uninstaller.ServerDataDir(InstallDir); }
        public string ServerIni() { return Path.Combine(ServerDataDir(), "servidor.ini"); }
    }
}
