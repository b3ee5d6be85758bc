/*
 * Holds the wizard's shared state and, in the constructor, builds either the uninstall page set or
 * the install page set. A single opts instance collects every choice, pages maps page ids to
 * panels, and history records the pages that were left by Next so Back can return to them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DorreTro {
    public partial class WizardForm : Form {
        private static readonly Color Navy = Color.FromArgb(29, 40, 58);
        private static readonly Color Hint = Color.FromArgb(90, 100, 118);
        private static readonly Color Accent = Color.FromArgb(60, 50, 180);
        private static readonly Color Danger = Color.FromArgb(200, 40, 50);

        /// <summary>
        /// The values prefixed with U are the uninstall pages; the others belong to the install
        /// flow.
        /// </summary>
        private enum P { Welcome, License, Info, Folder, Components, Client, Server, Tasks, Summary, Progress, Finish, UWelcome, UProgress, UFinish }

        private readonly bool uninstall;
        private readonly string uninstallDir;
        private readonly InstallOptions opts = new InstallOptions();
        private readonly Dictionary<P, Panel> pages = new Dictionary<P, Panel>();
        private readonly Stack<P> history = new Stack<P>();
        private P current;
        /// <summary>
        /// busy is true while a worker thread runs. closing is set by FinishAndClose to skip the
        /// exit prompt. ok holds the result of the last run.
        /// </summary>
        private bool busy, closing, ok;
        private string failMsg = "";
        private List<string> warnings = new List<string>();
        /// <summary>
        /// Filled by Installer.IsInstalled; a non-null prevDir means an upgrade of a registered
        /// install.
        /// </summary>
        private string prevDir, prevVer;
        /// <summary>
        /// Checked only when no registered install is found.
        /// </summary>
        private bool manualCopy;
        /// <summary>
        /// Ensures the Client page switches to a custom server only on its first visit.
        /// </summary>
        private bool cliAutoFilled;

        // header
        private Label lblTitle, lblSub;
        private Panel headerPanel, footerPanel, host;
        private LogoBox headerLogo;
        private Button btnBack, btnNext, btnCancel;
        // contract / folder
        private RadioButton rbAccept, rbDecline;
        private TextBox txtDir;
        private Label lblSpace;
        // components
        private CheckBox chkClient, chkGui, chkConsole, chkMan;
        // client page
        private RadioButton rbCliDefault, rbCliCustom;
        private TextBox txtCliServer, txtCliKey;
        private Label lblCliKeep;
        private CheckBox chkCliAuto, chkSupport;
        // server page
        private NumericUpDown numPort;
        private CheckBox chkKeepKey, chkFw;
        private TextBox txtKey, txtKey2;
        private RadioButton rbStartGui, rbStartConsole, rbStartNone;
        private Label lblStartHint;
        // tasks / summary
        private CheckBox chkDesktop;
        private TextBox txtSummary;
        // progress
        private ProgressBar bar;
        private Label lblProg;
        private ListBox lstLog;
        // finish
        private Label lblFinText;
        private CheckBox chkOpenClient, chkOpenServer, chkOpenMan;
        // uninstall
        private CheckBox chkPurge;

        /// <summary>
        /// BuildChrome must run first, because AddPage adds to host and ShowPage writes to the
        /// header labels. In install mode, detection and LoadDefaultsFromSystem run before the page
        /// builders, because those builders read opts, prevDir and manualCopy.
        /// </summary>
        public WizardForm(bool uninstallMode, string dir) {
            uninstall = uninstallMode;
            uninstallDir = dir;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            this.Font = new Font("Segoe UI", 9f);
            this.Text = uninstall ? "Desinstalar JalneRio PuenteLAN" : "Instalación de JalneRio PuenteLAN";
            this.Icon = Branding.MakeIcon(32);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(720, 540);

            BuildChrome();
            if (uninstall) {
                AddPage(P.UWelcome, BuildUWelcome());
                AddPage(P.UProgress, BuildProgress());
                AddPage(P.UFinish, BuildFinish());
                ShowPage(P.UWelcome);
            } else {
                if (Installer.IsInstalled(out prevDir, out prevVer)) opts.InstallDir = prevDir;
                else manualCopy = Installer.HasManualCopy(opts.InstallDir);   // copia manual: actualizar in situ
                LoadDefaultsFromSystem();
                AddPage(P.Welcome, BuildWelcome());
                AddPage(P.License, BuildLicense());
                AddPage(P.Info, BuildInfo());
                AddPage(P.Folder, BuildFolder());
                AddPage(P.Components, BuildComponents());
                AddPage(P.Client, BuildClient());
                AddPage(P.Server, BuildServer());
                AddPage(P.Tasks, BuildTasks());
                AddPage(P.Summary, BuildSummary());
                AddPage(P.Progress, BuildProgress());
                AddPage(P.Finish, BuildFinish());
                ShowPage(P.Welcome);
            }
            FormClosing += OnFormClosing;
        }
    }
}
