using System;
using System.IO;
using System.Threading;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using Configuration = CALTADEX.Service.Logger.Models.Configuration;

namespace Security.Tests
{
	/// <summary>
	/// The service's tray pipe servers, started for the test process as StartupPostBindRoutine starts them. Mono's pipes are
	/// Unix sockets named after the pipe in the temp folder, so every test that talks to a service pipe uses these. A loop
	/// that ended (a test stopped the service's running flag) is started again.
	/// </summary>
	internal static class ServicePipes
	{
		private static readonly ThreadStart[] Loops = { TrayHelper.StartRapidCheckin, TrayHelper.CreatePolicyNamedPipeDeniedFiles, TrayHelper.MonitorNotificationReceived, TrayHelper.CreateRealtimeActionNamedPipe, TrayHelper.EndVDILearningNamedPipe, TrayHelper.CreateRiskCenterNamedPipe };
		private static readonly Thread[] Threads = new Thread[Loops.Length];

		internal static void Start()
		{
			lock (Threads)
			{
				if (Threads[0] == null)
					Log.Configure(new Configuration("http://127.0.0.1:1", "api", "cid", "key") { LogsDirectoryPath = Path.Combine(Path.GetTempPath(), "servicepipes" + Guid.NewGuid().ToString("N")), IsDebugMode = false });
				for (var i = 0; i < Loops.Length; i++)
					if (Threads[i]?.IsAlive != true)
						(Threads[i] = new Thread(Loops[i]) { IsBackground = true }).Start();
			}
		}
	}
}
