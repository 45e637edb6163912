using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static String ComputerSettings
        {
            get
            {
                String value = "";

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            value = (String)key.GetValue("ComputerSettingsV6", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "ComputerSettings");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("ComputerSettingsV6", value, RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "ComputerSettings");
                }
            }
        }
    }
}
