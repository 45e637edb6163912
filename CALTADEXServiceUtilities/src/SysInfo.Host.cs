using System;

namespace CALTADEX.Service.Utilities
{
	public static partial class SysInfo
	{
		public static string HostName => Environment.MachineName;
	}
}
