using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A file the driver saw change, queued for the install check.
	/// </summary>
	public class OnChangeItem
	{
		public string FullPath { get; set; }
		public string ProcessPath { get; set; }
		public string Username { get; set; }
		public string Hash { get; set; }
		public string Sha256 { get; set; }
		public string Sha1 { get; set; }
		public string Md5 { get; set; }
		public List<EvroRiaCert> TLCerts { get; set; } = new List<EvroRiaCert>();
	}
}
