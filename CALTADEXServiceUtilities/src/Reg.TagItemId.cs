using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {


        public static long TagItemId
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
                            Int64.TryParse(Convert.ToString(key.GetValue("TagItemId", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "TagItemId");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        long currentValue = 0;

                        if (key != null)
                        {
                            Int64.TryParse(Convert.ToString(key.GetValue("TagItemId", "0")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("TagItemId", value, (value > int.MaxValue || value < int.MinValue) ? RegistryValueKind.QWord : RegistryValueKind.DWord);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "TagItemId");
                }
            }
        }
    }
}
