namespace CALTADEX.Service.Common.Models
{
	public class ChromiumExtensionMessage
	{
		public string message { get; set; }
	}
}
