namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The state of a policy.
	/// </summary>
	public enum EvroRiaPolicyStatus
	{
		Disabled = 0,
		InProduction = 1
	}
}
