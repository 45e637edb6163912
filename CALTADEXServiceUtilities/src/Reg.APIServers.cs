using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Common.Models;


namespace CALTADEX.Service.Utilities
{
    public partial class Reg
    {

        public static List<APIServer> APIServers
        {
            get
            {
                List<APIServer> list = new List<APIServer>();

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false))
                        if (key != null)
                        {
                            var val = Convert.ToString(key.GetValue("APIServers", ""));

                            if (!string.IsNullOrEmpty(val))
                                list = JsonConvert.DeserializeObject<List<APIServer>>(val);
                        }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "APIServers");
                }

                if (list.Count == 0)
                {
                    var server = new APIServer();
                    server.cost = 10;
                    server.name = "https://api.vendor.example/";
                    list.Add(server);

                    APIServers = list;
                }

                return list;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("APIServers", JsonConvert.SerializeObject(value), RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "APIServers");
                }
            }
        }
    }
}
