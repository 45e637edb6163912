
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// File names the application policies treat apart.
	/// </summary>
	public static class PolicyConstants
	{
		public const string MIMIKATZ = "mimikatz.exe";
		public const string WHOAMI = "whoami.exe";
	}
}
