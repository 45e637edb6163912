using System;

namespace TorsaZa.Common.Helpers
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// True for a missing hash or one of zeros only, as the service reports an unhashed file.
        /// </summary>
        public static bool IsEmptyHash(string hash) => string.IsNullOrWhiteSpace(hash) || hash.Trim('0').Length == 0;

        public static bool IsEmptySha256(string sha256) => IsEmptyHash(sha256);

        public static Guid ToSafeGuid(this string value) => Guid.TryParse(value, out var guid) ? guid : Guid.Empty;
    }
}
