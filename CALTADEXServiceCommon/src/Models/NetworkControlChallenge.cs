
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The challenge listener settings of the computer.
	/// </summary>
	public class NetworkControlChallenge
	{
		public bool Enabled { get; set; }
		public int Port { get; set; }
		public int TimeoutMS { get; set; } = 5000;
	}
}
