using Microsoft.Win32;
using CALTADEX.Service.Common;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {
        private static int? _isIsolated;
        public static int IsIsolated
        {
            get
            {
                if (_isIsolated != null)
                    return _isIsolated.Value;

                int value = 0;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia"))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(key.GetValue("IsIsolated", "").ToSafeString(), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "IsIsolated");
                }

                _isIsolated = value;

                return value;
            }
            set
            {
                _isIsolated = null;
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        int currentValue = 0;

                        if (key != null)
                        {
                            Int32.TryParse(key.GetValue("IsIsolated", "0").ToSafeString(), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("IsIsolated", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "IsIsolated");
                }
            }
        }
    }
}
