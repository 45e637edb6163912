using Microsoft.Win32;
using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        public static int DisableLocalDrivesMonitoring
        {
            get
            {
                int value = 0;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("DisableLocalDrivesMonitoring", "0").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableLocalDrivesMonitoring");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 0;
                        if (key != null)
                        {
                            currentValue = key.GetValue("DisableLocalDrivesMonitoring", "0").ToSafeInt();
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("DisableLocalDrivesMonitoring", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableLocalDrivesMonitoring");
                }
            }
        }


        public static int DisableAllDrivesMonitoring
        {
            get
            {
                int value = 0;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("DisableAllDrivesMonitoring", "0").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableAllDrivesMonitoring");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 0;
                        if (key != null)
                        {
                            currentValue = key.GetValue("DisableAllDrivesMonitoring", "0").ToSafeInt();
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("DisableAllDrivesMonitoring", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableAllDrivesMonitoring");
                }
            }
        }
    }
}
