using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        public static int DisableCertAndHash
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
                            Int32.TryParse(Convert.ToString(key.GetValue("DisableCertAndHash", "0")), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableCertAndHash");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                    {
                        key.SetValue("DisableCertAndHash", value, RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DisableCertAndHash");
                }
            }
        }
    }
}
