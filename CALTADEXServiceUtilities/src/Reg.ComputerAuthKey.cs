using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {
        public static string ComputerAuthKeyCache;
        public static String ComputerAuthKey
        {
            get
            {
                if (!string.IsNullOrEmpty(ComputerAuthKeyCache))
                    return ComputerAuthKeyCache;

                String value = "";

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            value = (String)key.GetValue("ComputerAuthKey", "");
                        }
                    }

                    ComputerAuthKeyCache = value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "ComputerAuthKey");
                }


                return value;
            }
        }
    }
}
