using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The settings of a configuration manager policy (sAttributes). Each name starts with the policy's initials.
	/// </summary>
	public class CMAttributes
	{
		public bool AUDFullDiskEncryption { get; set; }
		public bool CWRODDenyRead { get; set; }
		public bool CWUSDDenyRead { get; set; }
		public bool DRELocalAppData { get; set; }
		public bool DREUserFileBlock { get; set; }
		public bool DWBDTAChrome { get; set; }
		public bool DWBDTAEdge { get; set; }
		public bool MELCMonitorAppSysSec { get; set; }
		public bool RLAAEanbleAdminAcct { get; set; }
		public bool RLATCmdPrompt { get; set; }
		public bool RLATCtrlPanel { get; set; }
		public bool RLATExemptAdminAcct { get; set; }
		public bool RLATManConsole { get; set; }
		public bool RLATPwrshellPrompt { get; set; }
		public bool RLATRegistryEditor { get; set; }
		public bool RLATRun { get; set; }
		public bool RLATRunAsAdmin { get; set; }
		public bool RLATTaskManager { get; set; }
		public bool SLAPEnableAdminAcct { get; set; }
		public bool TWAPSEnableAdminAcct { get; set; }
		public bool UPNPService { get; set; }
		public int EMLPMinPassLen { get; set; }
		public int EMPAMaxPassAge { get; set; }
		public int EPPSSIdleTime { get; set; }
		public int TWAPSPassLen { get; set; }
		public int TWAPSPassLife { get; set; }
		public int SFSDFrequency { get; set; }
		public int UACNotifySetting { get; set; }
		public int MELCSeverity { get; set; }
		public DateTime SFSDTimeToRun { get; set; }
		public string ELMMessageText { get; set; }
		public string ELMMessageTitle { get; set; }
		public string ESSRequireAdminApproval { get; set; }
		public string RLAAAdminName { get; set; }
		public string SLAPAdminPass { get; set; }
		public string MELCSummary { get; set; }
	}
}
