/*
 * Supplies two user-facing Spanish texts: a usage-terms text that is resolved lazily and cached,
 * and a fixed information text. The terms come from a named resource lookup when that lookup
 * yields non-empty text, and otherwise from a built-in copy. In either case any leading byte-order
 * mark is stripped before the result is stored. The static field keeps the result, so later reads
 * skip the lookup entirely. No particular order of calls is required.
 */
namespace DorreTro
{
    public static class Texts
    {
        /// <summary>
        /// Built-in copy of the terms, used only when the resource lookup throws or returns null or
        /// empty text, so the terms box still has something to show.
        /// </summary>
        const string FallbackContract = "NORMAS DE USO Y RESPONSABILIDAD\n" +
            "JalneRio PuenteLAN - Versión 2.7 - Año 2026\n" +
            "Buenos Aires - Argentina\n" +
            "\n" +
            "Este programa, su código fuente, su nombre, su logotipo y su documentación son Propiedad Intelectual de JalneRio.\n" +
            "\n" +
            "JalneRio ha desarrollado este software sin fines de lucro y el uso y responsabilidad del mismo es responsabilidad del Usuario. " +
            "El programa se entrega \u00abtal cual\u00bb, sin garant\u00edas de ning\u00fan tipo. El acceso remoto debe usarse solo con el conocimiento y el consentimiento del titular y del usuario del otro equipo.\n" +
            "\n" +
            "Si no est\u00e1 de acuerdo, no instale ni utilice el software.\n" +
            "\n" +
            "\u00a9 2026 JalneRio - Todos los derechos reservados.\n";

        /// <summary>Texto completo para mostrar en el cuadro de normas: se carga de NORMAS-DE-USO.txt,
        /// incrustado en este programa.</summary>
        public static string Contract
        {
            get
            {
                // The fallback is non-empty and TrimStart never returns null, so after the first
                // completed read this field is non-null and every later read returns the cached
                // string.
                if (contract == null)
                {
                    string t = null;
                    // Any exception from the lookup is swallowed and leaves t null, so the getter
                    // falls back instead of propagating the error to the caller.
                    try { t = Sys.ResourceText("NORMAS-DE-USO.txt"); } catch { }
                    // Both null and "" select the fallback, but text made only of whitespace is
                    // not empty and is kept as is.
                    if (string.IsNullOrEmpty(t)) t = FallbackContract;
                    contract = t.TrimStart('\uFEFF');
                }
                return contract;
            }
        }
        /// <summary>
        /// Cache behind Contract; null means the text has not been resolved yet.
        /// </summary>
        static string contract;

        /// <summary>
        /// A const is baked into each assembly that reads it at compile time, so callers in other
        /// assemblies only see edits after they are recompiled; unlike Contract, it involves no
        /// lookup or caching.
        /// </summary>
        public const string Info =
            "INFORMACIÓN IMPORTANTE - LÉAME\n" +
            "\n" +
            "QUÉ SE PUEDE INSTALAR\n" +
            "- JalneRio PuenteLAN (cliente): red LAN virtual entre PCs a través de Internet. Cada PC recibe una IP fija 10.250.x.x y " +
            "los equipos de la misma red se ven como si estuvieran en la misma LAN (juegos «LAN», carpetas compartidas, " +
            "Escritorio Remoto). Incluye acceso remoto al estilo Radmin: control total, solo ver, archivos, consola, chat, mensaje y apagado.\n" +
            "- JalneRio PuenteLAN Servidor (con ventana): servidor de coordinación con ventana de administración. Va en UNA SOLA PC accesible desde Internet.\n" +
            "- JalneRio PuenteLAN Servidor de consola: el mismo servidor sin ventana, para que funcione al arrancar Windows sin iniciar sesión.\n" +
            "- Manuales de uso y configuración en PDF.\n" +
            "\n" +
            "¿QUÉ ELEGIR?\n" +
            "- En cada PC que se va a conectar: solo el cliente.\n" +
            "- En la PC que hace de servidor: el servidor (y también el cliente, si esa PC además se conecta a las redes; " +
            "en ese caso el cliente usa 127.0.0.1:7600).\n" +
            "\n" +
            "REQUISITOS\n" +
            "- Windows 10 / 11 de 64 bits, Windows Server 2012 R2 o superior, o Windows 7 SP1 / Server 2008 R2 SP1 con las actualizaciones de firma SHA-2 " +
            "(KB4474419 y KB4490628). Windows Server 2008 sin R2 no es compatible.\n" +
            "- .NET Framework 4.8 (Windows 10 y 11 ya lo incluyen).\n" +
            "- Permisos de administrador: el cliente crea un adaptador de red virtual (driver Wintun, firmado por WireGuard LLC).\n" +
            "- Servidor: puerto 7600 TCP y UDP accesible desde Internet (reenvío de puertos en el router, sin CGNAT).\n" +
            "\n" +
            "DÓNDE SE INSTALA\n" +
            "- Programas: C:\\Program Files\\PuenteLAN (cliente) y C:\\Program Files\\PuenteLAN\\Servidor (servidor). Si elige otra carpeta, " +
            "el instalador la protege para que solo los administradores puedan modificarla: PuenteLAN corre como administrador y su Servicio de " +
            "soporte como SYSTEM.\n" +
            "- Configuración e identidad del cliente: C:\\ProgramData\\PuenteLAN (solo administradores). " +
            "El archivo identidad.dat identifica a la PC: si se borra, el servidor le asigna otra IP.\n" +
            "- Datos del servidor: C:\\Program Files\\PuenteLAN\\Servidor\\datos-servidor. NO borre server.key: si cambia, los clientes detectan " +
            "otra huella y rechazan la conexión.\n" +
            "- Al actualizar, todos estos datos se conservan.\n" +
            "\n" +
            "SEGURIDAD\n" +
            "- Archivos compartidos y Escritorio Remoto vienen bloqueados desde la VPN; se habilitan en Sistema → Configuración.\n" +
            "- El acceso remoto está desactivado hasta que usted cree usuarios en Sistema → Acceso remoto a este equipo.\n" +
            "- Defina una clave de acceso en el servidor y pásela solo a sus usuarios.\n" +
            "\n" +
            "DESINSTALAR\n" +
            "- Desde «Aplicaciones y características» de Windows o desde el menú Inicio > JalneRio > Desinstalar JalneRio PuenteLAN. " +
            "El asistente pregunta si desea eliminar también la configuración, la identidad y los datos del servidor.\n";
    }
}
