using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static long OpsExclusionPolicyVersion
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
                            Int64.TryParse(Convert.ToString(key.GetValue("OpsExclusionPolicyVersion", "")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "OpsExclusionPolicyVersion");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("OpsExclusionPolicyVersion", value, (value >= int.MinValue && value <= int.MaxValue) ? RegistryValueKind.DWord : RegistryValueKind.QWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "OpsExclusionPolicyVersion");
                }
            }
        }
    }
}
