using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        private static string _brand;
        public static string BrandName
        {
            get
            {
                if (_brand != null)
                {
                    return _brand;
                }
                String value = "";

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                    {
                        if (key != null)
                        {
                            value = (String)key.GetValue("BrandName", "");
                        }
                    }

                    _brand = value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "BrandName");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        string currentValue = "";
                        if (key != null)
                        {
                            currentValue = (String)key.GetValue("BrandName", "");
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("BrandName", value, RegistryValueKind.String);
                        }

                        _brand = value;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "BrandName");
                }
            }
        }
    }
}
