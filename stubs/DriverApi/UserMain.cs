// Stand-in for the kernel filter driver's interface library: the settings and queries the service
// sends to the driver. FilterPort records each one; the core-file ones also keep state it answers from.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DriverApi.User.Main
{
	public enum ApiLevel { V1 = 1, V2, V3, Latest = V3 }

	public class PersistentRule
	{
		public byte[] hash;
		public int operationFlags;
	}

	public class Request
	{
		internal virtual object Answer(FilterPort port) => null;
	}

	public class TextRequest : Request
	{
		public string Value;
		public TextRequest(string value) { Value = value; }
	}

	public class HashesRequest : Request
	{
		[JsonIgnore] public List<byte[]> Hashes;
		public int Version;
		public int Count => Hashes.Count;
		public HashesRequest(int version, IEnumerable<byte[]> hashes) { Version = version; Hashes = hashes?.ToList() ?? new List<byte[]>(); }
	}

	public class RulesRequest : Request
	{
		public string Patterns, Processes, UserSids;
		public int[] Operations;
		public RulesRequest(string patterns, string processes, string userSids, int[] operations) { Patterns = patterns; Processes = processes; UserSids = userSids; Operations = operations; }
	}

	public class SetExtensionsRequest : TextRequest { public SetExtensionsRequest(string v) : base(v) { } }
	public class SetIgnoredProcessesRequest : TextRequest { public SetIgnoredProcessesRequest(string v) : base(v) { } }
	public class SetIgnoredInstallProcessesRequest : TextRequest { public SetIgnoredInstallProcessesRequest(string v) : base(v) { } }
	public class SetMonitoredProcessesRequest : TextRequest { public SetMonitoredProcessesRequest(string v) : base(v) { } }
	public class AddMonitoredProcessRequest : TextRequest { public AddMonitoredProcessRequest(string v) : base(v) { } }
	public class SetMonitoredFilePathsRequest : TextRequest { public SetMonitoredFilePathsRequest(string v) : base(v) { } }
	public class SetExcludeMonitoredFilePathsRequest : TextRequest { public SetExcludeMonitoredFilePathsRequest(string v) : base(v) { } }
	public class SetMonitoredRegistryPathsRequest : TextRequest { public SetMonitoredRegistryPathsRequest(string v) : base(v) { } }
	public class SetCoreFileRulesRequest : TextRequest { public SetCoreFileRulesRequest(string v) : base(v) { } }

	public class SetMonitoredProcessesV2Request : TextRequest
	{
		public int MonitoringType;
		public SetMonitoredProcessesV2Request(int monitoringType, string v) : base(v) { MonitoringType = monitoringType; }
	}

	public class SetCoreFileRulesWithVersionRequest : TextRequest
	{
		public int Version;
		public SetCoreFileRulesWithVersionRequest(int version, string v) : base(v) { Version = version; }
	}

	public class SetIgnoredFilePathsRequest : RulesRequest { public SetIgnoredFilePathsRequest(string patterns, int[] operations) : base(patterns, null, null, operations) { } }
	public class SetExcludeMonitoredRulesRequest : RulesRequest { public SetExcludeMonitoredRulesRequest(string p, string pr, string u, int[] o) : base(p, pr, u, o) { } }
	public class SetIgnoredRulesRequest : RulesRequest { public SetIgnoredRulesRequest(string p, string pr, string u, int[] o) : base(p, pr, u, o) { } }

	public class SetTimeoutRequest : Request
	{
		public int Timeout;
		public SetTimeoutRequest(int timeout) { Timeout = timeout; }
	}

	public class SetApiLevelRequest : Request
	{
		public ApiLevel Level;
		public SetApiLevelRequest(ApiLevel level) { Level = level; }
	}

	public class ClearPositiveCacheRequest : Request { }
	public class TriggerVolumeNotificationsRequest : Request { }
	public class StartRequest : Request { }

	public class SetPersistentRulesRequest : Request
	{
		public List<PersistentRule> Rules;
		public SetPersistentRulesRequest(IEnumerable<PersistentRule> rules) { Rules = rules?.ToList(); }
	}

	public class SetSkipCertificateFileHashesRequest : HashesRequest { public SetSkipCertificateFileHashesRequest(IEnumerable<byte[]> h) : base(0, h) { } }
	public class AddSkipCertificateFileHashRequest : HashesRequest { public AddSkipCertificateFileHashRequest(byte[] h) : base(0, new[] { h }) { } }

	public class SkipProcessNotificationRequest : Request
	{
		public byte[] Hash;
		public SkipProcessNotificationRequest(byte[] hash) { Hash = hash; }
	}

	public class SetCoreFileHashesRequest : HashesRequest
	{
		public SetCoreFileHashesRequest(IEnumerable<byte[]> h) : this(0, h) { }
		protected SetCoreFileHashesRequest(int version, IEnumerable<byte[]> h) : base(version, h) { }
		internal override object Answer(FilterPort port) { port.SetCoreFiles(Version, Hashes, true); return null; }
	}

	public class AddCoreFileHashesRequest : HashesRequest
	{
		public AddCoreFileHashesRequest(IEnumerable<byte[]> h) : this(0, h) { }
		protected AddCoreFileHashesRequest(int version, IEnumerable<byte[]> h) : base(version, h) { }
		internal override object Answer(FilterPort port) { port.SetCoreFiles(Version, Hashes, false); return null; }
	}

	public class SetCoreFileHashesWithVersionRequest : SetCoreFileHashesRequest { public SetCoreFileHashesWithVersionRequest(int v, IEnumerable<byte[]> h) : base(v, h) { } }
	public class AddCoreFileHashesWithVersionRequest : AddCoreFileHashesRequest { public AddCoreFileHashesWithVersionRequest(int v, IEnumerable<byte[]> h) : base(v, h) { } }

	public class GetVersionRequest : Request
	{
		internal override object Answer(FilterPort port) => new GetVersionResponse { Version = typeof(FilterPort).Assembly.GetName().Version.ToString() };
	}

	public class GetCoreFileCountRequest : Request
	{
		internal override object Answer(FilterPort port) => new GetCoreFileCountResponse { count = port.CoreFiles.Count };
	}

	public class IsCoreFileRequest : Request
	{
		public byte[] Hash;
		public IsCoreFileRequest(byte[] hash) { Hash = hash; }
		internal override object Answer(FilterPort port) => new IsCoreFileResponse { result = Hash != null && port.CoreFiles.Contains(Convert.ToBase64String(Hash)) };
	}

	public class GetCoreFilesInfoRequest : Request
	{
		internal override object Answer(FilterPort port) => new GetCoreFilesInfoResponse { timestamp = port.CoreFilesTime.ToFileTime(), count = port.CoreFiles.Count, version = port.CoreFilesVersion, validationResult = 0 };
	}

	public class GetVersionResponse { public string Version; }
	public class GetCoreFileCountResponse { public int count; }
	public class IsCoreFileResponse { public bool result; }
	public class GetCoreFilesInfoResponse { public long timestamp; public int count; public int version; public int validationResult; }
}
