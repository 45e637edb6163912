using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {


        public static DateTime CMMonitorLastChecked
        {
            get
            {
                DateTime value = DateTime.Now;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia"))
                    {
                        if (key != null)
                        {
                            DateTime.TryParse(Convert.ToString(key.GetValue("CMMonitorLastChecked", "")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "CMMonitorLastChecked");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("CMMonitorLastChecked", value.ToString(), RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "CMMonitorLastChecked");
                }
            }
        }
    }
}
