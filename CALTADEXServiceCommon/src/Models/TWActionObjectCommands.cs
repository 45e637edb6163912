namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// Commands an action object runs through ConfigMgrHelper.ExecuteDOSCommand.
	/// </summary>
	public enum TWActionObjectCommands
	{
		RunExecutableStatement = DOSType.ManageBde_Status
	}
}
