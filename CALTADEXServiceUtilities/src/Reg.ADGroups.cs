using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {
        public static int EnableADGroups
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
                            Int32.TryParse(Convert.ToString(key.GetValue("EnableADGroups", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableADGroups");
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
                            Int32.TryParse(Convert.ToString(key.GetValue("EnableADGroups", "0")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("EnableADGroups", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableADGroups");
                }
            }
        }

        public static int EnableAzureADGroups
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
                            Int32.TryParse(Convert.ToString(key.GetValue("EnableAzureADGroups", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableAzureADGroups");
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
                            Int32.TryParse(Convert.ToString(key.GetValue("EnableAzureADGroups", "0")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("EnableAzureADGroups", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableAzureADGroups");
                }
            }
        }
    }
}
