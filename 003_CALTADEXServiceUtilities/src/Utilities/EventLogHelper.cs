using System;
using Common;
using Common.Models;
using Logger;

namespace Utilities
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
