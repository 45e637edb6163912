using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using CALTADEX.Service.Common.Models;

namespace CALTADEX.Service.Common
{
	public static partial class Cache
	{
		#region Service state
		public static int SessionId { get; set; }
		public static bool DatabasesLoaded { get; set; }
		public static bool WindowsCoreLoaded { get; set; }
		public static bool BadCore { get; set; }
		public static bool IsDownloadingCoreDB { get; set; }
		public static bool IsClearPositiveCache { get; set; }
		public static DateTime LastServiceCheckinDate { get; set; } = DateTime.MinValue;
		public static string InvalidProxyUrl { get; set; }

		/// <summary>
		/// Set when the policies may be deployed; the check-in waits on it.
		/// </summary>
		public static ManualResetEvent DeployPoliciesManualResetEvent { get; set; } = new ManualResetEvent(true);

		/// <summary>
		/// Keys are the core (Windows) file hashes.
		/// </summary>
		public static ConcurrentDictionary<string, string> CoreFileHash { get; set; } = new ConcurrentDictionary<string, string>();
		public static ConcurrentQueue<OnChangeItem> InstallQueue { get; set; } = new ConcurrentQueue<OnChangeItem>();
		public static ConcurrentQueue<string> FilesRequestedToDelete { get; set; } = new ConcurrentQueue<string>();
		public static List<FileItem> FiveSecondCache { get; set; } = new List<FileItem>();
		public static ConcurrentDictionary<string, RequestPermission> OfflinePermissionRequests { get; set; } = new ConcurrentDictionary<string, RequestPermission>();
		#endregion

		#region Policies
		public static List<ApplicationPolicy> ApplicationPolicies { get; set; } = new List<ApplicationPolicy>();
		public static List<ApplicationPolicyApp> ApplicationPolicyApplications { get; set; } = new List<ApplicationPolicyApp>();
		public static List<StoragePolicy> StoragePolicies { get; set; } = new List<StoragePolicy>();
		public static List<string> IncludedStorageFilePaths { get; set; } = new List<string>();
		public static List<TWPolicy> ConfigManagerPolicies { get; set; } = new List<TWPolicy>();
		public static List<Configuration> Configurations { get; set; } = new List<Configuration>();
		#endregion

		#region Network control
		public static List<NetworkAccessPolicy> NetworkAccessPolicies { get; set; } = new List<NetworkAccessPolicy>();
		public static bool HasNetworkControlObjectPolicies { get; set; }
		public static bool DisableHttpListeners { get; set; }
		public static bool TestChallengeIP { get; set; }
		public static bool IsListeningForNetworkControlChallenge { get; set; }
		public static bool IsNACServerRunning { get; set; }
		public static bool IsNetworkControlServicesEnabled { get; set; }
		public static ConcurrentBag<AuthorizationHost> PreAuthorizationHosts { get; set; } = new ConcurrentBag<AuthorizationHost>();
		public static ConcurrentBag<string> NetworkAuthorizationKeys { get; set; } = new ConcurrentBag<string>();
		#endregion

		#region Ops
		public static bool HasOpsHadFirstCheckIn { get; set; }
		public static bool ResolveOpsActions { get; set; }
		public static List<OpsPolicy> ClientOpsPolicies { get; set; } = new List<OpsPolicy>();
		public static List<OpsPolicy> TLOpsPolicies { get; set; } = new List<OpsPolicy>();
		public static List<OpsPolicyExclusion> ExclusionOpsPolicies { get; set; } = new List<OpsPolicyExclusion>();
		public static List<OpsPolicyCondition> OpsCanaryFileConditions { get; set; } = new List<OpsPolicyCondition>();
		public static List<string> IncludedOpsFilePaths { get; set; } = new List<string>();
		public static List<string> TLOpsFilePaths { get; set; } = new List<string>();
		public static string OpsRegistryConditionsPattern { get; set; }
		public static List<OpsPolicyOccurences> OpsOccurrences { get; set; } = new List<OpsPolicyOccurences>();
		public static ConcurrentDictionary<Guid, int> OpsThreatLevels { get; set; } = new ConcurrentDictionary<Guid, int>();
		public static Dictionary<string, DateTime> OpsConditionCheckinCache { get; set; } = new Dictionary<string, DateTime>();
		public static ConcurrentQueue<OpsItem> ThreatOpsQueue { get; set; } = new ConcurrentQueue<OpsItem>();
		public static ConcurrentDictionary<Guid, DateTime> ThreatOpsMatchedPoliciesCache { get; set; } = new ConcurrentDictionary<Guid, DateTime>();

		/// <summary>
		/// The risk the server gave for an ops item, keyed by the item's hash code.
		/// </summary>
		public static Dictionary<int, ApplicationRisk> ApplicationRisks { get; set; } = new Dictionary<int, ApplicationRisk>();
		#endregion
	}
}
