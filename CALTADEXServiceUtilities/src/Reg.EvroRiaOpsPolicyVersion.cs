using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static long EvroRiaOpsPolicyVersion
        {
            get
            {
                long value = 0;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia"))
                    {
                        if (key != null)
                        {
                            Int64.TryParse(Convert.ToString(key.GetValue("EvroRiaOpsPolicyVersion", "")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EvroRiaOpsPolicyVersion");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("EvroRiaOpsPolicyVersion", value, (value >= int.MinValue && value <= int.MaxValue) ? RegistryValueKind.DWord : RegistryValueKind.QWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EvroRiaOpsPolicyVersion");
                }
            }
        }
    }
}
