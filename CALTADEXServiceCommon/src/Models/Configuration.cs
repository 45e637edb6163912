
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A configuration the server sends (configurations.txt).
	/// </summary>
	public class Configuration
	{

	}
}
