namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A class that applies, monitors and releases one kind of configuration manager policy.
	/// </summary>
	public interface ITWPolicyRepository
	{
		ITWPolicy Policy { get; set; }
		bool ProcessPolicyChange();
	}
}
