
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The answer of the server to the registration of the computer.
	/// </summary>
	public class NewComputer
	{
		public bool IsValid { get; set; }
		public string PrivateKey { get; set; }
		public string AuthKey { get; set; }
		public string ComputerId { get; set; }
	}
}
