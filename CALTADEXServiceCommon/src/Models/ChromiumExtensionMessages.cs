namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The extension name read from a Chromium extension's _locales/&lt;locale&gt;/messages.json.
	/// </summary>
	public class ChromiumExtensionMessages
	{
		public ChromiumExtensionMessage extName { get; set; }
	}
}
