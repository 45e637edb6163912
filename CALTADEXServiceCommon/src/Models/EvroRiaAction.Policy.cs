namespace CALTADEX.Service.Common.Models
{
	public partial class EvroRiaAction : IEvroRiaAction
	{
		public string policyid { get; set; }
		public string policyName { get; set; }
		public string applicationName { get; set; }
		public bool logAction { get; set; }

		/// <summary>
		/// A copy to queue, so that later changes to this action do not alter what was queued.
		/// </summary>
		public EvroRiaAction Copy() => (EvroRiaAction)MemberwiseClone();
	}
}
