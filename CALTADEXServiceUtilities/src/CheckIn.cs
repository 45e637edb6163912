/*
 * Blocks the calling thread until the cache reports a service check-in or stops running, checking
 * every 15 seconds.
 */
using System;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public class CheckIn
    {
        #region WaitForServiceCheckin
        public static void WaitForServiceCheckin()
        {
            while(Cache.HasServiceCheckedIn == false && Cache.IsRunning)
            {
                Thread.Sleep(TimeSpan.FromSeconds(15));
            }
        }
        #endregion
    }
}
