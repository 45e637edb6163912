using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Common;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static int NetworkAllowCacheMaxSize
        {
            get
            {
                int value = 10000;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("network.allowCache.maxSize", "10000").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkAllowCacheMaxSize");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 10000;

                        if (key != null)
                        {
                            currentValue = key.GetValue("network.allowCache.maxSize", "10000").ToSafeInt();
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("network.allowCache.maxSize", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkAllowCacheMaxSize");
                }
            }
        }

        public static int NetworkAllowCacheRefreshPeriod
        {
            get
            {
                int value = 600;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("network.allowCache.refreshPeriod", "600").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkAllowCacheRefreshPeriod");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 600;

                        if (key != null)
                        {
                            currentValue = key.GetValue("network.allowCache.refreshPeriod", "600").ToSafeInt();
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("network.allowCache.refreshPeriod", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkAllowCacheRefreshPeriod");
                }
            }
        }

        public static int NetworkIncomingDenyCacheMaxSize
        {
            get
            {
                int value = 10000;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("network.incomingDenyCache.maxSize", "10000").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingDenyCacheMaxSize");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 10000;

                        if (key != null)
                        {
                            currentValue = key.GetValue("network.incomingDenyCache.maxSize", "10000").ToSafeInt();
                        }

                        if (currentValue != value)
                        {

                            key.SetValue("network.incomingDenyCache.maxSize", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingDenyCacheMaxSize");
                }
            }
        }

        public static int NetworkIncomingDenyCacheLongRefreshPeriod
        {
            get
            {
                int value = 600;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("network.incomingDenyCache.longRefreshPeriod", "600").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingDenyCacheLongRefreshPeriod");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 600;

                        if (key != null)
                        {
                            currentValue = key.GetValue("network.incomingDenyCache.longRefreshPeriod", "600").ToSafeInt();
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("network.incomingDenyCache.longRefreshPeriod", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingDenyCacheLongRefreshPeriod");
                }
            }
        }

        public static int NetworkIncomingDenyCacheShortRefreshPeriod
        {
            get
            {
                int value = 2;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("network.incomingDenyCache.shortRefreshPeriod", "2").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingDenyCacheShortRefreshPeriod");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 2;

                        if (key != null)
                        {
                            currentValue = key.GetValue("network.incomingDenyCache.shortRefreshPeriod", "2").ToSafeInt();
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("network.incomingDenyCache.shortRefreshPeriod", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingDenyCacheShortRefreshPeriod");
                }
            }
        }

        public static int NetworkIncomingDenyCacheStepPeriod
        {
            get
            {
                int value = 180;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("network.incomingDenyCache.stepPeriod", "180").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingDenyCacheStepPeriod");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 180;

                        if (key != null)
                        {
                            currentValue = key.GetValue("network.incomingDenyCache.stepPeriod", "180").ToSafeInt();
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("network.incomingDenyCache.stepPeriod", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingDenyCacheStepPeriod");
                }
            }
        }

        public static int NetworkIncomingUnknownCacheMaxSize
        {
            get
            {
                int value = 10000;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("network.incomingUnknownCache.maxSize", "10000").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingUnknownCacheMaxSize");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 10000;

                        if (key != null)
                        {
                            currentValue = key.GetValue("network.incomingUnknownCache.maxSize", "10000").ToSafeInt();
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("network.incomingUnknownCache.maxSize", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingUnknownCacheMaxSize");
                }
            }
        }

        public static int NetworkIncomingUnknownCacheRefreshPeriod
        {
            get
            {
                int value = 600;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, false))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("network.incomingUnknownCache.refreshPeriod", "600").ToSafeInt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingUnknownCacheRefreshPeriod");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        int currentValue = 600;

                        if (key != null)
                        {
                            currentValue = key.GetValue("network.incomingUnknownCache.refreshPeriod", "600").ToSafeInt();
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("network.incomingUnknownCache.refreshPeriod", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NetworkIncomingUnknownCacheRefreshPeriod");
                }
            }
        }
    }
}
