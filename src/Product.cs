using System;
using System.IO;

namespace DorreTro
{
    /// <summary>
    /// Dónde guarda el cliente de PuenteLAN su configuración y su identidad (fuera de la carpeta de programas).
    /// </summary>
    public static class Product
    {
        public static string ClientDataDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PuenteLAN"); }

        public static string ClientConfigFile() { return Path.Combine(ClientDataDir(), "config.ini"); }
    }
}
