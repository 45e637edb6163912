namespace CALTADEX.Service.Common.Models
{
	public partial class EvroRiaAction : IEvroRiaAction
	{
		public string policyid { get; set; }
		public string policyName { get; set; }
		public string applicationName { get; set; }
		public bool logAction { get; set; }
	}
}
