
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The PolicyType values of a storage policy.
	/// </summary>
	public static class ExclusionPolicyTypes
	{
		public const string read = "read";
		public const string write = "write";
	}
}
