/*
 * Declares event log queries: one returns Event objects filtered by log type and event IDs, the
 * other returns string arrays from a start time onward.
 */
using System;
using System.Collections.Generic;
using CALTADEX.Service.Common.Models;

namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    public interface IEventLogHandler
    {
        List<Event> ReadLogEvents(string windowsLogType, List<int> eventIDs, DateTime? startDate = null);
        List<string[]> ScanEventLogForLogonFailures(DateTime StartQueryTime);
    }
}
