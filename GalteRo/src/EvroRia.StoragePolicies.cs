/*
 * Reads storage policies from a JSON file beside the assembly and turns the enabled ones into
 * lists of file paths to include in and exclude from monitoring. LoadStoragePoliciesFromFile
 * deserializes the file and passes the list to InitializeStoragePolicies. That method clears
 * Cache.IncludedStorageFilePaths and calls SetPolicyMonitoredFilePaths for each enabled policy,
 * which fills the cache and a local exclude list. It then hands the results to evroRia and sets
 * the AD group registry flags. Cache.StoragePolicies is replaced only when initialization returns
 * true.
 */
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalteRo
{
	public partial class EvroRia
	{
		public static void LoadStoragePoliciesFromFile()
		{
			try
			{
				if (TLService.HasStorageControl || TLService.HasStorageAudit)
				{
					ServiceConsole.WriteLine("Loaded Storage Policies from files");
					if (!File.Exists(SysInfo.AssemblyPath + "\\storagepolicies.txt"))
					{
						Log.Warning("Storage Policy file missing.");
						return;
					}
					var json = File.ReadAllText(SysInfo.AssemblyPath + "\\storagepolicies.txt");

					var storagePolicies = JsonConvert.DeserializeObject<List<StoragePolicy>>(json);

					// A file holding the JSON literal null deserializes to null; in that case, or
					// when initialization fails, the previously cached policies stay in place.
					if (storagePolicies != null && InitializeStoragePolicies(storagePolicies))
						Cache.StoragePolicies = storagePolicies;
				}
			}
			catch (Exception ex)
			{
				// Read and parse errors are logged and swallowed, so callers never see a failure.
				Log.Exception(ex, "LoadStoragePoliciesFromFile");
			}
		}

		public static bool InitializeStoragePolicies(List<StoragePolicy> storagePolicies)
		{
			// Returning here leaves the include cache untouched.
			if (!TLService.HasStorageControl && !TLService.HasStorageAudit) return false;

			try
			{
				// Cleared before the rebuild so paths from an earlier policy set do not linger,
				// and so the duplicate checks in SetPolicyMonitoredFilePaths start empty.
				Cache.IncludedStorageFilePaths.Clear();

				if (TLService.HasStorageControl || TLService.HasStorageAudit)
				{
					List<string> excludedFilePaths = new List<string>();

					foreach (var policy in storagePolicies)
					{

						if (TLService.HasThreatOps)
						{
							// Reset first, so a policy with no matching ops action policy ends up
							// null rather than keeping an old value.
							policy.IsOpsEnabled = null;
							var fd = Cache.OpsActionPolicies.FirstOrDefault(x => x.TLOpsPolicy.PublishedTLOpsPolicyId.ToString() == policy.PolicyId);
							if (fd != null)
							{
								policy.IsOpsEnabled = fd.IsEnabled;
							}
						}

						// Disabled policies still get IsOpsEnabled refreshed and still count
						// toward the AD group flags below, but add no paths.
						if (!policy.IsCurrentStateEnabled)
						{
							continue;
						}

						SetPolicyMonitoredFilePaths(policy, excludedFilePaths);
					}

					evroRia.SetExcludeMonitoredFilePaths(excludedFilePaths);
					evroRia.SetMonitoredFilePaths();

					HasStorageADGroups = storagePolicies.Any(x => x.ADGroupIds != null && x.ADGroupIds.Any());
					HasStorageAzureADGroups = storagePolicies.Any(x => x.AzureADGroups != null && x.AzureADGroups.Any());

					// The flag is 1 if either the general policies or the storage policies use AD
					// groups.
					Reg.EnableADGroups = (HasPolicyADGroups || HasStorageADGroups) ? 1 : 0;
					Reg.EnableAzureADGroups = (HasPolicyAzureeADGroups || HasStorageAzureADGroups) ? 1 : 0;
				}

			}
			catch (Exception ex)
			{
				Log.Exception(ex, "InitializeStoragePolicies");
				return false;
			}


			return true;
		}

		public static void SetPolicyMonitoredFilePaths(StoragePolicy policy, List<string> excludedFilePaths)
		{
			if (!string.IsNullOrEmpty(policy.Paths))
			{
				// Blank lines are dropped, but a line of only spaces survives and trims to an
				// empty path.
				string[] paths = policy.Paths.Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

				if (paths != null)
					foreach (string path in paths)
					{
						string spath = path.Trim();

						// An unconditional block, with no logging and no user, process, serial or
						// device filter, excludes the path. Whichever policy claims a path first
						// wins.
						if (!policy.LogAction && policy.ActionId == ((int)ActionTypeEnum.Block).ToString() &&
						   string.IsNullOrEmpty(policy.Users) && string.IsNullOrEmpty(policy.Processes) &&
						   string.IsNullOrEmpty(policy.SerialNumber) && string.IsNullOrEmpty(policy.DeviceType))
						{
							if (!excludedFilePaths.Contains(spath) && !Cache.IncludedStorageFilePaths.Contains(spath))
							{
								// UNC path \\srv\share becomes \device\mup\srv\share and
								// \device\hgfs\srv\share.
								if (spath.StartsWith("\\\\"))
								{
									string pathVMWare = spath.Replace("\\\\", "\\device\\mup\\");
									string pathParallels = spath.Replace("\\\\", "\\device\\hgfs\\");

									excludedFilePaths.Add(pathVMWare);
									excludedFilePaths.Add(pathParallels);
								}
								else
								{
									excludedFilePaths.Add(spath);
								}
								ServiceConsole.WriteLine("Excluding path:" + spath + "; Policy:" + policy.PolicyName);
							}
						}
						else if (policy.LogAction && !spath.StartsWith("\\\\") && !spath.StartsWith("*"))
						{
							// Logged local paths are included as typed. Logged paths starting with
							// * match no branch and are ignored.
							if (!excludedFilePaths.Contains(spath) && !Cache.IncludedStorageFilePaths.Contains(spath))
							{
								Cache.IncludedStorageFilePaths.Add(spath);
								ServiceConsole.WriteLine("Including path:" + spath + "; Policy:" + policy.PolicyName);
							}
						}
						else if (policy.LogAction && spath.StartsWith("\\\\"))
						{
							// Logged UNC paths are included in three device forms, each checked
							// for duplicates on its own.
							string pathVMWare = spath.Replace("\\\\", "\\device\\mup\\");
							string pathParallels = spath.Replace("\\\\", "\\device\\hgfs\\");
							string pathSBX = spath.Replace("\\\\", "\\device\\LanmanRedirector\\");

							if (!excludedFilePaths.Contains(pathVMWare) && !Cache.IncludedStorageFilePaths.Contains(pathVMWare))
							{
								Cache.IncludedStorageFilePaths.Add(pathVMWare);

								ServiceConsole.WriteLine("Including path:" + spath + "; Policy:" + policy.PolicyName);
							}
							if (!excludedFilePaths.Contains(pathParallels) && !Cache.IncludedStorageFilePaths.Contains(pathParallels))
							{
								Cache.IncludedStorageFilePaths.Add(pathParallels);

								ServiceConsole.WriteLine("Including path:" + spath + "; Policy:" + policy.PolicyName);
							}
							if (!excludedFilePaths.Contains(pathSBX) && !Cache.IncludedStorageFilePaths.Contains(pathSBX))
							{
								Cache.IncludedStorageFilePaths.Add(pathSBX);

								ServiceConsole.WriteLine("Including path:" + spath + "; Policy:" + policy.PolicyName);
							}
						}
						else if (!policy.LogAction && policy.ActionId == ((int)ActionTypeEnum.Allow).ToString())
						{
							// An allow policy without logging includes the path as typed, UNC or
							// not.
							if (!excludedFilePaths.Contains(spath) && !Cache.IncludedStorageFilePaths.Contains(spath))
							{
								Cache.IncludedStorageFilePaths.Add(spath);
								ServiceConsole.WriteLine("Including path:" + spath + "; Policy:" + policy.PolicyName);
							}
						}
					}
			}
		}
	}
}
