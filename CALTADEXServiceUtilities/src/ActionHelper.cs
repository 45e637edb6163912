using System;
using System.Collections.Generic;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities.Helpers;
using Newtonsoft.Json;

namespace CALTADEX.Service.Utilities
{
	/// <summary>
	/// Queues the actions the service sees and uploads them to the server.
	/// </summary>
	public static partial class ActionHelper
	{
		private const string UPLOAD_ACTIONS_PATH = "ServiceActions";
		private static readonly object _uploadLock = new object();

		/// <summary>
		/// Queues an event log record for the configuration policies.
		/// </summary>
		public static void AddToConfigurationQueue(EvroRiaEventLogAction action)
		{
			if (action != null) Cache.ConfigurationQueue.Enqueue(action);
		}

		/// <summary>
		/// Queues an event log record for the ops policies, as the ops item their conditions read.
		/// </summary>
		public static void AddToOpsQueue(EvroRiaEventLogAction action)
		{
			if (action != null) Cache.ThreatOpsQueue.Enqueue(new OpsItem
			{
				ActionType = ActionType.OSEventLog.Id, EventLogID = action.EventId, LogName = action.LogName, Level = action.Level, Message = action.Message,
				TaskCategory = action.TaskCategory, OpcodeDisplayName = action.OpcodeDisplayName, Keywords = action.Keywords ?? new List<string>(),
				Username = action.Username, Hostname = action.Computer, DateTime = action.DateTime
			});
		}

		/// <summary>
		/// Posts the actions, each one JSON text, to the server as one JSON array.
		/// </summary>
		/// <returns>True when the server took them.</returns>
		public static bool UploadActions(List<string> jsonActions)
		{
			if (jsonActions == null || jsonActions.Count == 0) return true;

			var body = "[" + string.Join(",", jsonActions) + "]";
			var result = Rest.Post<string>(TargetApi.Api, UPLOAD_ACTIONS_PATH, body, timeout: 60000);
			if (result == null)
			{
				Log.Error($"Uploading {jsonActions.Count} actions failed");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Uploads the queued actions; those the server did not take go back on the queue.
		/// </summary>
		public static void UploadActionQueue()
		{
			lock (_uploadLock)
			{
				var actions = new List<EvroRiaAction>();
				try
				{
					while (Cache.ActionQueue.TryDequeue(out var action))
						actions.Add(action);

					var jsonActions = actions.ConvertAll(a => JsonConvert.SerializeObject(new EvroRiaItemDTO(a)));
					if (UploadActions(jsonActions)) actions.Clear();
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
				}
				finally
				{
					foreach (var action in actions)
						Cache.ActionQueue.Enqueue(action);
				}
			}
		}
	}
}
