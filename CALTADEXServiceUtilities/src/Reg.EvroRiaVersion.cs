using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static String EvroRiaVersion
        {
            get
            {
                string value = "";

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            value = (String)key.GetValue("EvroRiaVersion", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EvroRiaVersion");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        String currentValue = "";
                        if (key != null)
                        {
                            currentValue = (String)key.GetValue("EvroRiaVersion", "");
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("EvroRiaVersion", value, RegistryValueKind.String);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EvroRiaVersion");
                }
            }
        }
    }
}
