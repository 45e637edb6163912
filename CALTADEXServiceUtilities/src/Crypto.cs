/*
 * Computes SHA-256 digests as hex strings: whole-file checksums, a cached file lookup keyed by a
 * caller-supplied key, and hashes of UTF-8 text. GetFileSha256 checks Cache.Sha256Mappings first
 * and hashes the file only on a miss. File errors give an empty string instead of an exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public class Crypto
    {
        #region GetFileSha256Checksum()
        public static string GetFileSha256Checksum(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return string.Empty;

                using (var mySHA256 = SHA256.Create())
                {
                    using (var stream = File.OpenRead(filePath))
                        return BitConverter.ToString(mySHA256.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex.Message + ": " + filePath, ex, MethodBase.GetCurrentMethod().Name);
                return string.Empty;
            }
        }
        #endregion

        #region GetFileSha256()
        public static string GetFileSha256(string filePath, string tlhash)
        {
            string sha256 = string.Empty;

            try
            {
                // On a miss, sha256 is set to null, which the next check treats the same as empty.
                Cache.Sha256Mappings.TryGetValue(tlhash, out sha256);

                if (string.IsNullOrEmpty(sha256))
                {
                    sha256 = GetFileSha256Checksum(filePath);

                    // An empty result is not cached, so a later call tries the file again.
                    if (!string.IsNullOrEmpty(sha256))
                        Cache.Sha256Mappings.TryAdd(tlhash, sha256);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex.Message + ": " + filePath, ex, MethodBase.GetCurrentMethod().Name);
                return string.Empty;
            }                

            return sha256;
        }
        #endregion

        #region GenerateSha256()
        public static string GenerateSha256(string text)
        {
            StringBuilder builder = new StringBuilder();

            using (SHA256 sha256 = SHA256.Create())
            {
                Encoding enc = Encoding.UTF8;
                byte[] result = sha256.ComputeHash(enc.GetBytes(text));

                foreach (byte b in result)
                {
                    // Produces lowercase hex, so the casing differs from the uppercase checksums
                    // above.
                    builder.Append(b.ToString("x2"));
                }
            }
            return builder.ToString();
        }
        #endregion
    }
}
