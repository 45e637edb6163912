using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using Newtonsoft.Json;

namespace CALTADEX.Service.Utilities
{
	/// <summary>
	/// The action queue is uploaded every few seconds; what could not be uploaded is kept on disk (actionlog.json) for the next start.
	/// </summary>
	public static partial class ActionHelper
	{
		private static string ActionLogPath => Path.Combine(SysInfo.AssemblyPath, "actionlog.json");

		public static void LoadActionLogQueueFromDisk()
		{
			try
			{
				if (!File.Exists(ActionLogPath)) return;

				foreach (var action in JsonConvert.DeserializeObject<List<EvroRiaAction>>(File.ReadAllText(ActionLogPath)) ?? new List<EvroRiaAction>())
					Cache.ActionQueue.Enqueue(action);
				File.Delete(ActionLogPath);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// Uploads the queue every 10 seconds while the service runs and writes what is left to disk.
		/// </summary>
		public static void ProcessActionQueue()
		{
			while (Cache.IsRunning)
			{
				try
				{
					UploadActionQueue();
					if (Cache.ActionQueue.IsEmpty)
					{
						if (File.Exists(ActionLogPath)) File.Delete(ActionLogPath);
					}
					else
					{
						File.WriteAllText(ActionLogPath, JsonConvert.SerializeObject(Cache.ActionQueue.ToArray()));
					}
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
				}
				Thread.Sleep(TimeSpan.FromSeconds(10));
			}
		}
	}
}
