using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A file action kept for five seconds so that repeats are not reported again.
	/// </summary>
	public class FileItem
	{
		public string fileName { get; set; }
		public string userName { get; set; }
		public DateTime created { get; set; }
		public bool isBlocked { get; set; }
	}
}
