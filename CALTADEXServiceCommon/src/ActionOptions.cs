namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The remediation options of an ops policy action (OpsActionId).
	/// </summary>
	public enum ActionOptions
	{
		ForceAlert = 100,
		AclBeToken,
		AclFinToken,
		Revert,
		QuitProcess,
		Discreet
	}
}
