using Microsoft.Win32;
using CALTADEX.Service.Common;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static int IsLockedDown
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
                            Int32.TryParse(key.GetValue("IsLockedDown", "").ToSafeString(), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "IsLockedDown");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        int currentValue = 0;

                        if (key != null)
                        {
                            Int32.TryParse(key.GetValue("IsLockedDown", "0").ToSafeString(), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("IsLockedDown", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "IsLockedDown");
                }
            }
        }
    }
}
