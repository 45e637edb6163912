using System;
using System.Collections.Generic;

namespace TorsaZa.Common.Models
{
    /// <summary>
    /// The tray's view of an action the service reports (a block, an elevation or a realtime
    /// event), read from the JSON the service writes to the tray's pipes.
    /// </summary>
    public class EvroRiaAction
    {
        public string username { get; set; }
        public string actionType { get; set; }
        public int actionid { get; set; }
        public DateTime datetime { get; set; }
        public string fullpath { get; set; }
        public string hash { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public bool monitorOnly { get; set; }
        public string policyName { get; set; }
        public string policyid { get; set; }
        public string applicationName { get; set; }
        public string processName { get; set; }
        public List<string> installedBy { get; set; } = new List<string>();
        public List<Certificate> certs { get; set; } = new List<Certificate>();
        public RequestDetails requestDetails { get; set; } = new RequestDetails();
    }

    public class Certificate
    {
        public bool validCert { get; set; }
        public string subject { get; set; }
    }

    /// <summary>
    /// Which buttons a block popup offers; both are offered unless the service says otherwise.
    /// </summary>
    public class RequestDetails
    {
        public bool RequestPermission { get; set; } = true;
        public bool IngoreNotifications { get; set; } = true;
    }
}
