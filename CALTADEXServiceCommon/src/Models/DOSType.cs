namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The commands ConfigMgrHelper.ExecuteDOSCommand runs; the arguments fill in the command.
	/// </summary>
	public enum DOSType
	{
		USER_GroupMembership_Audit = 1,
		USER_GroupMembership_Audit_Update = 8,
		NetAccounts_Get = 14,
		NetAccounts_MinPwLen = 15,
		NetAccounts_MaxPwAge = 16,
		AuditPol_Get_All = 20,
		AuditPol_Set_Success = 21,
		AuditPol_Set_Failure = 22,
		AuditPol_Set_All = 23,
		AuditPol_Set_None = 24,
		Cipher_FreeSpace = 30,
		ManageBde_Status = 31,
		SecEdit_Export = 40,
		SecEdit_Configure = 41
	}
}
