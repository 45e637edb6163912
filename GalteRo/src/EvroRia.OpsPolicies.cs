/*
 * Keeps the service's ThreatOps policy caches in step with three web feeds: template policies
 * applied to the local OpsDB database, client policies saved to a JSON text file, and exclusions
 * stored in the database. UpdateThreatOpsPolicies runs each check-in: it downloads, reloads the
 * Cache collections from database or disk, and calls SetOpsEventConditions only when some policy
 * set was reloaded. After the first check-in, the template and exclusion downloads run at most
 * once an hour, tracked by timestamps in Reg. LoadThreatOpsPolicyObjects rebuilds the same caches
 * from local storage without any network call.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Utilities.Helpers;
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace GalteRo
{
	public partial class EvroRia
	{

		/// <summary>
		/// Downlaod the Policies from the Ops API, and Loads them into the GalteRo in order to start analyzing events 
		/// </summary>
		public static void UpdateThreatOpsPolicies()
		{
			try
			{
				if (TLService.HasThreatOps)
				{
					bool shouldSet = false;
					// DownloadTLOpsPolicies also returns true when the body or list comes back
					// empty, so the database reload runs whenever the request went through and was
					// not throttled.
					if (DownloadTLOpsPolicies(Reg.EvroRiaOpsPolicyVersion))
					{
						LoadTLOpsPoliciesFromDB();
						shouldSet = true;
					}

					// Reg.OpsPolicyVersion is raised only after a successful download, so a failed
					// download is retried on the next check-in.
					if (Cache.ComputerSettings.OpsPolicyVersion > Reg.OpsPolicyVersion)
					{
						if (DownloadClientOpsPolicies())
						{
							// LoadClientOpsPoliciesFromDisk reads threat levels and occurrences
							// from the database when those caches are empty and writes them back
							// otherwise, so what this reset leaves in them decides which way that
							// goes.
							ResetOpsCacheObjects();
							LoadClientOpsPoliciesFromDisk();
							LoadOpsActionPoliciesFromDB();
							shouldSet = true;
							Reg.OpsPolicyVersion = Cache.ComputerSettings.OpsPolicyVersion;
						}
                    }

					if (shouldSet)
					{
						SetOpsEventConditions();

					}

					// Exclusions are fetched only when some policy is cached; the null-conditional
					// comparison is false when TLOpsPolicies is null.
					if ((Cache.ClientOpsPolicies.Count > 0 || Cache.TLOpsPolicies?.Count > 0))
					{
						if (DownloadOpsPolicyExclusions())
						{
							LoadOpsExclusionsFromDB();
						}
                    }

					// Until this flag is set, both hourly throttles are bypassed and every
					// check-in downloads.
					Cache.HasOpsHadFirstCheckIn = true;
				}

			}
			catch (Exception ex)
			{
				// Any exception ends the check-in before the flag is set, so throttling does not
				// start yet.
				Log.Exception(ex, "UpdateThreatOpsPolicies");
			}
		}

		/// <summary>
		/// Download ThreatOps Policy templates that have been tested or Built and Deployed
		/// </summary>
		public static bool DownloadTLOpsPolicies(long TLOpsVersion)
		{
			var success = false;

			// Throttle example: last check at 10:00 and now 10:30 gives 11:00 > 10:30, so the
			// download is skipped.
			if (Reg.LastTLPolicyChecked.AddHours(1) > DateTime.Now && Cache.HasOpsHadFirstCheckIn)
			{
				return false;
			}

			try
			{
				ServiceConsole.WriteLine("Downloading TLOps Policies from AppsAPI.");

				string sTLOpsPolicy = string.Empty;

				string apiurl = ApiHelper.GetTargetApiUrl(TargetApi.Apps) + "api/ServiceOps/GetTLOpsPolicies?computerid=" + Reg.ComputerId;

				var webRequest = (HttpWebRequest)WebRequest.Create(apiurl);
				webRequest.Timeout = 60000;
				webRequest.Method = "GET";
				webRequest.ContentType = "application/json";

				webRequest.Headers.Add("AuthKey", Reg.ComputerAuthKey);
				webRequest.Headers.Add("TLOpsPolicyVersion", TLOpsVersion.ToSafeString());
				webRequest.Headers.Add("TLAPIURL", ApiHelper.AppsAPIUrl);
				webRequest.Headers.Add("TLVERSION", Reg.EvroRiaVersion);

				using (var response = (HttpWebResponse)webRequest.GetResponse())
				{
					using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
					{
						sTLOpsPolicy = reader.ReadToEnd();
					}
				}

				if (!string.IsNullOrEmpty(sTLOpsPolicy))
				{

					var policies = JsonConvert.DeserializeObject<List<TLOpsPolicy>>(sTLOpsPolicy);

					if (policies?.Any() == true)
					{

						// Version 0 asks for the full set, so the table is emptied before the rows
						// are applied.
						if (TLOpsVersion == 0)
						{
							OpsDB.DeleteAllOpsTLPolicies();
						}

						// Rows are applied in descending RelatedPublishedTLOpsPolicyId order.
						var policiesToUse = policies.OrderByDescending(x=>x.RelatedPublishedTLOpsPolicyId).ToList(); //Insert the Delete policies first.
						var allSaved = true;
							foreach (var policy in policiesToUse)
							{
								if (policy.TransactionType == (int)TransactionType.Create)
								{
									success = OpsDB.InsertOpsTLPolicy(policy);
								}
								else if (policy.TransactionType == (int)TransactionType.Delete)
								{
									success = OpsDB.DeleteOpsTLPolicy(policy.RelatedPublishedTLOpsPolicyId);
								}

								if (!success)
								{
									allSaved = false;
									Log.Error($"TLPolicy Insert/Delete failed for OpsPolicyId {policy.OpsPolicyId} PublishedTLOpsPolicyId: {policy.PublishedTLOpsPolicyId} RelatedPublishedTLOpsPolicyId: {policy.RelatedPublishedTLOpsPolicyId}TLOpsTransactionType: {policy.TransactionType}");
								}
							}

						// With versions 5 and 7 all saved, the stored version becomes 7. Any
						// failed row stores 0, so the next call requests the full set and wipes
						// the table first.
						Reg.EvroRiaOpsPolicyVersion = allSaved ? policies.Max(x => x.OpsPolicyTLVersion) : 0;
					}
				}

			}
			catch (Exception ex)
			{
				Log.Exception(ex, "DownloadTLOpsPolicies");
				return false;
			}
			finally
			{
				// The timestamp is written even on failure, so after the first check-in a failed
				// download also waits an hour before retrying.
				Reg.LastTLPolicyChecked = DateTime.Now;
			}

			return true;
		}

		/// <summary>
		/// Download the policies that we want the EvroRia to be aware of per computer or per group
		/// </summary>
		public static bool DownloadClientOpsPolicies()
		{
			try
			{
				ServiceConsole.WriteLine("Downloading Client Ops Policies from API.");
				var url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "api/ServiceOps/GetPolicies?computerid=" + Reg.ComputerId;

				var clientPolicies = GetStringFromWebServer(url, ApiHelper.APIUrl, Reg.ComputerAuthKey, false);

				// FileMode.Create truncates any existing file, so it holds only the latest
				// response.
				using (FileStream fileStream = new FileStream(ServicePaths.OpsPoliciesTxt, FileMode.Create, FileAccess.Write))
				{
					using (StreamWriter streamWriter = new StreamWriter(fileStream))
					{
						streamWriter.WriteLine(clientPolicies);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex, "DownloadClientOpsPolicies");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Fetches exclusions, sending the stored exclusion version as a header, under the same
		/// hourly throttle as the template download.
		/// </summary>
		public static bool DownloadOpsPolicyExclusions()
		{

			if (Reg.LastOpsExclusionCheck.AddHours(1) > DateTime.Now && Cache.HasOpsHadFirstCheckIn)
			{
				return false;
			}

			try
			{
				ServiceConsole.WriteLine("Downloading Ops Policy Exclusions from API.");

				var apiUrl = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/ServiceOps/GetExclusions?computerid=" + Reg.ComputerId;

				string sTLOpsPolicy = string.Empty;

				var webRequest = (HttpWebRequest)WebRequest.Create(apiUrl);
				webRequest.Timeout = 60000;
				webRequest.Method = "GET";
				webRequest.Headers.Add("AuthKey", Reg.ComputerAuthKey);
				webRequest.Headers.Add("OpsPolicyExclusionId", Reg.OpsExclusionPolicyVersion.ToString());
				webRequest.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
				using (var response = (HttpWebResponse)webRequest.GetResponse())
				{
					using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
					{
						sTLOpsPolicy = reader.ReadToEnd();
					}
				}

				// Newtonsoft returns null for an empty body, which the null-conditional count
				// check below absorbs.
				if (sTLOpsPolicy != null)
				{
					var exclusions = JsonConvert.DeserializeObject<List<OpsPolicyExclusion>>(sTLOpsPolicy);

					if (exclusions?.Count > 0)
					{


						// The stored version advances only when the batch write succeeds, but the
						// cache is reloaded either way.
						if (OpsDB.AlterOpsExclusionsBatch(exclusions))
							Reg.OpsExclusionPolicyVersion = exclusions.Max(x => x.OpsTLPolicyExclusionVersion).ToSafeInt();
						LoadOpsExclusionsFromDB();

					}
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex, "DownloadOpsPolicyExclusions");
				return false;
			}
			finally
			{
				Reg.LastOpsExclusionCheck = DateTime.Now;
			}

			return true;
		}

		/// <summary>
		/// Load ThreatOps Policies or the templates from the database. This method is run at Service Start.
		/// </summary>
		public static void LoadThreatOpsPolicyObjects()
		{
			//load the Client File Policies from disk
			LoadClientOpsPoliciesFromDisk();

			//Load EvroRia Policies from the Database
			LoadTLOpsPoliciesFromDB();

			//Load Any Exclusions from the database
			LoadOpsExclusionsFromDB();

			//Load saved Policy States from the database
			LoadOpsActionPoliciesFromDB();


			//intialize all the event level conditions
			SetOpsEventConditions();
		}

		#region Private

		/// <summary>
		/// Replaces the template cache with the database rows. An empty table with a nonzero stored
		/// version means the two disagree: the version is reset to 0 and the check time is
		/// backdated two hours to pass the throttle, forcing a full download.
		/// </summary>
		private static void LoadTLOpsPoliciesFromDB()
		{
			try
			{
				ServiceConsole.WriteLine("Loading TLOps Policies from DB.");
				Cache.TLOpsPolicies.Clear();
				Cache.TLOpsPolicies = OpsDB.GetAllTLOpsPolicies();


				if(!Cache.TLOpsPolicies.Any() && Reg.EvroRiaOpsPolicyVersion > 0)
				{
					Reg.EvroRiaOpsPolicyVersion = 0;
					Reg.LastTLPolicyChecked = DateTime.Now.AddHours(-2);
					DownloadTLOpsPolicies(Reg.EvroRiaOpsPolicyVersion);
                }

			}
			catch (Exception ex)
			{
				Log.Exception(ex, "LoadTLOpsPoliciesFromDB");
			}
		}

		/// <summary>
		/// Reads the JSON file written by DownloadClientOpsPolicies; a missing file leaves the
		/// cached client policies unchanged.
		/// </summary>
		private static void LoadClientOpsPoliciesFromDisk()
		{
			try
			{
				ServiceConsole.WriteLine("Loading Client Ops Policies from file.");
				var filePath = ServicePaths.OpsPoliciesTxt;

				if (File.Exists(filePath))
				{
					Cache.ClientOpsPolicies.ClearAndAddRange(JsonConvert.DeserializeObject<List<OpsPolicy>>(File.ReadAllText(filePath)));
				}
				else
				{
					ServiceConsole.WriteLine("ClientFile: " + filePath + " does not exist on local device.");
				}

					// An empty cache is filled from the database; a filled cache is instead
					// written to the database, so values gathered in memory are persisted.
					if (!Cache.OpsThreatLevels.Any()) //Check if anything is aready in cache
					{
						Cache.OpsThreatLevels = OpsDB.GetComputerThreatLevels();
					}
					else //Check if cache has values. if so move them to the DB. This will be the case when a policy is downloaded.
					{
						foreach (var temp in Cache.OpsThreatLevels)
						{
							OpsDB.InsertOpsAlert(temp.Key, temp.Value);
						}
					}

					// Occurrences follow the same rule: load when empty, otherwise insert each
					// cached entry.
					if (!Cache.OpsOccurrences.Any())
					{
						Cache.OpsOccurrences = OpsDB.GetAllOccurrences();
					}
					else
					{
						foreach (var temp in Cache.OpsOccurrences) //insert values found into the database
						{
							OpsDB.InsertOccurrences(temp.OpsPolicyID, temp.DateTime);
						}
					}
				
			}
			catch (Exception ex)
			{
				Log.Exception(ex, "LoadClientOpsPoliciesFromDisk");
			}
		}

		/// <summary>
		/// Replaces the exclusion cache wholesale with the database contents.
		/// </summary>
		private static void LoadOpsExclusionsFromDB()
		{
			try
			{
				ServiceConsole.WriteLine("Loading Ops Exclusioned Policy Conditions from DB.");
				Cache.ExclusionOpsPolicies = OpsDB.GetAllOpsExclusion();
			}
			catch (Exception ex)
			{
				Log.Exception(ex, "LoadOpsExclusionsFromDB");
			}
		}

		/// <summary>
		/// Storage policies are initialised right after the action policies are replaced.
		/// </summary>
		private static void LoadOpsActionPoliciesFromDB()
		{
			try
			{
				ServiceConsole.WriteLine("Loading Ops Action Policies from DB.");
				Cache.OpsActionPolicies = OpsDB.GetAllOpsActionPolicies();
				InitializeStoragePolicies(Cache.StoragePolicies);
			}
			catch (Exception ex)
			{
				Log.Exception(ex, "LoadOpsActionPoliciesFromDB");
			}
		}

		#endregion
	}
}
