using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {


        public static bool DisableOpsCache
        {
            get
            {
                int value = 0;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(Convert.ToString(key.GetValue("DisableOpsCache", value.ToString())), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableOpsCache");
                }

                if (value == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("DisableOpsCache", value == true ? 0 : 1, RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableOpsCache");
                }
            }
        }
    }
}
