using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The directory groups of a user, with when they were read.
	/// </summary>
	public class ActiveDirectoryGroupMembership
	{
		public string Username { get; set; }
		public DateTime FetchTime { get; set; }
		public List<string> Groups { get; set; } = new List<string>();
	}
}
