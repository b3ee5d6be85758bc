using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Principal;

namespace DorreTro
{
    /// <summary>
    /// None is zero, so an unset value means the server isn't started.
    /// </summary>
    public enum ServerStart { None, Gui, Console }
}
