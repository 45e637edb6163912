using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A storage policy: the paths, users, processes and devices it covers and what it does to them (ActionId, PolicyType read/write).
	/// </summary>
	public class StoragePolicy
	{
		public string StoragePolicyId { get; set; }

		/// <summary>
		/// The policy id under its other name; the same value as StoragePolicyId.
		/// </summary>
		[JsonIgnore]
		public string PolicyId { get => StoragePolicyId; set => StoragePolicyId = value; }
		public string PolicyName { get; set; }
		public string Paths { get; set; }
		public string Users { get; set; }
		public string Processes { get; set; }
		public string SerialNumber { get; set; }
		public string DeviceType { get; set; }
		public string ActionId { get; set; }
		public bool LogAction { get; set; }
		public bool IsEnabled { get; set; } = true;

		/// <summary>
		/// The state an ops policy set on the policy; null when none did.
		/// </summary>
		public bool? IsOpsEnabled { get; set; }
		public bool IsCurrentStateEnabled => IsOpsEnabled ?? IsEnabled;
		public DateTime ExpirationDate { get; set; } = DateTime.MaxValue;
		public int EncryptionOption { get; set; }
		public string PolicyType { get; set; }
		public bool RemotePresence { get; set; }
		public List<string> ADGroupIds { get; set; } = new List<string>();
		public List<string> AzureADGroups { get; set; } = new List<string>();
	}
}
