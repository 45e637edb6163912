using System;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;

namespace GalteRo
{
    public partial class Tasks
    {
        public static void StartNetworkControlChallengeMonitor()
        {
            int sleepInterval = 30;
            if (Cache.TestChallengeIP)
            {
                Log.InfoNoCache($"ChallengeIP:: ComputerSettings.NetworkControlChallenge - Enabled:{Cache.ComputerSettings.NetworkControlChallenge.Enabled}; Port:{Cache.ComputerSettings.NetworkControlChallenge.Port}; TimeoutMS:{Cache.ComputerSettings.NetworkControlChallenge.TimeoutMS}");
            }

            while (Cache.IsRunning && !Cache.DisableHttpListeners)
            {
                if (Cache.ComputerSettings.NetworkControlChallenge.Enabled)
                {
                    NetworkControl.StartChallangeListener();
                }
                Thread.Sleep(TimeSpan.FromSeconds(sleepInterval));
            }
        }



    }
}
