using System.Net;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The ends of a network connection.
	/// </summary>
	public class NetworkAddressInfo
	{
		public byte Direction { get; set; }
		public IPAddress SourceIP { get; set; }
		public IPAddress DestinationIP { get; set; }
		public int DestinationPort { get; set; }
	}
}
