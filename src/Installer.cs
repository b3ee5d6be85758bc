/*
 * Installs a Windows product from embedded resources and removes it again; both directions need
 * administrator rights. Installer.Run drives DoInstall through numbered steps: checks, stopping
 * running copies, protecting the folder, extracting files, shortcuts, client and server
 * configuration, and registry entries. Each step is reported through Step to an optional Progress
 * callback. Extracted files, the uninstaller copy, shortcuts and several folders are recorded as
 * kind|path entries, which are saved to unins.dat at the end. A failed fresh install hands that
 * list to Uninstaller.RemoveManifestItems during Rollback. Uninstaller.Run reads unins.dat or a
 * fixed fallback list, removes tasks, the service, processes, firewall rules, files and registry
 * keys, and keeps data folders unless purging was asked for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DorreTro
{
    /// <summary>
    /// Instalación de PuenteLAN. Solo administradores.
    /// Todo lo que instala queda listado en "unins.dat" para desinstalar con precisión, incluso si la instalación se hizo sobre una copia de PuenteLAN hecha a mano.
    /// </summary>
    public class Installer
    {
        /// <summary>
        /// Options chosen on the selection pages; every step reads component flags, paths and start
        /// modes from it, and this class only reads it.
        /// </summary>
        private readonly InstallOptions o;
        /// <summary>
        /// Entries of the form kind|path, with F for files, L for shortcuts and D for folders;
        /// Rollback hands it to Uninstaller.RemoveManifestItems and DoInstall saves it as unins.dat
        /// for the later uninstall.
        /// </summary>
        private readonly List<string> manifest = new List<string>();
        /// <summary>
        /// Non-fatal problems collected by Warn; installation continues after each one, so a caller
        /// reads this list after Run returns.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Set at the start of DoInstall and read by Run's error handler: when true, a failed run
        /// skips Rollback and leaves the files in place.
        /// </summary>
        private bool upgrade;
        /// <summary>
        /// Each flag turns true only after the matching service, logon task, server task or
        /// firewall rule was created in this run, so Rollback removes only those and leaves
        /// anything that existed before.
        /// </summary>
        private bool createdSupport, createdClientTask, createdServerTask, createdFirewall;
        /// <summary>
        /// Optional callback that receives a percentage and the step text; Step calls it after
        /// logging and skips it when it is null.
        /// </summary>
        public Action<int, string> Progress;

        public Installer(InstallOptions options) { o = options; }

        public static bool IsInstalled(out string dir, out string version)
        {
            // Both outputs start as null, so the false paths, the catch included, hand back nulls.
            dir = null; version = null;
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GaltevioSoft\PuenteLAN"))
                {
                    // A missing key means no registered install; the catch below also turns
                    // registry access errors into false.
                    if (k == null) return false;
                    dir = k.GetValue("InstallDir") as string;
                    version = k.GetValue("Version") as string;
                    // An empty or missing InstallDir means not installed, even if the key exists.
                    // dir is then null, as callers take a non-null dir for a registered install.
                    if (dir == "") dir = null;
                    return !string.IsNullOrEmpty(dir);
                }
            }
            catch { return false; }
        }

        /// <summary>¿Hay una copia manual (sin registro) de PuenteLAN en la carpeta elegida?</summary>
        public static bool HasManualCopy(string dir)
        {
            // The catch makes a null or invalid folder path count as no copy instead of throwing
            // into the caller.
            try
            {
                // Any one of the three executables is enough: the client, the windowed server or
                // the console server.
                return File.Exists(Path.Combine(dir, "PuenteLAN.exe"))
                    || File.Exists(Path.Combine(dir, @"Servidor\PuenteLAN.Servidor.exe"))
                    || File.Exists(Path.Combine(dir, @"Servidor\PuenteLAN.Server.exe"));
            }
            catch { return false; }
        }

        /// <summary>Espacio aproximado que necesitan los componentes elegidos (para la página de selección).</summary>
        public static long RequiredBytes(InstallOptions o)
        {
            // Sums the resource sizes of the chosen components plus the files that are installed
            // in every case.
            long r = 0;
            if (o.Client) r += Sys.ResourceSize("PuenteLAN.exe") + Sys.ResourceSize("wintun.dll") + Sys.ResourceSize("PuenteLAN.exe.config");
            if (o.ServerGui) r += Sys.ResourceSize("PuenteLAN.Servidor.exe");
            if (o.ServerConsole) r += Sys.ResourceSize("PuenteLAN.Server.exe");
            if (o.Manuals) r += Sys.ResourceSize("Manual_PuenteLAN_Cliente.pdf") + Sys.ResourceSize("Manual_PuenteLAN_Servidor.pdf");
            // The icon and the usage rules text are extracted on every install, so they count
            // whatever is chosen.
            r += Sys.ResourceSize("GaltevioSoft.ico") + Sys.ResourceSize("NORMAS-DE-USO.txt");
            r += new FileInfo(Sys.SelfPath()).Length; // Desinstalar.exe = el propio instalador
            // Adds a fixed margin of 2L << 20 = 2,097,152 bytes; for example, 10,000,000 bytes of
            // resources reports 12,097,152.
            return r + (2L << 20);
        }

        /// <summary>
        /// Logs before notifying, so the log holds the message even if the callback throws, which
        /// would fail the installation.
        /// </summary>
        private void Step(int pct, string msg)
        {
            SetupLog.Write(msg);
            if (Progress != null) Progress(pct, msg);
        }

        private void Warn(string msg)
        {
            // The prefix marks warnings in the log, while the plain text goes to Warnings for
            // display.
            SetupLog.Write("AVISO: " + msg);
            Warnings.Add(msg);
        }

        /// <summary>
        /// RemoveManifestItems later takes the first character as the kind and everything from
        /// index 2 as the path, so kind must stay a single character.
        /// </summary>
        private void Rec(string kind, string path) { manifest.Add(kind + "|" + path); }

        /// <summary>
        /// The destination is recorded only after extraction returns, so a failed extraction leaves
        /// no entry.
        /// </summary>
        private void Extract(string res, string dest)
        {
            Sys.ExtractResource(res, dest);
            Rec("F", dest);
        }

        private void ExtractOptional(string res, string dest)
        {
            // Resources that are not embedded are skipped without an error and without a manifest
            // entry.
            if (!Sys.HasResource(res)) return;
            Extract(res, dest);
        }

        /// <summary>Ejecuta la instalación completa; lanza excepción si falla (el instalador la muestra).</summary>
        public void Run()
        {
            SetupLog.Write("==== Instalacion de GaltevioSoft PuenteLAN 2.7.0 ====");
            // DoInstall's exceptions are logged in full, undone for fresh installs, and then
            // rethrown to the caller.
            try
            {
                DoInstall();
            }
            catch (Exception ex)
            {
                SetupLog.Write("ERROR: " + ex);
                // In an upgrade the manifest paths are the same files the earlier copy used, so a
                // rollback would delete that copy's program files; they are left in place instead.
                if (!upgrade)
                {
                    // A rollback failure is only logged, so the original exception reaches the
                    // caller instead of the rollback error.
                    try { Rollback(); } catch (Exception ex2) { SetupLog.Write("Rollback: " + ex2.Message); }
                }
                // The bare throw keeps the original stack trace for the caller that displays the
                // error.
                throw;
            }
        }

        private void DoInstall()
        {
            // ------- 0. Actualización: ¿hay una instalación previa o una copia manual de PuenteLAN? -------
            string oldDir, oldVer;
            // The registry is checked first; a registered install counts as an upgrade even when
            // it is in a different folder from the one chosen now.
            bool registered = IsInstalled(out oldDir, out oldVer);
            // A hand-made copy in the chosen folder also counts as an upgrade, which keeps its
            // data and turns rollback off.
            upgrade = registered || HasManualCopy(o.InstallDir);
            if (registered) SetupLog.Write("Se detecto una instalacion previa " + oldVer + " en " + oldDir + " (actualizacion).");
            else if (upgrade) SetupLog.Write("Se detecto una copia manual de PuenteLAN en " + o.InstallDir + " (se reemplaza conservando los datos).");

            // ------- 1. Comprobaciones -------
            Step(3, "Verificando el sistema...");
            // These checks throw before anything is written; with upgrade false, Run then rolls
            // back an empty manifest, which removes nothing.
            if (!Sys.IsAdmin()) throw new InvalidOperationException("Se necesitan permisos de administrador.");
            if (!Sys.OsSupported()) throw new InvalidOperationException("Se requiere Windows 7 SP1 / Windows Server 2008 R2 SP1 o superior.");
            // Only the client needs a 64-bit system; an install without the client goes ahead on
            // 32-bit Windows.
            if (o.Client && !Environment.Is64BitOperatingSystem)
                throw new InvalidOperationException("El cliente GaltevioSoft PuenteLAN requiere Windows de 64 bits.");
            // A missing .NET Framework 4.8 is only a warning: the files are still laid down and
            // the runtime can be added later.
            if (!Sys.HasNet48())
                Warn("No se detectó .NET Framework 4.8: los programas no abrirán hasta instalarlo (https://dotnet.microsoft.com/download/dotnet-framework/net48).");

            // Captured before CreateDirectory so that a folder created here is listed for removal.
            bool dirCreated = !Directory.Exists(o.InstallDir);
            Directory.CreateDirectory(o.InstallDir);
            if (dirCreated) Rec("D", o.InstallDir);

            // ------- 2. Cerrar todo lo que esté ejecutándose -------
            Step(8, "Deteniendo versiones anteriores en ejecución...");
            // Read before the service is stopped; ConfigureClient uses it to tell a service
            // created in this run from one that already existed.
            bool supportWasInstalled = Sys.ServiceExists("PuenteLANSoporte");
            Sys.EndTask("PuenteLAN Servidor");                   // servidor de consola en segundo plano
            if (supportWasInstalled) Sys.StopService("PuenteLANSoporte");
            Sys.KillProcesses(oldDir ?? o.InstallDir);           // la instalación previa...
            // When a registered install is in another folder, processes in both folders can hold
            // files, so the chosen folder is cleared too; the comparison ignores case, as Windows
            // paths do.
            if (oldDir != null && !oldDir.Equals(o.InstallDir, StringComparison.OrdinalIgnoreCase))
                Sys.KillProcesses(o.InstallDir);                 // ...y la carpeta elegida
            System.Threading.Thread.Sleep(1500);                 // que suelten los DLL y el EXE

            // ------- 3. Carpeta protegida: solo Administradores/SYSTEM pueden modificarla -------
            Step(12, "Protegiendo la carpeta de instalación...");
            // Folders under Program Files keep their inherited permissions; elsewhere
            // ProtectProgramDir restricts changes, and a failure only warns.
            if (!Sys.IsUnderProgramFiles(o.InstallDir))
            {
                try { Sys.ProtectProgramDir(o.InstallDir); SetupLog.Write("Permisos aplicados: solo Administradores y SYSTEM pueden modificar " + o.InstallDir); }
                catch (Exception ex) { Warn("No se pudieron ajustar los permisos de " + o.InstallDir + ": " + ex.Message); }
            }

            // ------- 4. Copiar archivos del cliente -------
            Step(18, "Copiando archivos...");
            // Listed whether or not the folder existed before, so removing the manifest items
            // deletes it once it is empty.
            Rec("D", o.InstallDir);
            // The same icon path is used again by the uninstall shortcut and by DisplayIcon in the
            // registry.
            string ico = Path.Combine(o.InstallDir, "GaltevioSoft.ico");
            Extract("GaltevioSoft.ico", ico);
            Extract("NORMAS-DE-USO.txt", Path.Combine(o.InstallDir, "NORMAS-DE-USO.txt"));
            if (o.Client)
            {
                Extract("PuenteLAN.exe", o.ClientExe());
                // The config sits next to the executable under its name plus .config, and is
                // installed only if it is embedded.
                ExtractOptional("PuenteLAN.exe.config", o.ClientExe() + ".config");
                Extract("wintun.dll", o.WintunDll());
                ExtractOptional("wintun-LICENSE.txt", Path.Combine(o.InstallDir, "wintun-LICENSE.txt"));
                SetupLog.Write("Instalado: " + o.ClientExe());
            }

            // ------- 5. Copiar archivos del servidor -------
            Step(32, "Copiando el servidor...");
            // The folder entry can come before its files because RemoveManifestItems deletes
            // folders only after every file.
            if (o.AnyServer) Rec("D", o.ServerDir());
            if (o.AnyServer)
            {
                // The rules text is extracted again into the server folder, which gives it a
                // separate manifest entry.
                Extract("NORMAS-DE-USO.txt", Path.Combine(o.ServerDir(), "NORMAS-DE-USO.txt"));
                if (o.ServerGui)
                {
                    Extract("PuenteLAN.Servidor.exe", o.ServerGuiExe());
                    ExtractOptional("PuenteLAN.Servidor.exe.config", o.ServerGuiExe() + ".config");
                    SetupLog.Write("Instalado: " + o.ServerGuiExe());
                }
                if (o.ServerConsole)
                {
                    Extract("PuenteLAN.Server.exe", o.ServerConsoleExe());
                    ExtractOptional("PuenteLAN.Server.exe.config", o.ServerConsoleExe() + ".config");
                    Extract("abrir-puertos-servidor.bat", Path.Combine(o.ServerDir(), "abrir-puertos-servidor.bat"));
                    SetupLog.Write("Instalado: " + o.ServerConsoleExe());
                }
            }

            // ------- 6. Manuales -------
            Step(46, "Copiando manuales...");
            if (o.Manuals) Rec("D", o.ManualsDir());
            if (o.Manuals)
            {
                // Each manual is installed only together with its matching component.
                if (o.Client) Extract("Manual_PuenteLAN_Cliente.pdf", o.ClientManual());
                if (o.AnyServer) Extract("Manual_PuenteLAN_Servidor.pdf", o.ServerManual());
            }

            // ------- 7. Copia del instalador como desinstalador -------
            Step(54, "Creando el desinstalador...");
            string unins = Path.Combine(o.InstallDir, "Desinstalar.exe");
            // Overwrites any uninstaller already there; the copy is the running installer itself,
            // which the registry entry starts with /uninstall.
            File.Copy(Sys.SelfPath(), unins, true);
            Rec("F", unins);

            // ------- 8. Accesos directos -------
            Step(60, "Creando accesos directos...");
            // Gets the icon for the uninstall shortcut and the uninstaller path as that shortcut's
            // target.
            CreateShortcuts(ico, unins);

            // ------- 9. Configuración del cliente -------
            Step(68, "Configurando GaltevioSoft PuenteLAN (cliente)...");
            // Passes the service state read before step 2 stopped it, so the method can see
            // whether this run creates the service.
            ConfigureClient(supportWasInstalled);

            // ------- 10. Configuración del servidor -------
            Step(78, "Configurando GaltevioSoft PuenteLAN Servidor...");
            ConfigureServer();

            // ------- 11. Registro de Windows (Desinstalar programas) -------
            Step(86, "Registrando en Windows...");
            // Runs after every file is recorded, so EstimatedSize can total them.
            WriteRegistry(ico, unins);
            Step(92, "Guardando la lista de archivos instalados...");
            // Saved after the last Rec call, so the file holds the full list; it is UTF-8 without
            // a byte-order mark, which Uninstaller.Run reads back with Encoding.UTF8.
            File.WriteAllLines(Path.Combine(o.InstallDir, "unins.dat"), manifest.ToArray(), new UTF8Encoding(false));

            // ------- 12. Arrancar lo que corresponda ahora mismo (no esperar al reinicio) -------
            if (o.Client && o.SupportService)
            {
                Step(95, "Iniciando el Servicio de soporte...");
                if (!Sys.StartService("PuenteLANSoporte"))
                    Warn("El Servicio de soporte no pudo iniciarse ahora; se iniciará al reiniciar Windows.");
            }
            // Only a console server with console start mode is started here; the windowed mode
            // relies on its logon task.
            if (o.ServerConsole && o.ServerAutoStart == ServerStart.Console)
            {
                Step(97, "Iniciando el servidor en segundo plano...");
                if (!Sys.RunTask("PuenteLAN Servidor"))
                    Warn("La tarea del servidor no pudo iniciarse ahora; se iniciará al reiniciar Windows.");
            }
            Step(100, "Instalación completada.");
        }

        /// <summary>
        /// Shortcuts go into a subfolder of the all-users Start menu and onto the all-users
        /// desktop; each is recorded as L, and the Start menu folder as D so that it is removed
        /// once it is empty.
        /// </summary>
        private void CreateShortcuts(string ico, string unins)
        {
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "GaltevioSoft");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            Rec("D", startMenu);
            if (o.Client)
            {
                string l = Path.Combine(startMenu, "GaltevioSoft PuenteLAN.lnk");
                // The icon argument points at the executable's first icon resource through the
                // ",0" suffix.
                Sys.CreateShortcut(l, o.ClientExe(), null, o.InstallDir, "Red LAN virtual y acceso remoto", o.ClientExe() + ",0");
                Rec("L", l);
            }
            if (o.ServerGui)
            {
                string l = Path.Combine(startMenu, "GaltevioSoft PuenteLAN Servidor.lnk");
                Sys.CreateShortcut(l, o.ServerGuiExe(), null, o.ServerDir(), "Servidor de coordinación de PuenteLAN", o.ServerGuiExe() + ",0");
                Rec("L", l);
            }
            if (o.Manuals)
            {
                if (o.Client)
                {
                    string l = Path.Combine(startMenu, "Manual de PuenteLAN.lnk");
                    Sys.CreateShortcut(l, o.ClientManual(), null, o.ManualsDir(), "Manual de uso y configuración (PDF)", null);
                    Rec("L", l);
                }
                if (o.AnyServer)
                {
                    string l = Path.Combine(startMenu, "Manual de PuenteLAN Servidor.lnk");
                    Sys.CreateShortcut(l, o.ServerManual(), null, o.ManualsDir(), "Manual de uso y configuración (PDF)", null);
                    Rec("L", l);
                }
            }
            // The uninstall shortcut is created whatever the component choice, and passes
            // /uninstall just like the registry's UninstallString.
            string u = Path.Combine(startMenu, "Desinstalar GaltevioSoft PuenteLAN.lnk");
            Sys.CreateShortcut(u, unins, "/uninstall", o.InstallDir, "Desinstalar GaltevioSoft PuenteLAN", ico);
            Rec("L", u);
            // Desktop shortcuts are recorded one by one; the desktop folder itself is never
            // listed, so it is never removed.
            if (o.DesktopIcons)
            {
                if (o.Client)
                {
                    string l = Path.Combine(desktop, "GaltevioSoft PuenteLAN.lnk");
                    Sys.CreateShortcut(l, o.ClientExe(), null, o.InstallDir, "Red LAN virtual y acceso remoto", o.ClientExe() + ",0");
                    Rec("L", l);
                }
                if (o.ServerGui)
                {
                    string l = Path.Combine(desktop, "GaltevioSoft PuenteLAN Servidor.lnk");
                    Sys.CreateShortcut(l, o.ServerGuiExe(), null, o.ServerDir(), "Servidor de coordinación de PuenteLAN", o.ServerGuiExe() + ",0");
                    Rec("L", l);
                }
            }
        }

        /// <summary>
        /// When the client is chosen, sets up its data, logon task and support service; otherwise
        /// it removes those left by an earlier install.
        /// </summary>
        private void ConfigureClient(bool supportWasInstalled)
        {
            if (o.Client)
            {
                // --- carpeta y configuración de datos del cliente (solo la primera vez; se conservan las existentes) ---
                try
                {
                    string dataDir = Product.ClientDataDir();
                    bool existed = Directory.Exists(dataDir);
                    Directory.CreateDirectory(dataDir);
                    // Access is restricted only on first creation, so an existing data folder
                    // keeps its permissions.
                    if (!existed) Sys.RestrictDataDir(dataDir);
                    string cfg = Product.ClientConfigFile();
                    // An embedded key takes priority, then the key typed on screen; null becomes
                    // an empty string so the Length checks below cannot fail.
                    string preloadedKey = Sys.EmbeddedServerKey();       // clave del servidor precargado, si viene incluida
                    if (string.IsNullOrEmpty(preloadedKey)) preloadedKey = o.ClientKey ?? "";
                    if (File.Exists(cfg))
                    {
                        SetupLog.Write("Se conserva la configuracion del cliente: " + cfg);
                        // Actualización: si se usa el servidor precargado (o ninguno) y no hay clave guardada,
                        // se agrega la clave precargada.
                        string curSrv = Sys.IniGet(cfg, "servidor");
                        string curKey = Sys.IniGet(cfg, "clave");
                        // Counts as preloaded when the server entry is missing, blank after
                        // trimming, or equal to the preloaded address, ignoring case and
                        // surrounding spaces.
                        bool preloadedOrBlank = curSrv == null || curSrv.Trim().Length == 0
                            || string.Equals(curSrv.Trim(), "coordinador.example:7600", StringComparison.OrdinalIgnoreCase);
                        // A key is added only when none is stored and one is available, so a
                        // user's own server or stored key is left untouched.
                        if (preloadedOrBlank && string.IsNullOrEmpty(curKey) && preloadedKey.Length > 0)
                        {
                            // Only the clave entry is passed to IniSet, protected with
                            // ProtectClient.
                            Sys.IniSet(cfg, new Dictionary<string, string> { { "clave", Sys.ProtectClient(preloadedKey) } });
                            SetupLog.Write("Se agrego la clave del servidor precargado a la configuracion existente.");
                        }
                    }
                    else
                    {
                        var opt = new Dictionary<string, string>();
                        if (o.ClientCustomServer)                       // el técnico eligió su propio servidor en la pantalla
                        {
                            // The typed address is trimmed, the huella entry is left empty, and
                            // the typed key is protected before it is stored.
                            opt["servidor"] = o.ClientServer.Trim();
                            opt["huella"] = "";
                            opt["clave"] = Sys.ProtectClient(o.ClientKey);
                        }
                        else                                             // servidor precargado (+ su clave, si la hay)
                        {
                            opt["servidor"] = "coordinador.example:7600";
                            opt["huella"] = "B7B6-9042-A43F-7A73-5AA2-69B3";
                            opt["clave"] = Sys.ProtectClient(preloadedKey);
                            // With no preloaded key, the preloaded server is still written and the
                            // user is warned to enter the key by hand.
                            if (preloadedKey.Length == 0) Warn("No se cargó la clave de acceso del servidor precargado: escríbala en Sistema → Configuración.");
                        }
                        // The machine name is stored under nombre, and the remaining flags get
                        // fixed starting values in the new file.
                        opt["nombre"] = Environment.MachineName;
                        opt["bandeja"] = "1";
                        opt["firewall"] = "1";
                        opt["compartir"] = "0";
                        opt["encendido"] = "1";
                        opt["remoto"] = "0";
                        Sys.IniSet(cfg, opt);
                        SetupLog.Write("Configuracion inicial del cliente: servidor " + opt["servidor"]);
                    }
                }
                catch (Exception ex) { Warn("No se pudo preparar la configuración del cliente: " + ex.Message + ". Configúrela desde Sistema → Configuración."); }
                // --- inicio automático al iniciar sesión ---
                if (o.ClientAutoStart)
                {
                    // Starts the client with --bandeja at logon; createdClientTask is set only
                    // after creation succeeds, so a task that failed is never rolled back.
                    try { Sys.CreateLogonTask("GaltevioSoft PuenteLAN (inicio de sesion)", "Abre GaltevioSoft PuenteLAN en la bandeja del sistema al iniciar sesión.", o.ClientExe(), "--bandeja"); createdClientTask = true; }
                    catch (Exception ex) { Warn(ex.Message); }
                }
                else Sys.DeleteTask("GaltevioSoft PuenteLAN (inicio de sesion)");
                // --- servicio de soporte (opcional) ---
                if (o.SupportService)
                {
                    // Covers both a new service and an existing one; createdSupport marks it for
                    // rollback only when the service did not exist before step 2.
                    Sys.CreateOrUpdateSupportService(o.ClientExe());
                    if (!supportWasInstalled) createdSupport = true;
                    SetupLog.Write("Servicio de soporte configurado (inicio automatico, cuenta SYSTEM).");
                }
                else if (supportWasInstalled)
                {
                    // A service that existed before but is no longer wanted is removed.
                    SetupLog.Write("Se eligio no usar el Servicio de soporte: se elimina el anterior.");
                    Sys.DeleteSupportService();
                }
            }
            else
            {
                // No se instala el cliente: no se deja su inicio automático colgado
                Sys.DeleteTask("GaltevioSoft PuenteLAN (inicio de sesion)");
                // The support service is removed only if it was present when installation began.
                if (supportWasInstalled) Sys.DeleteSupportService();
            }
        }

        /// <summary>
        /// Writes the server settings, firewall rule and start task; with no server component it
        /// only deletes both server tasks, so an earlier server setup stops starting.
        /// </summary>
        private void ConfigureServer()
        {
            if (!o.AnyServer)
            {
                Sys.DeleteTask("PuenteLAN Servidor (ventana)");
                Sys.DeleteTask("PuenteLAN Servidor");
                return;
            }
            // The effective key is the new one when a change was asked for, otherwise the key
            // already in the server config; it drives the log line and the short-key warning.
            string appliedKey = o.ServerKeyChange ? (o.ServerKey ?? "") : Sys.ServerIniKey(o.ServerIni());
            try
            {
                bool dataExisted = Directory.Exists(o.ServerDataDir());
                Directory.CreateDirectory(o.ServerDataDir());
                // As with the client, access is restricted only when the folder is new.
                if (!dataExisted) Sys.RestrictDataDir(o.ServerDataDir());
                var opt = new Dictionary<string, string>();
                // The invariant culture keeps the port as plain digits whatever the system locale
                // is.
                opt["puerto"] = o.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The stored key is rewritten only on request or for a new config, so an upgrade
                // keeps the existing protected key.
                if (o.ServerKeyChange || !File.Exists(o.ServerIni())) opt["clave"] = Sys.ProtectServer(appliedKey);
                // Valores de arranque solo si no hay configuración previa
                if (!File.Exists(o.ServerIni()))
                {
                    opt["subred"] = "10.250.0.0/16";
                    opt["relay_mbps"] = "32";
                    opt["autoiniciar"] = "1";
                }
                // Windowed start forces autoiniciar to 1 even in an existing config, overriding a
                // stored 0.
                if (o.ServerAutoStart == ServerStart.Gui) opt["autoiniciar"] = "1";   // la ventana arranca encendida
                Sys.IniSet(o.ServerIni(), opt);
                // Only whether a key exists is logged, never the key itself.
                SetupLog.Write("Configuracion del servidor guardada en " + o.ServerIni() + " (puerto " + o.Port + ", clave " + (appliedKey.Length > 0 ? "definida" : "ninguna") + ").");
            }
            catch (Exception ex) { Warn("No se pudo guardar la configuración del servidor: " + ex.Message + ". Configúrela desde la ventana del servidor."); }

            if (o.ServerFirewall)
            {
                // createdFirewall is set only after AddServerFirewall succeeds, so Rollback
                // removes only a rule that this run added.
                try { Sys.AddServerFirewall(o.Port); createdFirewall = true; SetupLog.Write("Firewall: puerto " + o.Port + " TCP y UDP abierto."); }
                catch (Exception ex) { Warn(ex.Message); }
            }
            // Tareas de inicio según la elección
            var start = o.ServerAutoStart;
            // A start mode whose component is not installed falls back to None; for example, Gui
            // with only the console server ends in the branch that deletes both tasks.
            if (start == ServerStart.Gui && !o.ServerGui) start = ServerStart.None;
            if (start == ServerStart.Console && !o.ServerConsole) start = ServerStart.None;
            if (start == ServerStart.Gui)
            {
                // At most one server task exists at a time: each branch deletes the other mode's
                // task before creating its own.
                Sys.DeleteTask("PuenteLAN Servidor");
                try { Sys.CreateLogonTask("PuenteLAN Servidor (ventana)", "Abre GaltevioSoft PuenteLAN Servidor encendido y en la bandeja al iniciar sesión.", o.ServerGuiExe(), "--iniciar"); createdServerTask = true; }
                catch (Exception ex) { Warn(ex.Message); }
            }
            else if (start == ServerStart.Console)
            {
                Sys.DeleteTask("PuenteLAN Servidor (ventana)");
                // Any key shorter than 8 characters, including an empty one, triggers this
                // warning, and the task is still created.
                if (appliedKey.Length < 8)
                    Warn("El servidor en segundo plano se configuró SIN clave de acceso.");
                // A boot task runs the console executable without anyone signing in.
                try { Sys.CreateBootTask("PuenteLAN Servidor", "Servidor de coordinación GaltevioSoft PuenteLAN (consola, sin iniciar sesión).", o.ServerConsoleExe(), "--config"); createdServerTask = true; }
                catch (Exception ex) { Warn(ex.Message); }
            }
            else
            {
                Sys.DeleteTask("PuenteLAN Servidor (ventana)");
                Sys.DeleteTask("PuenteLAN Servidor");
            }
        }

        private void WriteRegistry(string ico, string unins)
        {
            // Counts only F entries, skipping paths that are missing or unreadable through the
            // empty catch; for example, 3,500,000 bytes becomes 3,418 after the integer division
            // by 1024 below.
            long estimatedBytes = 0;
            foreach (string m in manifest)
            {
                if (!m.StartsWith("F|")) continue;
                try { estimatedBytes += new FileInfo(m.Substring(2)).Length; } catch { }
            }
            // CreateSubKey opens the key when it already exists, so reinstalling overwrites its
            // values in place.
            using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GaltevioSoftPuenteLAN"))
            {
                k.SetValue("DisplayName", "GaltevioSoft PuenteLAN");
                k.SetValue("DisplayVersion", "2.7.0");
                k.SetValue("Publisher", "Galtevio Soft");
                k.SetValue("InstallLocation", o.InstallDir);
                k.SetValue("DisplayIcon", ico);
                // The path is quoted so a space in the install folder does not split the command;
                // the quiet variant adds /S.
                k.SetValue("UninstallString", "\"" + unins + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + unins + "\" /uninstall /S");
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // Windows reads this value in KB.
                k.SetValue("EstimatedSize", (int)(estimatedBytes / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                // NoModify and NoRepair set to 1 leave only the remove action in Windows.
                k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            // IsInstalled reads InstallDir and Version back from this key to detect the install.
            using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GaltevioSoft\PuenteLAN"))
            {
                k.SetValue("InstallDir", o.InstallDir);
                k.SetValue("Version", "2.7.0");
                // Joins the chosen components; for example, client plus windowed server gives
                // "cliente,servidor," with a trailing comma, while a list ending in manuales has
                // none.
                k.SetValue("Components", (o.Client ? "cliente," : "") + (o.ServerGui ? "servidor," : "") + (o.ServerConsole ? "consola," : "") + (o.Manuals ? "manuales" : ""));
                // Stores the chosen mode's enum name in lower case, or none without a server
                // component; it is the choice as made, not the fallback ConfigureServer may apply.
                k.SetValue("ServerStart", o.AnyServer ? o.ServerAutoStart.ToString().ToLowerInvariant() : "none");
                k.SetValue("ServerPort", o.Port, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        /// <summary>Deshace lo eliminable de una instalación nueva que falló. Preserva los datos del usuario y de una instalación previa existente.</summary>
        private void Rollback()
        {
            // Each undo step has its own try, so one failure does not stop the rest, and the flags
            // limit it to items this run created.
            SetupLog.Write("Revirtiendo los cambios realizados...");
            try { if (createdClientTask) Sys.DeleteTask("GaltevioSoft PuenteLAN (inicio de sesion)"); } catch { }
            try { if (createdServerTask) { Sys.DeleteTask("PuenteLAN Servidor (ventana)"); Sys.DeleteTask("PuenteLAN Servidor"); } } catch { }
            try { if (createdSupport) Sys.DeleteSupportService(); } catch { }
            try { if (createdFirewall) Sys.RemoveFirewallRule("PuenteLAN Servidor"); } catch { }
            // Deletes recorded files and shortcuts, then any recorded folders that are left empty.
            Uninstaller.RemoveManifestItems(manifest);
        }
    }

    /// <summary>
    /// Desinstalador de PuenteLAN. Solo administradores.
    /// Retira todo lo que dejó la instalación, sea nueva o vieja:
    /// tareas de inicio, servicio de soporte, Firewall, accesos directos y archivos (lista "unins.dat").
    /// Las carpetas de datos del cliente y del servidor se conservan salvo que se marque "Borrar también los datos".
    /// </summary>
    public class Uninstaller
    {
        /// <summary>Prefijo de la carpeta temporal desde la que corre la copia del desinstalador.</summary>
        public const string TempCopyPrefix = "GaltevioSoft_PuenteLAN_Desinstalar_";
        /// <summary>
        /// Install folder from which every removed path is derived.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// When true, Run also deletes the client and server data folders.
        /// </summary>
        private readonly bool purgeData;
        public Action<int, string> Progress;

        public Uninstaller(string installDir, bool purgeUserData) { dir = installDir; purgeData = purgeUserData; }

        private void Step(int pct, string msg)
        {
            SetupLog.Write(msg);
            if (Progress != null) Progress(pct, msg);
        }

        /// <summary>Borra archivos y carpetas listados (TIPO|ruta).</summary>
        public static void RemoveManifestItems(List<string> items)
        {
            // Folders are collected and deleted only after every file, since a folder is removed
            // only once it is empty.
            var dirs = new List<string>();
            foreach (string item in items)
            {
                // Anything shorter than 3 characters has no path after the kind and separator,
                // such as "F|", and is skipped.
                if (item.Length < 3) continue;
                string kind = item.Substring(0, 1);
                // Assumes the separator sits at index 1, as Installer.Rec writes it.
                string path = item.Substring(2);
                try
                {
                    if (kind == "F" || kind == "L")
                    {
                        // Missing files are skipped, and attributes are reset first because
                        // File.Delete fails on read-only files.
                        if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
                    }
                    else if (kind == "D") dirs.Add(path);
                }
                catch (Exception ex) { SetupLog.Write("No se pudo borrar " + path + ": " + ex.Message); }
            }
            // carpetas más profundas primero; solo si están vacías
            dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
            // Longer paths come first, so C:\App\Servidor (15 characters) is tried before C:\App
            // (6); a duplicate entry is harmless because the second attempt finds the folder gone.
            foreach (string d in dirs)
            {
                // A folder that still holds anything is kept, and deletion errors are ignored.
                try { if (Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d); }
                catch { }
            }
        }

        /// <summary>Carpeta de datos del servidor tipo GUI: &lt;instalación&gt;\Servidor\datos-servidor.</summary>
        public static string ServerDataDir(string installDir) { return Path.Combine(installDir, @"Servidor\datos-servidor"); }

        /// <summary>
        /// Order matters: tasks and the service go first so nothing restarts, then processes are
        /// killed and given time to release files before anything is deleted.
        /// </summary>
        public void Run()
        {
            SetupLog.Write("==== Desinstalacion de GaltevioSoft PuenteLAN (" + dir + ") ====");

            // 1) Tareas programadas
            Step(6, "Eliminando las tareas programadas...");
            // All three task names are deleted whatever was installed; the missing ones are just
            // names with nothing behind them.
            Sys.DeleteTask("GaltevioSoft PuenteLAN (inicio de sesion)");
            Sys.DeleteTask("PuenteLAN Servidor (ventana)");
            Sys.DeleteTask("PuenteLAN Servidor");

            // 2) Servicio de soporte (también si se instaló a mano)
            Step(14, "Deteniendo y eliminando el Servicio de soporte...");
            // Called with no existence check, which also covers a service that was installed by
            // hand.
            Sys.DeleteSupportService();

            // 3) Cerrar programas que estén ejecutándose desde la carpeta
            Step(24, "Cerrando programas en ejecución...");
            Sys.KillProcesses(dir);
            // Gives the killed processes time to release their executables and DLLs before files
            // are deleted.
            System.Threading.Thread.Sleep(1500);

            // 4) Reglas del Firewall de Windows
            Step(34, "Quitando las reglas del Firewall de Windows...");
            // Rules are removed both by name and, below, by program path.
            Sys.RemoveFirewallRule("PuenteLAN");
            Sys.RemoveFirewallRule("PuenteLAN - Bloqueo de servicios sensibles");
            Sys.RemoveFirewallRule("PuenteLAN Servidor");
            Sys.RemoveFirewallRulesForProgram(Path.Combine(dir, "PuenteLAN.exe"));                      // reglas de una copia manual
            Sys.RemoveFirewallRulesForProgram(Path.Combine(dir, @"Servidor\PuenteLAN.Servidor.exe"));
            Sys.RemoveFirewallRulesForProgram(Path.Combine(dir, @"Servidor\PuenteLAN.Server.exe"));

            // 5) Archivos y accesos directos: según lo anotado al instalar; si no hay lista, la lista estándar
            Step(48, "Eliminando archivos y accesos directos...");
            var items = new List<string>();
            string manifestFile = Path.Combine(dir, "unins.dat");
            // Prefers the list written at the end of DoInstall.
            if (File.Exists(manifestFile))
            {
                items.AddRange(File.ReadAllLines(manifestFile, Encoding.UTF8));
            }
            else
            {
                // Instalación antigua sin lista: archivos y carpetas por nombre
                SetupLog.Write("AVISO: no se encontro unins.dat; se usa la lista estandar.");
                string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "GaltevioSoft");
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                string[] files = new string[] {
                    "PuenteLAN.exe", "PuenteLAN.exe.config", "wintun.dll", "wintun-LICENSE.txt", "GaltevioSoft.ico",
                    "NORMAS-DE-USO.txt", "Desinstalar.exe",
                    @"Servidor\PuenteLAN.Servidor.exe", @"Servidor\PuenteLAN.Servidor.exe.config",
                    @"Servidor\PuenteLAN.Server.exe", @"Servidor\PuenteLAN.Server.exe.config",
                    @"Servidor\abrir-puertos-servidor.bat", @"Servidor\NORMAS-DE-USO.txt",
                    @"Manuales\Manual - GaltevioSoft PuenteLAN.pdf", @"Manuales\Manual - GaltevioSoft PuenteLAN Servidor.pdf" };
                // Fallback paths are built from the install folder, and shortcuts from the
                // all-users Start menu subfolder and desktop.
                foreach (string f in files) items.Add("F|" + Path.Combine(dir, f));
                string[] lnks = new string[] { "GaltevioSoft PuenteLAN.lnk", "GaltevioSoft PuenteLAN Servidor.lnk", "Manual de PuenteLAN.lnk", "Manual de PuenteLAN Servidor.lnk", "Desinstalar GaltevioSoft PuenteLAN.lnk" };
                foreach (string f in lnks) items.Add("L|" + Path.Combine(programs, f));
                items.Add("L|" + Path.Combine(desktop, "GaltevioSoft PuenteLAN.lnk"));
                items.Add("L|" + Path.Combine(desktop, "GaltevioSoft PuenteLAN Servidor.lnk"));
                items.Add("D|" + Path.Combine(dir, "Servidor"));
                items.Add("D|" + Path.Combine(dir, "Manuales"));
                items.Add("D|" + dir);
                items.Add("D|" + programs);
            }
            // The list file and the install folder are added whether or not unins.dat listed them;
            // the folder goes only if it ends up empty.
            items.Add("F|" + manifestFile);
            items.Add("D|" + dir);
            // Carpetas de datos del usuario solo con el tildado "Borrar también los datos..."
            if (purgeData)
            {
                Step(60, "Eliminando la configuración, la identidad y los registros...");
                DeleteTree(ServerDataDir(dir));          // servidor en modo ventana
                DeleteTree(Product.ClientDataDir());     // cliente
            }
            else SetupLog.Write("Se conservan los datos en " + Product.ClientDataDir() + " y " + ServerDataDir(dir));
            RemoveManifestItems(items);

            // 6) Registro de Windows
            Step(76, "Eliminando el registro de Windows...");
            // Each registry deletion has its own try, so a missing key does not stop the others.
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GaltevioSoftPuenteLAN"); } catch { }
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GaltevioSoft\PuenteLAN"); } catch { }
            try
            {
                // The parent vendor key is removed only when it has no subkeys and no values.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GaltevioSoft", true))
                    if (k != null && k.SubKeyCount == 0 && k.ValueCount == 0)
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\GaltevioSoft");
            }
            catch { }

            Step(92, "Limpiando carpetas...");
            try
            {
                // A second pass after the registry step removes the server subfolder and then the
                // install folder if they are empty; the subfolder goes first so its removal can
                // empty the parent.
                string srvDir = Path.Combine(dir, "Servidor");
                if (Directory.Exists(srvDir) && Directory.GetFileSystemEntries(srvDir).Length == 0) Directory.Delete(srvDir);
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
            }
            catch { }
            Step(100, "Desinstalación completada.");
        }

        private static void DeleteTree(string path)
        {
            // Deletes recursively, and a failure is logged instead of thrown.
            try { if (Directory.Exists(path)) Directory.Delete(path, true); }
            catch (Exception ex) { SetupLog.Write("No se pudo eliminar " + path + ": " + ex.Message); }
        }

        /// <summary>Agenda el borrado del propio desinstalador (y de su carpeta temporal si es GaltevioSoft_PuenteLAN_Desinstalar_*) tras el cierre.</summary>
        public static void ScheduleSelfDelete()
        {
            try
            {
                // A running executable cannot delete itself, so cmd.exe waits and then deletes it
                // after this process exits.
                string self = Sys.SelfPath();
                string tempDir = Path.GetDirectoryName(self);
                // cmd.exe /c ping 127.0.0.1 -n 4 > nul & del /f /q "programa" [& rmdir /s /q "carpeta_temporal"]
                string args = "/c ping 127.0.0.1 -n 4 > nul & del /f /q \"" + self + "\"";
                // The temp folder is removed only when its name starts with TempCopyPrefix, so a
                // copy run from any other folder deletes only its own file.
                if (Path.GetFileName(tempDir).StartsWith(TempCopyPrefix, StringComparison.OrdinalIgnoreCase))
                    args += " & rmdir /s /q \"" + tempDir + "\"";
                // Runs with no window; if the start fails, the catch ignores it and the file
                // stays.
                Process.Start(new ProcessStartInfo(Sys.SysExe("cmd.exe"), args) { CreateNoWindow = true, UseShellExecute = false });
            }
            catch { }
        }
    }
}
