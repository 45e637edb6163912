/*
 * Turns the client and TL ops policies into monitoring settings. Event IDs and log names come only
 * from enabled conditions of enabled policies, and the event log watcher restarts only when either
 * list differs from the cached one. When no policy is enabled, the watcher is stopped instead. The
 * method then rebuilds the lowercased file paths, creates canary files not already covered, pushes
 * registry paths only when their joined pattern changes, and refreshes TL file paths before
 * SetMonitoredFilePaths. ResetOpsCacheObjects clears the stored condition matches in the database,
 * then in memory, then the positive cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class EvroRia
    {
        private static void SetOpsEventConditions()
        {
            ServiceConsole.WriteLine("Setting Ops Event Conditions.");
            try
            {
                // Union is deferred and removes duplicates by default equality, so both policy
                // lists are re-read on every later use of opsPolicies in this method.
                var opsPolicies = Cache.ClientOpsPolicies.Union(Cache.TLOpsPolicies);
                if (opsPolicies.Any(op => op.Enabled))
                {
                    var opsPolicyConditions = opsPolicies.Where(op => op.Enabled).SelectMany(op => op.OpsPolicyConditions);

                    // int.Parse throws FormatException on a non-numeric value. The outer catch
                    // then logs it, and none of the later steps run.
                    var newOpsConditionEventIds = opsPolicyConditions.Where(opc => opc.IsEnabled && opc.Type == "Windows Event ID")
                                                        .Select(opc => int.Parse(opc.Value)).ToList();
                    var newOpsEventLogName = opsPolicyConditions.Where(opc => opc.IsEnabled && opc.Type == "Event Log Name")
                                                        .Select(opc => opc.Value).ToList();

                    if (Cache.OpsConditionEventIds.IsDifferent(newOpsConditionEventIds) ||
                        Cache.OpsEventLogName.IsDifferent(newOpsEventLogName))
                    {
                        Cache.OpsConditionEventIds = newOpsConditionEventIds;
                        Cache.OpsEventLogName = newOpsEventLogName;

                        WindowsEventLogWatcher.RestartWindowsEventLogWatcher();

                        if (TLService.Debug)
                            Log.InfoNoCache($"Windows Event Log Watcher Initialized. Number of EventIds: {newOpsConditionEventIds.Count}. EventIds being watched: {string.Join(", ", newOpsConditionEventIds)}");
                    }
                }
                else
                {
                    // Only the watcher is stopped. The cached event IDs and log names stay as they
                    // were, so a later run compares against the old lists.
                    WindowsEventLogWatcher.EndWindowsEventLogWatcher();
                }

                Cache.IncludedOpsFilePaths.Clear();
                foreach (var opsPolicy in opsPolicies)
                {
                    // This step checks only each condition's IsEnabled and not the policy's
                    // Enabled flag, unlike the event-ID step.
                    if (opsPolicy.OpsPolicyConditions.Any(p => p.IsEnabled && p.Type == "File Path"))
                    {
                        Cache.IncludedOpsFilePaths.AddRange(opsPolicy.OpsPolicyConditions.Where(p => p.IsEnabled && p.Type == "File Path").Select(p => p.Value.ToLower()));
                    }
                }


                Cache.OpsCanaryFileConditions.ClearAndAddRange(opsPolicies.SelectMany(op => op.OpsPolicyConditions.Where(p => p.Type == "Canary File")));
                if (Cache.OpsCanaryFileConditions.Any())
                {
                    foreach (var opsCanaryFilePath in Cache.OpsCanaryFileConditions)
                    {
                        // The comparison is on lowercased values, so a canary path already listed
                        // as a File Path, in any letter case, gets no file created. A canary value
                        // repeated across policies is created only once, because it is added right
                        // after creation.
                        if (!Cache.IncludedOpsFilePaths.Contains(opsCanaryFilePath.Value.ToLower()))
                        {
                            CreateCanaryFile(opsCanaryFilePath.Value);
                            Cache.IncludedOpsFilePaths.Add(opsCanaryFilePath.Value.ToLower());
                        }
                    }
                }

                var registryKeys = new List<string>();

                if (opsPolicies.Any(op => op.OpsPolicyConditions.Where(opc => opc.Type == "Registry Path").Any()))
                {
                    registryKeys.AddRange(opsPolicies.SelectMany(op => op.OpsPolicyConditions.Where(opc => opc.Type == "Registry Path"))
                                                                        .Select(opc => opc.Value));
                }

                // When there are no keys but a non-empty pattern is cached, the joined pattern is
                // "" and differs from the cache. An empty list is then pushed and the cache is
                // cleared. Keys ["A","B"] give "A;B", so the same keys in a different order also
                // count as a change.
                if (registryKeys.Count > 0 || !string.IsNullOrEmpty(Cache.OpsRegistryConditionsPattern))
                {
                    var registryConditionsPattern = string.Join(";", registryKeys);
                    if (registryConditionsPattern != Cache.OpsRegistryConditionsPattern)
                    {
                        evroRia.SetMonitoredRegistryPaths(registryKeys);
                        Cache.OpsRegistryConditionsPattern = registryConditionsPattern;
                    }
                }

                Cache.TLOpsFilePaths.ClearAndAddRange(opsPolicies.SelectMany(op => op.OpsPolicyConditions.Where(opc => opc.Type == "TL File Path"))
                                                                        .Select(opc => opc.Value.ToLower()));

                // Runs on every pass, whether or not any path list changed.
                evroRia.SetMonitoredFilePaths();
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown, so steps completed before the failure stay
                // applied. For example, IncludedOpsFilePaths may be cleared but not refilled.
                Log.Exception(ex, "SetOpsEventConditions");
            }
        }

        private static void ResetOpsCacheObjects()
        {
            ServiceConsole.WriteLine("Resetting Ops Policy Cache Object in DB.");
            try
            {
                // The database rows are deleted first. If that throws, the in-memory matches and
                // the positive cache are left untouched.
                OpsDB.DeleteAllOpsConditionMatch();
                Cache.OpsConditionMatch.Clear();
                evroRia.ClearPositiveCache();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "ResetOpsCacheObjects");
            }
        }
    }
}
