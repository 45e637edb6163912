using Microsoft.Win32;
using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {
        public static string ProxyURLCache;
        public static String ProxyURL
        {
            get
            {
                if (!string.IsNullOrEmpty(ProxyURLCache))
                    return ProxyURLCache;

                String value = "";

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("ProxyURL", "").ToSafeString();
                        }
                    }

                    ProxyURLCache = value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "ProxyURL");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("ProxyURL", value, RegistryValueKind.String);
                    }

                    ProxyURLCache = value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "ProxyURL");
                }
            }
        }
    }
}
