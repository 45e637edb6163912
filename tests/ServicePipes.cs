using System;
using System.IO;
using System.Threading;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using Configuration = CALTADEX.Service.Logger.Models.Configuration;

namespace Security.Tests
{
	/// <summary>
	/// The service's tray pipe servers, started once for the test process as StartupPostBindRoutine starts them. Mono's pipes
	/// are Unix sockets named after the pipe in the temp folder, so every test that talks to a service pipe uses these.
	/// </summary>
	internal static class ServicePipes
	{
		private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
		{
			Log.Configure(new Configuration("http://127.0.0.1:1", "api", "cid", "key") { LogsDirectoryPath = Path.Combine(Path.GetTempPath(), "servicepipes" + Guid.NewGuid().ToString("N")), IsDebugMode = false });
			foreach (ThreadStart loop in new ThreadStart[] { TrayHelper.StartRapidCheckin, TrayHelper.CreatePolicyNamedPipeDeniedFiles, TrayHelper.MonitorNotificationReceived, TrayHelper.CreateRealtimeActionNamedPipe, TrayHelper.EndVDILearningNamedPipe, TrayHelper.CreateRiskCenterNamedPipe })
				new Thread(loop) { IsBackground = true }.Start();
			return true;
		});

		internal static void Start() => _ = Started.Value;
	}
}
