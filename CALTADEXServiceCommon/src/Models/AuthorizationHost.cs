
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A host that authorizes this computer on the network, with its keyword.
	/// </summary>
	public class AuthorizationHost
	{
		public string Host { get; set; }
		public string Keyword { get; set; }

		public AuthorizationHost()
		{
		}

		public AuthorizationHost(string host, string keyword)
		{
			Host = host;
			Keyword = keyword;
		}
	}
}
