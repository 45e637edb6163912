using System;
using CALTADEX.Service.Common.Models;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The elevation state of an item by name.
	/// </summary>
	public static class PolicyElevationStatus
	{
		public static string GetName(OpsItem item) => Enum.IsDefined(typeof(ElevationStatus), item.ElevationStatus) ? ((ElevationStatus)item.ElevationStatus).ToString() : ElevationStatus.Unchecked.ToString();
	}
}
