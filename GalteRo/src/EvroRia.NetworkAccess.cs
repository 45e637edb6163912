/*
 * Decides how the service answers a process or network action by walking cached policies in order.
 * IsPermitAccess finds the application definitions that match the action's executable. It then
 * takes the first enabled, scheduled policy that fits the device, the user and any ring-fence
 * restriction, and writes its action id, logging flags and monitor-only reason onto the action.
 * OnNetworkOperation turns a driver network callback into an action plus an operation carrying
 * address tags. ProcessNetworkControlPolicies then stamps that action with the first network
 * access policy whose direction, protocol, remote-side rule and local-side rule all accept it.
 * Both walks read shared state from Cache and feature flags from TLService, and both stop
 * considering policies once a positive action id has been recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class EvroRia
    {
        /// <summary>
        /// Copies the policy id, action id, logging, ring-fence and kill settings of the governing
        /// application policy onto action, and returns that policy through matchPolicy, or null
        /// when none fits. Policies are visited in cache order, and each one is skipped once
        /// action.actionid is positive, so the first match with a positive Actionid wins. When
        /// ringfencePolicy is given and restricts application spawning, only policies for its own
        /// or associated applications can match.
        /// </summary>
        internal void IsPermitAccess(EvroRiaAction action, List<string> groups, ApplicationPolicy ringfencePolicy, out ApplicationPolicy matchPolicy)
        {
            ApplicationPolicy matchedPolicy = null;

            // Stays empty when no ring-fence policy is passed.
            var assosiatedAppIds = new List<string>();
            if (ringfencePolicy is ApplicationPolicy)
            {
                assosiatedAppIds = ringfencePolicy.ApplicationIds;
            }

            var matchedApplications = new List<string>();

            // Gathers the id of every application definition whose path-and-thumbprint test
            // accepts this executable; several definitions may match, and null entries are
            // skipped.
            foreach (ApplicationPolicyApp application in Cache.ApplicationPolicyApplications)
            {
                if (application != null && application.IsExePathMatch(action.fullpath, action.thumbprint))
                {
                    matchedApplications.Add(application.ApplicationId);
                }
            }

            // ForEach takes a lambda, so each return below moves on to the next policy rather than
            // leaving IsPermitAccess. An exception in one policy is logged, and the remaining
            // policies are still checked.
            Cache.ApplicationPolicies.ForEach(policy =>
            {
                try
                {
                    var tlPolicyEnabled = policy.IsEnabled;
                    // With ThreatOps, an OpsActionPolicy with the same id overrides the policy's
                    // own enabled flag in either direction; without such an entry, IsEnabled
                    // stands.
                    if (TLService.HasThreatOps)
                    {
                        OpsActionPolicy tlPolicy = Cache.OpsActionPolicies.FirstOrDefault(x => x.PolicyId.ToSafeString() == policy.PolicyId);
                        if (tlPolicy != null)
                        {
                            tlPolicyEnabled = tlPolicy.IsEnabled;
                        }
                    }

                    if (!tlPolicyEnabled)
                    {
                        return;
                    }

                    // Once a positive action id is on the action, whether set by an earlier policy
                    // in this loop or already present from the caller, no further policy is
                    // considered. Policies whose EndDate is before UTC now are skipped.
                    if (action.actionid > 0 || policy.EndDate < DateTime.UtcNow)
                    {
                        return;
                    }

                    // A policy with any schedule entries applies only if an entry for today's UTC
                    // weekday permits the current UTC time. For example, entries for Monday alone
                    // leave the policy inactive all day Sunday. An empty schedule means the policy
                    // is always active.
                    if (policy.Schedule.Count > 0 && !policy.Schedule.Where(x => x.RegulartDay == (int)DateTime.UtcNow.DayOfWeek).Any(x => x.IsPermitted(DateTime.UtcNow)))
                    {
                        return;
                    }

                    bool match = true;

                    // Device type, device serial number and user (by name or by the supplied
                    // groups) must all match before any of the three branches below is tried.
                    if (!IsDeviceTypeMatch(action.deviceType, policy) || !IsDeviceSerialNumberMatch(action, policy) || !IsUserMatch(action.username, groups, policy.Users))
                    {
                        return;
                    }

                    // Whenever a ring-fence policy restricts spawning, this branch is taken even
                    // if its inner tests fail. The default-deny and plain application branches
                    // below are therefore never used for such an action.
                    if (ringfencePolicy is ApplicationPolicy && ringfencePolicy.advRFPolicy.RestrictApplicationSpawning) // Check protection is enble for this app
                    {
                        if (match && matchedApplications.Contains(policy.ApplicationId))
                        {
                            // The policy must belong either to the ring-fenced application itself
                            // or to one of the applications associated with it.
                            if (policy.ApplicationId.Equals(ringfencePolicy.ApplicationId) || assosiatedAppIds.Contains(policy.ApplicationId))
                            {
                                matchedPolicy = policy;
                                action.actionid = policy.Actionid;
                                action.policyid = policy.PolicyId;
                                action.policyName = policy.PolicyName;
                                action.applicationName = policy.ApplicationName;
                                action.applicationId = policy.ApplicationId;
                                action.logAction = policy.LogAction;
                                action.ringFence = policy.RingFence;
                                action.applicationName = policy.ApplicationName;
                                action.killRunningProcess = policy.KillRunningProcess;

                                // At most one monitor-only reason is chosen, in this priority
                                // order. Paths are compared with the lowercased Windows directory
                                // plus a backslash using a case-sensitive StartsWith, so a
                                // mixed-case fullpath does not count as a system path. In this
                                // branch the Monitor and Inherit modes are read from
                                // ringfencePolicy rather than from the matched policy.
                                if (!BindingComplete && action.fullpath.StartsWith(SysInfo.WindowsPath.ToLower() + "\\"))
                                {
                                    action.monitorOnly = true;
                                    action.notes = "Binding Incomplete";

                                    // Within three minutes of service start-up these actions are
                                    // also left unlogged. For example, with StartUpTime at 10:00,
                                    // an action at 10:02 is not logged, while one at 10:04 keeps
                                    // the policy's LogAction.
                                    if (ServiceHelper.StartUpTime > DateTime.UtcNow.AddMinutes(-3))
                                    {
                                        action.logAction = false;
                                    }
                                }
                                else if (Cache.BadCore && action.fullpath.StartsWith(SysInfo.WindowsPath.ToLower() + "\\"))
                                {
                                    // Reached only once binding is complete, so an incomplete
                                    // binding takes precedence over a bad core.
                                    action.monitorOnly = true;
                                    action.notes = "Bad Core";
                                }
                                else if (ringfencePolicy.MonitorOnly == MonitorOnlyMode.Monitor)
                                {
                                    action.monitorOnly = true;
                                    action.notes = "Monitoring Policy";
                                }
                                else if (EvroRiaOverride)
                                {
                                    // The override applies only when neither a system-path reason
                                    // nor a Monitor mode was found first.
                                    action.monitorOnly = true;
                                    action.notes = "Override";
                                }
                                else if (ringfencePolicy.MonitorOnly == MonitorOnlyMode.Inherit)
                                {
                                    // Inherit defers to GetMaintenanceMode. Its result is assigned
                                    // to the captured action variable, which the remaining loop
                                    // iterations then read.
                                    action = GetMaintenanceMode(action);
                                }

                                return;
                            }
                        }
                    }
                    else if (string.IsNullOrEmpty(policy.ApplicationId) && match && TLService.HasDefaultDeny) //Default deny
                    {
                        // Default deny: a policy with no ApplicationId fits any executable, but
                        // only when TLService reports default deny and no ring-fence spawning
                        // restriction applies. This branch leaves applicationId, applicationName
                        // and killRunningProcess unset.
                        matchedPolicy = policy;
                        action.actionid = policy.Actionid;
                        action.policyid = policy.PolicyId;
                        action.logAction = policy.LogAction;
                        action.ringFence = policy.RingFence;
                        action.policyName = policy.PolicyName;

                        if (!BindingComplete && action.fullpath.StartsWith(SysInfo.WindowsPath.ToLower() + "\\"))
                        {
                            // Same monitor-only ladder as the ring-fence branch, but Monitor and
                            // Inherit are read from this policy's own MonitorOnly.
                            action.monitorOnly = true;
                            action.notes = "Binding Incomplete";

                            if (ServiceHelper.StartUpTime > DateTime.UtcNow.AddMinutes(-3))
                            {
                                action.logAction = false;
                            }
                        }
                        else if (Cache.BadCore && action.fullpath.StartsWith(SysInfo.WindowsPath.ToLower() + "\\"))
                        {
                            action.monitorOnly = true;
                            action.notes = "Bad Core";
                        }
                        else if (policy.MonitorOnly == MonitorOnlyMode.Monitor)
                        {
                            action.monitorOnly = true;
                            action.notes = "Monitoring Policy";
                        }
                        else if (EvroRiaOverride)
                        {
                            action.monitorOnly = true;
                            action.notes = "Override";
                        }
                        else if (policy.MonitorOnly == MonitorOnlyMode.Inherit)
                        {
                            action = GetMaintenanceMode(action);
                        }

                        return;
                    }
                    else if (match && matchedApplications.Contains(policy.ApplicationId))
                    {
                        // Ordinary case: the policy's application is among those matched by path
                        // and thumbprint at the start of the call.
                        matchedPolicy = policy;
                        action.actionid = policy.Actionid;
                        action.policyid = policy.PolicyId;
                        action.applicationId = policy.ApplicationId;
                        action.logAction = policy.LogAction;
                        action.ringFence = policy.RingFence;
                        action.policyName = policy.PolicyName;
                        action.applicationName = policy.ApplicationName;
                        action.killRunningProcess = policy.KillRunningProcess;

                        if (!BindingComplete && action.fullpath.StartsWith(SysInfo.WindowsPath.ToLower() + "\\"))
                        {
                            action.monitorOnly = true;
                            action.notes = "Binding Incomplete";
                            if (ServiceHelper.StartUpTime > DateTime.UtcNow.AddMinutes(-3))
                            {
                                // Binding-incomplete system-path actions stay unlogged during the
                                // first three minutes after start-up, as in the other branches.
                                action.logAction = false;
                            }
                        }
                        else if (Cache.BadCore && action.fullpath.StartsWith(SysInfo.WindowsPath.ToLower() + "\\"))
                        {
                            action.monitorOnly = true;
                            action.notes = "Bad Core";
                        }
                        else if (policy.MonitorOnly == MonitorOnlyMode.Monitor)
                        {
                            action.monitorOnly = true;
                            action.notes = "Monitoring Policy";
                        }
                        else if (EvroRiaOverride)
                        {
                            action.monitorOnly = true;
                            action.notes = "Override";
                        }
                        else if (policy.MonitorOnly == MonitorOnlyMode.Inherit)
                        {
                            action = GetMaintenanceMode(action);
                        }

                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Logs the policy id, application id and LogAction so the failing cache entry
                    // can be identified; matching then continues with the next policy.
                    Log.Exception(ex.Message + "; PolicyId: " + policy.PolicyId + "; ApplicationId: " + policy.ApplicationId + "; LogAction: " + policy.LogAction, ex);
                }
            });

            // Receives the last policy assigned in the loop, or null when no policy matched.
            matchPolicy = matchedPolicy;
        }

        /// <summary>
        /// Stamps networkOperation.Action with the action id, policy id and name of the first
        /// enabled network access policy, in cache order, whose direction, protocol, remote-side
        /// rule and local-side rule all accept the operation. A rule that is absent places no limit
        /// on its side. When nothing matches, the action is left as it was.
        /// </summary>
        internal void ProcessNetworkControlPolicies(NetworkOperation networkOperation, EvroRiaAction action, List<string> groups)
        {
            // Stays -1 until a policy matches. A later policy is skipped only once this value is
            // positive, so a matched PolicyActionId of zero or less lets later policies overwrite
            // the result.
            int policyAction = -1;
            // These locals live outside the lambda and are shared by every iteration, which is why
            // each iteration resets them before testing.
            bool isDirection;
            bool isProtocol;
            bool isSourceIP;
            bool isDestinationIP;
            bool isDestinationPort;
            bool match;

            // Makes ServerGroup lookups happen at most once per call: the first ServerGroup
            // location fills sourceObjectIds, and every later location and policy reuses the list.
            bool hasQueriedSourceObjects = false;
            List<string> sourceObjectIds = new List<string>();

            Cache.NetworkAccessPolicies.ForEach(policy =>
            {
                var Network_Status = policy.Status;

                if (TLService.HasThreatOps)
                {
                    OpsActionPolicy tlPolicy = Cache.OpsActionPolicies.FirstOrDefault(x => x.PolicyId.ToSafeString() == policy.NetworkAccessPolicyId);
                    if (tlPolicy != null)
                    {
                        // An OpsActionPolicy with the same id replaces the status with
                        // InProduction or Disabled according to its IsEnabled.
                        Network_Status = tlPolicy.IsEnabled ? (int)EvroRiaPolicyStatus.InProduction : (int)EvroRiaPolicyStatus.Disabled; // Set same value as IsEnabled
                    }
                }

                // Only Disabled is skipped; every other status value is evaluated.
                if (Network_Status == (int)EvroRiaPolicyStatus.Disabled)
                {
                    return;
                }

                if (policyAction > 0)
                {
                    return;
                }

                isDirection = false;
                isProtocol = false;
                isSourceIP = false;
                isDestinationIP = false;
                isDestinationPort = false;

                // The policy direction must equal the operation's direction exactly.
                if (policy.Direction == networkOperation.NetworkAddressInfo.Direction)
                {
                    isDirection = true;
                }
                if (!isDirection)
                {
                    return;
                }

                // The policy protocol is treated as a flag set that must contain the operation's
                // protocol. Enum.HasFlag returns true for a zero-valued argument, so an operation
                // whose protocol value is zero passes every policy here.
                if (policy.Protocol.HasFlag(networkOperation.Action.Protocol))
                {
                    isProtocol = true;
                }
                if (!isProtocol)
                {
                    return;
                }

                // Remote-side rule: the ApplyToDestination rule for outbound traffic, the
                // ApplyToSource rule for inbound. In either direction its locations are compared
                // with the destination address, destination tags and domain, and its ports with
                // the destination port. Only the first qualifying rule is used.
                NetworkAccessRule destinationRule = policy.Rules.FirstOrDefault(rule =>
                    ((rule.RuleTypeId == (int)RuleType.ApplyToDestination && networkOperation.NetworkAddressInfo.Direction == (byte)NetworkDirection.Outbound)
                    || (rule.RuleTypeId == (int)RuleType.ApplyToSource && networkOperation.NetworkAddressInfo.Direction == (byte)NetworkDirection.Inbound)));

                if (destinationRule is NetworkAccessRule)
                {
                    // A rule with no locations accepts any address.
                    if (!destinationRule.Locations.Any())
                    {
                        isDestinationIP = true;
                    }
                    else
                    {
                        match = false;
                        foreach (NetworkAccessRuleLocation location in destinationRule.Locations)
                        {
                            // A tag location needs a Guid Id that appears among the destination
                            // tags built from the domain and the destination address.
                            if (location.Type == (int)PolicyLocationType.Tag && location.Id is Guid && networkOperation.DestinationTags.Contains((Guid)location.Id))
                            {
                                match = true;
                            }
                            else if (location.Type == (int)PolicyLocationType.IPv4 && !string.IsNullOrEmpty(location.Value) && location.Value.StartsWith("IPv4:"))
                            {
                                // The type prefix is stripped and the rest is passed to
                                // IsIPAddressInRange. A location typed IPv4 or IPv6 whose value
                                // lacks its prefix falls through to the generic string comparisons
                                // below.
                                if (NetworkServices.IsIPAddressInRange(networkOperation.NetworkAddressInfo.DestinationIP, location.Value.Replace("IPv4:", "")))
                                {
                                    match = true;
                                }
                            }
                            else if (location.Type == (int)PolicyLocationType.IPv6 && !string.IsNullOrEmpty(location.Value) && location.Value.StartsWith("IPv6:"))
                            {
                                if (NetworkServices.IsIPAddressInRange(networkOperation.NetworkAddressInfo.DestinationIP, location.Value.Replace("IPv6:", "")))
                                {
                                    match = true;
                                }
                            }
                            else if (!string.IsNullOrEmpty(location.Value))
                            {
                                // An exact match compares the lowercased location value with the
                                // address text.
                                if (networkOperation.NetworkAddressInfo.DestinationIP != null && location.Value.ToLower() == networkOperation.NetworkAddressInfo.DestinationIP.ToString())
                                {
                                    match = true;
                                }
                                else if (networkOperation.NetworkAddressInfo.DestinationIP != null && location.Value.Contains("*") && Regex.IsMatch(networkOperation.NetworkAddressInfo.DestinationIP.ToString(), $"^{Regex.Escape(location.Value.Replace("*", "%"))}$".Replace("%", ".*")))
                                {
                                    // Each * becomes % before Regex.Escape, which would otherwise
                                    // escape it, and % becomes .* afterwards, so a literal % also
                                    // acts as a wildcard. For example, 10.0.* becomes ^10\.0\..*$
                                    // and matches 10.0.5.7. Address matching is case-sensitive;
                                    // the domain tests below ignore case.
                                    match = true;
                                }
                                else if (!string.IsNullOrEmpty(networkOperation.Action.DomainName) && networkOperation.Action.DomainName.Equals(location.Value, StringComparison.OrdinalIgnoreCase))
                                {
                                    // A domain location matches the requested domain name
                                    // case-insensitively, exactly or by the same wildcard rule.
                                    match = true;
                                }
                                else if (!string.IsNullOrEmpty(networkOperation.Action.DomainName) && location.Value.Contains("*") && Regex.IsMatch(networkOperation.Action.DomainName, $"^{Regex.Escape(location.Value.Replace("*", "%"))}$".Replace("%", ".*"), RegexOptions.IgnoreCase))
                                {
                                    match = true;
                                }
                            }

                            if (match)
                            {
                                // The first matching location ends the scan.
                                isDestinationIP = match;
                                break;
                            }
                        }
                    }

                    if (!isDestinationIP)
                    {
                        return;
                    }

                    // No port ranges means any port. Ranges include both ends, so a range of 80 to
                    // 80 accepts only port 80.
                    if (!destinationRule.PortRanges.Any())
                    {
                        isDestinationPort = true;
                    }
                    else
                    {
                        match = false;
                        foreach (PortRange portRange in destinationRule.PortRanges)
                        {
                            if (networkOperation.NetworkAddressInfo.DestinationPort >= portRange.MinPort && networkOperation.NetworkAddressInfo.DestinationPort <= portRange.MaxPort)
                            {
                                match = true;
                            }

                            if (match)
                            {
                                isDestinationPort = match;
                                break;
                            }
                        }
                    }

                    if (!isDestinationPort)
                    {
                        return;
                    }
                }

                // Local-side rule, the reverse pairing: ApplyToSource for outbound traffic and
                // ApplyToDestination for inbound, compared with the source address and source
                // tags. This side has no port or domain test.
                NetworkAccessRule sourceRule = policy.Rules.FirstOrDefault(rule =>
                    ((rule.RuleTypeId == (int)RuleType.ApplyToSource && networkOperation.NetworkAddressInfo.Direction == (byte)NetworkDirection.Outbound)
                    || (rule.RuleTypeId == (int)RuleType.ApplyToDestination && networkOperation.NetworkAddressInfo.Direction == (byte)NetworkDirection.Inbound)));

                if (sourceRule is NetworkAccessRule)
                {
                    if (!sourceRule.Locations.Any())
                    {
                        isSourceIP = true;
                    }
                    else
                    {
                        match = false;
                        foreach (NetworkAccessRuleLocation location in sourceRule.Locations)
                        {
                            if (location.Type == (int)PolicyLocationType.Tag && location.Id is Guid && networkOperation.SourceTags.Contains((Guid)location.Id))
                            {
                                match = true;
                            }
                            else if (location.Type == (int)PolicyLocationType.IPv4 && !string.IsNullOrEmpty(location.Value) && location.Value.StartsWith("IPv4:"))
                            {
                                if (NetworkServices.IsIPAddressInRange(networkOperation.NetworkAddressInfo.SourceIP, location.Value.Replace("IPv4:", "")))
                                {
                                    match = true;
                                }
                            }
                            else if (location.Type == (int)PolicyLocationType.IPv6 && !string.IsNullOrEmpty(location.Value) && location.Value.StartsWith("IPv6:"))

                            {
                                if (NetworkServices.IsIPAddressInRange(networkOperation.NetworkAddressInfo.SourceIP, location.Value.Replace("IPv6:", "")))
                                {
                                    match = true;
                                }
                            }
                            else if (location.Type == (int)PolicyLocationType.ServerGroup)
                            {
                                if (!hasQueriedSourceObjects)
                                {
                                    // Fetches the object ids for the source IP once and reuses
                                    // them for later locations and policies in this call.
                                    sourceObjectIds = GetSourceObjectIds(networkOperation.NetworkAddressInfo.SourceIP);
                                    hasQueriedSourceObjects = true;
                                }

                                foreach (string resourceid in sourceObjectIds)
                                {
                                    // Compares each id, as a nullable Guid, with the location Id.
                                    // The loop continues after a hit, so with TestChallengeIP on,
                                    // every matching id is logged.
                                    if (resourceid.ToSafeNullableGuid() == location.Id)
                                    {
                                        if (Cache.TestChallengeIP)
                                        {
                                            Log.InfoNoCache($"ChallengeIP:: Challenge accepted for {networkOperation.NetworkAddressInfo.SourceIP}; matched policy {policy.Name}");
                                        }

                                        match = true;
                                    }
                                }
                            }
                            else if (location.Type == (int)PolicyLocationType.ChallengeIP && !string.IsNullOrEmpty(location.Value))
                            {
                                // A ChallengeIP location matches when GetAuthenicationKey returns
                                // an authorization for the source IP and the location value.
                                NetworkAuthorization auth = GetAuthenicationKey(networkOperation.NetworkAddressInfo.SourceIP, location.Value);
                                if (auth != null)
                                {
                                    match = true;
                                }
                            }
                            else if (!string.IsNullOrEmpty(location.Value))
                            {
                                // Generic source values match the source address only, either
                                // exactly or by the same * wildcard rule.
                                if (networkOperation.NetworkAddressInfo.SourceIP != null && location.Value.ToLower() == networkOperation.NetworkAddressInfo.SourceIP.ToString())
                                {
                                    match = true;
                                }
                                else if (networkOperation.NetworkAddressInfo.SourceIP != null && location.Value.Contains("*") && Regex.IsMatch(networkOperation.NetworkAddressInfo.SourceIP.ToString(), $"^{Regex.Escape(location.Value.Replace("*", "%"))}$".Replace("%", ".*")))
                                {
                                    match = true;
                                }
                            }

                            if (match)
                            {
                                isSourceIP = true;
                                break;
                            }
                        }
                    }

                    if (!isSourceIP)
                    {
                        return;
                    }
                }

                // The chained assignment puts the action id both on the operation's action and
                // into policyAction, which stops later policies. Every network match is flagged
                // for logging, whatever its action.
                policyAction = networkOperation.Action.actionid = policy.PolicyActionId;

                networkOperation.Action.policyid = policy.NetworkAccessPolicyId;
                networkOperation.Action.logAction = true;
                networkOperation.Action.policyName = policy.Name;
            });
        }

        /// <summary>
        /// Answers the driver's network operation by the network access policies (ProcessNetworkControlPolicies), under network
        /// control. A logged action is queued for upload; one the matched policy denies is reported to the user's tray and blocked.
        /// Returns whether it is blocked.
        /// </summary>
        public static bool OnNetworkOperation(EvroRiaApi.OnNetworkOperationData data)
        {
            // Without the network control feature nothing is evaluated or logged, and the
            // operation is allowed.
            if (!TLService.HasNetworkControl)
                return false;

            var ta = new EvroRiaAction();
            ta.datetime = DateTime.UtcNow;
            // The cleaned path is lowercased, and the same string also serves as processName.
            ta.fullpath = CleanPath(data.ProcessName).ToLower();
            ta.processName = ta.fullpath;
            ta.username = data.UserName;
            ta.actionType = ActionType.Network.Value;
            ta.Protocol = NetworkServices.GetProtocol((ProtocolType)data.Protocol);
            ta.DomainName = data.DomainName;

            var operation = new NetworkOperation { Action = ta };
            operation.NetworkAddressInfo.Direction = (byte)data.Direction;
            operation.NetworkAddressInfo.SourceIP = data.Source.Address;
            operation.NetworkAddressInfo.DestinationIP = data.Destination.Address;
            operation.NetworkAddressInfo.DestinationPort = data.Destination.Port;
            // Source tags come from the source address alone. Destination tags combine those for
            // the domain name with those for the destination address.
            operation.SourceTags.AddRange(TagHelper.GetTags(null, data.Source.Address));
            operation.DestinationTags.AddRange(TagHelper.GetTags(data.DomainName).Concat(TagHelper.GetTags(null, data.Destination.Address)));

            // The static callback needs an instance to run the policy walk. Because ta is also the
            // operation's Action, the results written through the operation are read back from ta
            // below.
            new EvroRia().ProcessNetworkControlPolicies(operation, ta, GetGroupsForUsername(ta.username));
            // Queues the action for upload whether or not the operation ends up blocked.
            if (ta.logAction)
                ActionHelper.AddToActionQueue(ta);
            // Only the Deny action id blocks; any other id allows the operation.
            if (ta.actionid != (int)ActionID.Deny)
                return false;

            // Runs the tray report on a separate task so the callback can return true without
            // waiting for it.
            Task.Factory.StartNew(() => CreateTrayReport(ta));
            return true;
        }
    }
}
