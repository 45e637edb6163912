using Microsoft.Win32;
using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {


        public static int OpsPolicyVersion
        {
            get
            {
                int value = 0;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia"))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(key.GetValue("OpsPolicyVersion", "").ToSafeString(), out value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "OpsPolicyVersion");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("OpsPolicyVersion", value, RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "OpsPolicyVersion");
                }
            }
        }
    }
}
