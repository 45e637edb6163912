using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static String Exclusions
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
                            value = (String)key.GetValue("Exclusions", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Exclusions");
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
                            currentValue = (String)key.GetValue("Exclusions", "");

                        }

                        if (currentValue != value)
                        {
                            key.SetValue("Exclusions", value, RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Exclusions");
                }
            }
        }
    }
}
