using System;

namespace CALTADEX.Service.Common
{
	public static partial class TLService
	{
		/// <summary>
		/// True when the service runs in debug mode (environment variable EvroRiaDebug=true, as the logger reads it).
		/// </summary>
		public static bool Debug { get; set; } = string.Equals(Environment.GetEnvironmentVariable("EvroRiaDebug"), "true", StringComparison.OrdinalIgnoreCase);
	}
}
