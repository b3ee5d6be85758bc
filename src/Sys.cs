using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace DorreTro
{
    /// <summary>
    /// La capa de Windows del instalador: recursos incrustados, comprobaciones del sistema, las herramientas de Windows
    /// (tareas programadas, servicios, firewall, permisos, accesos directos), archivos ini y claves protegidas con DPAPI.
    /// </summary>
    public static class Sys
    {
        private const string SupportService = "PuenteLANSoporte";
        private const string ServerRule = "PuenteLAN Servidor";
        // Each program keeps its key with its own DPAPI entropy, so the client and the server can't read each other's.
        private static readonly byte[] ClientEntropy = Encoding.UTF8.GetBytes("PuenteLAN.Cliente");
        private static readonly byte[] ServerEntropy = Encoding.UTF8.GetBytes("PuenteLAN.Servidor");

        // ------- Recursos incrustados (con el nombre simple de archivo) -------

        private static Stream Resource(string name) { return typeof(Sys).Assembly.GetManifestResourceStream(name); }

        public static string ResourceText(string name)
        {
            using (Stream s = Resource(name))
            {
                if (s == null) return null;
                using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        public static long ResourceSize(string name)
        {
            using (Stream s = Resource(name)) return s == null ? 0 : s.Length;
        }

        public static bool HasResource(string name) { return typeof(Sys).Assembly.GetManifestResourceInfo(name) != null; }

        public static void ExtractResource(string name, string dest)
        {
            using (Stream s = Resource(name))
            {
                if (s == null) throw new FileNotFoundException("El instalador no contiene el archivo " + name + ".", name);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // A read-only file left by an earlier version is overwritten too.
                if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
                using (FileStream f = File.Create(dest)) s.CopyTo(f);
            }
        }

        /// <summary>Este programa (el instalador, o su copia Desinstalar.exe).</summary>
        public static string SelfPath() { return typeof(Sys).Assembly.Location; }

        /// <summary>Una herramienta de Windows en System32.</summary>
        public static string SysExe(string name) { return Path.Combine(Environment.SystemDirectory, name); }

        // ------- Comprobaciones -------

        public static bool IsAdmin()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>Windows 7 SP1 / Server 2008 R2 SP1 (6.1.7601) o superior.</summary>
        public static bool OsSupported() { return Environment.OSVersion.Version >= new Version(6, 1, 7601); }

        /// <summary>.NET Framework 4.8 (Release 528040 o mayor).</summary>
        public static bool HasNet48()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                object release = k == null ? null : k.GetValue("Release");
                return release is int && (int)release >= 528040;
            }
        }

        public static bool IsUnderProgramFiles(string dir)
        {
            string full = WithSeparator(Path.GetFullPath(dir));
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string pf = Environment.GetFolderPath(f);
                // A folder that the platform reports as empty matches nothing.
                if (pf.Length > 0 && full.StartsWith(WithSeparator(pf), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string WithSeparator(string dir) { return dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }

        /// <summary>Procesos cuyo programa está dentro de la carpeta; nunca este mismo.</summary>
        private static List<Process> ProcessesIn(string dir)
        {
            var found = new List<Process>();
            string prefix = WithSeparator(Path.GetFullPath(dir));
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                // Processes of other sessions, or that end meanwhile, can't be read and are skipped.
                try { if (p.Id != self && p.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) found.Add(p); }
                catch { }
            }
            return found;
        }

        public static bool AnyRunning(string dir) { return ProcessesIn(dir).Count > 0; }

        public static void KillProcesses(string dir)
        {
            foreach (Process p in ProcessesIn(dir))
            {
                try { SetupLog.Write("Cerrando " + p.MainModule.FileName); p.Kill(); p.WaitForExit(5000); }
                catch (Exception ex) { SetupLog.Write("No se pudo cerrar el proceso " + p.Id + ": " + ex.Message); }
            }
        }

        public static string CurrentUser() { return Environment.UserDomainName + "\\" + Environment.UserName; }

        // ------- Herramientas de Windows -------

        /// <summary>Ejecuta una herramienta de System32 sin ventana; devuelve su código de salida (-1 si no se pudo iniciar).</summary>
        private static int Tool(string exe, string args)
        {
            var psi = new ProcessStartInfo(SysExe(exe), args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            try
            {
                using (Process p = Process.Start(psi))
                {
                    var err = p.StandardError.ReadToEndAsync();
                    string output = p.StandardOutput.ReadToEnd() + err.Result;
                    p.WaitForExit();
                    SetupLog.Write(exe + " " + args + " -> " + p.ExitCode + (output.Trim().Length > 0 ? ": " + output.Trim() : ""));
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                SetupLog.Write("No se pudo ejecutar " + exe + ": " + ex.Message);
                return -1;
            }
        }

        private static string Q(string s) { return "\"" + s + "\""; }

        public static bool TaskExists(string name) { return Tool("schtasks.exe", "/Query /TN " + Q(name)) == 0; }

        public static bool RunTask(string name) { return Tool("schtasks.exe", "/Run /TN " + Q(name)) == 0; }

        public static void EndTask(string name) { Tool("schtasks.exe", "/End /TN " + Q(name)); }

        public static void DeleteTask(string name) { Tool("schtasks.exe", "/Delete /TN " + Q(name) + " /F"); }

        /// <summary>Tarea al iniciar sesión el usuario actual, con los privilegios más altos (sin aviso de UAC).</summary>
        public static void CreateLogonTask(string name, string description, string exe, string args)
        {
            string user = SecurityElement.Escape(CurrentUser());
            CreateTask(name, description, exe, args, "<LogonTrigger><Enabled>true</Enabled><UserId>" + user + "</UserId></LogonTrigger>",
                "<UserId>" + user + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel>");
        }

        /// <summary>Tarea al arrancar Windows, como SYSTEM, sin iniciar sesión.</summary>
        public static void CreateBootTask(string name, string description, string exe, string args)
        {
            CreateTask(name, description, exe, args, "<BootTrigger><Enabled>true</Enabled></BootTrigger>",
                "<UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel>");
        }

        /// <summary>Se crea desde un XML para que la tarea conserve su descripción.</summary>
        private static void CreateTask(string name, string description, string exe, string args, string trigger, string principal)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
                + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">"
                + "<RegistrationInfo><Description>" + SecurityElement.Escape(description) + "</Description></RegistrationInfo>"
                + "<Triggers>" + trigger + "</Triggers>"
                + "<Principals><Principal id=\"Author\">" + principal + "</Principal></Principals>"
                + "<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>"
                + "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled>"
                + "<ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings>"
                + "<Actions Context=\"Author\"><Exec><Command>" + SecurityElement.Escape(exe) + "</Command><Arguments>" + SecurityElement.Escape(args) + "</Arguments>"
                + "<WorkingDirectory>" + SecurityElement.Escape(Path.GetDirectoryName(exe)) + "</WorkingDirectory></Exec></Actions></Task>";
            string file = Path.Combine(Path.GetTempPath(), "PuenteLAN_tarea_" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, xml, Encoding.Unicode);
            try
            {
                if (Tool("schtasks.exe", "/Create /TN " + Q(name) + " /XML " + Q(file) + " /F") != 0)
                    throw new InvalidOperationException("No se pudo crear la tarea programada «" + name + "».");
            }
            finally { File.Delete(file); }
        }

        public static bool ServiceExists(string name) { return Tool("sc.exe", "query " + Q(name)) == 0; }

        public static bool StartService(string name) { return Tool("sc.exe", "start " + Q(name)) == 0; }

        public static void StopService(string name) { Tool("sc.exe", "stop " + Q(name)); }

        public static void DeleteSupportService()
        {
            StopService(SupportService);
            Tool("sc.exe", "delete " + SupportService);
        }

        /// <summary>Crea o reconfigura el Servicio de soporte: inicio automático, cuenta LocalSystem, el cliente con --servicio.</summary>
        public static void CreateOrUpdateSupportService(string clientExe)
        {
            string config = (ServiceExists(SupportService) ? "config " : "create ") + SupportService
                + " binPath= " + Q("\\\"" + clientExe + "\\\" --servicio") + " start= auto obj= LocalSystem DisplayName= " + Q("PuenteLAN - Servicio de soporte");
            string description = "description " + SupportService + " "
                + Q("Permite enviar Ctrl+Alt+Supr y usar la pantalla de inicio de sesión y UAC durante el acceso remoto autorizado por PuenteLAN.");
            if (Tool("sc.exe", config) != 0 || Tool("sc.exe", description) != 0)
                throw new InvalidOperationException("No se pudo instalar el Servicio de soporte de PuenteLAN.");
        }

        /// <summary>Regla "PuenteLAN Servidor": el puerto entrante en TCP y UDP, en lugar de la anterior del mismo nombre.</summary>
        public static void AddServerFirewall(int port)
        {
            RemoveFirewallRule(ServerRule);
            foreach (string protocol in new[] { "TCP", "UDP" })
            {
                if (Tool("netsh.exe", "advfirewall firewall add rule name=" + Q(ServerRule) + " dir=in action=allow protocol=" + protocol + " localport=" + port) != 0)
                    throw new InvalidOperationException("No se pudo abrir el puerto " + port + " " + protocol + " en el Firewall de Windows.");
            }
        }

        public static void RemoveFirewallRule(string name) { Tool("netsh.exe", "advfirewall firewall delete rule name=" + Q(name)); }

        public static void RemoveFirewallRulesForProgram(string path) { Tool("netsh.exe", "advfirewall firewall delete rule name=all program=" + Q(path)); }

        /// <summary>Administradores y SYSTEM control total, Usuarios lectura y ejecución; sin permisos heredados.</summary>
        public static void ProtectProgramDir(string dir) { Icacls(dir, "*S-1-5-32-544:(OI)(CI)F *S-1-5-18:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX"); }

        /// <summary>Solo Administradores y SYSTEM.</summary>
        public static void RestrictDataDir(string dir) { Icacls(dir, "*S-1-5-32-544:(OI)(CI)F *S-1-5-18:(OI)(CI)F"); }

        private static void Icacls(string dir, string grants)
        {
            if (Tool("icacls.exe", Q(dir) + " /inheritance:r /grant:r " + grants) != 0)
                throw new InvalidOperationException("icacls no pudo cambiar los permisos");
        }

        /// <summary>Acceso directo .lnk con WScript.Shell; args e icon pueden ser null.</summary>
        public static void CreateShortcut(string lnk, string target, string args, string workDir, string description, string icon)
        {
            lnk = Path.GetFullPath(lnk);
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            string script = "$s=(New-Object -ComObject WScript.Shell).CreateShortcut(" + PsQ(lnk) + ");$s.TargetPath=" + PsQ(target) + ";"
                + (args != null ? "$s.Arguments=" + PsQ(args) + ";" : "")
                + "$s.WorkingDirectory=" + PsQ(workDir) + ";$s.Description=" + PsQ(description) + ";"
                + (icon != null ? "$s.IconLocation=" + PsQ(icon) + ";" : "")
                + "$s.Save()";
            if (Tool("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command " + Q(script)) != 0)
                throw new InvalidOperationException("No se pudo crear el acceso directo " + lnk + ".");
        }

        private static string PsQ(string s) { return "'" + s.Replace("'", "''") + "'"; }

        // ------- Configuración (clave=valor, UTF-8) -------

        private static string KeyOf(string line)
        {
            int eq = line.IndexOf('=');
            return eq > 0 ? line.Substring(0, eq).Trim() : null;
        }

        public static string IniGet(string file, string key)
        {
            if (!File.Exists(file)) return null;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                if (string.Equals(KeyOf(line), key, StringComparison.OrdinalIgnoreCase)) return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return null;
        }

        /// <summary>Reemplaza o agrega estas claves y conserva las demás líneas; crea el archivo si falta.</summary>
        public static void IniSet(string file, Dictionary<string, string> values)
        {
            var lines = new List<string>(File.Exists(file) ? File.ReadAllLines(file, Encoding.UTF8) : new string[0]);
            var pending = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Count; i++)
            {
                string key = KeyOf(lines[i]);
                if (key != null && pending.ContainsKey(key)) { lines[i] = key + "=" + pending[key]; pending.Remove(key); }
            }
            foreach (KeyValuePair<string, string> kv in pending) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(file, lines.ToArray(), new UTF8Encoding(false));
        }

        /// <summary>La clave como la guarda el cliente: DPAPI del equipo, en Base64; "" si no hay clave.</summary>
        public static string ProtectClient(string text) { return Protect(text, ClientEntropy); }

        /// <summary>La clave como la guarda el servidor.</summary>
        public static string ProtectServer(string text) { return Protect(text, ServerEntropy); }

        private static string Protect(string text, byte[] entropy)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), entropy, DataProtectionScope.LocalMachine));
        }

        /// <summary>La clave guardada en la configuración del servidor, descifrada; "" si no tiene o si este equipo no puede descifrarla.</summary>
        public static string ServerIniKey(string ini)
        {
            string stored = IniGet(ini, "clave");
            if (string.IsNullOrEmpty(stored)) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), ServerEntropy, DataProtectionScope.LocalMachine)); }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException) { return ""; }
        }

        /// <summary>El puerto del servidor; 7600 si falta o no está entre 1 y 65535.</summary>
        public static int ServerIniPort(string ini)
        {
            int port;
            bool valid = int.TryParse(IniGet(ini, "puerto"), NumberStyles.Integer, CultureInfo.InvariantCulture, out port) && port >= 1 && port <= 65535;
            return valid ? port : 7600;
        }

        // ------- Clave del servidor precargado -------

        /// <summary>La clave del servidor precargado incluida en el instalador: esta compilación no trae ninguna.</summary>
        public static string EmbeddedServerKey() { return null; }

        public static bool HasEmbeddedServerKey { get { return EmbeddedServerKey() != null; } }
    }
}
