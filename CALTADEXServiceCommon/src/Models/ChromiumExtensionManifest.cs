namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The fields read from a Chromium extension's manifest.json.
	/// </summary>
	public class ChromiumExtensionManifest
	{
		public string name { get; set; }
		public string default_locale { get; set; }
	}
}
