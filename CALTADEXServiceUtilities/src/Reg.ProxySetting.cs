using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static string ProxySetting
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
                            value = (string)key.GetValue("ProxySetting", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "ProxySetting");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("ProxySetting", value, RegistryValueKind.String);
                    }

                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "ProxySetting");
                }
            }
        }
    }
}
