using System;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.Service.Common.Models;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The conditions of the ops policies (OpsConditionId): each reads one value of an item and compares it as its ConditionType says.
	/// </summary>
	public class OpsConditionType
	{
		private static readonly List<OpsConditionType> _all = new List<OpsConditionType>();

		public static readonly OpsConditionType ApplicationName = new OpsConditionType(1, ConditionType.String, i => i.ApplicationName);
		public static readonly OpsConditionType FullPath = new OpsConditionType(2, ConditionType.String, i => i.FullPath);
		public static readonly OpsConditionType ProcessPath = new OpsConditionType(3, ConditionType.String, i => i.ProcessPath);
		public static readonly OpsConditionType Username = new OpsConditionType(4, ConditionType.StringOrTag, i => i.Username);
		public static readonly OpsConditionType SHA256 = new OpsConditionType(5, ConditionType.String, i => i.SHA256);
		public static readonly OpsConditionType Certificates = new OpsConditionType(6, ConditionType.CertList, i => i.Certificates ?? new List<EvroRiaCert>());
		public static readonly OpsConditionType CreatedByProcess = new OpsConditionType(7, ConditionType.CreatedByList, i => i.CreatedByProcess ?? new List<string>());
		public static readonly OpsConditionType CMDLineParameters = new OpsConditionType(8, ConditionType.String, i => i.CMDLineParameters);
		public static readonly OpsConditionType FileSize = new OpsConditionType(9, ConditionType.Long, i => i.FileSize);
		public static readonly OpsConditionType ActionType = new OpsConditionType(10, ConditionType.Int, i => i.ActionType);
		public static readonly OpsConditionType PolicyAction = new OpsConditionType(11, ConditionType.PolicyAction, i => i.PolicyAction);
		public static readonly OpsConditionType Application = new OpsConditionType(12, ConditionType.Application, i => i.Application);
		public static readonly OpsConditionType DestinationIPAddress = new OpsConditionType(13, ConditionType.IPAddress, i => i.DestinationIPAddress);
		public static readonly OpsConditionType SourceIPAddress = new OpsConditionType(14, ConditionType.IPAddress, i => i.SourceIPAddress);
		public static readonly OpsConditionType DestinationPort = new OpsConditionType(15, ConditionType.Int, i => i.DestinationPort);
		public static readonly OpsConditionType DestinationDomain = new OpsConditionType(16, ConditionType.String, i => i.DestinationDomain);
		public static readonly OpsConditionType NetworkDirection = new OpsConditionType(17, ConditionType.Int, i => i.NetworkDirection);
		public static readonly OpsConditionType DeviceType = new OpsConditionType(18, ConditionType.String, i => i.DeviceType);
		public static readonly OpsConditionType DeviceSerialNumber = new OpsConditionType(19, ConditionType.String, i => i.DeviceSerialNumber);
		public static readonly OpsConditionType DiskSerialNumber = new OpsConditionType(20, ConditionType.String, i => i.DiskSerialNumber);
		public static readonly OpsConditionType EncryptionStatus = new OpsConditionType(21, ConditionType.Int, i => i.EncryptionStatus);
		public static readonly OpsConditionType RemotePresence = new OpsConditionType(22, ConditionType.Bool, i => i.RemotePresence);
		public static readonly OpsConditionType Ringfenced = new OpsConditionType(23, ConditionType.Bool, i => i.Ringfenced);
		public static readonly OpsConditionType MonitorOnly = new OpsConditionType(24, ConditionType.Bool, i => i.MonitorOnly);
		public static readonly OpsConditionType EventLogID = new OpsConditionType(25, ConditionType.Int, i => i.EventLogID);
		public static readonly OpsConditionType LogName = new OpsConditionType(26, ConditionType.String, i => i.LogName);
		public static readonly OpsConditionType Level = new OpsConditionType(27, ConditionType.String, i => i.Level);
		public static readonly OpsConditionType Message = new OpsConditionType(28, ConditionType.String, i => i.Message);
		public static readonly OpsConditionType TaskCategory = new OpsConditionType(29, ConditionType.String, i => i.TaskCategory);
		public static readonly OpsConditionType Hostname = new OpsConditionType(30, ConditionType.String, i => i.Hostname);
		public static readonly OpsConditionType CurrentThreatLevel = new OpsConditionType(31, ConditionType.Int, i => i.CurrentThreatLevel);
		public static readonly OpsConditionType OccurrenceReached = new OpsConditionType(32, ConditionType.Int, i => i.Occurrences);
		public static readonly OpsConditionType OccurrenceNotReached = new OpsConditionType(33, ConditionType.Int, i => i.Occurrences);
		public static readonly OpsConditionType Category = new OpsConditionType(34, ConditionType.Category, i => RiskOf(i)?.Categories ?? new List<string>());
		public static readonly OpsConditionType Country = new OpsConditionType(35, ConditionType.Country, i => RiskOf(i)?.CountryCodes ?? new List<string>());
		public static readonly OpsConditionType Risk = new OpsConditionType(36, ConditionType.Risk, i => RiskOf(i)?.RiskTypeIds ?? new List<int>());
		public static readonly OpsConditionType RegistryChange = new OpsConditionType(37, ConditionType.RegistryChange, i => i.FullPath);
		public static readonly OpsConditionType ElevationStatus = new OpsConditionType(38, ConditionType.Int, i => i.ElevationStatus);
		public static readonly OpsConditionType KillRunningProcess = new OpsConditionType(39, ConditionType.Bool, i => i.KillRunningProcess);

		private readonly Func<OpsItem, object> _getValue;

		public int Id { get; }
		public ConditionType ConditionType { get; }

		private OpsConditionType(int id, ConditionType conditionType, Func<OpsItem, object> getValue)
		{
			Id = id;
			ConditionType = conditionType;
			_getValue = getValue;
			_all.Add(this);
		}

		public static explicit operator int(OpsConditionType conditionType) => conditionType.Id;

		/// <summary>
		/// The condition of the number; null when it is not known.
		/// </summary>
		public static OpsConditionType FindByID(int id) => _all.FirstOrDefault(c => c.Id == id);

		/// <summary>
		/// The value the condition reads from the item, or the default of T when it is of another type.
		/// </summary>
		public T GetPropertyValue<T>(OpsItem item)
		{
			return item != null && _getValue(item) is T value ? value : default;
		}

		private static ApplicationRisk RiskOf(OpsItem item) => Cache.ApplicationRisks.TryGetValue(item.GetHashCode(), out var risk) ? risk : null;
	}
}
