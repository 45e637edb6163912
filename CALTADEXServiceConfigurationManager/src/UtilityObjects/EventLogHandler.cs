using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Xml.Linq;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    public class EventLogHandler : IEventLogHandler
    {
        public const string APPLICATION = "Application";
        public const string SECURITY = "Security";
        public const string SETUP = "Setup";
        public const string SYSTEM = "System";
        public const string FORWARDEDEVENTS = "Forwarded Events";

        /// <summary>
        /// Queries the security log for any failed logon events
        /// </summary>
        /// <param name="StartQueryTime">DateTime for security log query</param>
        /// <returns>List strings containing username and workstation in any failed logon events in the log</returns>
        public List<string[]> ScanEventLogForLogonFailures(DateTime StartQueryTime)
        {
            List<string[]> lstUsernameAndHostMatches = new List<string[]>();
            try
            {
                //XML is the best way. Just do not keep constantly watching, it'll bring your app to it's knees

                string dateString = StartQueryTime.ToUniversalTime().ToString("o");

                string filterXml = "*[System[(EventID=4625)]] and *[System[TimeCreated[@SystemTime>'" + dateString + "']]]";

                EventLogQuery query = new EventLogQuery(SECURITY, PathType.LogName, filterXml);
                using (EventLogReader eventLogReader = new EventLogReader(query))
                {
                int[] invalidErrors = new int[] { 2, 10, 11 };

                while (eventLogReader != null)
                {
                    var securityEvent = eventLogReader.ReadEvent();
                    if (securityEvent == null) { break; };
                    string eventXml;
                    using (securityEvent) { eventXml = securityEvent.ToXml(); }

                    //Parse the XML file we've generated for the log event
                    XElement el = XElement.Parse(eventXml);

                    string failureWorkstation = string.Empty;
                    string hostIPAddress = string.Empty;
                    string hostProcess = string.Empty;
                    string failureWorkstationAsXml = string.Empty;
                    string clientAddressAsXml = string.Empty;
                    string processNameAsXml = string.Empty;
                    string targetUsername = string.Empty;
                    IEnumerable<XElement> eventDataElements = el.Elements().Where(element => element.Name.LocalName == "EventData");
                    foreach (XElement eventDataElement in eventDataElements)
                    {
                        foreach (XElement dataElement in eventDataElement.Elements())
                        {
                            string dataName = (string)dataElement.Attribute("Name");
                            if (dataName == "TargetUserName") { targetUsername = dataElement.Value; }
                            else if (dataName == "WorkstationName") { failureWorkstation = dataElement.Value; }
                        }
                    }

                    //Ignore uac elevations by Consent.exe in Windows 11
                    if (hostProcess != null && hostProcess.ToLower().Contains("consent.exe")) { continue; }

                    //Ignore attempted connections made by the SolbeDor, EvroRiaTray, or EvroRiaConsent (if UAC is enabled)
                    if (hostProcess != null && hostProcess.Length > 8 && (hostProcess.Substring(hostProcess.Length - 23, 23).ToLower() == "evroriaconsent.exe" || hostProcess.Substring(hostProcess.Length - 23, 23).ToLower() == "solbedor.exe" || hostProcess.Substring(hostProcess.Length - 20, 20).ToLower() == "evroriatray.exe")) { continue; }
                    lstUsernameAndHostMatches.Add(new string[] { targetUsername, failureWorkstation });
                }
                }

                return lstUsernameAndHostMatches;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Populates a list of events from the events log specified
        /// </summary>
        /// <param name="windowsLogType">The windows log file to read from (eg; System)</param>
        /// <param name="eventIDs">The event IDs to search for in the log, mintued by windows</param>
        /// <returns>List of event objects relative to the events trapped and report on in the logfile</returns>
        public List<Event> ReadLogEvents(string windowsLogType, List<int> eventIDs, DateTime? startDate = null)
        {
            List<Event> outputList = new List<Event>();
            try
            {
                string Query = $"*[System[(";
                if (eventIDs.Count == 1)
                {
                    Query += $"EventID={eventIDs.First()}";
                }
                else if (eventIDs.Count > 1)
                {
                    foreach (int x in eventIDs)
                    {
                        Query += $"EventID={x} or ";
                    }
                    if (Query.EndsWith("or "))
                        Query = Query.Substring(0, Query.Length - 3);
                }
                else
                {
                    return outputList;
                }
                Query += ")]]";
                if (startDate != null && Query.EndsWith("]]"))
                {
                    Query =  Query.Substring(0, Query.Length -2);
                    string SDate = ((DateTime)startDate).ToUniversalTime().ToString("o");
                    string EDate = DateTime.Now.ToUniversalTime().ToString("o");
                    Query += " and TimeCreated[@SystemTime>='" + SDate + "']]]";
                }
                EventLogQuery elQuery = new EventLogQuery(
                    windowsLogType,
                    PathType.LogName,
                    Query
                    );
                    
                using (EventLogReader eventLogReader = new EventLogReader(elQuery))
                {
                    for (EventRecord eventInstance = eventLogReader.ReadEvent(); eventInstance != null; eventInstance = eventLogReader.ReadEvent())
                    {
                        string eventXML;
                        using (eventInstance) { eventXML = eventInstance.ToXml(); }
                        Event logEvent = eventXML.XmlDeserialize<Event>();
                        outputList.Add(logEvent);
                    }
                }

                return outputList;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return outputList;
            }
        }
    }
}
