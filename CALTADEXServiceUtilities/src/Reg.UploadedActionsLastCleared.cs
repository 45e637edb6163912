using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static DateTime UploadedActionsLastCleared
        {
            get
            {
                DateTime value = DateTime.Now;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            var val = key.GetValue("UploadedActionsLastCleared", "").ToString();

                            if (!string.IsNullOrEmpty(val))
                            {
                                value = Convert.ToDateTime(val);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "UploadedActionsLastCleared");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        DateTime currentValue = DateTime.Now;

                        if (key != null)
                        {
                            var val = key.GetValue("UploadedActionsLastCleared", "").ToString();

                            if (!string.IsNullOrEmpty(val))
                            {
                                currentValue = Convert.ToDateTime(val);
                            }
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("UploadedActionsLastCleared", value.ToString(), RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "UploadedActionsLastCleared");
                }
            }
        }
    }
}
