using System.Linq;
using TorsaZa.Common.Constants;
using Service = CALTADEX.Service.Utilities;

namespace TorsaZa.Common.Helpers
{
    /// <summary>
    /// The tray reaches the same API servers as the service, read from the same registry values.
    /// </summary>
    public static class ApiHelper
    {
        public static string APIUrl
        {
            get
            {
                if (!Service.ApiHelper.APIServerList.Any())
                    Service.ApiHelper.SetupURLs();
                return Service.ApiHelper.APIUrl;
            }
        }

        public static string GetTargetApiUrl(TargetApi targetApi)
        {
            if (!Service.ApiHelper.APIServerList.Any())
                Service.ApiHelper.SetupURLs();
            return Service.ApiHelper.GetTargetApiUrl(CALTADEX.Service.Common.TargetApi.EvroRiaAPI);
        }
    }
}
