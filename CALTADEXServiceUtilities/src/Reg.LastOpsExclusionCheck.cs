using Microsoft.Win32;
using CALTADEX.Service.Common;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        private static DateTime? _lastOpsExclusionCheck;
        public static DateTime LastOpsExclusionCheck
        {
            get
            {
                if (!_lastOpsExclusionCheck.HasValue)
                {
                    _lastOpsExclusionCheck = DateTime.UtcNow;
                }

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            var val = key.GetValue("LastOpsExclusionCheck", "").ToString();
                            if (!string.IsNullOrEmpty(val))
                            {
                                _lastOpsExclusionCheck = val.ToSafeDateTime();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "LastOpsExclusionCheck");
                }

                return _lastOpsExclusionCheck.Value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("LastOpsExclusionCheck", value.ToString(), RegistryValueKind.String);
                        _lastOpsExclusionCheck = value.ToSafeDateTime();
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "LastOpsExclusionCheck");
                }
            }
        }
    }
}
