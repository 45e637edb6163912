/*
 * Decides whether an application rule (ApplicationFileV2) matches an observed process, file path,
 * installer, certificate set and hash, and fingerprints files with MD5. It also runs the
 * background loop that drains Cache.ThreatOpsQueue and checks each queued item against TL policies
 * and then client policies. For each policy, a matching item first passes exclusions, occurrence
 * thresholds and the persisted match cache in Cache.OpsConditionMatch. It then gets an action list
 * and an OpsPolicyMatch. Before evaluation, items may be enriched with risk data from the Apps
 * service, stored in Cache.ApplicationRisks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Utilities.Helpers;

namespace GalteRo
{
    /// <summary>
    /// Define the <see cref="EvroRia" />
    /// </summary>
    public partial class EvroRia
    {
        /// <summary>
        /// The IsProcessMatch
        /// </summary>
        /// <param name="appFile">The appFile<see cref="ApplicationFileV2"/></param>
        /// <param name="processName">The processName<see cref="string"/></param>
        /// <param name="processFileName">The processFileName<see cref="string"/></param>
        /// <param name="processPathWithCmdLine">The processPathWithCmdLine<see cref="string"/></param>
        /// <returns>The <see cref="bool"/></returns>
        private static bool IsProcessMatch(ApplicationFileV2 appFile, string processName, string processFileName, string processPathWithCmdLine)
        {
            bool processMatch = false;
            // The condition is true only when nothing direct matched. That means ProcessPath is
            // non-empty and is not equal to processName, a prefix of it, or processFileName, and
            // ProcessPathRegexPattern does not match. In that case the result stays false unless a
            // "regex:" rule matches. An empty ProcessPath, an exact or prefix match, or a pattern
            // hit falls to the else branch and returns true. Example: ProcessPath "C:\App" with
            // processName "C:\App\a.exe" matches by prefix.
            if ((processName != "unknown" || !string.IsNullOrEmpty(appFile.ProcessPath)) && !string.IsNullOrEmpty(appFile.ProcessPath) && appFile.ProcessPath != processName && !processName.StartsWith(appFile.ProcessPath) && processFileName != appFile.ProcessPath && (appFile.ProcessPath != "[]" || !string.IsNullOrEmpty(processName)) && (string.IsNullOrEmpty(appFile.ProcessPathRegexPattern) || (!Regex.IsMatch(processName, appFile.ProcessPathRegexPattern) && (string.IsNullOrEmpty(processPathWithCmdLine) || !appFile.ProcessPath.Contains("[") || !Regex.IsMatch(processPathWithCmdLine, appFile.ProcessPathRegexPattern)))))
            {
                // Check if it is a regex sent from manager.
                if (appFile.ProcessPath.StartsWith("regex:"))
                {
                    try
                    {
                        // Substring(6) strips the six-character "regex:" prefix. For example,
                        // "regex:.*\\a\.exe" is tested as ".*\\a\.exe", case-insensitively,
                        // against processName.
                        processMatch = Regex.IsMatch(processName, appFile.ProcessPath.Substring(6), RegexOptions.IgnoreCase);
                        // The command-line form is tried only as a fallback, and only when the
                        // rule text contains "[". This mirrors the same "[" gate in the outer
                        // condition.
                        if (!processMatch && !string.IsNullOrEmpty(processPathWithCmdLine) && appFile.ProcessPath.Contains("["))
                        {
                            processMatch = Regex.IsMatch(processPathWithCmdLine, appFile.ProcessPath.Substring(6), RegexOptions.IgnoreCase);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An invalid pattern from the rule is logged and treated as no match, so
                        // one bad rule cannot throw out of the matcher.
                        Log.Exception("Problem with regex:" + appFile.ProcessPath + " " + ex.Message, ex);
                    }
                }
            }
            else
            {
                // Reached for an empty ProcessPath (wildcard) or for any direct, prefix, file-name
                // or pattern match found by the outer condition.
                processMatch = true;
            }
            return processMatch;
        }

        /// <summary>
        /// The IsFullPathMatch
        /// </summary>
        /// <param name="appFile">The appFile<see cref="ApplicationFileV2"/></param>
        /// <param name="fullPath">The fullPath<see cref="string"/></param>
        /// <param name="fileName">The fileName<see cref="string"/></param>
        /// <param name="fullPathWithCmdLine">The fullPathWithCmdLine<see cref="string"/></param>
        /// <returns>The <see cref="bool"/></returns>
        private static bool IsFullPathMatch(ApplicationFileV2 appFile, string fullPath, string fileName, string fullPathWithCmdLine)
        {
            bool fullPathMatch = false;
            // Same structure as IsProcessMatch, with one extra direct case: the rule also matches
            // when FullPath equals fullPathWithCmdLine exactly. An empty FullPath acts as a
            // wildcard and returns true.
            if (!string.IsNullOrEmpty(appFile.FullPath) && appFile.FullPath != fullPath && (string.IsNullOrEmpty(fullPathWithCmdLine) || appFile.FullPath != fullPathWithCmdLine) && (!(fullPath.StartsWith(appFile.FullPath)) && fileName != appFile.FullPath && (string.IsNullOrEmpty(appFile.FullPathRegexPattern) || (!Regex.IsMatch(fullPath, appFile.FullPathRegexPattern) && (string.IsNullOrEmpty(fullPathWithCmdLine) || !appFile.FullPath.Contains("[") || !Regex.IsMatch(fullPathWithCmdLine, appFile.FullPathRegexPattern))))))
            {
                //check if it is a regex sent from manager
                if (appFile.FullPath.StartsWith("regex:"))
                {
                    try
                    {
                        // Substring(6) drops "regex:". A regex failure leaves fullPathMatch false
                        // and is only logged below.
                        fullPathMatch = Regex.IsMatch(fullPath, appFile.FullPath.Substring(6), RegexOptions.IgnoreCase);
                        if (!fullPathMatch && !string.IsNullOrEmpty(fullPathWithCmdLine) && appFile.FullPath.Contains("["))
                        {
                            fullPathMatch = Regex.IsMatch(fullPathWithCmdLine, appFile.FullPath.Substring(6), RegexOptions.IgnoreCase);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception("Problem with regex:" + appFile.FullPath, ex);
                    }
                }
            }
            else
            {
                // Direct equality, prefix, file-name, pattern match or empty rule all land here.
                fullPathMatch = true;
            }
            return fullPathMatch;
        }

        /// <summary>
        /// The IsInstalledByMatch
        /// </summary>
        /// <param name="appFile">The appFile<see cref="ApplicationFileV2"/></param>
        /// <param name="installedByProcesses">The installedByProcesses<see cref="List{string}"/></param>
        /// <returns>The <see cref="bool"/></returns>
        private static bool IsInstalledByMatch(ApplicationFileV2 appFile, List<string> installedByProcesses)
        {
            bool installedByMatch = false;
            // An empty InstalledBy matches anything. "[]" matches only when no installer processes
            // were recorded. With a non-empty list, "[]" falls through to the substring test
            // below.
            if (string.IsNullOrEmpty(appFile.InstalledBy) || (appFile.InstalledBy == "[]" && (!installedByProcesses.Any())))
            {
                installedByMatch = true;
            }
            else
            {
                // Substring test, not equality. Example: InstalledBy "setup.exe" matches an entry
                // "C:\Temp\setup.exe". An empty installedByProcesses list gives false here.
                installedByMatch = installedByProcesses.Any(i => i.Contains(appFile.InstalledBy));
            }
            return installedByMatch;
        }

        /// <summary>
        /// The IsCertMatch
        /// </summary>
        /// <param name="appFile">The appFile<see cref="ApplicationFileV2"/></param>
        /// <param name="certs">The certs<see cref="List{EvroRiaCert}"/></param>
        /// <returns>The <see cref="bool"/></returns>
        private static bool IsCertMatch(ApplicationFileV2 appFile, List<EvroRiaCert> certs, string fullpath)
        {
            bool certMatch = false;
            // No certificate requirement means every file passes. With a requirement and an empty
            // certs list, the result stays false.
            if (string.IsNullOrEmpty(appFile.Cert))
                certMatch = true;
            else
            {
                // The loop never breaks, so every cert is visited even after a match. This ensures
                // each mismatching cert on a .ps1 file gets marked.
                foreach (var cert in certs)
                {
                    // For .ps1 files, a cert whose digest is flagged as mismatched is never
                    // counted as a match, whatever its sha or subject.
                    if (cert.digestMismatch == Tribool.kTrue && fullpath.EndsWith(".ps1"))
                    {
                        // The StartsWith guard keeps the prefix from being added twice when the
                        // same cert object is checked again by another rule. The subject is
                        // changed on the shared cert object itself.
                        if (!cert.subject.StartsWith("mismatch")) cert.subject = "mismatch: " + cert.subject;
                    }
                    else if (cert.sha == appFile.Cert)
                    {
                        // Exact match on the cert's sha succeeds even when validCert is false.
                        certMatch = true;
                    }
                    else if (cert.validCert && cert.subject.Contains(appFile.Cert))
                    {
                        // Subject matching is a substring test and is accepted only for certs
                        // marked valid.
                        certMatch = true;
                    }
                }
            }
            return certMatch;
        }

        /// <summary>
        /// The IsHashMatch
        /// </summary>
        /// <param name="appFile">The appFile<see cref="ApplicationFileV2"/></param>
        /// <param name="hash">The hash<see cref="string"/></param>
        /// <param name="sha256">The sha256<see cref="string"/></param>
        /// <returns>The <see cref="bool"/></returns>
        private static bool IsHashMatch(ApplicationFileV2 appFile, string hash, string sha256)
        {
            // An empty rule hash matches everything. Otherwise the rule hash may equal either the
            // MD5-style hash or the SHA-256, so one field can hold either kind.
            return string.IsNullOrEmpty(appFile.Hash) || (appFile.Hash == hash) || (appFile.Hash == sha256);
        }

        /// <summary>
        /// The GenerateMD5HashByteArray
        /// </summary>
        /// <param name="path">The path<see cref="string"/></param>
        /// <returns>The <see cref="byte[]"/></returns>
        public static byte[] GenerateMD5HashByteArray(string path)
        {
            // Sixteen zero bytes (MD5 length) are the result for a missing file or any failure
            // during hashing.
            byte[] value = new byte[16];

            if (!File.Exists(path))
                return value;
            try
            {
                string failFirstHalf = "";
                string failSecondHalf = "";
                int fileSize = 0;

                using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Lengths above int.MaxValue are clamped, so the "tail" read below then ends
                    // at offset int.MaxValue rather than at the real end of file.
                    if (fileStream.Length > int.MaxValue)
                        fileSize = int.MaxValue;
                    else
                        fileSize = Convert.ToInt32(fileStream.Length);

                    int readFirstBlockSize = 0;
                    // Blocks are capped at 1,024,000 bytes, so at most two such buffers are held
                    // in memory per file.
                    if (fileSize > 1024000) //Cannot read file bigger than 1MB -  due to process memory usage too high.
                        readFirstBlockSize = 1024000;
                    else
                        readFirstBlockSize = fileSize;

                    byte[] failBuffer = new byte[readFirstBlockSize];
                    byte[] sampleTailData = new byte[readFirstBlockSize];
                    fileStream.Read(failBuffer, 0, readFirstBlockSize);

                    // Only files longer than one block use the sampled scheme. Files of 1,024,000
                    // bytes or less are hashed in full in the else branch.
                    if (fileSize > readFirstBlockSize)
                    {
                        using (MD5 hasher = MD5.Create())
                        {
                            // The hash of the first block is kept as uppercase hex without dashes,
                            // for example "9E107D9D...", so it can be concatenated as text.
                            failFirstHalf = BitConverter.ToString(hasher.ComputeHash(failBuffer)).Replace("-", "");

                            using (BinaryReader reader = new BinaryReader(fileStream))
                            {
                                // Example: a 3,000,000-byte file seeks to 1,976,000 and reads the
                                // final 1,024,000 bytes. If the file is under two blocks long,
                                // head and tail overlap.
                                reader.BaseStream.Seek(fileSize - readFirstBlockSize, SeekOrigin.Begin);
                                sampleTailData = reader.ReadBytes(readFirstBlockSize);
                                failSecondHalf = BitConverter.ToString(hasher.ComputeHash(sampleTailData)).Replace("-", "");
                            }

                            // Adding file size helps reducing likelihood of hashes matching incorrectly
                            string failCombined = failFirstHalf + failSecondHalf + fileSize;
                            // The result is MD5 over ASCII text of head-hex + tail-hex + decimal
                            // size, for example 32 hex + 32 hex + "3000000". Two files with equal
                            // head and tail but different sizes therefore differ.
                            value = hasher.ComputeHash(Encoding.ASCII.GetBytes(failCombined));
                        }
                    }
                    else
                    {
                        // Small files get a plain MD5 of their whole content, so their value
                        // equals a standard MD5 of the file.
                        using (MD5 md5 = MD5.Create())
                        {
                            value = md5.ComputeHash(failBuffer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as a locked or vanished file are logged with the path. value keeps
                // whatever it held, which is all zeros if no hash was computed yet.
                Log.Exception(ex.Message + path, ex);
            }
            return value;
        }

        /// <summary>
        /// The GetHashString
        /// </summary>
        /// <param name="bytes">The bytes<see cref="byte[]"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string GetHashString(byte[] bytes)
        {
            // Example: bytes {0xAB, 0x01} become "AB01". This is the same uppercase, dash-free
            // format used inside GenerateMD5HashByteArray.
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// The ProcessOpsQueue
        /// </summary>
        public static void ProcessOpsQueue()
        {
            ServiceConsole.WriteLine("Starting Process ThreatOpsQueue");
            // Blocks the calling thread and polls once per second until Cache.IsRunning turns
            // false.
            while (Cache.IsRunning == true)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));
                // Rechecks after the sleep so shutdown does not start another drain pass.
                if (Cache.IsRunning == false) break;
                // Drains the whole queue each pass. Each item is checked against TL policies first
                // (flagged true) and then against client policies, so TL matches are acted on
                // first.
                while (Cache.ThreatOpsQueue.TryDequeue(out var opsItem))
                {
                    //Process TL OpsPolicies
                    ProcessOpsPolicies(opsItem, Cache.TLOpsPolicies, true);
                    //Process Client OpsPolicies
                    ProcessOpsPolicies(opsItem, Cache.ClientOpsPolicies);
                }
            }
        }

        /// <summary>
        /// The ProcessOpsPolicies
        /// </summary>
        /// <param name="opsItem">The opsItem<see cref="OpsItem"/></param>
        public static void ProcessOpsPolicies(OpsItem opsItem, List<OpsPolicy> opsPolicies, bool istlPolicies = false)
        {
            // Null or empty policy lists end the call at once, before any risk lookup or
            // threat-level work.
            if (opsPolicies is null || !opsPolicies.Any()) return;
            // The computer threat level is the sum of all per-policy contributions stored in
            // Cache.OpsThreatLevels. It is recomputed after actions below, because matching can
            // add to it.
            opsItem.CurrentThreatLevel = Cache.OpsThreatLevels.Sum(i => i.Value).ToSafeInt();
            var opsPolicyMatches = new List<OpsPolicyMatch>();
            //riskApplication
            var opsItemsList = new List<OpsItem>();
            opsItemsList.Add(opsItem);
            // Fills Cache.ApplicationRisks for this item before conditions run, so Category,
            // Country and Risk conditions can see the risk data.
            RetrieveRiskApplication(opsItemsList, opsPolicies);
            foreach (var policy in opsPolicies)
            {
                try
                {
                    if (Cache.ExclusionOpsPolicies.Any())
                    {
                        // Exclusions with an empty OpsPolicyIdList apply to every policy. Others
                        // apply only to the listed policy ids. Each becomes an Any-match condition
                        // on its ExclusionTarget.
                        var exclusionPolicyConditions = new List<OpsPolicyCondition>(Cache.ExclusionOpsPolicies
                            .Where(i => !i.OpsPolicyIdList.Any() || i.OpsPolicyIdList.Contains(policy.OpsPolicyId))
                            .Select(i => new OpsPolicyCondition()
                            {
                                OpsConditionId = i.OpsConditionId,
                                Value = i.ExclusionTarget,
                                OpsConditionMatch = OpsConditionMatch.Any,
                                OpsConditionOperator = i.OpsConditionOperator
                            }));
                        // If any applicable exclusion matches, the policy is skipped for this item
                        // without recording an occurrence.
                        if (ConditionBuilder.ProcessCondition(OpsConditionMatch.Any, opsItem, exclusionPolicyConditions)) continue;
                    }

                    var conditionMatch = new List<IGrouping<OpsConditionMatch, OpsPolicyCondition>>();

                    // OccurrenceNotReached lets a policy stay silent until it has matched a set
                    // number of times. Only the first such condition's Value is used as the
                    // threshold.
                    if (policy.OpsPolicyConditions.Any(i => i.OpsConditionId == (int)OpsConditionType.OccurrenceNotReached))
                    {
                        var occurrences = Cache.OpsOccurrences.Where(i => i.OpsPolicyID == policy.OpsPolicyId).Count();
                        var occurrencesReached = policy.OpsPolicyConditions.First(i => i.OpsConditionId == (int)OpsConditionType.OccurrenceNotReached).Value.ToSafeInt();
                        // Example: a threshold of 3 with 2 recorded occurrences lets a match
                        // record a third occurrence and stay silent. At 3 recorded, this branch is
                        // skipped and normal evaluation runs.
                        if (occurrences < occurrencesReached)
                        {
                            conditionMatch = policy.OpsPolicyConditions.Where(i => i.OpsConditionId != (int)OpsConditionType.OccurrenceNotReached)
                                .GroupBy(i => i.OpsConditionMatch).ToList();
                            // Conditions are grouped by their match mode, and every group must
                            // pass with its own mode (for example Any or All) for the policy to
                            // match.
                            if (conditionMatch.All(r => ConditionBuilder.ProcessCondition(r.Key, opsItem, r.Select(condition => condition))))
                            {
                                // Below the threshold, a match only counts toward the total, and
                                // no actions are produced.
                                Cache.OpsOccurrences.Add(new OpsPolicyOccurences() { OpsPolicyID = policy.OpsPolicyId, DateTime = DateTime.UtcNow });
                                continue;
                            }
                        }
                    }

                    // The normal pass removes only OccurrenceReached conditions. Any
                    // OccurrenceNotReached condition stays in the list given to ConditionBuilder.
                    conditionMatch = policy.OpsPolicyConditions.Where(i => i.OpsConditionId != (int)OpsConditionType.OccurrenceReached)
                        .GroupBy(i => i.OpsConditionMatch).ToList();

                    // Any failing group means the policy does not match this item.
                    if (!conditionMatch.All(r => ConditionBuilder.ProcessCondition(r.Key, opsItem, r.Select(condition => condition))))
                    {
                        continue;
                    }

                    // The match cache suppresses repeated alerts for the same item and policy key,
                    // unless caching is disabled in settings.
                    if (!Reg.DisableOpsCache)
                    {
                        var key = GetOpsCacheKey(opsItem, policy.OpsPolicyId);
                        if (!Cache.OpsConditionMatch.Contains(key))
                        {
                            // The first match for a key is stored in memory and persisted through
                            // OpsDB, and then goes on to produce actions.
                            Cache.OpsConditionMatch.Add(key);
                            OpsDB.InsertOpsConditionMatch(key);
                        }
                        else
                        {
                            // For a repeat key, an empty check-in cache suppresses the match
                            // outright.
                            if (Cache.OpsConditionCheckinCache.Any())
                            {
                                // A repeat is also suppressed when the key was checked in between
                                // the last service check-in and now.
                                if (Cache.OpsConditionCheckinCache.ContainsKey(key) && Cache.OpsConditionCheckinCache[key].ToSafeDateTime().IsBetween(Cache.LastServiceCheckinDate, DateTime.UtcNow))
                                {
                                    continue;
                                }
                                else
                                {
                                    // Otherwise the whole check-in cache is cleared, not just this
                                    // key, and the repeat match goes on to produce actions.
                                    Cache.OpsConditionCheckinCache.Clear();
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }

                    }

                    // The occurrence is recorded before counting, so Occurrences includes this
                    // match. For example, the first alerting match yields 1.
                    Cache.OpsOccurrences.Add(new OpsPolicyOccurences() { OpsPolicyID = policy.OpsPolicyId, DateTime = DateTime.UtcNow });
                    opsItem.Occurrences = Cache.OpsOccurrences.Where(i => i.OpsPolicyID == policy.OpsPolicyId).Count();

                    var opsPolicyActionItems = new List<OpsPolicyAction>();
                    // In DisableOpsAlerts maintenance mode, the policy's own actions are dropped
                    // and only the alert action from AddAlertAction is sent.
                    if (ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.DisableOpsAlerts, ""))
                    {
                        OpsPolicyAction opsPolicyAction = AddAlertAction(policy);
                        opsPolicyActionItems.Add(opsPolicyAction);
                    }
                    else
                    {
                        // An alert action is added unless the policy already carries a ForceAlert
                        // action, which itself appears in the copied list below.
                        if (!policy.OpsPolicyActions.Any(i => i.OpsActionId == (int)ActionOptions.ForceAlert))
                        {
                            OpsPolicyAction opsPolicyAction = AddAlertAction(policy);
                            opsPolicyActionItems.Add(opsPolicyAction);
                        }
                        foreach (var itemAction in policy.OpsPolicyActions)
                        {
                            OpsPolicyAction opsPolicyActionItem = new OpsPolicyAction
                            {
                                OpsActionId = itemAction.OpsActionId,
                            };
                            bool basicRemediation = false;
                            // For these four remediation actions, basicRemediation is true only
                            // when a Host data field is present. A null field list yields false.
                            if (itemAction.OpsActionId.IsIn((int)ActionOptions.AclBeToken, (int)ActionOptions.AclFinToken, (int)ActionOptions.Revert, (int)ActionOptions.QuitProcess))
                            {
                                basicRemediation = itemAction.OpsPolicyActionDataFields?
                                .Any(i => i.OpsActionDataFieldId == (int)ActionDataFields.Host) ?? false;
                            }
                            foreach (var field in itemAction.OpsPolicyActionDataFields)
                            {
                                OpsPolicyActionDataField opsPolicyActionDataField = new OpsPolicyActionDataField
                                {
                                    OpsActionDataFieldId = field.OpsActionDataFieldId
                                };
                                // A Discreet action's Function field contributes its numeric value
                                // to the computer threat level for this policy.
                                if (itemAction.OpsActionId == (int)ActionOptions.Discreet && opsPolicyActionDataField.OpsActionDataFieldId == (int)ActionDataFields.Function)
                                {
                                    // TryAdd keeps the first value stored per policy id. Later
                                    // matches of the same policy do not change that policy's
                                    // contribution.
                                    Cache.OpsThreatLevels.TryAdd(policy.OpsPolicyId, (opsPolicyActionDataField.Value ?? field.Value).ToSafeInt());
                                }
                                // Field values are copied with variables filled in from the
                                // current item, and basicRemediation selects the remediation form
                                // of the substitution.
                                opsPolicyActionDataField.Value = ReplaceVariables(opsPolicyActionDataField.Value ?? field.Value, opsItem, basicRemediation);
                                opsPolicyActionItem.OpsPolicyActionDataFields.Add(opsPolicyActionDataField);
                            }
                            opsPolicyActionItems.Add(opsPolicyActionItem);
                        }
                    }

                    // Recomputed so the reported threat level includes any contribution just added
                    // by this policy.
                    opsItem.CurrentThreatLevel = Cache.OpsThreatLevels.Sum(i => i.Value).ToSafeInt();
                    if (TLService.Debug)
                    {
                        Log.InfoNoCache($"Ops Policy: {policy.PolicyName} (OpsPolicyId: {policy.OpsPolicyId}) matched OpsItem - PolicyName: {opsItem.PolicyName} FullPath: {opsItem.FullPath} "
                            + $" ProcessPath: {opsItem.ProcessPath} ComputerThreatLevel: {opsItem.CurrentThreatLevel}");
                    }
                    // The item snapshot is taken per match, after Occurrences and
                    // CurrentThreatLevel were updated for this policy.
                    var itemDto = new EvroRiaItemDTO(opsItem);
                    opsPolicyMatches.Add(new OpsPolicyMatch()
                    {
                        OrganizationId = Cache.ComputerSettings.OrganizationId.ToSafeGuid(),
                        OpsPolicyId = policy.OpsPolicyId,
                        OpsPolicyName = policy.PolicyName,
                        IsTLPolicy = istlPolicies,
                        Occurrences = opsItem.Occurrences,
                        ComputerThreatLevel = opsItem.CurrentThreatLevel,
                        DateTime = opsItem.DateTime,
                        Actions = opsPolicyActionItems,
                        ItemDTO = itemDto
                    });
                }
                catch (Exception ex)
                {
                    // A failure in one policy is logged and the loop moves on to the next policy,
                    // so other policies still get evaluated.
                    Log.Exception(ex);
                }
            }

            // All matches for this item and policy list are handed off together in one call, and
            // only when at least one policy matched.
            if (opsPolicyMatches.Any())
            {
                ThreatOpsActionProcessing(opsPolicyMatches, opsItem);
            }

        }

        private static void RetrieveRiskApplication(List<OpsItem> opsItems, IEnumerable<OpsPolicy> opsPolicies)
        {
            try
            {
                // The remote lookup runs only when some policy uses a Category, Country or Risk
                // condition. An empty item list also returns at once.
                if (opsItems.Count == 0 || !opsPolicies.SelectMany(opc => opc.OpsPolicyConditions).Any(CheckExistConditions))
                    return;
                List<UniqueEvroRiaItemDTO> opsItemsDto = new List<UniqueEvroRiaItemDTO>();
                foreach (var item in opsItems)
                {
                    // Skips item types that cannot carry risk data, and items already known from
                    // cached risks or core file hashes, to avoid repeat lookups.
                    if (ShouldIgnoreOpsItem(item)) continue;
                    var itemDto = new EvroRiaItemDTO(item);
                    var uniqueItem = new UniqueEvroRiaItemDTO(item.GetHashCode(), itemDto);
                    // Items are de-duplicated by GetHashCode, so two items with equal hash codes
                    // produce a single request entry.
                    if (opsItemsDto.All(i => i.Id != uniqueItem.Id))
                        opsItemsDto.Add(uniqueItem);
                }
                if (opsItemsDto.Count > 0)
                {
                    // A Risk/Application call to the Apps service, with 10000 passed as the
                    // timeout argument and an empty dictionary as the fallback result. On that
                    // fallback, the loop below adds nothing.
                    var risk = Rest.Post<Dictionary<int, RiskApplication>>(TargetApi.Apps, "Risk/Application", opsItemsDto, null, 10000, new Dictionary<int, RiskApplication>());
                    foreach (var riskApplication in risk)
                    {
                        ApplicationRisk ar = new ApplicationRisk()
                        {
                            MatchingApplicationIds = riskApplication.Value.MatchingApplicationIds,
                            RiskTypeIds = riskApplication.Value.RiskTypeIds
                        };
                        if (riskApplication.Value.ResearchApplication?.ResearchInformation != null)
                        {
                            foreach (var kvp in riskApplication.Value.ResearchApplication.ResearchInformation)
                            {
                                // Research keys are compared as uppercase text. One listed key
                                // feeds Categories and the other feeds CountryCodes, and all other
                                // keys are ignored.
                                switch (kvp.Key.ToString().ToUpper())
                                {
                                    case "7CAEE11B-2791-41F4-B45C-7E130DC484AD":
                                        ar.Categories.AddRange(kvp.Value);
                                        break;
                                    case "3BBE7A26-9482-4219-93ED-CD3524DB5495":
                                        ar.CountryCodes.AddRange(kvp.Value);
                                        break;
                                }
                            }
                        }
                        // The response key is used as the cache key. An exception here or above is
                        // caught below and stops processing of the remaining entries.
                        Cache.ApplicationRisks.Add(riskApplication.Key, ar);
                    }
                }
            }
            catch (Exception ex)
            {
                // Lookup failures are logged only, and policy evaluation then proceeds without the
                // missing risk data.
                Log.Exception(ex);
            }
        }

        private static bool CheckExistConditions(OpsPolicyCondition opc)
        {
            // True for the three condition types that rely on risk data fetched by
            // RetrieveRiskApplication.
            return opc.OpsConditionId.IsIn((int)OpsConditionType.Category, (int)OpsConditionType.Country, (int)OpsConditionType.Risk);
        }


        private static bool ShouldIgnoreOpsItem(OpsItem item)
        {
            // An item is ignored when its action is not Install, Execute or Elevate, when its
            // EvroRiaHash (as a Guid) is already among the matching ids of any cached risk, or
            // when the hash is listed in CoreFileHash.
            return item.ActionType.IsNotIn((int)ActionType.Install, 
                (int)ActionType.Execute, (int)ActionType.Elevate) 
                || Cache.ApplicationRisks.Any(r => r.Value.MatchingApplicationIds.Contains(item.EvroRiaHash.ToSafeGuid()))
                || Cache.CoreFileHash.ContainsKey(item.EvroRiaHash);
        }
    }
}
