using TorsaZa.Common.Models;
using Service = CALTADEX.Service.Utilities;

namespace TorsaZa.Common.Helpers
{
    public static class Crypto
    {
        public static string GenerateSHA256(string text) => Service.Crypto.GenerateSha256(text);

        /// <summary>
        /// The same key the service gives an offline permission request for this action.
        /// </summary>
        public static string GetIgnoredItemsKey(EvroRiaAction action) => GenerateSHA256(action.username + action.fullpath + action.hash + action.actionType);
    }
}
