namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The data fields of a remediation option (OpsActionDataFieldId).
	/// </summary>
	public enum ActionDataFields
	{
		Host = 100,
		Function
	}
}
