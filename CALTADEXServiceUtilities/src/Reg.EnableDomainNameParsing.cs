using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        public static int EnableDomainNameParsing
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
                            Int32.TryParse(Convert.ToString(key.GetValue("network.enableDomainNameParsing", "-1")), out value);
                            if (value < 0)
                            {
                                key.SetValue("network.enableDomainNameParsing", 0, RegistryValueKind.DWord);
                                value = 0;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableDomainNameParsing");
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
                            Int32.TryParse(Convert.ToString(key.GetValue("network.enableDomainNameParsing", "-1")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("network.enableDomainNameParsing", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "EnableDomainNameParsing");
                }
            }
        }
    }
}
