using CALTADEX.Service.Utilities;

namespace TorsaZa.Common.Helpers
{
    public static class ProxyHelper
    {
        public static void SetProxy() => NetworkServices.SetProxy();
    }
}
