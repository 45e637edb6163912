using System;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// Console output of the service, written only when it runs in a console or in debug mode.
	/// </summary>
	public static class ServiceConsole
	{
		public static void WriteLine(string message)
		{
			if (Environment.UserInteractive || TLService.Debug)
				Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");
		}
	}
}
