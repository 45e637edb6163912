using System;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    public class RegistryUtil : IRegistryUtil
    {
        public RegistryUtil() {}

        /// <summary>
        /// Outs a handle to a registry HKLM SubKey using Registry View compatible to PC Bit Type
        /// </summary>
        /// <param name="keyPath">Registry key path</param>
        /// <param name="forWrite">Readonly false/true</param>
        /// <returns>RegistryKey object</returns>
        public RegistryKey GetRegistryKey(string keyPath, bool forWrite)
        {
            string HiveName = "HKEY_LOCAL_MACHINE";

            return GetRegistryKey(HiveName, keyPath, forWrite);
        }

        /// <summary>
        /// Outs a handle to a registry SubKey for a specified Main Hive Key using Registry View compatible to Windows Bit Type
        /// </summary>
        /// <param name="hiveName">Hive Key Name</param>
        /// <param name="keyPath">Registry Path</param>
        /// <param name="forWrite">Read Write or ReadOnly</param>
        /// <returns></returns>
        public RegistryKey GetRegistryKey(string hiveName, string keyPath, bool forWrite)
        {
            RegistryKey objKey = null;
            try
            {
                RegistryHive regHive = RegistryHive.LocalMachine;
                switch (hiveName)
                {
                    case "HKEY_CLASSES_ROOT":
                        regHive = RegistryHive.ClassesRoot;
                        break;
                    case "HKEY_CURRENT_USER":
                        regHive = RegistryHive.CurrentUser;
                        break;
                    case "HKEY_LOCAL_MACHINE":
                        regHive = RegistryHive.LocalMachine;
                        break;
                    case "HKEY_USERS":
                        throw new ApplicationException("HiveName: HKEY_USER cannot be used in this method. Please use GetUserRegistryKey method to perform this operation.");
                    case "HKEY_CURRENT_CONFIG":
                        regHive = RegistryHive.CurrentConfig;
                        break;
                    default:
                        regHive = RegistryHive.LocalMachine;
                        break;
                }

                RegistryKey rootKey = RegistryKey.OpenBaseKey(regHive, (Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32));

                if (string.IsNullOrEmpty(keyPath))
                {
                    objKey = rootKey;
                }
                else
                {
                    objKey = rootKey.OpenSubKey(keyPath ?? "", forWrite);
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return objKey;
        }

        /// <summary>
        ///  Sets the registry key path by specifying the hive key and path
        /// </summary>
        /// <param name="hiveName">Hive Name</param>
        /// <param name="keyPath">Path</param>
        /// <returns>Registry Sub Key</returns>
        public RegistryKey SetRegistryKey(string hiveName, string keyPath)
        {
            RegistryKey objKey = null;
            try
            {
                switch (hiveName)
                {
                    case "HKEY_CLASSES_ROOT":
                        objKey = Registry.ClassesRoot.CreateSubKey(keyPath);
                        break;
                    case "HKEY_CURRENT_USER":
                        objKey = Registry.CurrentUser.CreateSubKey(keyPath);
                        break;
                    case "HKEY_LOCAL_MACHINE":
                        objKey = Registry.LocalMachine.CreateSubKey(keyPath);
                        break;
                    case "HKEY_USERS":
                        throw new ApplicationException("HiveName: HKEY_USER cannot be used in this method. Please use GetUserRegistryKey method to perform this operation.");
                    case "HKEY_CURRENT_CONFIG":
                        objKey = Registry.CurrentConfig.CreateSubKey(keyPath);
                        break;
                    default:
                        objKey = null;
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                objKey = null;
            }
            return objKey;
        }

        /// <summary>
        /// Get a HKLM registry value as an object
        /// </summary>
        /// <param name="keyPath">key path</param>
        /// <param name="keyName">key name</param>
        /// <param name="suppressEnvNames">true = registry value representation, false = plain text</param>
        /// <returns>received registry value</returns>
        public Object GetRegistryValue(string keyPath, string keyName, bool suppressEnvNames = false)
        {
            string HiveName = "HKEY_LOCAL_MACHINE";

            return GetRegistryValue(HiveName, keyPath, keyName, suppressEnvNames);
        }

        /// <summary>
        /// Returns a registry value for given key as object
        /// </summary>
        /// <param name="hiveName">HiveName - eg. HKLM</param>
        /// <param name="keyPath">Key path under the hive</param>
        /// <param name="keyName">Name of the property's value to be returned</param>
        /// <param name="suppressEnvNames">true = registry value representation, false = plain text</param>
        /// <returns>Registry value of an object</returns>
        public Object GetRegistryValue(string hiveName, string keyPath, string keyName, bool suppressEnvNames = false)
        {
            Object objReturn = string.Empty;
            try
            {
                RegistryKey regKey = GetRegistryKey(hiveName, keyPath, false);

                if (regKey == null)
                {
                    return string.Empty;
                }
                if (suppressEnvNames)
                {
                    objReturn = regKey.GetValue(keyName, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                }
                else
                {
                    objReturn = regKey.GetValue(keyName, string.Empty);
                }

                regKey.Close();
                regKey.Dispose();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return objReturn;
        }

        /// <summary>
        /// Sets a value in HKLM branch
        /// </summary>
        /// <param name="keyPath">key path</param>
        /// <param name="valueName">target value name</param>
        /// <param name="valueType">type of value to be captured</param>
        /// <param name="valueData">data to be written</param>
        /// <param name="values">required if you are attempting to write multiple REG_MULTI_SZ values</param>
        /// <returns>true if changes were successful, false they were not</returns>
        public bool SetRegistryValue(string keyPath, string valueName, string valueType, Object valueData, string[] values = null)
        {
            string HiveName = "HKEY_LOCAL_MACHINE";

            return SetRegistryValue(HiveName, keyPath, valueName, valueType, valueData, values);
        }

        /// <summary>
        /// Create a registry entry if one cannot be found and update the existing value if one exists
        /// </summary>
        /// <param name="hiveName">Hive Name</param>
        /// <param name="keyPath">registry path</param>
        /// <param name="valueName">target value name</param>
        /// <param name="valueType">Type of value</param>
        /// <param name="valueData">value to be passed</param>
        /// <param name="values">required if you are attempting to write multiple REG_MULTI_SZ values</param>
        /// <returns>True if it worked, false if it didn't</returns>
        public bool SetRegistryValue(string hiveName, string keyPath, string valueName, string valueType, Object valueData, string[] values = null)
        {
            bool bReturn = false;
            try
            {
                RegistryValueKind regValueKind = RegistryValueKind.Unknown;
                switch (valueType)
                {
                    case "REG_SZ":
                        regValueKind = RegistryValueKind.String;
                        break;
                    case "REG_DWORD":
                        regValueKind = RegistryValueKind.DWord;
                        break;
                    case "REG_BINARY":
                        regValueKind = RegistryValueKind.Binary;
                        break;
                    case "REG_EXPAND_SZ":
                        regValueKind = RegistryValueKind.ExpandString;
                        break;
                    case "REG_MULTI_SZ":
                        regValueKind = RegistryValueKind.MultiString;
                        break;
                    case "REG_QWORD":
                        regValueKind = RegistryValueKind.QWord;
                        break;
                    default:
                        regValueKind = RegistryValueKind.String;
                        break;
                }

                //Get the target registry key for writing
                RegistryKey regkey = GetRegistryKey(hiveName, keyPath, true);
                if (regkey == null)
                {
                    RegistryKey rootKey = GetRegistryKey(hiveName, string.Empty, true);
                    if (rootKey != null)
                    {
                        regkey = rootKey.CreateSubKey(keyPath);
                        rootKey.Close();
                    }

                    if (regkey == null)
                    {
                        return bReturn; //return if the registry path does not exist and we cannot create it
                    }
                }

                //Set and commit the changes
                if (regValueKind == RegistryValueKind.MultiString)
                {
                    regkey.SetValue(valueName, values, regValueKind);
                }
                else
                {
                    regkey.SetValue(valueName, AsKind(valueData, regValueKind), regValueKind);
                }
                 
                bReturn = true;

                regkey.Close();
                regkey.Dispose();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Attempts to delete a target registry value, key if key is empty, or a value if value is provide - HKLM
        /// </summary>
        /// <param name="keyPath">Registry Key Path (fully qualified): Do NOT include the registry key name in the keyPath, if you want to delete entire key, leave target key blank</param>
        /// <param name="keyName">Target registry value to be deleted</param>
        /// <returns>true if query went through, false if it didn't</returns>
        public bool DeleteRegistryTarget(string keyPath, string keyName)
        {
            string HiveName = "HKEY_LOCAL_MACHINE";

            return DeleteRegistryTarget(HiveName, keyPath, keyName);
        }

        /// <summary>
        /// Deletes a key using the current hive.
        /// </summary>
        /// <param name="hiveName">Hive Name</param>
        /// <param name="keyPath">SubKey Path to Delete</param>
        /// <param name="keyName">Key to Delete</param>
        /// <returns>Returns false if something goes wrong.</returns>
        public bool DeleteRegistryTarget(string hiveName, string keyPath, string keyName)
        {
            bool bREturn = false;
            try
            {
                RegistryKey regKey = GetRegistryKey(hiveName, keyPath, true);
                if (regKey != null)
                {
                    if (keyName == string.Empty)
                    {
                        regKey.DeleteSubKeyTree(keyName, false);
                    }
                    else
                    {
                        regKey.DeleteValue(keyName, false);
                    }
                    regKey.Close();
                    regKey.Dispose();
                }
                bREturn = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bREturn = false;
            }
            return bREturn;
        }

        /// <summary>
        /// Out a handle to a registry SubKey from The USERS branch
        /// </summary>
        /// <param name="strSid">User SID</param>
        /// <param name="keyPath">key path</param>
        /// <param name="ForWrite">readonly or not</param>
        /// <returns>User Registry Key</returns>
        public RegistryKey GetUserRegistryKey(string strSid, string keyPath, bool ForWrite)
        {
            RegistryKey objKey = null;
            try
            {
                RegistryKey objHive = RegistryKey.OpenBaseKey(RegistryHive.Users, (Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32));
                if (string.IsNullOrEmpty(keyPath))
                {
                    objKey = objHive.OpenSubKey(strSid, ForWrite);
                }
                else
                {
                    objKey = objHive.OpenSubKey(strSid + @"\" + keyPath, ForWrite);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                objKey = null;
            }
            return objKey;
        }

        /// <summary>
        /// Get a user registry value
        /// </summary>
        /// <param name="strSid">target user SID</param>
        /// <param name="keyPath">key path</param>
        /// <param name="keyName">target key</param>
        /// <returns></returns>
        public Object GetUserRegistryValue(string strSid, string keyPath, string keyName)
        {
            string objReturn = string.Empty;
            try
            {
                RegistryKey regKey = GetUserRegistryKey(strSid, keyPath, false);
                if (regKey == null)
                {
                    return string.Empty;
                }

                objReturn = regKey.GetValue(keyName, string.Empty).ToString();

                regKey.Close();
                regKey.Dispose();

                if (string.IsNullOrEmpty(objReturn))
                {
                    objReturn = string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                objReturn = string.Empty;
            }
            return objReturn;
        }

        public bool SetUserRegistryValue(string strSid, string keyPath, string valueName, string valueType, Object value)
        {
            bool bReturn = false;
            try
            {
                RegistryValueKind regValueKind = RegistryValueKind.Unknown;
                switch (valueType)
                {
                    case "REG_SZ":
                        regValueKind = RegistryValueKind.String;
                        break;
                    case "REG_DWORD":
                        regValueKind = RegistryValueKind.DWord;
                        break;
                    case "REG_BINARY":
                        regValueKind = RegistryValueKind.Binary;
                        break;
                    case "REG_EXPAND_SZ":
                        regValueKind = RegistryValueKind.ExpandString;
                        break;
                    case "REG_MULTI_SZ":
                        regValueKind = RegistryValueKind.MultiString;
                        break;
                    case "REG_QWORD":
                        regValueKind = RegistryValueKind.QWord;
                        break;
                    default:
                        regValueKind = RegistryValueKind.String;
                        break;
                }

                RegistryKey regKey = GetUserRegistryKey(strSid, keyPath, true);
                if (regKey == null)
                {
                    regKey = Registry.Users.CreateSubKey(strSid + @"\" + keyPath);
                    if (regKey != null)
                    {
                        regKey.Close();
                        regKey = GetUserRegistryKey(strSid, keyPath, true);
                    }

                    if (regKey == null)
                    {
                        return bReturn; //return if the registry path does not exist and we cannot create it
                    }
                }

                regKey.SetValue(valueName, AsKind(value, regValueKind), regValueKind);

                regKey.Close();
                regKey.Dispose();

                bReturn = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bReturn = false;
            }
            return bReturn;

        }

        /// <summary>
        /// Delete a registry key or value from the Users branch
        /// </summary>
        /// <param name="strSid">User SID</param>
        /// <param name="keyPath">key path</param>
        /// <param name="keyName">target key name to be deleted</param>
        /// <returns>true if the registry was deleted, false if it was not</returns>
        public bool DeleteUserRegistryTarget(string strSid, string keyPath, string keyName)
        {
            bool bREturn = false;
            try
            {
                RegistryKey objKey = GetUserRegistryKey(strSid, keyPath, true);

                if (objKey != null)
                {
                    if (keyName == string.Empty)
                    {
                        objKey.DeleteSubKeyTree(keyName, false);
                    }
                    else
                    {
                        objKey.DeleteValue(keyName, false);
                    }
                    objKey.Close();
                    objKey.Dispose();
                }

                bREturn = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bREturn = false;
            }
            return bREturn;
        }


        /// <summary>
        /// Retrieve a EvroRia BriteRen setting
        /// </summary>
        /// <param name="twsettingKey">Target registry key</param>
        /// <param name="twSetting">Target registry value name</param>
        /// <returns>Value of the setting (as string)</returns>
        public string GetBriteRenSetting(string twsettingKey, string twSetting)
        {
            try
            {
                return (string) GetRegistryValue(twsettingKey, twSetting, false);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Invalid TWSettingKey";
            }
        }

        /// <summary>
        /// Sets a EvroRia BriteRen setting
        /// </summary>
        /// <param name="twSettingKey">Target registry key</param>
        /// <param name="twSetting">Target registry value name</param>
        /// <param name="strValue">Target value to write</param>
        /// <returns>true or false</returns>
        public bool SetBriteRenSetting(string twSettingKey, string twSetting, string strValue)
        {
            bool bReturn = false;
            try
            {
                if (string.IsNullOrEmpty(strValue)) //remove the key instead of setting it to null/emtpy
                {
                    bReturn = DeleteRegistryTarget(twSettingKey, twSetting);
                }
                else
                {
                    bReturn = SetRegistryValue(twSettingKey, twSetting, "REG_SZ", strValue);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// The data in the form the value kind takes (number for DWORD/QWORD, text for string kinds), as RegistryKey.SetValue converts it on Windows.
        /// </summary>
        private static object AsKind(object data, RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord: return Convert.ToInt32(data);
                case RegistryValueKind.QWord: return Convert.ToInt64(data);
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString: return data?.ToString();
                default: return data;
            }
        }
    }
}
