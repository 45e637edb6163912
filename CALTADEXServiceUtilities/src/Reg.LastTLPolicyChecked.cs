using Microsoft.Win32;
using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        private static DateTime? _lastTLPolicyChecked;
        public static DateTime LastTLPolicyChecked
        {
            get
            {
                if (!_lastTLPolicyChecked.HasValue)
                {
                    _lastTLPolicyChecked = DateTime.UtcNow;
                }

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            var val = key.GetValue("LastTLPolicyChecked", "").ToString();
                            if (!string.IsNullOrEmpty(val))
                            {
                                _lastTLPolicyChecked = val.ToSafeDateTime();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "LastTLPolicyChecked");
                }

                return _lastTLPolicyChecked.Value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("LastTLPolicyChecked", value.ToString(), RegistryValueKind.String);
                        _lastTLPolicyChecked = value.ToSafeDateTime();
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "LastTLPolicyChecked");
                }
            }
        }
    }
}
