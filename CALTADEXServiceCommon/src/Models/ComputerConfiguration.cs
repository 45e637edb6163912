namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The computer's own values a policy needs: its id and key for server calls, and the administrator password state.
	/// </summary>
	public class ComputerConfiguration
	{
		public string ComputerID { get; set; }
		public string ComputerAuthKey { get; set; }
		public string SiteKeyI { get; set; }
		public string TWAPSPassword { get; set; }
	}
}
