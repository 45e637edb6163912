using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        public static int EnableConsentUI
        {
            get
            {
                int value = -1;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_evroRiaParameterKey, true))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(Convert.ToString(key.GetValue("EnableConsentUI", "-1")), out value);
                            if (value < 0)
                            {
                                key.SetValue("EnableConsentUI", 0, RegistryValueKind.DWord);
                                value = 0;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableConsentUI");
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
                            Int32.TryParse(Convert.ToString(key.GetValue("EnableConsentUI", "-1")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("EnableConsentUI", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableConsentUI");
                }
            }
        }
    }
}
