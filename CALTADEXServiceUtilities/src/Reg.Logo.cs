using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        private static String _logo;
        public static String Logo
        {
            get
            {
                if (_logo != null)
                    return _logo;
                String value = "";

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            value = (String)key.GetValue("Logo", "");
                        }
                    }

                    _logo = value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Logo");
                }

                return value;
            }
            set
            {
                _logo = null;
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        String currentValue = "";

                        if (key != null)
                        {
                            currentValue = (String)key.GetValue("Logo", "");
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("Logo", value, RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Logo");
                }
            }
        }
    }
}
