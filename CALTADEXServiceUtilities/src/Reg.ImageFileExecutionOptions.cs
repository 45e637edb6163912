using Microsoft.Win32;
using System;
using System.Linq;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Common;

namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        public static void DeleteImageFileExtensions()
        {
            try
            {
                using (RegistryKey registry = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options", true))
                {
                    if (registry != null)
                    {
                        var keys = registry.GetSubKeyNames();
                        foreach (var key in keys)
                        {
                            if (key.ToLower().StartsWith("evroria") || key.ToLower().Contains("healthservice.exe"))
                            {
                                registry.DeleteSubKey(key);
                                ServiceConsole.WriteLine("Deleted " + key);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                ServiceConsole.WriteLine(ex.Message ?? ex.InnerException.Message);
            }
        }
    }
}
