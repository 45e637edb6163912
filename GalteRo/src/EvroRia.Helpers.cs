/*
 * Static helpers for the service's handling of file and process actions. They hash the PEM form of
 * signing certificates, look up file information and Active Directory group membership, apply
 * maintenance modes, normalize paths and command lines, and send action reports over a named pipe
 * to a listener for each user. Group membership lives in the shared UserGroups dictionary:
 * GroupMembers.json loads it on first use, UpdateMembership refreshes it on background tasks, and
 * the whole dictionary is written back to disk after each refresh. Other static state is shared
 * the same way, such as CoreSQLConnection, MakeAndModel, LastPolicyExpiredCheck and the Cache
 * collections. Many helpers catch and log their exceptions and return a fallback value instead of
 * throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration.Install;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Data;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using CALTADEX.Service.Logger;
using System.Security.Principal;
using System.Security.AccessControl;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.ConfigurationManager;
using System.Diagnostics.PerformanceData;
using System.IO.Pipes;
using System.Security.Authentication.ExtendedProtection;
using System.Runtime.InteropServices.ComTypes;


namespace GalteRo

{
    public partial class EvroRia
    {
        /// <summary>
        /// Makes sure the shared CoreSQLConnection exists and is open before use. A Broken
        /// connection is closed and reopened, a Closed one is opened, and any other state is left
        /// alone.
        /// </summary>
        private static void ValidateConnection()
        {
            if (CoreSQLConnection == null)
            {
                // Created lazily but not opened here. A new SQLiteConnection starts Closed, so the
                // check below opens it.
                CoreSQLConnection = new System.Data.SQLite.SQLiteConnection(CoreConnectionString);
            }

            if (CoreSQLConnection.State == ConnectionState.Broken)
            {
                CoreSQLConnection.Close();
                CoreSQLConnection.Open();
            }
            else if (CoreSQLConnection.State == ConnectionState.Closed)
            {
                CoreSQLConnection.Open();
            }
        }

        /// <summary>
        /// Reads the Authenticode signer of a file and describes it by the SHA-256 of its PEM text,
        /// not of the file itself. When the read fails, for example on an unsigned file where
        /// CreateFromSignedFile throws, the exception is swallowed and the EvroRiaCert keeps only
        /// the fields set before the failure, often none.
        /// </summary>
        public static EvroRiaCert GetEvroRiaCertFromFile(string path)
        {
            EvroRiaCert tlc = new EvroRiaCert();
            // The suffix check is case-sensitive, so a path ending in ".PS1" still goes on to
            // signature reading.
            if (path.EndsWith(".ps1"))
            {
                
                return tlc;
            }
            try
            {
                X509Certificate x509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
                string pem = ExportToPEMOnly(x509Certificate);
                tlc.sha = "";
                // Hash and subject are lower-cased here. GetEvroRiaCerts keeps the subject in its
                // original case, so values from the two methods only compare equal if the caller
                // normalizes them.
                tlc.sha = Crypto.GenerateSha256(pem).ToLower();
                tlc.subject = x509Certificate.Subject.ToLower();
                tlc.validCert = ValidCert(pem, tlc.sha);
            }
            catch (Exception)
            {
            }
            if (tlc == null)
                tlc = new EvroRiaCert();
            return tlc;
        }

        public static void GetFileInformation(ExecutableObject eo)
        {
         
            // An empty hash skips the database lookup and leaves eo as it was.
            if (eo.Hash.IsEmptyHash())
                return;
            FileInfoDb.GetFileInfoFromDB(eo);
        }

        public static void GetFileInformation(EvroRiaAction action, out bool updateFileInfo)
        {
         
            // The out flag must be assigned on every path, so the empty-hash case sets it to false
            // before returning without a lookup.
            if (action.hash.IsEmptyHash())
            {
                updateFileInfo = false;
                return;
            }
            FileInfoDb.GetFileInfoFromDB(action, out updateFileInfo);
        }

        


     
        /// <summary>
        /// Queries WMI once per process and caches "Make Model" in MakeAndModel. It takes the first
        /// Win32_ComputerSystem instance that has a manufacturer or a model.
        /// </summary>
        public static string GetMakeModel()
        {
            if (string.IsNullOrEmpty(MakeAndModel))
            {
                MakeModel mm = new MakeModel();
                mm.Make = "";
                mm.Model = "";
                try
                {
                    ManagementClass mcs = new ManagementClass("Win32_ComputerSystem");
                    ManagementObjectCollection moc = mcs.GetInstances();

                    if (moc.Count > 0)
                    {
                        foreach (ManagementObject mo in moc)
                        {
                            mm.Make = Convert.ToString(mo["Manufacturer"]);
                            mm.Model = Convert.ToString(mo["Model"]);
                            // The loop stops at the first instance with either value. If none has
                            // one, the last instance's values, possibly empty, remain.
                            if (!string.IsNullOrEmpty(mm.Make) || !string.IsNullOrEmpty(mm.Model))
                            {
                                break;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "GetMakeModel");
                }

                // Make "M" and Model "X" give "M X". If both are empty or WMI failed, the result
                // is a single space, which is not empty, so later calls return it without querying
                // again.
                MakeAndModel = mm.Make + " " + mm.Model;
            }
            return MakeAndModel;
        }

        /// <summary>
        /// Encodes the UTF-8 bytes of the text. For example, "hi" gives "aGk=". Null or empty input
        /// gives "".
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return "";
            try
            {
                byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(plainTextBytes);
            }
            catch
            {
                // A failure returns this marker text instead of throwing, so callers see an
                // ordinary string.
                return "BASE64ERROR";
            }

        }
    
        /// <summary>
        /// Refreshes one user's cached group list from Active Directory and stamps FetchTime with
        /// the current UTC time. It then stores the entry in UserGroups and persists the whole
        /// dictionary. GetGroupsForUsername runs it on background tasks.
        /// </summary>
        public static void UpdateMembership(string username)
        {
            try
            {
                if (UserGroups.IsEmpty)
                {
                    // Loads the persisted file first, so a first refresh after start-up merges
                    // into the saved entries instead of replacing them all with one user.
                    ReadActiveDirectoryGroupMembersFromDisk();
                }
                ActiveDirectoryGroupMembership userGroups = new ActiveDirectoryGroupMembership();
                UserGroups.TryGetValue(username, out userGroups);
                // TryGetValue sets the out value to null when the key is missing, which discards
                // the object created above, so a fresh one is made here.
                if (userGroups == null) userGroups = new ActiveDirectoryGroupMembership();
                userGroups.Username = username;
                userGroups.FetchTime = DateTime.UtcNow;
                List<string> groups = GetGroupsFromActiveDirectory(username);
                // The previous groups are kept when the lookup returns none.
                // GetGroupsFromActiveDirectory returns an empty list on errors, so an unreachable
                // domain does not wipe known groups, yet FetchTime still advances.
                if (groups.Count > 0)
                    userGroups.Groups = groups;
                ActiveDirectoryGroupMembership d;
                // For an existing user, userGroups is the same object already stored and was
                // changed in place above. Removing and adding it again keeps it under the same
                // key.
                UserGroups.TryRemove(username, out d);
                UserGroups.TryAdd(username, userGroups);
                WriteActiveDirectoryGroupMembersToDisk();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "UpdateMembership");
            }



        }

        /// <summary>
        /// Finds the user in the current domain and collects the distinguished names of the user's
        /// authorization groups. Groups without a distinguished name are skipped. On an error the
        /// list holds whatever was collected before the failure, often nothing.
        /// </summary>
        public static List<string> GetGroupsFromActiveDirectory(string username)
        {
            List<string> groups = new List<string>();
            try
            {

                using (PrincipalContext context = new PrincipalContext(ContextType.Domain))
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(context, username))
                {


                if (userPrincipal != null)
                {
                    using (var list = userPrincipal.GetAuthorizationGroups())
                    {
                    if (list != null)
                    {
                        foreach (Principal p in list)
                        {
                            if (!string.IsNullOrEmpty(p.DistinguishedName))
                                groups.Add(p.DistinguishedName);
                        }
                    }
                    }
                }
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex, "GetGroupsFromActiveDirectory");
            }
            return groups;
        }

        public static void WriteActiveDirectoryGroupMembersToDisk()
        {
            // An empty dictionary is never written, so an existing file is not replaced by an
            // empty one.
            if (UserGroups == null || UserGroups.Count < 1)
                return;
            int attempts = 0;
            // Tries up to three times, with a 2-second pause after each failed try. For example,
            // failures on tries 1 and 2 followed by a success on try 3 take about 4 seconds. After
            // three failures the method returns with only the logged errors.
            while (attempts < 3)
            {
                try
                {
                    attempts = attempts + 1;
                    // FileMode.Create truncates any existing file, so each write replaces the
                    // whole file with the current dictionary.
                    var fileStream = new FileStream(SysInfo.AssemblyPath + "\\GroupMembers.json", FileMode.Create, FileAccess.Write);
                    using (var sw = new StreamWriter(fileStream))
                    {
                        sw.WriteLine(JsonConvert.SerializeObject(UserGroups));
                        fileStream.Flush();
                    }
                }
                catch (Exception ex)
                {
                    Thread.Sleep(2000);
                    Log.Exception(ex.Message + " attempt: " + attempts, ex, "WriteActiveDirectoryGroupMembersToDisk");
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Replaces UserGroups with the file's contents. When the file is missing and the
        /// dictionary is null, an empty dictionary is created. When parsing fails, the exception is
        /// logged and UserGroups keeps its previous value.
        /// </summary>
        public static void ReadActiveDirectoryGroupMembersFromDisk()
        {
            try
            {
                if (File.Exists(SysInfo.AssemblyPath + "\\GroupMembers.json"))
                    UserGroups = JsonConvert.DeserializeObject<ConcurrentDictionary<string, ActiveDirectoryGroupMembership>>(File.ReadAllText(SysInfo.AssemblyPath + "\\GroupMembers.json"));
                if (UserGroups == null)
                    UserGroups = new ConcurrentDictionary<string, ActiveDirectoryGroupMembership>();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "ReadActiveDirectoryGroupMembersFromDisk");
            }
        }


        /// <summary>
        /// Returns cached group distinguished names without waiting for Active Directory. It
        /// returns an empty list when the feature is turned off in the registry, when the marker
        /// file disableactivedirectory.txt exists, or when the name ends in "\system", a
        /// case-sensitive check.
        /// </summary>
        public static List<string> GetGroupsForUsername(string username)
        {

            if (Reg.EnableADGroups == 0 || File.Exists(SysInfo.AssemblyPath + "\\disableactivedirectory.txt") || username.EndsWith("\\system"))
                return new List<string>();

            try
            {
                if (username.Contains("\\"))
                {
                    username = username.Substring(username.IndexOf("\\") + 1);
                }

                ActiveDirectoryGroupMembership memberShips = new ActiveDirectoryGroupMembership();
                if (UserGroups.TryGetValue(username, out memberShips))
                {
                    // An entry older than one hour triggers a background refresh, but this call
                    // still returns the old groups. For example, a FetchTime 90 minutes ago gives
                    // the old list now and the fresh list on a later call.
                    if (memberShips.FetchTime < DateTime.UtcNow.AddHours(-1))
                        Task.Factory.StartNew(() => UpdateMembership(username));
                    return memberShips.Groups;

                }
                else
                {
                    // On a cache miss, the lookup starts in the background and this call falls
                    // through to an empty list. The groups only appear on later calls, after
                    // UpdateMembership finishes.
                    Task.Factory.StartNew(() => UpdateMembership(username));
                }



            }
            catch (Exception ex)
            {

                Log.Exception(ex, "GetGroupsForUsername");
            }


            return new List<string>();
        }


        /// <summary>
        /// Marks the action monitor-only when a maintenance mode is active now (start and end are
        /// exclusive, in UTC) and covers this user. Modes are checked in list order, and each match
        /// overwrites notes and maintenanceModeId, so the last matching mode wins. The same object
        /// ta is returned.
        /// </summary>
        public static EvroRiaAction GetMaintenanceMode(EvroRiaAction ta)
        {
            try
            {
                Cache.ComputerSettings.MaintenanceModes.ForEach(mm =>
                {
                    // A MonitorOnly mode with no users applies to the whole computer. The next
                    // branch applies a MonitorOnly mode only to listed users. The other mode types
                    // apply to everyone when their user list is empty.
                    if (mm.StartDate < DateTime.UtcNow && mm.EndDate > DateTime.UtcNow && mm.Type == MaintenanceModeType.MonitorOnly && mm.Users.Count == 0)

                    {
                        ta.monitorOnly = true;
                        ta.notes = "Monitoring Computer";
                        ta.maintenanceModeId = mm.MaintenanceId;
                    }
                    else if (mm.StartDate < DateTime.UtcNow && mm.EndDate > DateTime.UtcNow && mm.Type == MaintenanceModeType.MonitorOnly && mm.Users.Contains(ta.username))
                    {
                        ta.monitorOnly = true;
                        ta.notes = "Monitoring Username";
                        ta.maintenanceModeId = mm.MaintenanceId;
                    }
                    else if (mm.StartDate < DateTime.UtcNow && mm.EndDate > DateTime.UtcNow && mm.Type == MaintenanceModeType.Installation && (mm.Users.Count == 0 || mm.Users.Contains(ta.username)))
                    {
                        ta.monitorOnly = true;
                        ta.notes = "Installation Mode";
                        ta.maintenanceModeId = mm.MaintenanceId;
                    }
                    else if (mm.StartDate < DateTime.UtcNow && mm.EndDate > DateTime.UtcNow && mm.Type == MaintenanceModeType.Learning && (mm.Users.Count == 0 || mm.Users.Contains(ta.username)))
                    {
                        ta.monitorOnly = true;
                        ta.notes = "Learning Mode";
                        ta.maintenanceModeId = mm.MaintenanceId;
                    }
                    else if (mm.StartDate < DateTime.UtcNow && mm.EndDate > DateTime.UtcNow && mm.Type == MaintenanceModeType.LearningHashOnly && (mm.Users.Count == 0 || mm.Users.Contains(ta.username)))
                    {
                        ta.monitorOnly = true;
                        ta.notes = "Learning Hash Only";
                        ta.maintenanceModeId = mm.MaintenanceId;
                    }

                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "GetMaintenanceMode");
            }
            return ta;
        }

        /// <summary>
        /// Deletes a local machine account found by SAM account name. A missing account is a no-op,
        /// and failures are only logged.
        /// </summary>
        public static void DeleteUserAccount(string username)
        {
            try
            {
                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Machine)) 
                {
                    UserPrincipal user = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, username);
                    if (user != null)
                        user.Delete();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "DeleteUserAccount");
            }
        }

        /// <summary>
        /// Returns true when the file is absent, since there is nothing to load, and also when it
        /// loads. It returns false only when reading or parsing throws. A successful load replaces
        /// Cache.Sha256Mappings as a whole.
        /// </summary>
        public static bool ReadSha256MappingFromDisk()
        {
            bool result = false;
            string errMessage = "";
            try
            {
                if (File.Exists(SysInfo.AssemblyPath + "\\256Mappings.json"))
                {
                    string m = File.ReadAllText(SysInfo.AssemblyPath + "\\256Mappings.json");
                    Cache.Sha256Mappings = JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(m);
                }
                result = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex.Message + " " + errMessage, ex, "ReadSha256MappingFromDisk");
            }
            return result;
        }

        /// <summary>
        /// Serializes the whole mapping and overwrites 256Mappings.json. It returns true only if
        /// both steps succeed.
        /// </summary>
        public static bool Save256MappingsToDisk()
        {
            bool result = false;
            try
            {
                string json = JsonConvert.SerializeObject(Cache.Sha256Mappings);
                System.IO.File.WriteAllText(SysInfo.AssemblyPath + "\\256Mappings.json", json);
                result = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Save256MappingsToDisk");
            }
            return result;
        }

        /// <summary>
        /// Builds one EvroRiaCert for each certificate in the collection, all carrying the same
        /// digestMismatch value. An exception stops the loop, and the certificates built so far are
        /// returned.
        /// </summary>
        public static List<EvroRiaCert> GetEvroRiaCerts(X509Certificate2Collection certCollection, Tribool digestMismatch)
        {
            var certList = new List<EvroRiaCert>();
            try
            {
                foreach (X509Certificate2 cert in certCollection)
                {
                    EvroRiaCert tCert = new EvroRiaCert();

                    string pem = ExportToPEMOnly(cert);
                    // Unlike GetEvroRiaCertFromFile, the hash is not lower-cased here, and the
                    // subject keeps its original case.
                    tCert.sha = Crypto.GenerateSha256(pem);
                    tCert.validCert = ValidCert(pem, tCert.sha);
                    tCert.digestMismatch = digestMismatch;

                    if (!tCert.validCert)
                    {
                        // Certificates that fail ValidCert stay in the list, but their subject
                        // gets the "Unverified:" prefix.
                        tCert.subject = "Unverified:" + cert.Subject;
                        certList.Add(tCert);
                    }
                    else
                    {
                        tCert.subject = cert.Subject;
                        certList.Add(tCert);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "GetEvroRiaCerts");
            }
            return certList;
        }

        /// <summary>
        /// Returns "" for "&lt;system&gt;", for anything ending in "system&gt;", and for text
        /// shorter than 3 characters. Otherwise it cuts the text just before the third colon. A
        /// null input throws on the first check, and the catch returns it as null.
        /// </summary>
        public static string CleanPath(string input)
        {
            try
            {
                if (!input.Equals("<system>")
                    && !input.EndsWith("system>")
                    && !string.IsNullOrEmpty(input)
                    && input.Length >= 3)
                {
                    int count = 0;
                    for (int i = 0; i < input.Length; i++)
                    {
                        if (input[i] == ':')
                            count++;
                        // Example: "c:\a:b:c" has colons at positions 1, 4 and 6. At position 6
                        // the count reaches 3, so the result is "c:\a:b". Text with two colons or
                        // fewer comes back unchanged.
                        if (count > 2)
                            return input.Substring(0, i);
                    }

                    return input;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Log.Exception(ex.Message + input, ex, "CleanPath");
                return input;
            }
        }
        public static string CleanPathFull(string input)
        {
            try
            {
                // Trims, lower-cases and turns forward slashes into backslashes before CleanPath.
                // For example, " C:/Temp/App.EXE " becomes "c:\temp\app.exe".
                return CleanPath(input.Trim().ToLower().Replace("/", "\\"));
            }
            catch (Exception ex)
            {
                Log.Exception(ex.Message + input, ex, "CleanPathFull");
                return input;
            }
        }

        /// <summary>
        /// Strips the program's own path and name from the command line, stores the remaining
        /// arguments in CmdLine, and fills one display field that combines path and arguments.
        /// Matching is ordinal against the lower-cased text, so the path and name are only removed
        /// when they are stored in lower case too. Null or empty command lines leave the action
        /// unchanged.
        /// </summary>
        public static void SetupActionCommandLines(EvroRiaAction action, string commandLine)
        {
            try
            {
                //clean these cmd lines for execute and elevate if needed
                if ((action.actionType == "execute" && !Option.ArgumentsForExecution)
                    || (action.actionType == "elevate" && !Option.ArgumentsForElevation))
                    return;

                if (!string.IsNullOrEmpty(commandLine))
                {
                    commandLine = commandLine.Trim().ToLower();
                    bool isProcessNameCmdLine = false;
                    string processNameReplaced = action.processName.Replace("\\", "/");
                    // This is decided before stripping. When the process name differs from the
                    // full path and appears in the command line, with either slash style, the
                    // arguments are later shown next to processName instead of fullpath.
                    if (action.processName != action.fullpath && (commandLine.Contains(action.processName) || commandLine.Contains(processNameReplaced)))
                    {
                        isProcessNameCmdLine = true;
                    }

                    if (commandLine.Contains(action.fullpath))
                    {
                        commandLine = commandLine.Replace(action.fullpath, "");
                    }

                    if (commandLine.Contains(action.processName))
                    {
                        commandLine = commandLine.Replace(action.processName, "");
                    }
                    if (commandLine.Contains(processNameReplaced))
                    {
                        commandLine = commandLine.Replace(processNameReplaced, "");
                    }

                    // Removing a quoted path leaves an empty pair of quotes. For example,
                    // "\"c:\app\x.exe\" /s" becomes "\"\" /s", then " /s", and after trimming
                    // "/s".
                    if (commandLine.Contains("\"\""))
                    {
                        commandLine = commandLine.Replace("\"\"", "");
                    }

                    commandLine = commandLine.Trim().ToLower();


                    if (!String.IsNullOrEmpty(commandLine)) {
                        FileInfo fi = new FileInfo(action.fullpath);
                        // Drops a leading file name without its extension. For example, fullpath
                        // "c:\app\x.exe" gives "x", so a command line "x /s" becomes "/s".
                        string fileName = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length).ToLower();
                        if (commandLine.StartsWith(fileName)) commandLine = commandLine.Substring(fileName.Length).Trim();
                    }

                    // CmdLine is set even when it ends up empty. The display fields are only set
                    // when arguments remain.
                    action.CmdLine = commandLine;
                    if (!string.IsNullOrEmpty(commandLine))
                    {
                        if (isProcessNameCmdLine)
                        {
                            // Example: processName "x.exe" with CmdLine "/s" gives "x.exe [/s]".
                            action.ProcessPathWithCmdLine = action.processName + " [" + action.CmdLine + "]";
                        }
                        else
                        {
                            action.FullPathWithCmdLine = action.fullpath + " [" + action.CmdLine + "]";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "SetupActionCommandLines");
            }
        }

        public static void ClearCacheIfPoliciesExpired()
        {
            try
            {
                bool clearCache = false;
                // Counts only policies that expired between the previous check and now. For
                // example, with a last check at 10:00, a policy ending at 10:03 and a call at
                // 10:05, the cache is cleared. A call at 10:10 checks only 10:05 to 10:10 and does
                // not count that policy again.
                clearCache = Cache.ApplicationPolicies.Any(p => p.IsEnabled && p.EndDate > LastPolicyExpiredCheck && p.EndDate < DateTime.UtcNow)
                    || Cache.StoragePolicies.Any(sp => sp.IsCurrentStateEnabled && sp.ExpirationDate > LastPolicyExpiredCheck && sp.ExpirationDate < DateTime.UtcNow);
                // Moving the window start forward on every call means each expiry triggers at most
                // one cache clear.
                LastPolicyExpiredCheck = DateTime.UtcNow;
                if (clearCache) { evroRia.ClearPositiveCache(); ServiceConsole.WriteLine("Clear Positive Cache because of expired policies"); }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "ClearCacheIfPoliciesExpired");
            }
        }

        /// <summary>
        /// Resolves this machine's own host name and returns its addresses as text. On a DNS
        /// failure the list is empty.
        /// </summary>
        public static List<string> GetLocalIPAddresses()
        {
            List<string> ips = new List<string>();
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList.Select(ip => ip.ToString()))
                {
                    ips.Add(ip);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "GetLocalIPAddresses");
            }

            // Addresses that contain a colon are dropped, which removes IPv6 forms and keeps IPv4.
            return ips.Where(i => !i.Contains(":")).ToList();
        }



        public static void SetLocalTime(DateTime utcDate)
        {
            try
            {
                // Setting the Windows Time service Type to NoSync stops it from synchronizing, so
                // the clock set below is not pulled back. A failure here is logged and does not
                // stop the clock change.
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "Type", "NoSync", Microsoft.Win32.RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                Log.Exception(ex.Message + "-SetNoSync", ex, "SetLocalTime");
            }

            try
            {
                // The fields of utcDate are copied as given, with no conversion to local time.
                // Milliseconds and day of week are left at 0.
                SYSTEMTIME st = new SYSTEMTIME();
                st.wYear = Convert.ToInt16(utcDate.Year);
                st.wMonth = Convert.ToInt16(utcDate.Month);
                st.wDay = Convert.ToInt16(utcDate.Day);
                st.wHour = Convert.ToInt16(utcDate.Hour);
                st.wMinute = Convert.ToInt16(utcDate.Minute);
                st.wSecond = Convert.ToInt16(utcDate.Second);
                SetSystemTime(ref st);
            }
            catch (Exception ex)
            {
                Log.Exception(ex.Message + "-SetTime", ex, "SetLocalTime");
            }

        }

        /// <summary>
        /// Parses hex text into bytes, ignoring dashes, so BitConverter.ToString output converts
        /// back. For example, "0A-FF" gives {0x0A, 0xFF}. An odd count of hex digits, such as
        /// "ABC", throws at the last Substring, and nothing here catches it.
        /// </summary>
        public static byte[] ToByteArray(String hexString)
        {
            hexString = hexString.Replace("-", "");
            byte[] retval = new byte[hexString.Length / 2];
            for (int index = 0; index < hexString.Length; index += 2)
                retval[index / 2] = Convert.ToByte(hexString.Substring(index, 2), 16);
            return retval;
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0. Neither stream is flushed, rewound or
        /// disposed.
        /// </summary>
        public static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        /// <summary>
        /// Returns true when the same user and path were recorded in the last 5 seconds. Otherwise
        /// it records the event and returns false. Example: events at 0 s (false, recorded), 3 s
        /// (true, not recorded) and 6 s (the 0 s entry is now too old, so false and recorded
        /// again). Entries are not removed here.
        /// </summary>
        public static bool IsFiveSecondCached(EvroRiaAction action)
        {
            try
            {
                FileItem fileItem = new FileItem();
                if (Cache.FiveSecondCache != null)
                {
                    foreach (FileItem cachedItem in Cache.FiveSecondCache)
                    {
                        if (cachedItem.created > DateTime.UtcNow.AddSeconds(-5) && cachedItem.userName == action.username && cachedItem.fileName == action.fullpath)
                        {
                            fileItem = cachedItem;
                        }
                    }
                }
                if (!String.IsNullOrEmpty(fileItem.fileName))
                {
                    return true;
                }
                else
                {
                    FileItem fi = new FileItem();
                    fi.fileName = action.fullpath;
                    fi.created = DateTime.UtcNow;
                    fi.userName = action.username;
                    fi.isBlocked = true;
                    Cache.FiveSecondCache.Add(fi);
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex, "IsFiveSecondCached");
            }
            return false;
        }

        /// <summary>
        /// Sends the action as one JSON line to the named pipe "EvroRia" plus the user name on the
        /// local machine. Reports are skipped for three fixed rule ids, for the Learning,
        /// LearningHashOnly and Disabled maintenance modes, for actions run more than 500 times in
        /// the last minute, and for view-file actions with no rules under a fixed folder on drive
        /// C. Any stops at the first condition that holds.
        /// </summary>
        public static void CreateTrayReport(EvroRiaAction action)
        {
            //Remove Tray Reports for Maintenance Mode users
            if (new Func<bool>[] {
                () => action.primaryRule == "7706e291-a42c-427f-91f2-e9ca182d5f66",
                () => action.primaryRule == "ef814de0-afb6-42c4-bc41-82ca64b0fa91",
                () => action.primaryRule == "0186cca5-c2aa-4dc3-9936-0003d4583083",
                () => action.MaintenanceMode == CALTADEX.Service.Common.MaintenanceModeType.Learning,
                () => action.MaintenanceMode == CALTADEX.Service.Common.MaintenanceModeType.LearningHashOnly,
                () => action.MaintenanceMode == CALTADEX.Service.Common.MaintenanceModeType.Disabled,
                () => action.timesExecutedInLastMinute > 500,
                () => action.fullpath.ToLower().StartsWith(@"c:\6para\") && action.primaryRule == "" && action.secondaryRule == "" && action.actionType == "view-file"}.Any(i => i()))
            { 
                 
                return;
            }

           

            // This changes the action itself, so callers see the shortened name after the report
            // is sent.
            action.applicationName = action.applicationName.Truncate(50);
            ServiceConsole.WriteLine("creating tray report");
            try
            {
                // Formatting.None keeps the JSON on one line, so a single WriteLine carries
                // exactly one report.
                string json = JsonConvert.SerializeObject(action, Formatting.None);
                if (!string.IsNullOrEmpty(json))
                {
                    using (NamedPipeClientStream pipeStream = new NamedPipeClientStream("EvroRia" + action.username))
                    {
                        // Waits up to 5 seconds for a listener. If none appears, a
                        // TimeoutException is thrown, and the handler below logs it together with
                        // the file path.
                        pipeStream.Connect(5000);

                        using (StreamWriter sw = new StreamWriter(pipeStream))
                        {
                            // Disposing the writer flushes the line and closes the pipe, so each
                            // connection carries one report.
                            sw.WriteLine(json);
                        }
                    }
                }
            }
            catch (System.TimeoutException ex)
            {
                Log.Exception("Error creating tray report: " + action.fullpath + " - " + ex.Message, ex, "CreateTrayReport");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "CreateTrayReport");
            }
        }



        /// <summary>
        /// Gives uppercase hex without dashes, the reverse of ToByteArray. For example, {0x0A,
        /// 0xFF} gives "0AFF". Null or empty input gives "".
        /// </summary>
        public static string ConvertByteArrayToString(byte[] bytearray)
        {
            if (bytearray != null && bytearray.Length != 0)
            {
                try
                {
                    return BitConverter.ToString(bytearray).Replace("-", string.Empty);
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// For files under a browser extension folder, the signature is the 32-letter extension id
        /// instead of the file hash, so all files of one extension share one signature. The
        /// process-name checks and the regex are case-sensitive, so the path must already be lower
        /// case to match.
        /// </summary>
        public static string GenerateUniqueSignature(string hash, string fullpath, string processPath)
        {
            if ((processPath.Contains("chrome.exe") || processPath.Contains("msedge")) && System.Text.RegularExpressions.Regex.IsMatch(fullpath, @"\\extensions\\[a-z]{32}\\"))
            {
                //we need to alter the signature
                try
                {
                    // Example: a path with "\extensions\abcdefghijklmnopabcdefghijklmnop\1.0\x.js"
                    // yields the text after "\extensions\" up to the next backslash, which is the
                    // 32-letter id.
                    int startIndex = fullpath.IndexOf("\\extensions\\") + "\\extensions\\".Length;
                    string idAndStuff = fullpath.Substring(startIndex);
                    string id = fullpath.Substring(startIndex).Substring(0, idAndStuff.IndexOf("\\"));
                    return id;
                }
                catch { }
            }
            // Returned for all other files, and also when extracting the id throws.
            return hash;
        }
    }
}
