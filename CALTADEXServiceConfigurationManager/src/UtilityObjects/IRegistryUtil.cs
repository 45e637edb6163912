/*
 * Declares registry access in overload pairs, where one form takes only a key path and the other
 * adds a hive name, plus per-user variants keyed by a SID string.
 */
using Microsoft.Win32;

namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    public interface IRegistryUtil
    {
        bool DeleteRegistryTarget(string keyPath, string keyName);
        bool DeleteRegistryTarget(string hiveName, string keyPath, string keyName);
        bool DeleteUserRegistryTarget(string strSid, string keyPath, string keyName);
        /// <summary>
        /// RegistryKey implements IDisposable, so each returned key holds a handle until it is
        /// disposed.
        /// </summary>
        RegistryKey GetRegistryKey(string keyPath, bool forWrite);
        RegistryKey GetRegistryKey(string hiveName, string keyPath, bool forWrite);
        /// <summary>
        /// The optional suppressEnvNames flag defaults to false, and values come back as object, so
        /// callers cast them to the type they expect.
        /// </summary>
        object GetRegistryValue(string keyPath, string keyName, bool suppressEnvNames = false);
        object GetRegistryValue(string hiveName, string keyPath, string keyName, bool suppressEnvNames = false);
        string GetBriteRenSetting(string twsettingKey, string twSetting);
        RegistryKey GetUserRegistryKey(string strSid, string keyPath, bool ForWrite);
        object GetUserRegistryValue(string strSid, string keyPath, string keyName);
        RegistryKey SetRegistryKey(string hiveName, string keyPath);
        /// <summary>
        /// valueType is passed as a string and valueData as an object, and the optional values
        /// array defaults to null.
        /// </summary>
        bool SetRegistryValue(string keyPath, string valueName, string valueType, object valueData, string[] values = null);
        bool SetRegistryValue(string hiveName, string keyPath, string valueName, string valueType, object valueData, string[] values = null);
        bool SetBriteRenSetting(string twSettingKey, string twSetting, string strValue);
        bool SetUserRegistryValue(string strSid, string keyPath, string valueName, string valueType, object value);
    }
}
