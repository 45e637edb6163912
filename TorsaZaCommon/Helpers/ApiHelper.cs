using CALTADEX.Service.Utilities;
using TorsaZa.Common.Constants;
using Service = CALTADEX.Service.Utilities;

namespace TorsaZa.Common.Helpers
{
    /// <summary>
    /// The tray reaches the API servers the service chose, read again on each call from the
    /// registry value the service keeps up to date.
    /// </summary>
    public static class ApiHelper
    {
        public static string APIUrl
        {
            get
            {
                Service.ApiHelper.APIServerList = Reg.APIServers;
                return Service.ApiHelper.APIUrl;
            }
        }

        public static string GetTargetApiUrl(TargetApi targetApi)
        {
            Service.ApiHelper.APIServerList = Reg.APIServers;
            return Service.ApiHelper.GetTargetApiUrl(CALTADEX.Service.Common.TargetApi.EvroRiaAPI);
        }
    }
}
