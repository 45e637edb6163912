using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {


        public static int DotnetDllLearnComputer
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
                            Int32.TryParse(Convert.ToString(key.GetValue("DotnetDllLearnComputer", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DotnetDllLearnComputer");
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
                            Int32.TryParse(Convert.ToString(key.GetValue("DotnetDllLearnComputer", "0")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("DotnetDllLearnComputer", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DotnetDllLearnComputer");
                }
            }
        }

        public static int DotnetDllLearnGroup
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
                            Int32.TryParse(Convert.ToString(key.GetValue("DotnetDllLearnGroup", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DotnetDllLearnGroup");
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
                            Int32.TryParse(Convert.ToString(key.GetValue("DotnetDllLearnGroup", "0")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("DotnetDllLearnGroup", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DotnetDllLearnGroup");
                }
            }
        }

        public static int DotnetDllLearnSystem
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
                            Int32.TryParse(Convert.ToString(key.GetValue("DotnetDllLearnSystem", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DotnetDllLearnSystem");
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
                            Int32.TryParse(Convert.ToString(key.GetValue("DotnetDllLearnSystem", "0")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("DotnetDllLearnSystem", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DotnetDllLearnSystem");
                }
            }
        }

        public static int DotnetDllMonitorOnly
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
                            Int32.TryParse(Convert.ToString(key.GetValue("DotnetDllMonitorOnly", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DotnetDllMonitorOnly");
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
                            Int32.TryParse(Convert.ToString(key.GetValue("DotnetDllMonitorOnly", "0")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("DotnetDllMonitorOnly", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DotnetDllMonitorOnly");
                }
            }
        }
    }
}
