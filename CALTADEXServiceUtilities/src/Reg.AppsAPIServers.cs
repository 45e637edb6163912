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
        public static List<APIServer> AppsAPIServers
        {
            get
            {
                List<APIServer> list = new List<APIServer>();

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                        if (key != null)
                        {
                            var val = Convert.ToString(key.GetValue("AppsAPIServers", ""));
                        

                            if (!string.IsNullOrEmpty(val))
                                list = JsonConvert.DeserializeObject<List<APIServer>>(val);
                        }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "AppsAPIServers");
                }

                if (list.Count < 1)
                {
                    var server = new APIServer();
                    server.name = "https://apps.vendor.example";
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
                        key.SetValue("AppsAPIServers", JsonConvert.SerializeObject(value), RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "AppsAPIServers");
                }
            }
        }

    }
}
