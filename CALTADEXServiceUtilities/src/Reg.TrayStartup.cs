using Microsoft.Win32;
using System;
using System.Linq;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        public static void DeleteEvroRiaTrayStartup()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key != null && key.GetValueNames().Contains("EvroRiaTray"))
                    {
                        key.DeleteValue("EvroRiaTray");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
