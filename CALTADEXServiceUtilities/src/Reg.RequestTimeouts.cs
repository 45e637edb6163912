using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        public static int GeneralRequestTimeout
        {
            get
            {
                int value = -1;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, true))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(Convert.ToString(key.GetValue("GeneralRequestTimeout", "-1")), out value);
                            if (value < 0)
                            {
                                key.SetValue("GeneralRequestTimeout", 30000, RegistryValueKind.DWord);
                                value = 30000;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "GeneralRequestTimeout");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        key.SetValue("GeneralRequestTimeout", value, RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "GeneralRequestTimeout");
                }
            }
        }

        public static int SystemRequestTimeout
        {
            get
            {
                int value = -1;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, true))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(Convert.ToString(key.GetValue("SystemRequestTimeout", "-1")), out value);
                            if (value < 0)
                            {
                                key.SetValue("SystemRequestTimeout", 1000, RegistryValueKind.DWord);
                                value = 1000;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "SystemRequestTimeout");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        key.SetValue("SystemRequestTimeout", value, RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "SystemRequestTimeout");
                }
            }
        }
    }
}
