/*
 * Drives the wizard from page to page. A Next click first runs LeavePage, which checks the current
 * page and copies its control values into opts. NextOf then picks the following page from the
 * components chosen. The page being left is pushed on history for Back, and ShowPage swaps the
 * visible panel, sets the header and refreshes the footer buttons. Entering Progress or UProgress
 * starts the install or uninstall on a background thread, which reports through Ui and ends by
 * showing the finish page. The busy flag blocks Back, Cancel and closing while that runs, and
 * FinishAndClose sets closing so the form can close without a prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DorreTro {
    public partial class WizardForm {
        /// <summary>
        /// Gives the page after p on the install path. From Components, a server component wins
        /// over the client: with opts.AnyServer false and opts.Client true the next page is Client,
        /// and with both false it is Tasks. Any page not listed, such as Progress or the finish
        /// pages, maps to itself.
        /// </summary>
        private P NextOf(P p) {
            switch (p) {
                case P.Welcome: return P.License;
                case P.License: return P.Info;
                case P.Info: return P.Folder;
                case P.Folder: return P.Components;
                case P.Components: return opts.AnyServer ? P.Server : (opts.Client ? P.Client : P.Tasks);
                case P.Server: return opts.Client ? P.Client : P.Tasks;
                case P.Client: return P.Tasks;
                case P.Tasks: return P.Summary;
                case P.Summary: return P.Progress;
                case P.UWelcome: return P.UProgress;
                default: return p;
            }
        }

        /// <summary>
        /// On a finish page the Next button reads "Finalizar" and closes the form. Otherwise a
        /// false result from LeavePage keeps the user on the current page.
        /// </summary>
        private void OnNextClick() {
            if (current == P.Finish || current == P.UFinish) { FinishAndClose(); return; }
            if (!LeavePage(current)) return;
            P next = NextOf(current);
            // The page is pushed before ShowPage so that Back returns to it. The work is started
            // after ShowPage so that the progress page is already visible when the first reports
            // arrive.
            history.Push(current);
            ShowPage(next);
            if (next == P.Progress) StartInstall();
            else if (next == P.UProgress) StartUninstall();
        }

        /// <summary>
        /// Goes back without checking the page being left. UpdateNav already disables Back on the
        /// progress and finish pages and when history is empty.
        /// </summary>
        private void GoBack() {
            if (history.Count > 0) ShowPage(history.Pop());
        }

        /// <summary>
        /// Always returns false, so a check can show its message and refuse to leave the page in a
        /// single `return Warn(...)`.
        /// </summary>
        private bool Warn(string msg) { MessageBox.Show(this, msg, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        /// <summary>
        /// Returns true only when the user picks Yes.
        /// </summary>
        private bool Ask(string msg) { return MessageBox.Show(this, msg, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }

        // Valida la página actual; false si no se debe avanzar.
        private bool LeavePage(P p) {
            // Components and Tasks only copy checkbox states into opts and never block. Pages that
            // are not listed can always be left.
            switch (p) {
                case P.Folder:
                    return ValidateFolder();
                case P.Components:
                    opts.Client = chkClient.Checked; opts.ServerGui = chkGui.Checked;
                    opts.ServerConsole = chkConsole.Checked; opts.Manuals = chkMan.Checked;
                    return true;
                case P.Client:
                    return ValidateClient();
                case P.Server:
                    return ValidateServer();
                case P.Tasks:
                    opts.DesktopIcons = chkDesktop.Checked;
                    return true;
                case P.Summary:
                    // Runs when Install is clicked. If Sys.AnyRunning reports a running program
                    // for the chosen folder or for the previously registered folder, the user must
                    // confirm before continuing. prevDir is checked on its own because the Folder
                    // page may have moved the install somewhere else.
                    if ((Sys.AnyRunning(opts.InstallDir) || (prevDir != null && Sys.AnyRunning(prevDir))) && !Ask(
                        "JalneRio PuenteLAN o su servidor están abiertos.\r\n\r\nSe cerrarán para poder continuar: las redes se desconectan y los accesos remotos en curso se cortan.\r\n\r\n¿Desea continuar?"))
                        return false;
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Normalizes and checks the destination folder. Example: the input `"D:\"` loses its
        /// quotes, resolves to the drive root "D:\", and so gets the fixed subfolder appended
        /// before the trailing backslash is trimmed.
        /// </summary>
        private bool ValidateFolder() {
            string d = txtDir.Text.Trim().Trim('"');
            if (d.Length == 0) return Warn("Indique la carpeta de destino.");
            try { d = Path.GetFullPath(d); } catch (Exception) { return Warn("La ruta indicada no es válida."); }
            // Paths that start with two backslashes are UNC network paths and are rejected.
            if (d.StartsWith("\\\\")) return Warn("Indique una carpeta local (no una ruta de red).");
            string root = Path.GetPathRoot(d);
            if (d.TrimEnd('\\').Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                d = Path.Combine(d, "PuenteLAN");
            // The trailing backslash is removed so the stored path has one form for later
            // Path.Combine calls and comparisons.
            d = d.TrimEnd('\\');
            // Exceptions from DriveInfo are swallowed, so a drive that cannot be queried does not
            // block. Only the three explicit conditions stop the user here.
            try {
                DriveInfo di = new DriveInfo(root);
                if (!di.IsReady) return Warn("La unidad " + root + " no está lista.");
                if (di.DriveType != DriveType.Fixed) return Warn("Elija una carpeta en un disco local fijo (no extraíble ni de red).");
                if (di.AvailableFreeSpace < Installer.RequiredBytes(opts)) return Warn("No hay espacio suficiente en la unidad " + root + ".");
            } catch (Exception) {}
            // A manual copy or an unins.dat file means the folder holds an earlier copy. In that
            // case the prompt about foreign content is skipped.
            bool existingCopy = Installer.HasManualCopy(d) || File.Exists(Path.Combine(d, "unins.dat"));
            // Folders under Program Files, and folders that do not exist, skip the prompt. If
            // listing the folder fails, it is treated as empty.
            if (!existingCopy && !Sys.IsUnderProgramFiles(d) && Directory.Exists(d)) {
                bool hayContenido = false; try { hayContenido = Directory.GetFileSystemEntries(d).Length > 0; } catch {}
                if (hayContenido && !Ask("La carpeta " + d + " ya contiene otros archivos.\r\n\r\n"
                    + "Por seguridad, el instalador hará que solo los administradores puedan modificarla (también a su contenido). ¿Desea usarla igual?")) return false;
            }
            // The normalized path goes back into opts and into the text box, so the summary shows
            // the final path. Setting the text also refreshes the space label through TextChanged.
            opts.InstallDir = d;
            txtDir.Text = d;
            return true;
        }

        /// <summary>
        /// When a client config file already exists, the custom server choice is forced off and
        /// neither the server nor the key field is read. The address check only rejects empty text,
        /// spaces and a leading colon; for example ":7600" fails, while the port is never parsed.
        /// </summary>
        private bool ValidateClient() {
            bool existing = File.Exists(Product.ClientConfigFile());
            opts.ClientCustomServer = !existing && rbCliCustom.Checked;
            if (opts.ClientCustomServer) {
                string s = txtCliServer.Text.Trim();
                if (s.Length == 0) return Warn("Ingrese la dirección del servidor (host:puerto).");
                if (s.IndexOf(' ') >= 0 || s.StartsWith(":")) return Warn("La dirección del servidor no es válida. Ejemplo: midominio.ddns.net:7600");
                opts.ClientServer = s;
                opts.ClientKey = txtCliKey.Text;
            } else if (!existing && !Sys.HasEmbeddedServerKey) {
                opts.ClientKey = txtCliKey.Text;
                if (opts.ClientKey.Length == 0 && !Ask("No escribió la clave de acceso del servidor precargado: el servidor rechazará la conexión hasta que la cargue en Sistema → Configuración. ¿Continuar?")) return false;
            }
            opts.ClientAutoStart = chkCliAuto.Checked;
            // The confirmation appears only when the box is newly checked, that is, while
            // opts.SupportService is still false. Once accepted, the flag is set, so going Back
            // and Next again does not ask a second time.
            if (chkSupport.Checked && !opts.SupportService && !Ask("Se instalará un servicio de Windows (cuenta SYSTEM) que permite enviar Ctrl+Alt+Supr y controlar la pantalla de inicio de sesión y UAC durante el acceso remoto. Solo actúa para las sesiones ya autorizadas por PuenteLAN.\r\n\r\n¿Instalarlo?")) return false;
            opts.SupportService = chkSupport.Checked;
            return true;
        }

        /// <summary>
        /// A new key is required when no server ini exists or when the keep box is unchecked. The
        /// key may be empty (after confirmation) or 8 or more characters: 5 characters fail the
        /// length check, and a mismatch is checked only after the length.
        /// </summary>
        private bool ValidateServer() {
            opts.Port = (int)numPort.Value;
            bool cfgExists = File.Exists(opts.ServerIni());
            opts.ServerKeyChange = !cfgExists || !chkKeepKey.Checked;
            if (opts.ServerKeyChange) {
                string k1 = txtKey.Text, k2 = txtKey2.Text;
                if (k1.Length > 0 && k1.Length < 8) return Warn("La clave de acceso debe tener al menos 8 caracteres.");
                if (k1 != k2) return Warn("Las claves no coinciden.");
                if (k1.Length == 0 && !Ask("Sin clave, cualquiera que conozca la dirección del servidor puede usarlo. ¿Continuar sin clave?")) return false;
                opts.ServerKey = k1;
            }
            // If none of the three radios is checked, the start mode falls to None.
            opts.ServerAutoStart = rbStartGui.Checked ? ServerStart.Gui : rbStartConsole.Checked ? ServerStart.Console : ServerStart.None;
            // Console mode needs a key of at least 8 characters. That is the new key when one is
            // being set, otherwise the key read from the existing ini.
            if (opts.ServerAutoStart == ServerStart.Console) {
                string k = opts.ServerKeyChange ? opts.ServerKey : Sys.ServerIniKey(opts.ServerIni());
                if (k.Length < 8) return Warn("El servidor de consola en segundo plano necesita una clave de acceso de 8 caracteres o más.");
            }
            opts.ServerFirewall = chkFw.Checked;
            return true;
        }

        /// <summary>
        /// All panels are hidden and current is set before the header is chosen and UpdateNav runs,
        /// because both read current. The summary text is rebuilt on every visit, so it reflects
        /// changes made after going Back.
        /// </summary>
        private void ShowPage(P p) {
            foreach (KeyValuePair<P, Panel> kv in pages) kv.Value.Visible = false;
            current = p;
            pages[p].Visible = true;
            switch (p) {
                case P.Welcome: SetHead("Bienvenido", "Asistente de instalación de JalneRio PuenteLAN 2.7.0"); break;
                case P.License: SetHead("Normas de uso y responsabilidad", "Lea las normas y acéptelas para continuar."); break;
                case P.Info: SetHead("Información importante", "Lea esta información antes de continuar."); break;
                case P.Folder: SetHead("Carpeta de destino", "Elija dónde se instalarán los programas."); UpdateSpaceLabel(); break;
                case P.Components: SetHead("Componentes", "Seleccione qué desea instalar en este equipo."); break;
                case P.Client: SetHead("Configuración del cliente", "Servidor, inicio automático y Servicio de soporte."); break;
                case P.Server: SetHead("Configuración del servidor", "Puerto, clave de acceso, inicio automático y firewall."); break;
                case P.Tasks: SetHead("Tareas adicionales", "Seleccione los accesos directos que desea crear."); break;
                case P.Summary:
                    SetHead("Listo para instalar", "Revise la configuración elegida.");
                    txtSummary.Text = BuildSummaryText(); txtSummary.Select(0, 0);
                    break;
                case P.Progress: SetHead("Instalando", "Espere mientras se copian los archivos y se configura el sistema."); break;
                // ok has already been written by the worker thread before this page is shown
                // through Ui.
                case P.Finish: SetHead(ok ? "Instalación completada" : "La instalación no pudo completarse",
                    ok ? "JalneRio PuenteLAN está listo para usar." : "Se produjo un error."); FillFinish(); break;
                case P.UWelcome: SetHead("Desinstalar JalneRio PuenteLAN", "Confirme la desinstalación."); break;
                case P.UProgress: SetHead("Desinstalando", "Espere mientras se eliminan los programas."); break;
                case P.UFinish: SetHead(ok ? "Desinstalación completada" : "La desinstalación no pudo completarse", ""); FillFinish(); break;
            }
            UpdateNav();
        }

        private void SetHead(string t, string s) { lblTitle.Text = t; lblSub.Text = s; }

        /// <summary>
        /// Recomputes the footer for the current page. Back is hidden in uninstall mode, and Cancel
        /// is disabled while busy. The null checks cover controls that uninstall mode never builds.
        /// </summary>
        private void UpdateNav() {
            bool fin = current == P.Finish || current == P.UFinish;
            bool prog = current == P.Progress || current == P.UProgress;
            btnBack.Enabled = history.Count > 0 && !fin && !prog;
            btnBack.Visible = !uninstall;
            btnCancel.Visible = !fin;
            btnCancel.Enabled = !busy;
            string t = "Siguiente  >";
            if (current == P.Summary) t = "Instalar";
            else if (current == P.UWelcome) t = "Desinstalar";
            else if (fin) t = "Finalizar";
            btnNext.Text = t;
            // Manuals alone do not count: at least the client or one of the two servers must be
            // checked.
            bool compOk = chkClient != null && (chkClient.Checked || chkGui.Checked || chkConsole.Checked);
            bool canNext = true;
            // Next stays disabled on License until the accept radio is checked, on Components
            // until compOk holds, and during progress.
            if (current == P.License) canNext = rbAccept != null && rbAccept.Checked;
            else if (current == P.Components) canNext = compOk;
            else if (prog) canNext = false;
            btnNext.Enabled = canNext;
            // Cancel is hidden on the finish pages, so the buttons are laid out again.
            PlaceChrome();
            // The warning label is found by its Name, "warnComp", which BuildComponents assigns.
            if (current == P.Components) {
                foreach (Control c in pages[P.Components].Controls)
                    if (c.Name == "warnComp") c.Visible = !compOk;
            }
        }

        /// <summary>
        /// Runs on every keystroke in txtDir. A partial path that throws is ignored, and then only
        /// the required size is shown. The divisors 1048576 and 1073741824 turn bytes into MB and
        /// GB.
        /// </summary>
        private void UpdateSpaceLabel() {
            // Returns early if the folder page label does not exist yet.
            if (lblSpace == null) return;
            double mb = Installer.RequiredBytes(opts) / 1048576.0;
            string info = "";
            try {
                string root = Path.GetPathRoot(Path.GetFullPath(txtDir.Text));
                DriveInfo di = new DriveInfo(root);
                if (di.IsReady) info = "\r\nEspacio disponible en " + root + ": " + (di.AvailableFreeSpace / 1073741824.0).ToString("0.0") + " GB";
            } catch (Exception) {}
            lblSpace.Text = "Espacio necesario: aproximadamente " + mb.ToString("0.0") + " MB" + info;
        }

        /// <summary>
        /// The task names quoted here match the names that LoadDefaultsFromSystem checks when it
        /// detects the current start mode.
        /// </summary>
        private string StartText(ServerStart m) {
            if (m == ServerStart.Gui) return "se abre con ventana al iniciar sesión (tarea «PuenteLAN Servidor (ventana)»)";
            if (m == ServerStart.Console) return "consola en segundo plano al arrancar Windows (tarea «PuenteLAN Servidor», SYSTEM)";
            return "manual (sin inicio automático)";
        }

        /// <summary>
        /// Builds the summary from opts and the detection fields only. The client line uses the
        /// same precedence as ValidateClient: an existing config first, then a custom server, then
        /// the preloaded one.
        /// </summary>
        private string BuildSummaryText() {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Carpeta de instalación:");
            sb.AppendLine("     " + opts.InstallDir);
            sb.AppendLine();
            sb.AppendLine("Componentes:");
            if (opts.Client) sb.AppendLine("     • JalneRio PuenteLAN (cliente) 2.7.0 + driver Wintun");
            if (opts.ServerGui) sb.AppendLine("     • JalneRio PuenteLAN Servidor (con ventana)");
            if (opts.ServerConsole) sb.AppendLine("     • JalneRio PuenteLAN Servidor de consola");
            if (opts.Manuals) sb.AppendLine("     • Manuales de uso y configuración (PDF)");
            sb.AppendLine();
            if (opts.Client) {
                sb.AppendLine("Cliente:");
                if (File.Exists(Product.ClientConfigFile())) sb.AppendLine("     • Se conserva la configuración actual del equipo");
                else if (opts.ClientCustomServer) sb.AppendLine("     • Servidor: " + opts.ClientServer + (opts.ClientKey.Length > 0 ? "  (con clave de acceso)" : "  (sin clave)"));
                else sb.AppendLine("     • Servidor precargado: coordinador.example:7600" + (Sys.HasEmbeddedServerKey ? "  (clave incluida, cifrada)" : opts.ClientKey.Length > 0 ? "  (con la clave escrita)" : "  (SIN clave: escríbala después en Configuración)"));
                sb.AppendLine("     • Abrir al iniciar sesión: " + (opts.ClientAutoStart ? "sí (en la bandeja)" : "no"));
                sb.AppendLine("     • Servicio de soporte para acceso remoto: " + (opts.SupportService ? "sí" : "no"));
                sb.AppendLine();
            }
            if (opts.AnyServer) {
                sb.AppendLine("Servidor:");
                sb.AppendLine("     • Puerto " + opts.Port + " TCP y UDP");
                // When the key is kept, its state is not shown. Otherwise the text says whether
                // the new key is empty.
                sb.AppendLine("     • Clave de acceso: " + (!opts.ServerKeyChange ? "se conserva la actual" : (opts.ServerKey.Length > 0 ? "definida" : "NINGUNA")));
                sb.AppendLine("     • Inicio: " + StartText(opts.ServerAutoStart));
                sb.AppendLine("     • Firewall de Windows: " + (opts.ServerFirewall ? "se abre el puerto" : "sin cambios"));
                sb.AppendLine();
            }
            sb.AppendLine("Accesos directos:");
            sb.AppendLine("     • Menú Inicio > JalneRio");
            if (opts.DesktopIcons) sb.AppendLine("     • Escritorio");
            sb.AppendLine();
            // A registered install takes precedence over a manual copy in the upgrade note.
            if (prevDir != null) sb.AppendLine("Actualización: se reemplazará la versión " + prevVer + " conservando la configuración y los datos.");
            else if (manualCopy) sb.AppendLine("Actualización: se reemplazará la copia manual existente conservando la configuración y los datos.");
            if (!Sys.HasNet48()) sb.AppendLine("ATENCIÓN: falta .NET Framework 4.8; los programas no abrirán hasta instalarlo.");
            sb.AppendLine("Espacio necesario: aproximadamente " + (Installer.RequiredBytes(opts) / 1048576.0).ToString("0.0") + " MB");
            return sb.ToString();
        }

        /// <summary>
        /// The open checkboxes appear only after a successful install, and only for components that
        /// were chosen. The server one is also hidden in console mode, where the background task is
        /// already running. The null check covers uninstall mode, where BuildFinish does not create
        /// these checkboxes.
        /// </summary>
        private void FillFinish() {
            bool showOpen = !uninstall;
            if (chkOpenClient != null) {
                chkOpenClient.Visible = showOpen && ok && opts.Client;
                chkOpenServer.Visible = showOpen && ok && opts.ServerGui && opts.ServerAutoStart != ServerStart.Console;
                chkOpenMan.Visible = showOpen && ok && opts.Manuals;
            }
            // On failure, the text shows the exception message caught by the worker and the path
            // of the setup log.
            if (!ok) {
                lblFinText.Text = (uninstall ? "No se pudo completar la desinstalación:" : "No se pudo completar la instalación:")
                    + "\r\n\r\n" + failMsg + "\r\n\r\nRegistro detallado:\r\n" + SetupLog.FilePath;
                return;
            }
            if (uninstall) {
                // The purge checkbox decides whether the text reports data removed or shows the
                // two folders where data was kept.
                lblFinText.Text = "JalneRio PuenteLAN se desinstaló correctamente.\r\n\r\n"
                    + (chkPurge != null && chkPurge.Checked ? "También se eliminaron la configuración, la identidad del equipo y los datos del servidor." : "Sus datos se conservaron en:\r\n" + Product.ClientDataDir() + "\r\n" + Uninstaller.ServerDataDir(uninstallDir));
            } else {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("JalneRio PuenteLAN 2.7.0 se instaló correctamente en:");
                sb.AppendLine(opts.InstallDir);
                sb.AppendLine();
                if (opts.AnyServer) {
                    sb.AppendLine("Servidor: puerto " + opts.Port + " TCP y UDP. Reenvíelo en el router hacia esta PC si los clientes llegan desde Internet.");
                    if (opts.ServerAutoStart == ServerStart.Console) sb.AppendLine("El servidor de consola ya está funcionando en segundo plano. No abra la ventana del servidor al mismo tiempo.");
                    else sb.AppendLine("Abra el Servidor, compruebe la clave de acceso y toque «Encender». Anote la huella que aparece arriba.");
                    sb.AppendLine();
                }
                if (opts.Client) sb.AppendLine("Cliente: abra JalneRio PuenteLAN, compare la huella del servidor en la primera conexión y luego use «Crear red» o «Unirse a red».");
                if (warnings.Count > 0) {
                    sb.AppendLine();
                    sb.AppendLine("Avisos:");
                    foreach (string w in warnings) sb.AppendLine("• " + w);
                }
                lblFinText.Text = sb.ToString();
            }
        }

        // --------------------------------------------------------------- uninstall page
        private Panel BuildUWelcome() {
            // Builds the uninstall confirmation page. The version comes from the registered
            // install and falls back to the built-in string when none is found. chkPurge, created
            // here, is read later by StartUninstall.
            Panel p = NewPage();
            LogoBox logo = new LogoBox();
            logo.SetBounds(24, 20, 150, 120);
            p.Controls.Add(logo);
            Label title = Lbl("Se desinstalará JalneRio PuenteLAN de este equipo", 200, 24, 490, 30);
            title.Font = new Font("Segoe UI", 13f, FontStyle.Bold); title.ForeColor = Navy;
            p.Controls.Add(title);
            string pv, pd; string ver = Installer.IsInstalled(out pd, out pv) ? pv : "2.7.0";
            p.Controls.Add(Lbl("Versión: " + ver + "\r\nCarpeta: " + uninstallDir + "\r\n\r\n"
                + "Se eliminarán las tareas programadas y el Servicio de soporte, se cerrarán los programas (las redes se desconectan) y se borrarán sus archivos, reglas del firewall y accesos directos. El driver Wintun de WireGuard queda instalado.", 200, 62, 490, 120));
            chkPurge = Chk("Eliminar también la configuración, la identidad del equipo y los datos del servidor", 26, 196, false);
            Label purgeNote = Lbl("Ubicaciones: " + Product.ClientDataDir() + " y " + Uninstaller.ServerDataDir(uninstallDir ?? "") + "\r\n"
                + "Si no marca esta casilla, todo se conserva por si vuelve a instalar. Si la marca, este equipo recibirá otra IP virtual, se pierden los usuarios de acceso remoto y, si borra el server.key del servidor, todos los clientes rechazarán al servidor nuevo por cambio de huella.", 48, 222, 640, 92);
            purgeNote.ForeColor = Danger;
            p.Controls.Add(chkPurge); p.Controls.Add(purgeNote);
            return p;
        }

        // --------------------------------------------------------------- background work
        private void Ui(MethodInvoker m) {
            try { if (InvokeRequired) BeginInvoke(m); else m.Invoke(); } catch (Exception) {}
        }

        /// <summary>
        /// Clamps pct into the bar's 0..100 range, so 120 becomes 100 and -5 becomes 0. Each
        /// message also goes to the log list with a timestamp, and the list scrolls to the newest
        /// entry.
        /// </summary>
        private void ReportProgress(int pct, string msg) {
            Ui(delegate {
                bar.Value = Math.Max(0, Math.Min(100, pct));
                lblProg.Text = msg;
                lstLog.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "   " + msg);
                lstLog.TopIndex = lstLog.Items.Count - 1;
            });
        }

        /// <summary>
        /// busy is set on the UI thread before the thread starts, so Cancel and closing are blocked
        /// at once. ok, failMsg and warnings are written on the worker and then read by
        /// ShowPage(P.Finish), which runs through Ui after those writes. warnings is copied even
        /// when Run throws.
        /// </summary>
        private void StartInstall() {
            busy = true; UpdateNav();
            Installer inst = new Installer(opts);
            inst.Progress = ReportProgress;
            Thread th = new Thread(delegate() {
                try { inst.Run(); ok = true; } catch (Exception ex) { ok = false; failMsg = ex.Message; }
                warnings = inst.Warnings;
                Ui(delegate { busy = false; ShowPage(P.Finish); });
            });
            // A background thread does not keep the process alive if the form goes away.
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Follows the same pattern as StartInstall. chkPurge is read on the UI thread before the
        /// worker starts.
        /// </summary>
        private void StartUninstall() {
            busy = true; UpdateNav();
            Uninstaller un = new Uninstaller(uninstallDir, chkPurge.Checked);
            un.Progress = ReportProgress;
            Thread th = new Thread(delegate() {
                try { un.Run(); ok = true; } catch (Exception ex) { ok = false; failMsg = ex.Message; }
                Ui(delegate { busy = false; ShowPage(P.UFinish); });
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Launches only checkboxes that are both visible and checked. The manual opened is the
        /// client manual when the client was installed, otherwise the server manual. A failure is
        /// logged and skips the remaining launches, because all three share one try.
        /// </summary>
        private void FinishAndClose() {
            if (!uninstall && ok) {
                try {
                    if (chkOpenClient.Visible && chkOpenClient.Checked) Process.Start(opts.ClientExe());
                    if (chkOpenServer.Visible && chkOpenServer.Checked) Process.Start(opts.ServerGuiExe());
                    if (chkOpenMan.Visible && chkOpenMan.Checked) Process.Start(opts.Client ? opts.ClientManual() : opts.ServerManual());
                } catch (Exception ex) { SetupLog.Write("No se pudo abrir: " + ex.Message); }
            }
            // Setting closing before Close makes OnFormClosing skip its confirmation.
            closing = true;
            Close();
        }

        /// <summary>
        /// While busy, every close is cancelled, whether from Cancel or the window's close box. On
        /// the finish pages, or after FinishAndClose, the form closes without asking; anywhere else
        /// the user must confirm.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e) {
            if (busy) { e.Cancel = true; return; }
            if (closing || current == P.Finish || current == P.UFinish) return;
            string msg = uninstall ? "¿Desea cancelar la desinstalación?" : "¿Desea salir del asistente? La instalación no se completará.";
            if (MessageBox.Show(this, msg, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                e.Cancel = true;
        }
    }
}
