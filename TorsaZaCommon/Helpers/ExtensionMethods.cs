using System;
using Service = CALTADEX.Service.Common;

namespace TorsaZa.Common.Helpers
{
    /// <summary>
    /// The service's own checks, for the tray's callers.
    /// </summary>
    public static class ExtensionMethods
    {
        public static bool IsEmptyHash(string hash) => Service.ExtensionMethods.IsEmptySha256(hash);

        public static bool IsEmptySha256(string sha256) => Service.ExtensionMethods.IsEmptySha256(sha256);

        public static Guid ToSafeGuid(this string value) => Service.ExtensionMethods.ToSafeGuid(value);
    }
}
