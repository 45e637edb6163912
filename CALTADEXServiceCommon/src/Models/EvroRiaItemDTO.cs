using System;
using CALTADEX.Service.Common;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The form in which an action is stored and uploaded.
	/// </summary>
	public class EvroRiaItemDTO
	{
		public string actionType { get; set; }
		public int actionid { get; set; }
		public string fullpath { get; set; }
		public string hash { get; set; }
		public string sha256 { get; set; }
		public string processName { get; set; }
		public string username { get; set; }
		public string deviceType { get; set; }
		public string serialNumber { get; set; }
		public string DeviceModel { get; set; }
		public string notes { get; set; }
		public bool monitorOnly { get; set; }
		public int maintenanceModeId { get; set; }
		public DateTime datetime { get; set; }

		public EvroRiaItemDTO()
		{
		}

		/// <summary>
		/// The item an ops policy matched.
		/// </summary>
		public EvroRiaItemDTO(OpsItem item)
		{
			actionType = ActionType.FindByID(item.ActionType).Value;
			fullpath = item.FullPath;
			hash = item.EvroRiaHash;
			sha256 = item.SHA256;
			processName = item.ProcessPath;
			username = item.Username;
			deviceType = item.DeviceType;
			serialNumber = item.DeviceSerialNumber;
			notes = item.Notes;
			datetime = item.DateTime;
		}

		public EvroRiaItemDTO(EvroRiaAction action)
		{
			actionType = action.actionType;
			actionid = action.actionid;
			fullpath = action.fullpath;
			hash = action.hash;
			sha256 = action.sha256;
			processName = action.processName;
			username = action.username;
			deviceType = action.deviceType;
			serialNumber = action.serialNumber;
			DeviceModel = action.DeviceModel;
			notes = action.notes;
			monitorOnly = action.monitorOnly;
			maintenanceModeId = action.maintenanceModeId;
			datetime = action.datetime;
		}
	}
}
