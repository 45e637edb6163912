using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {


        public static int CMMonitorInterval
        {
            get
            {
                int value = 0;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia"))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(Convert.ToString(key.GetValue("CMMonitorInterval", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "CMMonitorInterval");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("CMMonitorInterval", value, RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "CMMonitorInterval");
                }
            }
        }
    }
}
