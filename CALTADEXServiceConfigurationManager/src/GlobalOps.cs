/*
 * Collects the host checks, registry-backed settings and file helpers that the configuration
 * manager service uses. Constructing a GlobalOps immediately calls GetProperties, which fills the
 * public properties from the EvroRia registry key and sets PropertiesLoaded only if every read
 * succeeds. The WMI methods report whether the machine is a server, a domain controller or a
 * laptop. MakePass builds random passwords from a cryptographic generator and retries until the
 * complexity check passes. The other helpers edit and query the system hosts file, compare files,
 * map logon failure codes to English or German text, and read and write integer policy status
 * values under the ConfigurationManager key.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using static CALTADEX.Service.Common.CommonEnums;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Common;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Implements IGlobalOps. Registry access goes through the injected IRegistryUtil rather than
    /// calling Microsoft.Win32 directly.
    /// </summary>
    public class GlobalOps : IGlobalOps
    {
        /// <summary>
        /// Registry helper used by every property load and save and by the policy status methods.
        /// </summary>
        private readonly IRegistryUtil _registryUtil;
        private readonly IConfigMgrHelper _AgentAPIUtility;

        /// <summary>
        /// Becomes true only when GetProperties runs through its whole try block. Any exception
        /// leaves it false, and the properties after the failing read keep their previous values.
        /// </summary>
        public bool PropertiesLoaded { get; set; } = false;

        public string APIServers { get; set; }

        public string APIURL { get; set; }

        public string ComputerAuthKey { get; set; }

        public string ComputerID { get; set; }

        public string CoreAPIServers { get; set; }

        public string GroupKey { get; set; }

        public string EvroRiaVersion { get; set; }

        public string CMVersion { get; set; }
        
        public string SecretKey { get; set; }

        public string RemoteKB { get; private set; }

        public string HomePath { get; private set; }

        public DateTime? CMLastRun { get; set; }

        /// <summary>
        /// Root path that GetProperties reads from and that SetProperties writes CMLastRun to.
        /// </summary>
        private string EvroRiaBaseKey = @"SOFTWARE\EvroRia";
        /// <summary>
        /// Subkey that GetProperties creates if it is missing, and that holds the policy status
        /// values.
        /// </summary>
        private string ConfigMgrBaseKey = @"SOFTWARE\EvroRia\ConfigurationManager";
        public string CMBaseKey { get; set; }
        /// <summary>
        /// Set to the fixed text "TWConfigKey" by GetProperties and then passed as the registry
        /// path when TWAPSPassLastSet is read.
        /// </summary>
        public string CMConfigurationsKey { get; set; }
        /// <summary>
        /// Falls back to 100 days before the load time when the stored value is empty.
        /// </summary>
        public DateTime? TWAPSPassLastSet { get; set; }
        public string TWAPSPassWord { get; set; }


        /// <summary>
        /// Properties are loaded here, so they are ready as soon as the object exists. Callers
        /// should check PropertiesLoaded before trusting them.
        /// </summary>
        public GlobalOps(IRegistryUtil registryUtil, IConfigMgrHelper twAgentUtil)
        {
            _registryUtil = registryUtil;
            _AgentAPIUtility = twAgentUtil;

            GetProperties();
        }

        #region methods

        /// <summary>
        /// Checks ProductType in Win32_OperatingSystem, where 1 means a workstation and 2 or 3 mean
        /// a domain controller or server. It returns false only for a workstation.
        /// </summary>
        public bool isServerOS()
        {
            // Starts as true, so a WMI failure or an empty result reports a server OS.
            bool Result = true;

            try
            {
                ConnectionOptions mgmtoptions = new ConnectionOptions();
                // MS_409 asks WMI for the US English (LCID 0x409) locale, so returned values are
                // not localized.
                mgmtoptions.Locale = "MS_409";

                ManagementScope mgmtscope = new ManagementScope(@"\\.\root\cimv2", mgmtoptions);

                mgmtscope.Connect();

                ObjectQuery mgmtquery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");

                using (ManagementObjectSearcher mgmtsearcher = new ManagementObjectSearcher(mgmtscope, mgmtquery))

                using (ManagementObjectCollection mgmtObjects = mgmtsearcher.Get())

                foreach (ManagementObject mgmtObject in mgmtObjects)
                {
                    // Convert.ToUInt32 turns the boxed WMI value into a number. If the property is
                    // null it gives 0, which counts as "not a workstation".
                    uint ProductType = Convert.ToUInt32(mgmtObject.GetPropertyValue("ProductType"));

                    if (ProductType == 1)
                        Result = false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "isServerOS");
            }

            return Result;
        }

        /// <summary>
        /// Same WMI query as isServerOS, but only ProductType 2 (domain controller) gives true.
        /// </summary>
        public bool isDomainController()
        {
            // As in isServerOS, a failed query leaves this at true.
            bool Result = true;

            try
            {
                ConnectionOptions mgmtoptions = new ConnectionOptions();
                mgmtoptions.Locale = "MS_409";

                ManagementScope mgmtscope = new ManagementScope(@"\\.\root\cimv2", mgmtoptions);

                mgmtscope.Connect();

                ObjectQuery mgmtquery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");

                using (ManagementObjectSearcher mgmtsearcher = new ManagementObjectSearcher(mgmtscope, mgmtquery))

                using (ManagementObjectCollection mgmtObjects = mgmtsearcher.Get())

                foreach (ManagementObject mgmtObject in mgmtObjects)
                {
                    uint ProductType = Convert.ToUInt32(mgmtObject.GetPropertyValue("ProductType"));

                    // Each returned object overwrites Result, so with several objects the last one
                    // decides.
                    Result = ProductType == 2 ? true : false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "isDomainController");
            }

            return Result;
        }

        /// <summary>
        /// Treats the machine as a laptop only if every Win32_ComputerSystem entry has PCSystemType
        /// 2 (mobile) and at least one Win32_Battery instance exists. Both conditions must hold.
        /// </summary>
        public bool isLaptopHW()
        {
            bool Result  = false;

            try
            {
                ConnectionOptions mgmtoptions = new ConnectionOptions();
                mgmtoptions.Locale = "MS_409";

                ManagementScope mgmtscope = new ManagementScope(@"\\.\root\cimv2", mgmtoptions);

                mgmtscope.Connect();

                ObjectQuery mgmtquery = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");

                // Result is set to true only once the WMI connection has succeeded. Either check
                // below can then clear it.
                Result = true;

                using (ManagementObjectSearcher mgmtsearcher = new ManagementObjectSearcher(mgmtscope, mgmtquery))

                using (ManagementObjectCollection mgmtObjects = mgmtsearcher.Get())

                foreach (ManagementObject mgmtObject in mgmtObjects)
                {
                    uint PCSystemType = Convert.ToUInt32(mgmtObject.GetPropertyValue("PCSystemType"));

                    if (PCSystemType != 2)
                        Result = false;
                }

                mgmtquery = new ObjectQuery("SELECT * FROM Win32_Battery");

                // A mobile chassis without a reported battery is still not a laptop. Both queries
                // share the one connected scope.
                using (ManagementObjectSearcher mgmtsearcher = new ManagementObjectSearcher(mgmtscope, mgmtquery))

                using (ManagementObjectCollection mgmtObjects = mgmtsearcher.Get())

                if (mgmtObjects.Count == 0)
                    Result = false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "isLaptopHW");
                // Unlike the two OS checks, a failure here reports not a laptop.
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Reads the EvroRia string values in a fixed order, makes sure the ConfigurationManager
        /// subkey exists, and then loads the password timestamp. Each value is cast to string, so a
        /// value of another registry type throws. The catch then logs it and skips every later
        /// step, including PropertiesLoaded.
        /// </summary>
        public void GetProperties()
        {
            try
            {
                ComputerID = (string)_registryUtil.GetRegistryValue(EvroRiaBaseKey, "ComputerID", false);
                ComputerAuthKey = (string)_registryUtil.GetRegistryValue(EvroRiaBaseKey, "ComputerAuthKey", false);
                APIServers = (string)_registryUtil.GetRegistryValue(EvroRiaBaseKey, "APIServers", false);
                CoreAPIServers = (string)_registryUtil.GetRegistryValue(EvroRiaBaseKey, "CoreAPIServers", false);
                APIURL = (string)_registryUtil.GetRegistryValue(EvroRiaBaseKey, "APIURL", false);
                GroupKey = (string)_registryUtil.GetRegistryValue(EvroRiaBaseKey, "GroupKey", false);
                EvroRiaVersion = (string)_registryUtil.GetRegistryValue(EvroRiaBaseKey, "EvroRiaVersion", false);
                CMVersion = (string)_registryUtil.GetRegistryValue(EvroRiaBaseKey, "CMVersion", false);

                // Opens the subkey with write access only to test that it exists. The using
                // disposes the key after the if statement.
                using (RegistryKey key = _registryUtil.GetRegistryKey(ConfigMgrBaseKey, true))

                if (key == null)
                {
                    // Creates the missing subkey under HKEY_LOCAL_MACHINE so that later
                    // SetRegistryValue calls on ConfigMgrBaseKey have a target.
                    _registryUtil.SetRegistryKey("HKEY_LOCAL_MACHINE", ConfigMgrBaseKey);
                }

                CMBaseKey = ConfigMgrBaseKey == null ? "" : ConfigMgrBaseKey;
                CMConfigurationsKey = "TWConfigKey";

                object oTWAPSPassLastSet = _registryUtil.GetRegistryValue(CMConfigurationsKey == null ? "" : CMConfigurationsKey, "TWAPSPassLastSet", false);
                // Example: a stored "2024-01-05" parses to that date. An empty value gives UtcNow
                // minus 100 days, so the timestamp looks old rather than recent.
                TWAPSPassLastSet = !oTWAPSPassLastSet.ToString().IsNullOrEmpty(true) ? Convert.ToDateTime(oTWAPSPassLastSet) : DateTime.UtcNow.AddDays(-100);


                PropertiesLoaded = true; 
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "GetProperties");
            }
        }
        /// <summary>
        /// Persists only the last-run time. The CMLastRun property in memory is not updated here.
        /// </summary>
        public void SetProperties()
        {
            try
            {

                // Stores the current UTC time as a REG_SZ value, so its text form depends on how
                // the registry helper converts the DateTime.
                bool RegSet = _registryUtil.SetRegistryValue(EvroRiaBaseKey, "CMLastRun", "REG_SZ", System.DateTime.UtcNow);

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "SetProperties");
            }
        }

        /// <summary>
        /// Get Random string
        /// </summary>
        /// <param name="len">string length</param>
        /// <returns>random password.</returns>
        public string MakePass(int len)
        {
            string PassWord = string.Empty;
            // 75 characters: 26 upper, 26 lower, 10 digits and 13 symbols. RandomInt returns
            // indices 0 to 74, which covers exactly this array.
            string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*()-_=";

            try
            {
                char[] chars = Chars.ToCharArray();
                var password = new StringBuilder();

                // Runs len times, giving one character per pass.
                for (int idx = 0; idx <= len - 1; idx++)
                {
                    int rndInt = RandomInt();
                    char selected = chars[rndInt];
                    password.Append(selected);
                }

                // If fewer than three character classes appear, the method calls itself again and
                // throws the whole candidate away, so the returned password always passed
                // ValidateComplexPassword. An exception returns an empty string.
                if (!ValidateComplexPassword(password.ToString()))
                {
                    return MakePass(len);
                }

                PassWord = password.ToString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "MakePass");
            }

            /// Return the PassWord
            return PassWord;
        }

        /// <summary>
        /// Draws 4 bytes from the OS cryptographic generator and scales them to the range 0 to 74.
        /// A failure logs and returns 0.
        /// </summary>
        private int RandomInt()
        {
            int Random = 0;
            
            try
            {
                var size = 4;
                var bytes = new byte[size];
                using (var crypto = RandomNumberGenerator.Create())
                {
                    crypto.GetBytes(bytes);
                }

                var seed = BitConverter.ToUInt32(bytes, 0);
                // The seed divided by 2^32 falls in [0, 1), and times 74 in [0, 74).
                // Convert.ToInt32 rounds to the nearest integer. Example: seed 2^31 gives 0.5 × 74
                // = 37, so index 37.
                Random = Convert.ToInt32(0 + (74 * (seed / ((double)uint.MaxValue + 1))));

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "RandomInt");
            }

            ///Return the random int.
            return Random;
        }      

        /// <summary>
        /// Counts four classes (uppercase, lowercase, digit, any non-alphanumeric character) and
        /// accepts the string when at least three are present.
        /// </summary>
        private bool ValidateComplexPassword(string strCurrentPassword)
        {
            bool Result = false;

            try
            {
                var hasUpper = new Regex(@"^(?=.*[A-Z])");
                var hasLower = new Regex(@"^(?=.*[a-z])");
                var hasNumber = new Regex(@"(?=.*[0-9])");
                // This matches strings made only of letters and digits. The score is raised when
                // it does not match, that is, when some other character appears.
                var hasSpecial = new Regex(@"^[0-9a-zA-Z]+$");     
                
                int Score = 0;

                if (hasUpper.IsMatch(strCurrentPassword))
                {
                    Score++;
                }

                if (hasLower.IsMatch(strCurrentPassword))
                {
                    Score++;
                }

                if (hasNumber.IsMatch(strCurrentPassword))
                {
                    Score++;
                }

                if (!hasSpecial.IsMatch(strCurrentPassword))
                {
                    Score++;
                }

                // Example: "Abc123" scores 3 (upper, lower, digit) and passes. "abc123" scores 2
                // and fails.
                if (Score > 2)
                {
                    Result = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "ValidateComplexPassword");
            }

            return Result;
        }

        public int ModifyHosts(List<string> TargetList, bool TargetAction)
        {
            try
            {
                /// True = Add IF Modify, False = Remove IF Modify

                string line = string.Empty, writtenEntry = string.Empty;
                // SysInfo.SystemPath is joined with drivers\etc\hosts, so it must be the system
                // directory without a trailing backslash.
                string filePath = SysInfo.SystemPath + "\\drivers\\etc\\hosts";

                FileInfo fInfo = new FileInfo(filePath);

                // If file doesn't exist return
                if (!fInfo.Exists)
                {
                    return 1;
                }

                // If file is ReadOnly, remove read only attribute
                if (fInfo.IsReadOnly)
                {
                    // XOR flips the ReadOnly bit, which is known to be set here, so it clears it.
                    // The FileInfo is recreated because the old one caches the earlier attributes.
                    File.SetAttributes(filePath, File.GetAttributes(filePath) ^ FileAttributes.ReadOnly);

                    fInfo = new FileInfo(filePath);

                    if (fInfo.IsReadOnly)
                    {
                        return 2;
                    }
                }

                // The add path does not check for existing entries, so adding a host twice writes
                // a duplicate line.
                if (TargetAction)
                {

                    try
                    {
                        bool addNewLine = false;
                        using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read))
                        {
                            FileInfo fi = new FileInfo(filePath);
                            long lastCharPosition = fi.Length;
                            // Reads the last byte to see if the file ends in a newline. Example:
                            // "a\nb" has length 3, byte 2 is 'b', so a newline is written first to
                            // keep the new entry off the "b" line. The check runs only for files
                            // of 2 bytes or more.
                            long charPosition = lastCharPosition - 1;
                            if (charPosition > 0)
                            {
                                fs.Seek(charPosition, SeekOrigin.Begin);
                                int lastChar = fs.ReadByte();
                                if (lastChar != '\n')
                                    addNewLine = true;
                            }
                        }
                        // The read stream is closed before this append stream opens, so the two
                        // never hold the file at once.
                        using (StreamWriter sw = File.AppendText(filePath))
                        {
                            if (addNewLine)
                                sw.Write(Environment.NewLine);
                            foreach (string target in TargetList)
                            {
                                // Each target gets exactly one space after the address. The remove
                                // path and CheckHosts compare against this same form.
                                string dnsEntry = "127.0.0.1 " + target;
                                sw.WriteLine(dnsEntry);
                            }


                            sw.Flush();
                            sw.Close();
                            sw.Dispose();
                        }
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "ModifyHosts");
                        return 3;
                    }
                }
                else
                {
                    // Remove the lines that contain any of the targets
                    try
                    {
                        // The whole file is read into memory first because the StreamWriter below
                        // truncates the file when it opens.
                        List<string> listOfLines = new List<string>();

                        using (StreamReader sr = new StreamReader(filePath))
                        {
                            while (!sr.EndOfStream)
                                listOfLines.Add(sr.ReadLine());

                            sr.Close();
                            sr.Dispose();
                        }

                        using (StreamWriter sw = new StreamWriter(filePath))
                        {
                            foreach (string l in listOfLines)
                            {
                                bool Write = true;

                                foreach (var target in TargetList)
                                {
                                    if (l.Trim().Equals("127.0.0.1 " + target)) Write = false;
                                }

                                if (Write) sw.WriteLine(l);
                            }
                        }
                        // A failure while rewriting can leave the file truncated or partly
                        // written.
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "ModifyHosts");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "ModifyHosts");
            }

            // Reached only when the removal path or an outer step throws.
            return -1;
        }

        public bool CheckHosts(string keyword)
        {
            try
            {
                List<string> listOfLines = new List<string>();
                string filePath = SysInfo.SystemPath + "\\drivers\\etc\\hosts";
                using (StreamReader sr = new StreamReader(filePath))
                {
                    var line = sr.ReadLine();
                    bool IsTL = false;

                    while (line != null)
                    {
                        // A comment line resets the flag before the match test. Since a matching
                        // line cannot start with '#', the method returns on the first match.
                        if (line.StartsWith("#")) IsTL = false;
                        if (line.Equals("127.0.0.1 " + keyword)) IsTL = true;
                        if (IsTL & !String.IsNullOrEmpty(line)) return true;

                        line = sr.ReadLine();
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "CheckHosts");
                return false;
            }
        }
        /// <summary>
        /// Compares two files byte by byte after checking their lengths. FileShare.ReadWrite lets
        /// it open files other processes are writing. Files of different length, any differing
        /// byte, or an open error give false. Two empty files give true.
        /// </summary>
        public bool AreFilesIdentical(string path1, string path2)
        {
            bool Result = false;
            try
            {
                using (FileStream fs = new FileStream(path1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (FileStream fs2 = new FileStream(path2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Equal lengths ensure fs2 cannot run out before fs, so the ReadByte
                        // results stay in step.
                        if (fs.Length == fs2.Length)
                        {
                            while (fs.Position < fs.Length)
                            {
                                if (fs.ReadByte() != fs2.ReadByte())
                                {
                                    return Result;
                                }
                            }

                            return true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "AreFilesIdentical");
                return false;
            }
            return Result;
        }

        /// <summary>
        /// Compares the text content of two files, not their bytes. Differences in encoding,
        /// byte-order mark or any non-ASCII character can therefore be hidden.
        /// </summary>
        public bool AreFilesIdentical2(string path1, string path2)
        {
            bool Result = false;
            try
            {
                // ReadAllText decodes the file, the text is encoded as Windows-1252, and then it
                // is converted to ASCII. Any character outside ASCII becomes '?', so "café" and
                // "cafè" compare equal.
                var b1 = Encoding.Convert(Encoding.GetEncoding(1252), Encoding.ASCII, Encoding.GetEncoding(1252).GetBytes(File.ReadAllText(path1)));
                var b2 = Encoding.Convert(Encoding.GetEncoding(1252), Encoding.ASCII, Encoding.GetEncoding(1252).GetBytes(File.ReadAllText(path2)));

                // SequenceEqual compares the resulting char arrays element by element.
                if (Encoding.ASCII.GetChars(b1).SequenceEqual(Encoding.ASCII.GetChars(b2)))
                {
                    Result = true;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "AreFilesIdentical2");
                return false;
            }
            return Result;
        }

        /// <summary>
        /// Returns the first length characters, or the whole string if it is shorter. Example:
        /// Left("abcdef", 3) is "abc" and Left("ab", 5) is "ab". A null string or negative length
        /// throws.
        /// </summary>
        public string Left(string str, int length)
        {
            return str.Substring(0, Math.Min(length, str.Length));
        }
        /// <summary>
        /// Returns the last length characters. Example: Right("abcdef", 2) takes Substring(6 - 2 =
        /// 4), which is "ef". Asking for more than the length gives the whole string.
        /// </summary>
        public string Right(string str, int length) 
        {
            return str.Substring(str.Length - Math.Min(length, str.Length));
        }



        /// <summary>
        /// Turns a Windows logon failure status code into a message, in German when the machine
        /// location is DE and in English otherwise. An unknown code returns an empty string.
        /// </summary>
        public string SetLogonFailMessage(string failCode)
        {
            string Result = string.Empty;

            // This lookup is not inside a try, so an exception from it goes to the caller.
            string CountryCode = ConfigMgrHelper.GetMachineCurrentLocation((int)CountryEnum.GeoType.ISO2);
            if (CountryCode == Countries.DE.ToString())
            {
                // Codes must match exactly, including the uppercase "0XC" prefix, so "0xc000006a"
                // finds no entry.
                switch (failCode)
                {
                    case "0XC000005E":
                        Result = "Derzeit sind keine anmeldeserver für die bearbeitung der anmeldeanforderung verfügbar";
                        break;

                    case "0XC0000064":
                        Result = "Der benutzername existiert nicht";
                        break;

                    case "0XC000006A":
                        Result = "Falsches passwort";
                        break;

                    case "0XC000006D":
                    case "0XC000006E":
                        Result = "Unbekannter benutzername oder falsches passwort";
                        break;

                    case "0XC000006F":
                        Result = "Nicht autorisierte anmeldestunde";
                        break;

                    case "0XC0000070":
                        Result = "Workstation einschränkung";
                        break;

                    case "0XC0000071":
                        Result = "Passwort abgelaufen";
                        break;

                    case "0XC0000072":
                        Result = "Account deaktiviert";
                        break;

                    case "0XC00000DC":
                        Result = "Der SAM server befand sich in einem falschen zustand, um die gewünschte operation auszuführen";
                        break;

                    case "0XC0000133":
                        Result = "Uhren zwischen DC und anderem computer zu weit von der synchronisierung entfernt";
                        break;

                    case "0XC000015B":
                        Result = "Dem benutzer wurde der angeforderte anmeldetyp auf diesem computer nicht erteilt";
                        break;

                    case "0XC000018B":
                        Result = "Kein vertrauenswürdiges SAM konto";
                        break;

                    case "0XC000018C":
                    case "0XC000018D":
                        Result = "Die vertrauensbeziehung zwischen der primären domäne und der vertrauenswürdigen domäne ist fehlgeschlagen";
                        break;

                    case "0XC0000192":
                        Result = "Es wurde versucht, sich anzumelden, aber der netlogon-dienst wurde nicht gestartet";
                        break;

                    case "0XC0000193":
                        Result = "Konto abgelaufen";
                        break;

                    case "0XC0000224":
                        Result = "Der benutzer muss das kennwort bei der nächsten anmeldung ändern";
                        break;

                    case "0XC0000234":
                        Result = "Benutzer ist derzeit gesperrt";
                        break;

                    case "0XC0000413":
                        Result = "Das angegebene konto darf sich nicht beim computer authentifizieren";
                        break;
                }
            }
            else
            {
                switch (failCode)
                {
                    case "0XC000005E":
                        Result = "There are currently no logon servers available to service the logon request";
                        break;

                    case "0XC0000064":
                        Result = "User name does not exist";
                        break;

                    case "0XC000006A":
                        Result = "Incorrect password";
                        break;

                    case "0XC000006D":
                    case "0XC000006E":
                        Result = "Unknown user name or bad password";
                        break;

                    case "0XC000006F":
                        Result = "Unauthorized logon hour";
                        break;

                    case "0XC0000070":
                        Result = "Workstation restriction";
                        break;

                    case "0XC0000071":
                        Result = "Password expired";
                        break;

                    case "0XC0000072":
                        Result = "Account disabled";
                        break;

                    case "0XC00000DC":
                        Result = "The SAM server was in the wrong state to perform the desired operation";
                        break;

                    case "0XC0000133":
                        Result = "Clocks between DC and other computer too far out of sync";
                        break;

                    case "0XC000015B":
                        Result = "The user has not been granted the requested logon type at this machine";
                        break;

                    case "0XC000018B":
                        Result = "No trusted SAM account";
                        break;

                    case "0XC000018C":
                    case "0XC000018D":
                        Result = "Trust relationship between the primary domain and the trusted domain failed";
                        break;

                    case "0XC0000192":
                        Result = "An attempt was made to logon but the netlogon service was not started";
                        break;

                    case "0XC0000193":
                        Result = "Account expired";
                        break;

                    case "0XC0000224":
                        Result = "User is required to change password at next logon";
                        break;

                    case "0XC0000234":
                        Result = "User is currently locked out";
                        break;

                    case "0XC0000413":
                        Result = "The specified account is not allowed to authenticate to the machine";
                        break;
                }
            }

            // Both language branches cover the same set of codes, so only the language of the text
            // differs.
            return Result;

        }

        /// <summary>
        /// Writes the status under the ConfigurationManager key and returns the helper's success
        /// flag. An exception returns false.
        /// </summary>
        public bool SetPolicyStatusValue(string valueName, int policyStatus)
        {
            bool Result = false;

            try
            {
                // The integer is stored as REG_SZ text, which is why GetPolicyStatusValue parses
                // it back.
                Result = _registryUtil.SetRegistryValue(ConfigMgrBaseKey, valueName, "REG_SZ", policyStatus);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "SetPolicyStatusValue");

            }

            return Result;
        }

        /// <summary>
        /// Reads a status written by SetPolicyStatusValue and returns it as an int, or 0 when the
        /// value can't be read as one.
        /// </summary>
        public int GetPolicyStatusValue(string valueName)
        {
            int PolicyStatus = 0;

            try
            {
                int iTmpStatus;

                object oGetpolicyStatus = _registryUtil.GetRegistryValue(ConfigMgrBaseKey, valueName, false);
                // Empty text gives 0 and non-numeric text fails TryParse and also gives 0.
                // Example: "3" returns 3, "abc" returns 0. A stored status of 0 cannot be told
                // apart from a missing one.
                PolicyStatus = oGetpolicyStatus.ToSafeString().IsNullOrEmpty(true) ? 0 : int.TryParse(oGetpolicyStatus.ToSafeString(), out iTmpStatus) ? iTmpStatus : 0;

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "GetPolicyStatusValue");

            }

            return PolicyStatus;
        }
        #endregion
    }

}
