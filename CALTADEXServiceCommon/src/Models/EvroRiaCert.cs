using CALTADEX.Service.Common;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A certificate of a file: its subject, SHA and whether it was valid and matched the file digest.
	/// </summary>
	public class EvroRiaCert
	{
		public string subject { get; set; }
		public string sha { get; set; }
		public bool validCert { get; set; }
		public Tribool digestMismatch { get; set; }
	}
}
