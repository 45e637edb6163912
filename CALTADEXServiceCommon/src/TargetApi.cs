namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The servers the service talks to. The code names each server in several ways; the names of one server share one value.
	/// </summary>
	public enum TargetApi
	{
		Api,
		EvroRiaAPI = Api,
		EvroRiaApi = Api,
		Service = Api,

		Apps,
		AppsAPI = Apps,
		EvroRiaApps = Apps,

		Core,
		CoreAPI = Core,
		EvroRiaAppsTL20 = Core,

		Cdn,
		CoreCDN = Cdn,
		EvroRiaUpdates20 = Cdn,

		Update,
		UpdatesAPI = Update,
		EvroRiaUpdates = Update,

		Storage,
		UploadAPI = Storage,
		EvroRiaUploads = Storage,

		LocalHost,
		Debug = LocalHost,

		DevApps,
		DevAppsAPI = DevApps
	}
}
