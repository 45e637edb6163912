/*
 * Runs a background loop that wakes every ten seconds while the service cache says it is running
 * and acts only when the cache's ResolveOpsActions flag is set. It then asks the ops database to
 * resolve ops actions, empties five cached ops collections and reloads storage policies. The
 * finally block always clears the isolation and lockdown registry values, lowers the flag and
 * clears EvroRia's positive cache, even if the work threw, so one raised flag leads to one pass.
 */
using CALTADEX.Service.Logger;
using System;
using System.Threading;

namespace GalteRo
{
    public class ComputerAction
    {
        public static void ResolveOpsActions()
        {
            while (CALTADEX.Service.Common.Cache.IsRunning)
            {
                // The sleep comes before the flag check, so a request is picked up between zero
                // and ten seconds after the flag is set.
                Thread.Sleep(TimeSpan.FromSeconds(10));

                if (!CALTADEX.Service.Common.Cache.ResolveOpsActions) continue;

                try
                {
                    if (!CALTADEX.Service.Utilities.OpsDB.ResolveOpsActions())
                    {
                        // A false result is only logged; the caches are still cleared and storage
                        // policies reloaded.
                        Log.Error("Unable to resolve Ops Action Resets.");
                    }

                    CALTADEX.Service.Common.Cache.OpsOccurrences.Clear();
                    CALTADEX.Service.Common.Cache.OpsActionPolicies.Clear();
                    CALTADEX.Service.Common.Cache.OpsThreatLevels.Clear();
                    CALTADEX.Service.Common.Cache.OpsConditionMatch.Clear();
                    CALTADEX.Service.Common.Cache.OpsConditionCheckinCache.Clear();

                    EvroRia.InitializeStoragePolicies(CALTADEX.Service.Common.Cache.StoragePolicies);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    CALTADEX.Service.Utilities.Reg.IsIsolated = 0;
                    CALTADEX.Service.Utilities.Reg.IsLockedDown = 0;
                    CALTADEX.Service.Common.Cache.ResolveOpsActions = false;
                    EvroRia.evroRia.ClearPositiveCache();
                }
            }
        }
    }
}
