using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static string Altitude
        {
            get
            {
                string value = "";

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\EvroRiaDriver\\Instances\\EvroRia Instance", false))
                    {
                        if (key != null)
                        {
                            value = Convert.ToString(key.GetValue("Altitude", "0"));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Altitude");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\EvroRiaDriver\\Instances\\EvroRia Instance"))
                    {
                        key.SetValue("Altitude", value, RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Altitude");
                }
            }
        }
    }
}
