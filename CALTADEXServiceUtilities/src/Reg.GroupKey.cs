using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static String GroupKey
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
                            value = (String)key.GetValue("GroupKey", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "GroupKey");
                }

                return value;
            }
        }
    }
}
