using System.Collections.Generic;
using System.IO;
using CALTADEX.Service.Common;
using Newtonsoft.Json;

namespace CALTADEX.Service.Common.Models
{
	public partial class EvroRiaAction
	{
		private string _filename;

		public EvroRiaAction()
		{
		}

		public EvroRiaAction(string fullpath, string processName)
		{
			this.fullpath = fullpath;
			this.processName = processName;
		}

		public string sha1 { get; set; }
		public string md5 { get; set; }
		public long size { get; set; }
		public string thumbprint { get; set; }
		public List<EvroRiaCert> certs { get; set; } = new List<EvroRiaCert>();
		public List<string> installedBy { get; set; } = new List<string>();
		public string applicationId { get; set; }
		public bool monitorOnly { get; set; }
		public bool ringFence { get; set; }
		public bool killRunningProcess { get; set; }
		public bool skipProcessing { get; set; }
		public bool isInstaller { get; set; }
		public bool remotePresence { get; set; }
		public int encryptionStatus { get; set; } = -1;
		public int elevationStatus { get; set; }
		public int maintenanceModeId { get; set; }
		public MaintenanceModeType MaintenanceMode { get; set; }
		public string deviceInterface { get; set; }
		public string primaryRule { get; set; } = string.Empty;
		public string secondaryRule { get; set; } = string.Empty;
		public int timesExecutedInLastMinute { get; set; }
		public string CmdLine { get; set; }
		public string FullPathWithCmdLine { get; set; }
		public string ProcessPathWithCmdLine { get; set; }
		public bool IsDotNetDll { get; set; }
		public bool IsOCX { get; set; }
		public bool IsWindowsAssembly { get; set; }
		public ExecutableObject ParentProcess { get; set; }
		public Protocol Protocol { get; set; }
		public string DomainName { get; set; }

		/// <summary>
		/// The action type named by actionType; None when the name is not known.
		/// </summary>
		[JsonIgnore]
		public ActionType ActionType => Common.ActionType.FindByValue(actionType);

		/// <summary>
		/// The file name of fullpath unless one was set.
		/// </summary>
		public string filename
		{
			get => _filename ?? Path.GetFileName(fullpath ?? string.Empty);
			set => _filename = value;
		}
	}
}
