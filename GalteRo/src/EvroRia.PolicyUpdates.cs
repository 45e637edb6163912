/*
 * Keeps a service's local state in step with its server and its own files. One loop watches for an
 * override file whose SHA-256 matches a configured value, and another runs configuration manager
 * policies on a timer. Other routines reinstall or restart a driver, persist and resubmit offline
 * permission requests, and refresh configuration manager, network access and storage policies.
 * Each policy kind follows the same order: when the server's version exceeds the one in Reg, the
 * JSON is downloaded to a file beside the assembly, that file is loaded into Cache, and only then
 * is the new version stored. A failed download therefore leaves the versions apart and is retried
 * on the next call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{

	public partial class EvroRia
	{
		/// <summary>
		/// Blocks the calling thread, polling every 10 seconds while Cache.IsRunning. Any override
		/// file present at startup is deleted first, so an override is honoured only once the file
		/// is written again during this run.
		/// </summary>
		public static void CheckEvroRiaOverride()
		{
			string directory = CALTADEX.Service.Utilities.SysInfo.ProgramData + @"\EvroRia";
			string file = CALTADEX.Service.Utilities.SysInfo.ProgramData + @"\EvroRia\override.txt";

			// Failures creating the folder or deleting the file are swallowed so the polling loop
			// still starts.
			try
			{
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}

				if (File.Exists(file))
				{
					File.Delete(file);
				}
			}
			catch
			{
			}
			
			while (Cache.IsRunning)
			{
				Thread.Sleep(TimeSpan.FromSeconds(10));

				// Checked again after the sleep so a shutdown during the wait ends the loop before
				// any override state is touched.
				if (!Cache.IsRunning)
					return;

				try
				{
					string fileContent = "";
					if(File.Exists(file))
					{
						fileContent = File.ReadAllText(file);
					}
					else
					{
						//Reset Override Status
						if(EvroRiaOverride)
						{
							// Without the file, an active override is switched off, tamper
							// protection is set up again and the positive cache is cleared, so
							// decisions made during the override are not reused.
							EvroRiaOverride = false;
							SetupTamperProtection();
                            evroRia.ClearPositiveCache();
                        }
						
						OverrideCodeUsed = false;
					}

					// Both values must be non-empty; with an empty ORC the override can never turn
					// on.
					if (!string.IsNullOrEmpty(fileContent) && !string.IsNullOrEmpty(Cache.ComputerSettings.ORC))
					{
						// Once on, the hash is not recomputed each cycle; the override stays until
						// the file disappears or an exception occurs.
						if (!EvroRiaOverride)
						{
							// The file text is hashed exactly as read, including any trailing
							// newline. The uppercased result is compared case-sensitively with
							// ORC, so a match needs ORC in that same uppercase form.
							EvroRiaOverride = Crypto.GenerateSha256(fileContent).ToUpper() == Cache.ComputerSettings.ORC;

							if (EvroRiaOverride)
							{
								OverrideCodeUsed = true;
								SetupTamperProtection();
							}
						}
					}									
				}
				catch (Exception ex)
				{
                    // Any failure during a cycle drops the override, and the loop carries on.
                    EvroRiaOverride = false;
					Log.Exception(ex);

                    ServiceConsole.WriteLine("CheckEvroRiaOverride-" + ex.Message);
				}
			}
		}

        /// <summary>
        /// The status is read once. A status of -1 leads to a reinstall from the INF beside the
        /// assembly, and a status of 2 leads to a restart. With stopService true, the restart is
        /// followed by ending the whole process.
        /// </summary>
        public static void RecoverStoppedDriver(bool stopService = true)
		{
			try
			{
				int status = ServiceHelper.GetDriverStatus("EvroRiaDriver");

				try
				{
                    if (status == -1)
					{
                        Log.Warning("Driver is missing attempting recovery");

                        if (File.Exists(CALTADEX.Service.Utilities.SysInfo.SystemPath + "\\drivers\\evroriadriver.sys"))
                            File.Delete(CALTADEX.Service.Utilities.SysInfo.SystemPath + "\\drivers\\evroriadriver.sys");

                        //Download Service New Files
                        if (!CALTADEX.Service.Utilities.Helpers.ServiceUpdate.ValidateEvroRiaFiles(false))
                        {
                            // The update is processed only when file validation reports false.
                            CALTADEX.Service.Utilities.Helpers.ServiceUpdate.ProcessUpdate();
                        }

                        ServiceConsole.WriteLine("Driver is not installed. Installing the driver.");

						string commandToRun = CALTADEX.Service.Utilities.SysInfo.SystemPath + "\\RUNDLL32.EXE SETUPAPI.DLL,InstallHinfSection DefaultInstall 128 " + CALTADEX.Service.Utilities.SysInfo.AssemblyPath + "\\EvroRiaDriver.inf";
						ProcessStartInfo processInfo = new ProcessStartInfo();
						processInfo.Verb = "RunAs";
						processInfo.FileName = "cmd"; //cmd.exe
						processInfo.Arguments = "/C " + commandToRun;
						processInfo.CreateNoWindow = true;

						// WaitForExit blocks until the installer finishes, so the file check below
						// sees its result.
						using (Process installerProcess = Process.Start(processInfo))
						{
							installerProcess.WaitForExit();
						}
					}
				}
				catch (Exception ex)
				{
					// An install failure is logged, and the method still goes on to the file check
					// and the restart step.
					Log.Exception(ex);
				}

                //Make sure the files are recovered too
                if (!File.Exists(CALTADEX.Service.Utilities.SysInfo.SystemPath + "\\drivers\\evroriadriver.sys"))
                {
                    //Download Service New Files
                    if (!CALTADEX.Service.Utilities.Helpers.ServiceUpdate.ValidateEvroRiaFiles(false))
                    {
                        CALTADEX.Service.Utilities.Helpers.ServiceUpdate.ProcessUpdate();
                    }
                }

                try
				{
					// This uses the status read before any reinstall, so a reinstall above does
					// not change whether the restart runs.
					if (status == 2)
					{
						ServiceHelper.RestartService("EvroRiaDriver", 30000);

						if (stopService)
						{
							// Ends the process with exit code -1, so nothing after this call runs
							// in the caller.
							Environment.Exit(-1);
						}
					}
				}
				catch (Exception ex)
				{
                    Log.Exception(ex);
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		

		public static void UpdateConfigurationManagerPolicies()
		{
			try
			{
				// Because && binds tighter than ||, this reads as (neither feature licensed) ||
				// already updating.
				if (!TLService.HasBriteRen && !TLService.HasConfigurationManagement || _updatingCMPolicies)
				{
					return;
				}

				_updatingCMPolicies = true;

				// For example, with server version 7 and stored version 6 a download runs. A
				// failed download leaves Reg at 6, so the next call tries again.
				if (Cache.ComputerSettings.TWPolicyVersion > Reg.TWPolicyVersion)
				{
					if (DownloadConfigurationManagerPolicies())
					{
						LoadConfigurationManagerPoliciesFromDisk();
						// The version is stored only after the file has loaded, so a newer version
						// is never recorded without its policies.
						Reg.TWPolicyVersion = Cache.ComputerSettings.TWPolicyVersion;
					}
					
					// Processing is queued whenever a newer version was seen, even if the download
					// failed; it then works on whatever Cache already holds.
					Task.Factory.StartNew(() => ProcessConfigurationManagerPolicies());
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			finally 
			{ 
				_updatingCMPolicies = false;
			}
		}

		 
		/// <summary>
		/// Blocks while Cache.IsRunning. A stored interval of 0 is replaced with 5 minutes. If the
		/// last check was at time T, processing runs on the first wake-up at or after T plus 5
		/// minutes.
		/// </summary>
		public static void StartConfigurationManagerMonitorSchedule()
		{
			try
			{
				if(Reg.CMMonitorInterval == 0)
				{
					Reg.CMMonitorInterval = 5;
				}
            }
			catch(Exception ex)
			{
				Log.Exception(ex);
			}

			while (Cache.IsRunning)
			{
                if (DateTime.UtcNow >= Reg.CMMonitorLastChecked.AddMinutes(Reg.CMMonitorInterval))
                {
                    ProcessConfigurationManagerPolicies();
                }

                // The sleep length is read on every pass, so a changed refresh setting takes
                // effect on the next wait.
                Thread.Sleep(TimeSpan.FromSeconds(Cache.ComputerSettings.PolicyRefreshIntervalSeconds));
			}
		}


        /// <summary>
        /// On failure, Reg.TWPolicyVersion is set to the server version minus one, for example 7
        /// becomes 6. The version check in UpdateConfigurationManagerPolicies then passes again and
        /// the download is retried.
        /// </summary>
        public static bool DownloadConfigurationManagerPolicies()
        {
            bool result = false;

            try
            {
                //Download file
                string url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/ConfigurationManager/GetConfigurationPolicies?computerid=" + Reg.ComputerId + "&authkey=" + Reg.ComputerAuthKey;
                string jsonContent = GetStringFromWebServer(url, ApiHelper.APIUrl, "", false);

                // FileMode.Create truncates any previous file, which then holds the raw response
                // followed by a newline.
                using (FileStream file = new FileStream(SysInfo.AssemblyPath + @"\configurationmanagerpolicies.txt", FileMode.Create, FileAccess.Write))
                using (StreamWriter writer = new StreamWriter(file))
                {
                    writer.WriteLine(jsonContent);
                    file.Flush();
                }

                result = true;
            }
            catch (Exception ex)
            {
                //Reset the fucking reg
                Reg.TWPolicyVersion = Cache.ComputerSettings.TWPolicyVersion - 1;

                Log.Exception(ex);

                result = false;
            }

            return result;
        }

        /// <summary>
        /// Runs only when the BriteRen or configuration management feature is present.
        /// </summary>
        public static void LoadConfigurationManagerPoliciesFromDisk()
        {
            if (!TLService.HasBriteRen && !TLService.HasConfigurationManagement)
                return;

            if (File.Exists(SysInfo.AssemblyPath + @"\configurationmanagerpolicies.txt"))
            {
                string jsonContent = File.ReadAllText(SysInfo.AssemblyPath + @"\configurationmanagerpolicies.txt");

                // WriteLine appends a newline, so an empty list downloaded as "[]" is stored as
                // "[]\r\n" on Windows. This check treats that as having no policies and clears the
                // cache.
                if (!jsonContent.IsNullOrEmpty(true) && jsonContent != "[]\r\n")
                {
                    var policies = JsonConvert.DeserializeObject<List<TWPolicy>>(jsonContent);

                    foreach (var policy in policies)
                    {
                        // Each policy carries its attributes, attribute data and registry values
                        // as nested JSON strings. These are parsed into objects, and a null string
                        // or null result becomes an empty instance, so later code can skip null
                        // checks.
                        policy.Attributes = (policy.sAttributes == null) ? new CMAttributes() : JsonConvert.DeserializeObject<CMAttributes>(policy.sAttributes) ?? new CMAttributes();
                        policy.AttributeData = (policy.sAttributeData == null) ? new AttributeData() : JsonConvert.DeserializeObject<AttributeData>(policy.sAttributeData) ?? new AttributeData();
                        policy.RegistryValues = (policy.sRegistryValues == null) ? new List<RegistryValue>() : JsonConvert.DeserializeObject<List<RegistryValue>>(policy.sRegistryValues) ?? new List<RegistryValue>();
                    }

                    Cache.ConfigManagerPolicies = policies;
                }
                else
                {
                    Cache.ConfigManagerPolicies.Clear();
                }
            }
            else
            {
                // A missing file resets the stored version to 0, so any positive server version
                // counts as newer and triggers a fresh download.
                Reg.TWPolicyVersion = 0;
                Cache.ConfigManagerPolicies.Clear();
            }
        }

        /// <summary>
        /// Guards the test-and-set of TLConfigurationManager.ProcessingPoliciesLock.
        /// </summary>
        private static readonly object _cmProcessingPoliciesSync = new object();

        public static void ProcessConfigurationManagerPolicies()
		{
			if ((!TLService.HasBriteRen && !TLService.HasConfigurationManagement) || !Cache.ConfigManagerPolicies.Any())
				return;

			bool acquired = false;
			try
            {
                lock (_cmProcessingPoliciesSync)
                {
                    // The check and set happen together under the lock, so only one caller
                    // processes at a time; others skip processing instead of waiting.
                    acquired = !TLConfigurationManager.ProcessingPoliciesLock;
                    if (acquired)
                        TLConfigurationManager.ProcessingPoliciesLock = true;
                }

                if (acquired)
                {
                    //Using ToList() so the collection isn't modified when enumerated.
                    List<TWPolicy> policies = Cache.ConfigManagerPolicies.Where(x => x.Status == 1).ToList();

                    if (policies.Any())
                    {
                        TLConfigurationManager.ProcessConfiguationManagerPolicies(policies);
                    }

                    // The check time is updated even when there are no active policies, which
                    // restarts the monitor interval.
                    Reg.CMMonitorLastChecked = DateTime.UtcNow;
                }
            }
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			finally
			{
				// Only the caller that set the flag clears it, so a skipped caller cannot release
				// another caller's run.
				if (acquired)
					TLConfigurationManager.ProcessingPoliciesLock = false;
			}
		}

		/// <summary>
		/// With no file, the existing dictionary is left as it is. The finally block ensures the
		/// cache is non-null after a failed read or a JSON body of null.
		/// </summary>
		public static void LoadOfflinePermissionRequests()
		{
			string file = CALTADEX.Service.Utilities.SysInfo.AssemblyPath + @"\offlinepermissionrequests.json";
			if (File.Exists(file))
			{
				try
				{
					string jsonContent = File.ReadAllText(file);
					Cache.OfflinePermissionRequests = JsonConvert.DeserializeObject<ConcurrentDictionary<string, RequestPermission>>(jsonContent);
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
				}
                finally 
				{ 
					if(Cache.OfflinePermissionRequests == null)
					{
						Cache.OfflinePermissionRequests = new ConcurrentDictionary<string, RequestPermission>();
                    }
                }
			}
		}

		/// <summary>
		/// Rewrites the whole file from the current dictionary. Returns false after logging any
		/// failure.
		/// </summary>
		public static bool SaveOfflinePermissionRequests()
		{
			try
			{
				string file = CALTADEX.Service.Utilities.SysInfo.AssemblyPath + @"\offlinepermissionrequests.json";

				string jsonContent = JsonConvert.SerializeObject(Cache.OfflinePermissionRequests);

				File.WriteAllText(file, jsonContent);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);

				return false;
			}

			return true;
		}

		public static bool AddOfflinePermissionRequests(RequestPermission requestPermission)
		{
			// The key is a SHA-256 hash of username, path, file hash and action type joined
			// together, so a repeated request is stored once. A duplicate returns true and keeps
			// the first entry.
			string key = Crypto.GenerateSha256(requestPermission.Action.username + requestPermission.Action.fullpath + requestPermission.Action.hash + requestPermission.Action.actionType);

			if (!Cache.OfflinePermissionRequests.ContainsKey(key))
			{
				try
				{
                    // The TryAdd result is ignored, so losing a race to another writer still
                    // returns true.
                    Cache.OfflinePermissionRequests.TryAdd(key, requestPermission);
				}
				catch (Exception ex)
				{
					Log.Exception(ex.Message + " " + requestPermission.Action.fullpath, ex);
					return false;
				}
			}

			return true;
		}

		public static void SubmitOfflinePermissionRequests()
		{
			if (Cache.OfflinePermissionRequests.Any())
			{
				// A snapshot is taken so entries can be removed while iterating. Requests that get
				// back an empty RequestID stay queued for the next call. Removal is not saved to
				// disk here.
				var values = Cache.OfflinePermissionRequests.ToArray();

				foreach (var offlineRequest in values)
				{
					var result = SendRequestJson(offlineRequest.Value.Action, offlineRequest.Value.SendNotification, offlineRequest.Value.StatusId, offlineRequest.Value.RequestorReason, offlineRequest.Value.RequestorEmailAddress);

					if (!result.RequestID.IsEmptyGuid())
					{
                        Cache.OfflinePermissionRequests.TryRemove(offlineRequest.Key, out _);
                    }
				}				
			}
		}

		public static void UpdateNetworkAccessPolicies()
		{
			if (!TLService.HasNetworkControl)
				return;

			try
			{
				// The same pattern as configuration manager policies, but a failed download leaves
				// Reg.NACPolicyVersion unchanged, so the next call retries.
				if (Cache.ComputerSettings.NACPolicyVersion > Reg.NACPolicyVersion)
				{
					if (DownloadNetworkAccessPolicies())
					{
                        LoadNetworkAccessPoliciesFromDisk();

						Reg.NACPolicyVersion = Cache.ComputerSettings.NACPolicyVersion;
                        ServiceConsole.WriteLine("New Network Control Policies Downloaded");
                        // Signals that the positive cache should be cleared, since earlier
                        // decisions may rest on the old policies.
                        Cache.IsClearPositiveCache = true;

                        //Download the WhiteListed Domains/IP's
                        try
						{
							// Errors here are logged on their own, so the version already stored
							// above is kept.
							DownloadPreAuthorizationHosts();
							NetworkControl.RequestNACPreAuthorization();
						}
						catch (Exception ex)
						{
							Log.Exception(ex);
						}
                    }
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}





		public static bool DownloadNetworkAccessPolicies()
		{
			try
			{
				//Download file
				string url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/networkaccesspolicy?computerid=" + Reg.ComputerId + "&authkey=" + Reg.ComputerAuthKey;
				string jsonContent = GetStringFromWebServer(url, ApiHelper.APIUrl, string.Empty, TLService.HasThreatOps);

				using (FileStream file = new FileStream(SysInfo.AssemblyPath + @"\networkaccesspolicies.txt", FileMode.Create, FileAccess.Write))
				using (StreamWriter writer = new StreamWriter(file))
				{
					writer.WriteLine(jsonContent);
					file.Flush();
				}

				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}

			return false;
		}

		public static void LoadNetworkAccessPoliciesFromDisk()
		{
            string physicianLicenseKeys = "";
            bool newLicenseKeys = false;

            try
			{
				ServiceConsole.WriteLine("Loading Network Control Policies from files");

				// A missing or unreadable file throws and is logged, leaving the earlier Cache
				// values in place.
				string jsonContent = File.ReadAllText(SysInfo.AssemblyPath + @"\networkaccesspolicies.txt");
				var networkPolicies = JsonConvert.DeserializeObject<List<NetworkAccessPolicy>>(jsonContent);

                // This flag gates the web lookup in GetNetworkControlObjectsFromWeb.
                Cache.HasNetworkControlObjectPolicies = networkPolicies.Any(x => x.NetworkAccessType == NetworkAccessType.TLServer);
				Cache.NetworkAccessPolicies = networkPolicies;

				//Pre Authorized License Hosts
				var tLicenseHosts = networkPolicies.SelectMany(n => n.NetworkAccessRules).SelectMany(n => n.NetworkAccessRuleLocations)
					.Where(n => n.NetworkLocationType == NetworkLocationType.TLHostname).Select(n => n.Value);

                //Add to Verified Hosts
                if (tLicenseHosts.Any())
                {
                    foreach(var host in tLicenseHosts)
                    {
                        // Only hosts not already present set newLicenseKeys; hosts from earlier
                        // loads are kept when some hosts are listed.
                        if(!Cache.NetworkAuthorizationKeys.Contains(host))
                        {
                            Cache.NetworkAuthorizationKeys.Add(host);
                            newLicenseKeys = true;
                        }
                    }
                }
                else
                {
                    //Clear all NetworkAuthorizationKeys
                    string removeResult;
                    // With no TLHostname locations in any rule, the bag is emptied by taking items
                    // until none remain.
                    while (Cache.NetworkAuthorizationKeys.TryTake(out removeResult)) { }
                }
			}
			catch (Exception ex)
			{
                // After a failure, newLicenseKeys keeps whatever was set before the exception, and
                // the listener flag is still set from it.
                Log.Exception(ex.Message + physicianLicenseKeys, ex);
			}

            //Only restart the listeners, if a new License Key is added
            EvroRia.StartNACHTTPListener = newLicenseKeys;
        }

        /// <summary>
        /// Returns an empty list when TestChallengeIP is set, when there are no control-object
        /// policies, or when the request or parsing fails.
        /// </summary>
        public static List<string> GetNetworkControlObjectsFromWeb(string ipAddress)
        {
            List<string> networkAccessNetworkControlObjects = new List<string>();

            if (Cache.TestChallengeIP)
            {
                Log.InfoNoCache("ChallengeIP:: Bypassing GetNetworkControlObjectsFromWeb dues to option TestChallengeIP");
                return networkAccessNetworkControlObjects;
            }


            string webResult = string.Empty;
            string url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/DeviceIPAddress?ComputerId=" + Reg.ComputerId;
            
            try
            {
                //Only Update if it has HasNetworkControlobjectPolicies
                if (!Cache.HasNetworkControlObjectPolicies)
                    return networkAccessNetworkControlObjects;

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                // With a 1-second timeout, a slow server yields an empty list instead of holding
                // up the caller.
                httpWebRequest.Timeout = 1000; //1 second.
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/json";
                // The IP address and auth key go in headers rather than the query string.
                httpWebRequest.Headers.Add("IPAddress", ipAddress);
                httpWebRequest.Headers.Add("AuthKey", Reg.ComputerAuthKey);
                httpWebRequest.Headers.Add("TLAPIURL", ApiHelper.APIUrl);

                using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8))
                {
                    webResult = reader.ReadToEnd();
                }

                networkAccessNetworkControlObjects = JsonConvert.DeserializeObject<List<string>>(webResult);

                var networkControlObject = new NetworkControlObject() { CreatedDate = DateTime.UtcNow, Objects = networkAccessNetworkControlObjects };
            }
            catch (Exception ex)
            {
                Log.Exception(ex.Message + " - IP:" + ipAddress + "; url: " + url, ex);
            }

            return networkAccessNetworkControlObjects;
        }


		public static void UpdateStoragePolicies()
        {
            try
            {
                // A successful download also sets HasPolicyVersionChanged and asks for the
                // positive cache to be cleared.
                if (Cache.ComputerSettings.StoragePolicyVersion > Reg.StoragePolicyVersion)
                {
                    if (DownloadStoragePolicies())
                    {
                        LoadStoragePoliciesFromFile();
                        EvroRia.HasPolicyVersionChanged = true;
                        Reg.StoragePolicyVersion = Cache.ComputerSettings.StoragePolicyVersion;
                        ServiceConsole.WriteLine("new storage policies downloaded");

                        //Make sure the policy cache is deleted
                        Cache.IsClearPositiveCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static bool DownloadStoragePolicies()
        {
            try
            {
                //Download file
                string url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/getstoragepolicyjson.ashx?computerid=" + Reg.ComputerId + "&authkey=" + Reg.ComputerAuthKey;
                // The same download-to-file pattern; on failure it returns false,
                // StoragePolicyVersion stays behind, and the next update retries.
                string jsonContent = GetStringFromWebServer(url, ApiHelper.APIUrl, string.Empty, TLService.HasThreatOps);

                using (FileStream file = new FileStream(SysInfo.AssemblyPath + @"\storagepolicies.txt", FileMode.Create, FileAccess.Write))
                using (StreamWriter writer = new StreamWriter(file))
                {
                    writer.WriteLine(jsonContent);
                    file.Flush();
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

    }

}
