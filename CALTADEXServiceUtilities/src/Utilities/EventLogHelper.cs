/*
 * Routes event log actions into one of two queues: actions whose event id is in the configuration
 * exclusion id set go to the configuration queue, other non-null actions go to the ops queue, and
 * null is ignored.
 */
using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public class EventLogHelper
    {
        #region Public Methods

        public static void AddToEventActionQueue(EvroRiaEventLogAction action)
        {
            
            if (action != null)
            {
                if (Cache.ConfigExculsionEventIds.Contains(action.EventId.ToSafeInt()))
                {
                    ActionHelper.AddToConfigurationQueue(action);
                }
                else
                {
                    ActionHelper.AddToOpsQueue(action);
                }
            }

        }
        #endregion
    }
}
