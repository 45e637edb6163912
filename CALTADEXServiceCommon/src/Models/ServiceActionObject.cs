using CALTADEX.Service.Common;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An action the server asks the service to do at check-in.
	/// </summary>
	public class ServiceActionObject
	{
		public ServiceActionType Type { get; set; }
		public object Value { get; set; }
	}
}
