using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {
        private static int _nacServerPort;
        public static int NACServerPort
        {
            get
            {
                if (_nacServerPort > 0)
                    return _nacServerPort;
                int value = 8810;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia"))
                    {
                        if (key != null)
                        {
                            if (!Int32.TryParse(Convert.ToString(key.GetValue("NACServerPort", "8810")), out value))
                                value = 8810;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NACServerPort");
                }

                _nacServerPort = value;

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("NACServerPort", value, RegistryValueKind.DWord);
                    }
                    _nacServerPort = value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NACServerPort");
                }
            }
        }


        public static int NACPolicyVersion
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
                            Int32.TryParse(Convert.ToString(key.GetValue("NACPolicyVersion", "")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NACPolicyVersion");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("NACPolicyVersion", value, RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "NACPolicyVersion");
                }
            }
        }
    }
}
