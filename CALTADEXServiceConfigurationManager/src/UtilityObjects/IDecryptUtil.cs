/*
 * Declares a single string decryption call that takes the target text and a key string.
 */
namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    public interface IDecryptUtil
    {
        string DecryptString(string targetString, string keyString);
    }
}
