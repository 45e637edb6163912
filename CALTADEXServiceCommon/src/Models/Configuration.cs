using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A configuration exception the server sends (configurations.txt): a user allowed in the local Administrators group until EndDate.
	/// </summary>
	public class Configuration
	{
		public string Username { get; set; }
		public DateTime EndDate { get; set; } = DateTime.MaxValue;
	}
}
