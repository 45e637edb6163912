using System;
using Microsoft.Win32;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace TorsaZa.Common.Helpers
{
    /// <summary>
    /// The service's HKLM\SOFTWARE\EvroRia values, read through the service's own Reg.
    /// </summary>
    public static class RegistrySettings
    {
        public static string ComputerId => Reg.ComputerId;
        public static string ComputerAuthKey => Reg.ComputerAuthKey;
        public static string BrandName => Reg.BrandName;
        public static string ComputerSettings => Reg.ComputerSettings;

        /// <summary>
        /// DWORD EnabledVDI: 1 runs the tray as the VDI window.
        /// </summary>
        public static bool EnabledVDI
        {
            get
            {
                int value = 0;
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                            Int32.TryParse(Convert.ToString(key.GetValue("EnabledVDI", value.ToString())), out value);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnabledVDI");
                }
                return value == 1;
            }
        }
    }
}
