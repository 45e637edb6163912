using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    /// <summary>
    /// Reads a value the server sent encrypted with the site key: base64 of a 16-byte IV followed by the AES-CBC cipher
    /// text, the AES key being the SHA-256 of the site key.
    /// </summary>
    public class TextConvert
    {
        public string ReadString(string encrypted, string key)
        {
            var data = Convert.FromBase64String(encrypted);
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? string.Empty));
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
