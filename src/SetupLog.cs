using System;
using System.IO;

namespace DorreTro
{
    /// <summary>
    /// Registro detallado de la instalación, en la carpeta temporal. Nunca lanza excepciones: se llama desde bloques catch.
    /// </summary>
    public static class SetupLog
    {
        public static readonly string FilePath = Path.Combine(Path.GetTempPath(), "GaltevioSoft_PuenteLAN_Instalacion.log");
        private static readonly object sync = new object();

        public static void Write(string msg)
        {
            try
            {
                // Install and uninstall report from a worker thread while the wizard may log too.
                lock (sync) File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }
    }
}
