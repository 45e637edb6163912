/*
 * Subscribes to the Application, Security, Setup and System event logs, plus each log named in
 * Cache.OpsEventLogName. Records whose id appears in Cache.OpsConditionEventIds or
 * Cache.ConfigExculsionEventIds go into Cache.EventLogQueue. A background loop drains that queue
 * about once a second: it deserializes each record's XML into an Event, fills in display fields
 * and a user name, and hands the result to EventLogHelper. The public start, restart and end
 * methods only schedule the private work on a task and return at once. IsWatching gates enqueuing
 * and draining, and _queueGeneration decides which drain loop stays alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public class WindowsEventLogWatcher
    {
        /// <summary>
        /// The lock covers only the scheduling call. The scheduled StartWatcher, EndWatcher or
        /// RestartWatcher runs outside it.
        /// </summary>
        private static readonly object _watcherLock = new object();
        // The watchers are kept as IDisposable so that the class loads where the event log types are missing (Mono).
        private static readonly List<IDisposable> _eventLogWatchers = new List<IDisposable>();
        /// <summary>
        /// Kept between events. A record with no user id, arriving when Cache.CurrentUserName is
        /// empty, reuses the previous record's name.
        /// </summary>
        private static string _username = "N/A";
        /// <summary>
        /// Set true only at the end of a successful StartWatcher and false at the start of
        /// EndWatcher. Both the event callback and the drain loop read it.
        /// </summary>
        public static bool IsWatching { get; private set; } = false;
        // Raised by each start; a queue loop of an earlier start sees the change and ends.
        private static int _queueGeneration = 0;

        /// <summary>
        /// StartWatcher does nothing when already watching and logs any failure instead of
        /// throwing, so callers never see an error.
        /// </summary>
        public static void StartWindowsEventLogWatcher()
        {
            lock (_watcherLock)
            {
                Task.Factory.StartNew(() => StartWatcher());
            }
        }

        public static void RestartWindowsEventLogWatcher()
        {
            lock (_watcherLock)
            {
                Task.Factory.StartNew(() => RestartWatcher());
            }
        }

        public static void EndWindowsEventLogWatcher()
        {
            lock (_watcherLock)
            {
                Task.Factory.StartNew(() => EndWatcher());
            }
        }

        /// <summary>
        /// Order matters: StartWatcher returns early while IsWatching is still true, so the end
        /// must run first.
        /// </summary>
        private static void RestartWatcher()
        {
            EndWatcher();
            StartWatcher();
        }

        private static void StartWatcher()
        {
            try
            {
                if (IsWatching)
                    return;

                // Watchers from an earlier run were disposed by EndWatcher but stayed in the list;
                // clearing drops those references.
                _eventLogWatchers.Clear();

                //Listen to Application Log
                var appQuery = new EventLogQuery("Application", PathType.LogName, "*");
                var appWatcher = new EventLogWatcher(appQuery);
                appWatcher.EventRecordWritten += IncomingEventLogRecord;
                // Enabling starts delivery of newly written records to IncomingEventLogRecord;
                // earlier records are not replayed.
                appWatcher.Enabled = true;
                _eventLogWatchers.Add(appWatcher);

                //Listen to Security Log
                var secQuery = new EventLogQuery("Security", PathType.LogName, "*");
                var secWatcher = new EventLogWatcher(secQuery);
                secWatcher.EventRecordWritten += IncomingEventLogRecord;
                secWatcher.Enabled = true;
                _eventLogWatchers.Add(secWatcher);

                //Listen to Setup Log
                var setupQuery = new EventLogQuery("Setup", PathType.LogName, "*");
                var setupWatcher = new EventLogWatcher(setupQuery);
                setupWatcher.EventRecordWritten += IncomingEventLogRecord;
                setupWatcher.Enabled = true;
                _eventLogWatchers.Add(setupWatcher);

                //Listen to System Log
                var systemQuery = new EventLogQuery("System", PathType.LogName, "*");
                var systemWatcher = new EventLogWatcher(systemQuery);
                systemWatcher.EventRecordWritten += IncomingEventLogRecord;
                systemWatcher.Enabled = true;
                _eventLogWatchers.Add(systemWatcher);

                //Some Elevated Ops Log are prob not supported in this OS version
                foreach (var log in Cache.OpsEventLogName)
                {
                    // Each optional log gets its own try, so a log that cannot be opened is
                    // skipped without losing the watchers already added.
                    try
                    {
                        var logQuery = new EventLogQuery(log, PathType.LogName, "*");
                        var logWatcher = new EventLogWatcher(logQuery);
                        logWatcher.EventRecordWritten += IncomingEventLogRecord;
                        logWatcher.Enabled = true;
                        _eventLogWatchers.Add(logWatcher);
                    }
                    catch
                    {
                        //Some Elevated Ops Log are prob not supported in this OS version - No logging for this error
                    }
                }

                // process the event queue items
                var generation = Interlocked.Increment(ref _queueGeneration);
                // The loop gets this start's number. A later start raises the counter, which makes
                // this loop stop at its next check, so one drain loop runs per start.
                Task.Factory.StartNew(() => ProcessEventLogQueue(generation));

                // Set only after every core watcher is enabled. If opening one throws, the
                // watchers already enabled stay in the list, but their records fail the IsWatching
                // check, and no drain loop is started.
                IsWatching = true;

                // Debug builds write to the service log; otherwise the message goes only to the
                // service console.
                if (TLService.Debug)
                    Log.InfoNoCache($"Windows Event Log Watcher Started. Event Path Count: {_eventLogWatchers.Count}.");
                else
                    ServiceConsole.WriteLine($"Windows Event Log Watcher Started. Event Path Count: {_eventLogWatchers.Count}.");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        private static void EndWatcher()
        {
            try
            {
                if (!IsWatching)
                    return;

                IsWatching = false;
                // The list holds IDisposable, so the typed foreach casts each element back to
                // EventLogWatcher.
                foreach (EventLogWatcher eventLogWatcher in _eventLogWatchers)
                {
                    try
                    {
                        // Each watcher is unsubscribed, disabled and disposed inside its own try,
                        // so a failure on one does not leave the others running.
                        eventLogWatcher.EventRecordWritten -= IncomingEventLogRecord;
                        eventLogWatcher.Enabled = false;
                        eventLogWatcher.Dispose();
                    }
                    catch
                    {
                        //No logging for this error
                    }
                }

                if (TLService.Debug)
                    Log.InfoNoCache("Windows Event Log Watcher Stopped!");
                else
                    ServiceConsole.WriteLine("Windows Event Log Watcher Stopped!");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Runs for every new record on the watcher's callback. It only filters and enqueues,
        /// leaving user lookup and XML work to the drain loop. The null-conditional drops callbacks
        /// without a record, and records arriving after IsWatching turns false are discarded.
        /// </summary>
        private static void IncomingEventLogRecord(object source, EventRecordWrittenEventArgs arg)
        {
            // check the eventid against our list of id's we wish to capture
            if (IsWatching &&
                arg.EventRecord?.Id != null &&
                (Cache.OpsConditionEventIds.Contains(arg.EventRecord.Id) ||
                Cache.ConfigExculsionEventIds.Contains(arg.EventRecord.Id)))
            {
                Cache.EventLogQueue.Enqueue(arg);
            }
        }

        private static void ProcessEventLogQueue(int generation)
        {
            Log.InfoNoCache("Starting ProcessEventLogQueue");

            EventRecordWrittenEventArgs eventArg;

            // Ends when Cache.IsRunning turns false or a newer start changes the generation. Each
            // pass sleeps one second, then the inner loop empties the queue.
            while (Cache.IsRunning && generation == _queueGeneration)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));

                // While IsWatching is false, items stay queued and this loop keeps sleeping. The
                // next start's loop then drains what was left.
                while ((IsWatching && generation == _queueGeneration && Cache.EventLogQueue.TryDequeue(out eventArg)))
                {
                    ProcessEventLogArg(eventArg);
                }
            }
        }

        /// <summary>
        /// Any exception, such as XML that does not deserialize, is logged and drops only this
        /// record; the drain loop continues.
        /// </summary>
        private static void ProcessEventLogArg(EventRecordWrittenEventArgs eventArg)
        {
            try
            {
                // use the user of the event if there is one, otherwise the current user
                if (eventArg.EventRecord.UserId is { })
                {
                    _username = ServiceHelper.GetUsernameFromSID(eventArg.EventRecord.UserId);
                }
                else if (!string.IsNullOrEmpty(Cache.CurrentUserName))
                {
                    _username = Cache.CurrentUserName;
                }

                var eventLog = SerializeEvent(eventArg.EventRecord.ToXml());

                eventLog.System.Message = eventArg.EventRecord.FormatDescription();
                eventLog.System.LevelDisplayName = eventArg.EventRecord.LevelDisplayName;
                eventLog.System.TaskDisplayName = eventArg.EventRecord.TaskDisplayName;
                // Opcode is nullable and read through .Value. A record without one throws here,
                // and the catch below drops it.
                eventLog.System.Opcode = (byte)eventArg.EventRecord.Opcode.Value;
                eventLog.System.OpcodeDisplayName = eventArg.EventRecord.OpcodeDisplayName;
                eventLog.System.Username = _username;

                try
                {
                    // A failure reading keyword names is ignored, so the record is still queued
                    // with whatever keyword list deserialization produced.
                    eventLog.System.KeywordsDisplayNames = eventArg.EventRecord.KeywordsDisplayNames.ToList();
                }
                catch
                {
                }

                // The Event is converted to an action and queued through EventLogHelper.
                EventLogHelper.AddToEventActionQueue(eventLog.ToEventLogAction());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Builds a new XmlSerializer on each call. XML that does not fit the Event model makes
        /// Deserialize throw, and ProcessEventLogArg catches that.
        /// </summary>
        private static Event SerializeEvent(string eventXml)
        {
            var serializer = new XmlSerializer(typeof(Event));
            var reader = new StringReader(eventXml);
            var eventObj = (Event)serializer.Deserialize(reader);
            return eventObj;
        }
    }
}
