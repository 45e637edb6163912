namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    public class DecryptUtil : IDecryptUtil
    {
        public DecryptUtil()
        {

        }

        /// <summary>
        /// Provided a target string, decrypt with the provided key
        /// </summary>
        /// <param name="targetString">The encrypted string</param>
        /// <param name="keyString">Key used to encrypted target string</param>
        /// <returns>Decrypted value</returns>
        public string DecryptString(string targetString, string keyString)
        {
            TextConvert decXT = new TextConvert();
            return decXT.ReadString(targetString, keyString);
        }
    }
}
