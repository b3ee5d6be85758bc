using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DorreTro
{
    /// <summary>
    /// Sin argumentos abre el asistente de instalación. Con /uninstall (Desinstalar.exe, copia de este programa)
    /// desinstala: con ventana, o sin ella con /S.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool uninstall = false, silent = false;
            string dir = null;
            foreach (string a in args)
            {
                if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
                else if (a.Equals("/S", StringComparison.OrdinalIgnoreCase)) silent = true;
                else dir = a;
            }
            if (!uninstall)
            {
                ShowWizard(false, null);
                return;
            }
            string self = Sys.SelfPath();
            if (dir == null) dir = Path.GetDirectoryName(self);
            // Desinstalar.exe can't delete itself or its folder while it runs, so it hands over to
            // a copy in the temp folder, which ScheduleSelfDelete removes afterwards.
            if (!Path.GetFileName(Path.GetDirectoryName(self)).StartsWith(Uninstaller.TempCopyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string temp = Path.Combine(Path.GetTempPath(), Uninstaller.TempCopyPrefix + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                string copy = Path.Combine(temp, Path.GetFileName(self));
                File.Copy(self, copy, true);
                Process.Start(new ProcessStartInfo(copy, "/uninstall \"" + dir + "\"" + (silent ? " /S" : "")) { UseShellExecute = false });
                return;
            }
            if (silent)
            {
                try { new Uninstaller(dir, false).Run(); }
                catch (Exception ex) { SetupLog.Write("ERROR: " + ex); }
            }
            else ShowWizard(true, dir);
            Uninstaller.ScheduleSelfDelete();
        }

        /// <summary>Windows Forms starts only here, so /S runs without a window.</summary>
        private static void ShowWizard(bool uninstallMode, string dir)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WizardForm(uninstallMode, dir));
        }
    }
}
