namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// Policy state (State: 0 not applied, 1 applied, -1 released) and progress (Policy{id}_Status) values.
	/// </summary>
	public static class SharedEnums
	{
		public enum ApplicationControlStates
		{
			Learning = 0,
			Monitoring = 1,
			Deleted = -1
		}

		public enum PolicyStatus
		{
			Undefined = 0,
			New = 1,
			Set = 2,
			Fixed = 3,
			Release = 4
		}
	}
}
