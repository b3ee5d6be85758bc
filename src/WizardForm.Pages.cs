/*
 * Builds the header, the footer and each wizard page, and seeds opts from the machine's current
 * state so the controls start with the values already in use. Small helpers create controls at
 * fixed pixel bounds. Page builders store their controls in form fields that the validators in
 * WizardForm.Flow.cs read later. The Client and Server pages refresh from opts each time they
 * become visible, because their defaults depend on choices made on earlier pages. PlaceChrome
 * right-aligns the footer buttons whenever sizes change.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DorreTro {
    public partial class WizardForm {
        /// <summary>
        /// Runs after the constructor has set opts.InstallDir to the detected folder.
        /// </summary>
        private void LoadDefaultsFromSystem() {
            // estado actual (para el resumen y para actualizar con los valores ya puestos)
            string comp = null;
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GaltevioSoft\\PuenteLAN")) if (k != null) comp = k.GetValue("Components") as string; } catch {}
            // The registry value is matched by substring. For example, "cliente,manuales" turns on
            // Client and Manuals and turns off both servers.
            if (comp != null) {
                opts.Client = comp.Contains("cliente");
                opts.ServerGui = comp.Contains("servidor");
                opts.ServerConsole = comp.Contains("consola");
                opts.Manuals = comp.Contains("manuales");
            } else {
                // Without the registry value, only the server flags are set, from the presence of
                // their executables; Client and Manuals keep their defaults.
                if (File.Exists(opts.ServerGuiExe())) opts.ServerGui = true;
                if (File.Exists(opts.ServerConsoleExe())) opts.ServerConsole = true;
            }
            // On a 32-bit OS the client is forced off, whatever the registry says.
            if (!Environment.Is64BitOperatingSystem) opts.Client = false;
            opts.ClientAutoStart = Sys.TaskExists("GaltevioSoft PuenteLAN (inicio de sesion)");
            opts.SupportService = Sys.ServiceExists("PuenteLANSoporte");
            opts.Port = Sys.ServerIniPort(opts.ServerIni());
            // An existing console task wins over a window task. With neither task present, an
            // upgrade defaults to None and a fresh install defaults to Gui.
            opts.ServerAutoStart = Sys.TaskExists("PuenteLAN Servidor") ? ServerStart.Console
                : Sys.TaskExists("PuenteLAN Servidor (ventana)") ? ServerStart.Gui
                : prevDir != null || manualCopy ? ServerStart.None : ServerStart.Gui;
        }

        // --------------------------------------------------------------- widgets
        private static Button SoftBtn(string text, int w, int h, EventHandler click, Color back, Color fore, Color border) {
            Button b = new Button { Text = text, Width = w, Height = h, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
                BackColor = back, ForeColor = fore, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = border; b.FlatAppearance.BorderSize = 1;
            // The hover colour is each channel darkened by 16 and clamped at 0, so (238,240,245)
            // becomes (222,224,229).
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(Math.Max(0, back.R - 16), Math.Max(0, back.G - 16), Math.Max(0, back.B - 16));
            b.Click += click; return b;
        }

        private static Label Lbl(string text, int x, int y, int w, int h) { Label l = new Label { Text = text, AutoSize = false }; l.SetBounds(x, y, w, h); return l; }
        private static Label HintLbl(string text, int x, int y, int w, int h) { Label l = Lbl(text, x, y, w, h); l.ForeColor = Hint; return l; }
        private static CheckBox Chk(string text, int x, int y, bool bold) {
            CheckBox c = new CheckBox { Text = text, AutoSize = true, Location = new Point(x, y) };
            if (bold) c.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            return c;
        }
        private static RadioButton Radio(string text, int x, int y, bool bold) {
            RadioButton r = new RadioButton { Text = text, AutoSize = true, Location = new Point(x, y) };
            if (bold) r.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            return r;
        }
        private static TextBox Box(int x, int y, int w, bool password) {
            TextBox t = new TextBox();
            t.SetBounds(x, y, w, 24);
            if (password) t.UseSystemPasswordChar = true;
            return t;
        }
        private static TextBox ReadOnlyBox(string text, int x, int y, int w, int h) {
            TextBox t = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White, Font = new Font("Segoe UI", 9.5f) };
            t.SetBounds(x, y, w, h);
            // Normalizes line endings: CRLF first becomes LF, then every LF becomes CRLF.
            // "a\nb\r\nc" ends as "a\r\nb\r\nc". Select(0,0) keeps the caret and view at the
            // start.
            t.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            t.Select(0, 0);
            return t;
        }

        /// <summary>
        /// host is added before header and footer. Docking lays out the last-added controls first,
        /// so the two bars claim the top and bottom edges and host fills what is left.
        /// </summary>
        private void BuildChrome() {
            // header
            Panel header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.White };
            header.Paint += delegate(object s, PaintEventArgs pe) {
                using (Pen p = new Pen(Color.FromArgb(222, 226, 233)))
                    pe.Graphics.DrawLine(p, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            lblTitle = new Label { AutoSize = false, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Navy };
            lblTitle.SetBounds(22, 10, 560, 28);
            lblSub = new Label { AutoSize = false, ForeColor = Hint };
            lblSub.SetBounds(24, 40, 560, 22);
            headerLogo = new LogoBox();
            headerLogo.SetBounds(0, 8, 72, 56);
            header.Controls.Add(lblTitle); header.Controls.Add(lblSub); header.Controls.Add(headerLogo);
            this.headerPanel = header;
            // Button and logo positions depend on panel widths, so they are recomputed on resize
            // and once more when the form is first shown.
            header.Resize += delegate { PlaceChrome(); };

            // footer
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.FromArgb(246, 247, 250) };
            footer.Paint += delegate(object s, PaintEventArgs pe) {
                using (Pen p = new Pen(Color.FromArgb(222, 226, 233))) pe.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };
            Label ver = new Label { AutoSize = false, ForeColor = Color.FromArgb(120, 128, 144),
                Text = "JalneRio PuenteLAN 2.7.0  ·  JalneRio" };
            ver.SetBounds(16, 22, 250, 20);
            Color btnBackColor = Color.FromArgb(238, 240, 245), btnFore = Color.FromArgb(40, 50, 70), border = Color.FromArgb(200, 206, 218);
            // Cancel only calls Close, so the confirmation and busy check in OnFormClosing apply
            // to it.
            btnCancel = SoftBtn("Cancelar", 100, 34, delegate { Close(); }, btnBackColor, btnFore, border);
            btnNext = SoftBtn("Siguiente  >", 120, 34, delegate { OnNextClick(); }, Color.FromArgb(232, 230, 254), Accent, Color.FromArgb(184, 178, 246));
            btnBack = SoftBtn("<  Atrás", 100, 34, delegate { GoBack(); }, btnBackColor, btnFore, border);
            this.footerPanel = footer;
            footer.Resize += delegate { PlaceChrome(); };
            this.Shown += delegate { PlaceChrome(); };
            footer.Controls.Add(ver); footer.Controls.Add(btnBack); footer.Controls.Add(btnNext); footer.Controls.Add(btnCancel);

            host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            this.Controls.Add(host); this.Controls.Add(header); this.Controls.Add(footer);
        }

        /// <summary>
        /// Lays out the footer from right to left with a 16-pixel margin and 10-pixel gaps. With a
        /// footer client width of 720: Cancel at 604, Next at 474, Back at 364, and y = (62-34)/2 =
        /// 14. When Cancel is hidden, Next moves to the right edge.
        /// </summary>
        private void PlaceChrome() {
            // Can run from header.Resize before the footer and its buttons are assigned.
            if (footerPanel == null || btnNext == null) return;
            int rightX = footerPanel.ClientSize.Width, y = Math.Max(0, (footerPanel.ClientSize.Height - btnNext.Height) / 2);
            int x = rightX - 16;
            if (btnCancel.Visible) { x -= btnCancel.Width; btnCancel.Left = x; x -= 10; }
            x -= btnNext.Width; btnNext.Left = x; x -= 10; x -= btnBack.Width; btnBack.Left = x;
            btnCancel.Top = btnNext.Top = btnBack.Top = y;
            if (headerPanel != null && headerLogo != null) headerLogo.Left = headerPanel.ClientSize.Width - headerLogo.Width - 20;
        }

        private Panel NewPage() { return new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false }; }
        /// <summary>
        /// ShowPage indexes this dictionary, so each mode registers only the pages its flow can
        /// reach.
        /// </summary>
        private void AddPage(P id, Panel p) { pages[id] = p; host.Controls.Add(p); }

        // --------------------------------------------------------------- pages
        private Panel BuildWelcome() {
            // y stacks the optional notes: the requirements text lands at 266, or at 334 when the
            // upgrade note is shown.
            Panel p = NewPage();
            LogoBox logo = new LogoBox();
            logo.SetBounds(24, 24, 190, 152);
            p.Controls.Add(logo);
            Label h = Lbl("Bienvenido al asistente de instalación de JalneRio PuenteLAN", 240, 22, 450, 54);
            h.Font = new Font("Segoe UI", 13f, FontStyle.Bold); h.ForeColor = Navy; p.Controls.Add(h);
            Label intro = Lbl("Red LAN virtual entre PCs a través de Internet, con acceso remoto al estilo Radmin.\r\n\r\nEste asistente puede instalar:\r\n"
                + "•  JalneRio PuenteLAN  (cliente, versión 2.7.0)\r\n"
                + "•  JalneRio PuenteLAN Servidor  (con ventana y de consola)\r\n"
                + "•  Manuales de uso y configuración en PDF\r\n\r\n"
                + "Se recomienda cerrar los demás programas antes de continuar.\r\n"
                + "Haga clic en «Siguiente» para continuar.", 240, 80, 450, 180);
            p.Controls.Add(intro);
            int y = 266;
            if (prevDir != null || manualCopy) {
                // The registered folder, or the default folder where the manual copy was found.
                string folder = prevDir ?? opts.InstallDir;
                Label note = Lbl((prevDir != null
                    ? "Se detectó JalneRio PuenteLAN " + prevVer + " instalado en:"
                    : "Se encontró una copia de PuenteLAN (sin instalador) en:")
                    + "\r\n" + folder + "\r\n" + "El asistente la actualizará conservando la configuración, la identidad del equipo y los datos del servidor.", 240, y, 450, 64);
                note.ForeColor = Accent; note.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                p.Controls.Add(note); y += 68;
            }
            System.Collections.Generic.List<string> req = new System.Collections.Generic.List<string>();
            if (!Sys.HasNet48()) req.Add("No se detectó .NET Framework 4.8: instálelo antes de usar los programas (Windows 10 y 11 ya lo incluyen).");
            if (!Environment.Is64BitOperatingSystem) req.Add("Windows de 32 bits: solo se puede instalar el servidor (el cliente requiere 64 bits).");
            if (req.Count > 0) {
                Label r = Lbl(string.Join("\r\n", req.ToArray()), 240, y, 450, 40);
                r.ForeColor = Danger; p.Controls.Add(r);
            }
            Label note2 = HintLbl("Se necesitan permisos de administrador (ya los tiene en esta sesión).", 24, 384, 672, 20);
            p.Controls.Add(note2);
            return p;
        }

        private Panel BuildLicense() {
            // Decline starts checked, so Next stays disabled until the user accepts. Only rbAccept
            // triggers UpdateNav, which is enough because checking either radio changes rbAccept.
            Panel p = NewPage();
            p.Controls.Add(ReadOnlyBox(Texts.Contract, 24, 8, 672, 300));
            rbAccept = Radio("Acepto las Normas de uso y responsabilidad", 26, 322, false);
            rbAccept.CheckedChanged += delegate { UpdateNav(); };
            rbDecline = Radio("No acepto las Normas de uso y responsabilidad", 26, 350, false);
            rbDecline.Checked = true;
            p.Controls.Add(rbAccept); p.Controls.Add(rbDecline);
            return p;
        }

        private Panel BuildInfo() {
            Panel p = NewPage();
            p.Controls.Add(ReadOnlyBox(Texts.Info, 24, 8, 672, 380));
            return p;
        }

        private Panel BuildFolder() {
            Panel p = NewPage();
            p.Controls.Add(Lbl("Los programas se instalarán en la siguiente carpeta:", 24, 14, 672, 20));
            txtDir = new TextBox(); txtDir.SetBounds(24, 42, 566, 26); txtDir.Text = opts.InstallDir; txtDir.TextChanged += delegate { UpdateSpaceLabel(); };
            p.Controls.Add(txtDir);
            Button browse = SoftBtn("Examinar...", 100, 28, delegate {
                using (FolderBrowserDialog fb = new FolderBrowserDialog()) {
                    fb.Description = "Elija la carpeta de instalación de JalneRio PuenteLAN";
                    if (Directory.Exists(txtDir.Text)) fb.SelectedPath = txtDir.Text;
                    if (fb.ShowDialog(this) == DialogResult.OK) {
                        // A chosen folder that does not already end with the fixed subfolder name
                        // gets it appended. Example: "D:\Apps" gains that subfolder, while a path
                        // that already ends with it only loses its trailing backslash.
                        string sel = fb.SelectedPath; if (!sel.TrimEnd('\\').EndsWith("PuenteLAN", StringComparison.OrdinalIgnoreCase)) sel = Path.Combine(sel, "PuenteLAN");
                        txtDir.Text = sel.TrimEnd('\\');
                    }
                }
            }, Color.FromArgb(238, 240, 245), Color.FromArgb(40, 50, 70), Color.FromArgb(200, 206, 218));
            browse.Location = new Point(596, 41); p.Controls.Add(browse);
            lblSpace = HintLbl("", 24, 84, 672, 40); p.Controls.Add(lblSpace);
            p.Controls.Add(HintLbl("El cliente queda en esta carpeta, el servidor en la subcarpeta Servidor y los manuales en Manuales.", 24, 132, 672, 36));
            Label a = Lbl("Se recomienda dejar C:\\Program Files\\PuenteLAN. Si elige otra carpeta, el instalador la protege para que solo los administradores puedan modificarla: PuenteLAN corre como administrador y su Servicio de soporte como SYSTEM, y los programas avisan (y no activan el Servicio de soporte ni el inicio automático) si cualquier usuario puede reemplazar sus archivos.", 24, 176, 672, 76);
            a.ForeColor = Accent; p.Controls.Add(a);
            p.Controls.Add(HintLbl("La configuración y la identidad del cliente se guardan aparte, en C:\\ProgramData\\PuenteLAN. Los datos del servidor, en Servidor\\datos-servidor.", 24, 262, 672, 40));
            return p;
        }

        private Panel BuildComponents() {
            // The checkboxes start from opts. Only the client and server boxes refresh the
            // buttons, because manuals do not affect whether Next is enabled. On a 32-bit OS the
            // client box is unchecked and disabled.
            Panel p = NewPage();
            p.Controls.Add(Lbl("Marque los componentes que desea instalar en este equipo:", 24, 12, 672, 20));
            chkClient = Chk("JalneRio PuenteLAN  (cliente)", 26, 42, true); chkClient.Checked = opts.Client;
            chkClient.CheckedChanged += delegate { UpdateNav(); };
            Label c1 = HintLbl("Para cada PC que se conecta a las redes: crea el adaptador virtual, muestra redes y miembros con su estado y latencia, e incluye el acceso remoto.", 48, 66, 640, 36);
            if (!Environment.Is64BitOperatingSystem) { chkClient.Checked = false; chkClient.Enabled = false; c1.Text = "No disponible: el cliente requiere Windows de 64 bits."; c1.ForeColor = Danger; }
            chkGui = Chk("JalneRio PuenteLAN Servidor  (con ventana)", 26, 110, true); chkGui.Checked = opts.ServerGui;
            chkGui.CheckedChanged += delegate { UpdateNav(); };
            Label c2 = HintLbl("Servidor de coordinación con ventana de administración: encender/apagar, clave de acceso, redes, equipos e IPs. Va en UNA sola PC accesible desde Internet.", 48, 134, 640, 36);
            chkConsole = Chk("JalneRio PuenteLAN Servidor de consola", 26, 178, true); chkConsole.Checked = opts.ServerConsole;
            chkConsole.CheckedChanged += delegate { UpdateNav(); };
            Label c3 = HintLbl("El mismo servidor sin ventana. Permite que funcione al arrancar Windows, sin iniciar sesión (como tarea programada de SYSTEM). Usa la misma carpeta de datos que el de ventana.", 48, 202, 640, 36);
            chkMan = Chk("Manuales de uso y configuración (PDF)", 26, 246, true); chkMan.Checked = opts.Manuals;
            Label c4 = HintLbl("Un manual para el cliente y otro para el servidor, con acceso directo en el menú Inicio.", 48, 270, 640, 20);
            // Named so that UpdateNav can find it and show it only while no program is checked.
            Label war = Lbl("Debe seleccionar al menos un programa.", 24, 304, 672, 20); war.ForeColor = Danger; war.Name = "warnComp";
            Label c5 = HintLbl("¿Qué elegir? En las PCs de los usuarios, solo el cliente. En la PC que hace de servidor, el servidor (y el cliente si esa PC también se conecta a las redes).", 24, 330, 672, 40);
            p.Controls.AddRange(new Control[] { chkClient, c1, chkGui, c2, chkConsole, c3, chkMan, c4, war, c5 });
            return p;
        }

        private Panel BuildClient() {
            // Builds the client page. When a client config file exists, the server choice is
            // locked and ValidateClient ignores it.
            Panel p = NewPage();
            p.Controls.Add(Lbl("Servidor de coordinación al que se conectará este equipo:", 24, 10, 672, 20));
            rbCliDefault = Radio("Usar el servidor precargado en el programa  (coordinador.example:7600)", 26, 34, true);
            rbCliCustom = Radio("Usar otro servidor", 26, 60, true);
            rbCliDefault.Checked = true;
            p.Controls.Add(rbCliDefault); p.Controls.Add(rbCliCustom);
            p.Controls.Add(Lbl("Servidor (host:puerto):", 48, 92, 160, 20));
            txtCliServer = Box(212, 89, 300, false); txtCliServer.Text = "coordinador.example:7600";
            p.Controls.Add(Lbl("Clave de acceso al servidor:", 48, 122, 160, 20));
            txtCliKey = Box(212, 119, 300, true);
            p.Controls.Add(txtCliServer); p.Controls.Add(txtCliKey);
            p.Controls.Add(HintLbl(Sys.HasEmbeddedServerKey
                ? "Ej.: midominio.ddns.net:7600  o  203.0.113.45:7600.  En la misma PC del servidor: 127.0.0.1:7600.  La clave es la que definió el administrador del servidor (la del servidor precargado ya viene incluida y cifrada en este instalador)."
                : "Ej.: midominio.ddns.net:7600  o  127.0.0.1:7600 en la PC del servidor.  Este instalador NO trae la clave del servidor precargado: escríbala aquí también si usa ese servidor (se la da el administrador).",
                212, 146, 484, 46));
            lblCliKeep = Lbl("", 26, 196, 670, 36);
            lblCliKeep.ForeColor = Accent; lblCliKeep.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            p.Controls.Add(lblCliKeep);
            chkCliAuto = Chk("Abrir JalneRio PuenteLAN al iniciar sesión en Windows (en la bandeja del sistema)", 26, 238, false);
            chkCliAuto.Checked = opts.ClientAutoStart;
            p.Controls.Add(chkCliAuto);
            p.Controls.Add(HintLbl("Se crea una tarea programada con privilegios de administrador, así no aparece el aviso de UAC cada vez. Se abre al iniciar sesión el usuario " + Sys.CurrentUser() + ".", 48, 260, 646, 36));
            chkSupport = Chk("Instalar el Servicio de soporte para el acceso remoto", 26, 302, false);
            chkSupport.Checked = opts.SupportService;
            p.Controls.Add(chkSupport);
            p.Controls.Add(HintLbl("Necesario para enviar Ctrl+Alt+Supr y para ver y usar la pantalla de bloqueo, la de inicio de sesión y las ventanas de UAC durante el acceso remoto. Corre como SYSTEM: instálelo solo en equipos que administre. También se puede instalar después desde Sistema → Acceso remoto a este equipo.", 48, 324, 646, 54));
            // Enables the address field only for a custom server. The key field is enabled for a
            // custom server, or when the installer has no embedded key. Both are disabled when a
            // config file exists.
            EventHandler sync = delegate {
                bool exists = File.Exists(Product.ClientConfigFile());
                rbCliDefault.Enabled = !exists; rbCliCustom.Enabled = !exists;
                txtCliServer.Enabled = !exists && rbCliCustom.Checked;
                txtCliKey.Enabled = !exists && (rbCliCustom.Checked || !Sys.HasEmbeddedServerKey);
            };
            rbCliDefault.CheckedChanged += sync; rbCliCustom.CheckedChanged += sync;
            p.VisibleChanged += delegate {
                if (!p.Visible) return;
                bool exists = File.Exists(Product.ClientConfigFile());
                lblCliKeep.Text = exists ? "Este equipo ya tiene configuración de PuenteLAN (" + Product.ClientConfigFile() + "): se conservan el servidor, la clave, la huella, la identidad y los usuarios de acceso remoto. Se cambian en Sistema → Configuración." : "";
                if (!exists && opts.AnyServer) {
                    if (!cliAutoFilled) { rbCliCustom.Checked = true; cliAutoFilled = true; }
                    if (txtCliServer.Text == "coordinador.example:7600" || txtCliServer.Text.StartsWith("127.0.0.1:"))
                        txtCliServer.Text = "127.0.0.1:" + opts.Port;
                    if (txtCliKey.Text.Length == 0) txtCliKey.Text = opts.ServerKeyChange ? (opts.ServerKey ?? "") : Sys.ServerIniKey(opts.ServerIni());
                }
                // Called directly because setting Checked to the value it already has does not
                // raise CheckedChanged.
                sync(null, EventArgs.Empty);
            };
            return p;
        }

        private Panel BuildServer() {
            // Builds the server page. The port box is limited to 1..65535 and starts at opts.Port,
            // read from the existing ini.
            Panel p = NewPage();
            p.Controls.Add(Lbl("Puerto (TCP y UDP):", 24, 12, 150, 20));
            numPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = opts.Port }; numPort.SetBounds(178, 9, 90, 24);
            p.Controls.Add(numPort);
            p.Controls.Add(HintLbl("Por defecto 7600. Es el que deben indicar los clientes (host:puerto).", 280, 12, 416, 20));
            p.Controls.Add(Lbl("Clave de acceso al servidor (los clientes la ingresan en Sistema → Configuración):", 24, 44, 672, 20));
            chkKeepKey = Chk("Conservar la clave actual guardada en el servidor", 26, 66, false);
            p.Controls.Add(chkKeepKey);
            p.Controls.Add(Lbl("Clave (mín. 8):", 48, 98, 118, 20));
            txtKey = Box(168, 95, 200, true);
            p.Controls.Add(Lbl("Repetir:", 386, 98, 60, 20));
            txtKey2 = Box(448, 95, 200, true);
            p.Controls.Add(txtKey); p.Controls.Add(txtKey2);
            p.Controls.Add(HintLbl("Vacía = sin clave (no recomendado: cualquiera que conozca la dirección podría registrar equipos y crear redes en su servidor).", 48, 124, 646, 36));
            // The key boxes stay disabled while the current key is being kept.
            chkKeepKey.CheckedChanged += delegate { txtKey.Enabled = !chkKeepKey.Checked; txtKey2.Enabled = !chkKeepKey.Checked; };

            Label sa = Lbl("Inicio automático del servidor:", 24, 164, 672, 20); sa.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            p.Controls.Add(sa);
            rbStartGui = Radio("Abrir el Servidor con ventana al iniciar sesión (encendido y en la bandeja)", 26, 186, false);
            rbStartConsole = Radio("Servidor de consola en segundo plano al arrancar Windows (sin iniciar sesión, cuenta SYSTEM)", 26, 210, false);
            rbStartNone = Radio("No iniciar automáticamente", 26, 234, false);
            p.Controls.Add(rbStartGui); p.Controls.Add(rbStartConsole); p.Controls.Add(rbStartNone);
            lblStartHint = HintLbl("No use las dos versiones a la vez: comparten el puerto y la carpeta datos-servidor. Con el modo en segundo plano, no abra la ventana del servidor mientras la tarea esté en ejecución.", 48, 258, 646, 36);
            p.Controls.Add(lblStartHint);

            chkFw = Chk("Abrir el puerto en el Firewall de Windows (TCP y UDP)", 26, 300, false); chkFw.Checked = opts.ServerFirewall;
            p.Controls.Add(chkFw);
            Label fwNote = HintLbl("Si los clientes se conectan desde Internet, además debe reenviar ese puerto en el router hacia esta PC (Port forwarding / Virtual server) y verificar que su proveedor no use CGNAT. El manual del servidor lo explica paso a paso.", 48, 322, 646, 54);
            p.Controls.Add(fwNote);

            // The keep box is shown only when a server ini exists. It is checked automatically on
            // each visit unless the user has clicked it, which sets Tag to "touched". Its text
            // changes when the stored key is empty.
            p.VisibleChanged += delegate {
                if (!p.Visible) return;
                bool cfgEx = File.Exists(opts.ServerIni());
                bool keepable = cfgEx && Sys.ServerIniKey(opts.ServerIni()).Length > 0;
                chkKeepKey.Visible = cfgEx;
                chkKeepKey.Text = keepable ? "Conservar la clave actual guardada en el servidor" : "Conservar la configuración actual (el servidor no tiene clave)";
                if (cfgEx && !chkKeepKey.Tag.Equals("touched")) chkKeepKey.Checked = true;
                txtKey.Enabled = !chkKeepKey.Checked; txtKey2.Enabled = !chkKeepKey.Checked;
                // A start mode is offered only for a component that was chosen. A saved mode that
                // no longer fits falls back: Gui with only the console selected becomes Console,
                // and with neither server selected it becomes None.
                rbStartGui.Enabled = opts.ServerGui; rbStartConsole.Enabled = opts.ServerConsole;
                ServerStart st = opts.ServerAutoStart;
                if (st == ServerStart.Gui && !opts.ServerGui) st = opts.ServerConsole ? ServerStart.Console : ServerStart.None;
                if (st == ServerStart.Console && !opts.ServerConsole) st = opts.ServerGui ? ServerStart.Gui : ServerStart.None;
                rbStartGui.Checked = st == ServerStart.Gui; rbStartConsole.Checked = st == ServerStart.Console; rbStartNone.Checked = st == ServerStart.None;
            };
            // Tag is set before the page can first become visible, so the Tag.Equals check in the
            // handler never sees null.
            chkKeepKey.Tag = "";
            chkKeepKey.Click += delegate { chkKeepKey.Tag = "touched"; };
            return p;
        }

        private Panel BuildTasks() {
            // The Start menu checkbox is always checked and disabled and is never read; only the
            // desktop choice is stored, by LeavePage.
            Panel p = NewPage();
            p.Controls.Add(Lbl("Seleccione las tareas adicionales que desea realizar:", 24, 14, 672, 20));
            CheckBox menu = Chk("Crear el grupo «JalneRio» en el menú Inicio  (siempre)", 26, 48, false);
            menu.Checked = true; menu.Enabled = false;
            chkDesktop = Chk("Crear accesos directos en el escritorio", 26, 82, false); chkDesktop.Checked = true;
            p.Controls.Add(menu); p.Controls.Add(chkDesktop);
            p.Controls.Add(HintLbl("El grupo del menú Inicio incluye los programas, los manuales y el acceso para desinstalar JalneRio PuenteLAN. Si también tiene JalneRio Suite, comparten el mismo grupo.", 48, 112, 640, 40));
            return p;
        }

        private Panel BuildSummary() {
            Panel p = NewPage();
            p.Controls.Add(Lbl("El asistente está listo para comenzar la instalación con la siguiente configuración:", 24, 12, 672, 20));
            txtSummary = ReadOnlyBox("", 24, 40, 672, 300);
            p.Controls.Add(txtSummary);
            p.Controls.Add(Lbl("Haga clic en «Instalar» para continuar o en «Atrás» para cambiar algo.", 24, 350, 672, 20));
            return p;
        }

        private Panel BuildProgress() {
            // Shared by install and uninstall. The bar's 0..100 range matches the clamp in
            // ReportProgress.
            Panel p = NewPage();
            lblProg = Lbl("Preparando...", 24, 18, 672, 22); lblProg.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            bar = new ProgressBar();
            bar.SetBounds(24, 48, 672, 22); bar.Minimum = 0; bar.Maximum = 100;
            lstLog = new ListBox();
            lstLog.SetBounds(24, 84, 672, 290); lstLog.HorizontalScrollbar = true; lstLog.IntegralHeight = false;
            p.Controls.AddRange(new Control[] { lblProg, bar, lstLog });
            return p;
        }

        private Panel BuildFinish() {
            // The open checkboxes are created only in install mode. FillFinish and FinishAndClose
            // rely on this, through the null check and the install-only branch.
            Panel p = NewPage();
            lblFinText = Lbl("", 24, 14, 672, 236);
            lblFinText.Font = new Font("Segoe UI", 9.5f);
            p.Controls.Add(lblFinText);
            if (!uninstall) {
                chkOpenClient = Chk("Abrir JalneRio PuenteLAN ahora", 26, 262, false); chkOpenClient.Checked = true;
                chkOpenServer = Chk("Abrir JalneRio PuenteLAN Servidor ahora", 26, 290, false); chkOpenServer.Checked = true;
                chkOpenMan = Chk("Abrir el manual (PDF)", 26, 318, false);
                p.Controls.AddRange(new Control[] { chkOpenClient, chkOpenServer, chkOpenMan });
            }
            return p;
        }
    }
}
