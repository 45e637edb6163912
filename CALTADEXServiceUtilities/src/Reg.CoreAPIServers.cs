using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Common.Models;
using System.Linq;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {
        public static List<APIServer> CoreAPIServers
        {
            get
            {
                List<APIServer> list = new List<APIServer>();

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                        if (key != null)
                        {
                            var val = Convert.ToString(key.GetValue("CoreAPIServers", ""));

                            if (!string.IsNullOrEmpty(val))
                                list = JsonConvert.DeserializeObject<List<APIServer>>(val);
                        }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "CoreAPIServers");
                }

                if (list.Count < 1)
                {
                    var server = new APIServer();
                    server.name = "https://core.vendor.example";
                    server.cost = 10;
                    list.Add(server);
                }

                return list;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("CoreAPIServers", JsonConvert.SerializeObject(value), RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "CoreAPIServers");
                }
            }
        }
    }
}
