using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static String DisableDevices
        {
            get
            {
                String value = "";

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = (String)key.GetValue("file.disabledDevices", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableDevices");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        key.SetValue("file.disabledDevices", value, RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableDevices");
                }
            }
        }

    }
}
