using System.Drawing;

namespace PritaVio.Properties
{
    /// <summary>
    /// The tray icon, a blank 16x16 placeholder embedded as trayicon.ico.
    /// </summary>
    internal static class Resources
    {
        internal static Icon trayicon => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("PritaVio.Properties.trayicon.ico"));
    }
}
