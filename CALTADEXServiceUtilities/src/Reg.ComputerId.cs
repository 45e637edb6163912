using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static string _computerId;
        public static String ComputerId
        {
            get
            {
                if (!string.IsNullOrEmpty(_computerId))
                {
                    return _computerId;
                }

                String value = "";

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            value = (String)key.GetValue("ComputerId", "");
                        }
                    }

                    _computerId = value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "ComputerId");
                }

                return value;
            }
        }
    }
}
