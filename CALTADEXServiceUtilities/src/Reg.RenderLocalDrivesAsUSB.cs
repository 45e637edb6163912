using Microsoft.Win32;
using System;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {
        private static int? _renderLocalDrivesAsUSB;
        public static int RenderLocalDrivesAsUSB
        {
            get
            {
                if (_renderLocalDrivesAsUSB.HasValue)
                    return _renderLocalDrivesAsUSB.Value;

                int value = 0;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia"))
                    {
                        if (key != null)
                        {
                            Int32.TryParse(Convert.ToString(key.GetValue("RenderLocalDrivesAsUSB", "")), out value);
                        }
                    }
                    _renderLocalDrivesAsUSB = value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "RenderLocalDrivesAsUSB");
                }

                return value;
            }
        }
    }
}
