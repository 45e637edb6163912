using System;
using System.Management;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class Tasks
    {

        public static void NACServerMonitor()
        {
            int sleepInterval = 30;


            while (Cache.IsRunning && !Cache.DisableHttpListeners)
            {
                NetworkControl.StartAuthKeywordListener();


                Thread.Sleep(TimeSpan.FromSeconds(sleepInterval));
            }
        }
    }
}
