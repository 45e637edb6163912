using System;
using System.Net;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A key a computer on the network proved it holds, with when it did.
	/// </summary>
	public class NetworkAuthorization
	{
		public IPAddress IPAddress { get; set; }
		public IPAddress IPAddressIpv4 { get; set; }
		public string AuthorizationKeyword { get; set; }
		public DateTime Datetime { get; set; }
	}
}
