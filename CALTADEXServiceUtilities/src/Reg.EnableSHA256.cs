using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        public static int EnableSHA256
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
                            Int32.TryParse(Convert.ToString(key.GetValue("EnableSHA256", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableSHA256");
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
                            Int32.TryParse(Convert.ToString(key.GetValue("EnableSHA256", "0")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("EnableSHA256", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableSHA256");
                }
            }
        }
    }
}
