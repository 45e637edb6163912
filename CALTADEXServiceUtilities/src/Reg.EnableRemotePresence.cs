using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {


        public static bool EnableRemotePresence
        {
            get
            {
                int value = 1;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(Convert.ToString(key.GetValue("DisableRemotePresence", value.ToString())), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableRemotePresence");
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
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        key.SetValue("DisableRemotePresence", value == true ? 0 : 1, RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableRemotePresence");
                }
            }
        }
    }
}
