using Microsoft.Win32;
using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {


        public static DateTime LastMemoryDump
        {
            get
            {
                DateTime value = DateTime.MinValue;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia"))
                    {
                        if (key != null)
                        {
                            value = key.GetValue("LastMemoryDump", "").ToSafeDateTime();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "LastMemoryDump");
                }

                return value;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("LastMemoryDump", value.ToString(), RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "LastMemoryDump");
                }
            }
        }

    }
}
