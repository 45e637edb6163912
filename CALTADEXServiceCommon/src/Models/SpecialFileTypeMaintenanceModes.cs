
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The maintenance mode ids given to .NET dlls, OCX files and Windows assemblies by the registry learn settings.
	/// </summary>
	public static class SpecialFileTypeMaintenanceModes
	{
		public const int LearnGroup = -1;
		public const int LearnComputer = -2;
		public const int LearnSystem = -3;
		public const int MonitorOnly = -4;
	}
}
