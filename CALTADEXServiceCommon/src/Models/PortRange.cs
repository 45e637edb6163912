
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A range of ports of a network access rule.
	/// </summary>
	public class PortRange
	{
		public int MinPort { get; set; }
		public int MaxPort { get; set; }
	}
}
