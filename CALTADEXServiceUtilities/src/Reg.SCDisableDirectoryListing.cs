using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static int SCDisableDirectoryListing
        {
            get
            {
                int value = 0;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", true))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(Convert.ToString(key.GetValue("SCDisableDirectoryListing", "-1")), out value);
                            if (value < 0)
                            {
                                key.SetValue("SCDisableDirectoryListing", 0, RegistryValueKind.DWord);
                                value = 0;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "SCDisableDirectoryListing");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        int currentValue = 0;

                        if (key != null)
                        {
                            Int32.TryParse(Convert.ToString(key.GetValue("SCDisableDirectoryListing", "-1")), out currentValue);
                        }

                        if (currentValue != value)
                        {
                            key.SetValue("SCDisableDirectoryListing", value, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "SCDisableDirectoryListing");
                }
            }
        }
    }
}
