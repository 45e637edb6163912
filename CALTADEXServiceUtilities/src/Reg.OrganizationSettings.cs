using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static string OrganizationSettings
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
                            value = (string)key.GetValue("OrganizationSettings", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "OrganizationSettings");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("OrganizationSettings", value, RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "OrganizationSettings");
                }
            }
        }
    }
}
