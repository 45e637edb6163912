/*
 * Holds the shared static state of the partial class: lock objects, SQLite file paths, connection
 * strings and connection objects for the certificate, Azure AD group, NAC, DNS, apps and core
 * databases, plus SQL text for group versions, group members, file-hash lookups and owned
 * versions. It also keeps in-memory caches, flags and timestamps, small data classes held in those
 * caches, and a helper that builds random sentences from a fixed word list. Nothing here opens a
 * connection or runs a query. Every field is static, so a value is shared by all threads and
 * instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.Win32;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using Newtonsoft.Json;

namespace GalteRo
{
    public partial class EvroRia
    {
        /// <summary>
        /// An instance carries no state of its own, because every field declared here is static.
        /// </summary>
        public EvroRia()
        {
        }

        /// <summary>
        /// Each lock field is initialized by boxing false, which yields a separate object per
        /// field, so two locks never share a monitor even though they hold equal values.
        /// </summary>
        private static object _lockCertSQL = false;
        private static readonly object _lockCertUpdateSQL = false;
        /// <summary>
        /// Static initializers in one file run in declaration order, so the path must stay above
        /// the connection string that concatenates it. If the path were null at that point, the
        /// string would silently become "Data Source=;Version=3;" with no file name.
        /// </summary>
        private static string CertDBFullPath = SysInfo.AssemblyPath + "\\cert.db";
        private static string CertConnectionString = "Data Source=" + CertDBFullPath + ";Version=3;";

        /// <summary>
        /// Two distinct connection objects point at the same cert.db file. Constructing a
        /// SQLiteConnection does not open it, so each must be opened before a command runs on it.
        /// </summary>
        private static SQLiteConnection CertSQLConnection = new SQLiteConnection(CertConnectionString);
        private static SQLiteConnection CertSQLUpdateConnection = new SQLiteConnection(CertConnectionString);

        public static bool _downloadAzureADInProgress = false; // Added when getting the DownloadAzureAD button from getting clicked too often.

        private static string _azureADDBFullPath = SysInfo.AssemblyPath + "\\AzureAD.db";

        private static readonly object _lockAzureADSQL = false;

        /// <summary>
        /// The version get, insert and update statements are all keyed on Source. For an unknown
        /// Source the get returns no row and the update changes zero rows without raising an error,
        /// so the missing row has to be inserted instead.
        /// </summary>
        private static string _sqlAzureGroupVersionGet = @"SELECT [AzureGroupMemberVersion] 
                                                           FROM [AzureGroupVersion] 
                                                           WHERE [Source] = @Source";
        private static string _sqlAzureGroupVersionInsert = @"INSERT INTO [AzureGroupVersion] ([Source], [AzureGroupMemberVersion]) 
                                                              VALUES (@Source, @AzureGroupMemberVersion);";
        private static string _sqlAzureGroupVersionUpdate = @"UPDATE [AzureGroupVersion] 
                                                              SET [AzureGroupMemberVersion] = @AzureGroupMemberVersion 
                                                              WHERE [Source] = @Source";
        /// <summary>
        /// INSERT OR IGNORE skips a row that would break a uniqueness, primary-key or NOT NULL
        /// constraint instead of raising an error, and the statement still succeeds.
        /// </summary>
        private static string _sqlAzureGroupMembersInsert = @"INSERT OR IGNORE INTO [AzureGroupMember] ([AzureGroupMemberId], GroupMemberSHA)
                                                              VALUES (@AzureGroupMemberId, @GroupMemberSHA);";
        /// <summary>
        /// Deletes every row carrying the given id. An id with no rows deletes nothing and raises
        /// no error.
        /// </summary>
        private static string _sqlAzureGroupMembersDelete = @"DELETE FROM [AzureGroupMember] 
                                                              WHERE [AzureGroupMemberId] = @AzureGroupMemberId;";

        /// <summary>
        /// Depends on _azureADDBFullPath being declared above it, for the same initialization-order
        /// reason as the certificate database.
        /// </summary>
        public static string AzureADConnectionString = "Data Source=" + _azureADDBFullPath + ";Version=3;";

        /// <summary>
        /// Three separate connection objects share the single AzureAD.db file. None of them is
        /// opened here.
        /// </summary>
        public static SQLiteConnection AzureADGroupSQLConnection = new SQLiteConnection(AzureADConnectionString);
        public static SQLiteConnection AzureADGroupSQLUpdateConnection = new SQLiteConnection(AzureADConnectionString);
        public static SQLiteConnection AzureADVersionSQLConnection = new SQLiteConnection(AzureADConnectionString);

        private static object _lockNACSQL = false;
        private static readonly object _lockNACUpdateSQL = false;
        private static string NACDBFullPath = SysInfo.AssemblyPath + "\\nac.db";
        private static string NACConnectionString = "Data Source=" + NACDBFullPath + ";Version=3;";

        private static SQLiteConnection NACSQLConnection = new SQLiteConnection(NACConnectionString);
        private static SQLiteConnection NACSQLUpdateConnection = new SQLiteConnection(NACConnectionString);



        public static object _LockDNSSQL = false;
        public static readonly object _lockDNSUpdateSQL = false;
        public static readonly object _lockDNSDeleteSQL = false;
        public static string DNSDBFullPath = SysInfo.AssemblyPath + "\\dns.db";
        public static string DNSConnectionString = "Data Source=" + DNSDBFullPath + ";Version=3;";

        public static SQLiteConnection DNSSQLConnection = new SQLiteConnection(DNSConnectionString);
        public static SQLiteConnection DNSSQLUpdateConnection = new SQLiteConnection(DNSConnectionString);



        private static readonly object _appPolicyLock = new object();
        public static bool DownloadAppInProgress = false; // Added when getting the DownloadApplication button from getting clicked too often.
        /// <summary>
        /// This is a plain List, so unlike the concurrent dictionaries in this file it provides no
        /// synchronization of its own.
        /// </summary>
        public static List<PolicySchedule> PolicyScheduleReset = new List<PolicySchedule>();

        public static DateTime LastPurgePositiveCache = DateTime.UtcNow;

        public static object _LockAppsHashSQL = false;
        public static object _LockAppsFilesSQL = false;
        public static object _LockAppsFilesSQLUpdate = false;
        public static object _lockEvroRiaOwnedVersionsSQL = false;

        public static string AppsSelectHashesSQLSha256 = @"SELECT [ApplicationId], [CustomRule]
                                                           FROM [ApplicationFile] 
                                                           WHERE ([Hash] = @Hash
                                                           OR (@sha256 IS NOT NULL AND [Hash] = @sha256)) AND CustomRule=0";
        public static string AppsSelectHashesSQLTLHashOnly = @"SELECT [ApplicationId]
                                                               FROM [ApplicationFile] 
                                                               WHERE [Hash] = @Hash AND CustomRule=0";
        /// <summary>
        /// INSERT OR REPLACE deletes any row that conflicts on a uniqueness constraint and then
        /// inserts the new one, so repeated writes for one key overwrite the stored Value instead
        /// of failing.
        /// </summary>
        public static string EvroRiaOwnedVersionsUpdateSQL = @"INSERT OR REPLACE INTO [EvroRiaOwnedVersions] ([ApplicationId], [Value]) 
                                                                    VALUES (@ApplicationId, @Value);";

        public static string AppsDatabaseFullPath = SysInfo.AssemblyPath + "\\apps.db";
        public static string AppsConnectionString = "Data Source=" + AppsDatabaseFullPath + ";Version=3;";
        public static SQLiteConnection AppsHashSQLConnection = new SQLiteConnection(AppsConnectionString);
        public static SQLiteConnection AppsFilesSQLConnection = new SQLiteConnection(AppsConnectionString);
        public static SQLiteConnection AppsFilesSQLConnectionUpdate = new SQLiteConnection(AppsConnectionString);
        public static SQLiteConnection AppsVersionSQLConnection = new SQLiteConnection(AppsConnectionString);

        private static readonly object _lockCoreSQL = new object();

        // Added to lower the load when all devices try to reconnect and redownload all their settings.
        private static int DownloadInitialCoreSleep = 0;

        /// <summary>
        /// The core database file name is built from OSVersion, so different OSVersion values
        /// resolve to different database files.
        /// </summary>
        private static string CoreDatabaseFile = OSVersion + ".db";

        private static SQLiteConnection CoreSQLConnection = new SQLiteConnection(CoreConnectionString);

        public static DateTime FileInformationLastSavedDateTime = DateTime.UtcNow;

        public static int CpuUtilizationPercent = 0;

        /// <summary>
        /// A fixed certificate descriptor built once, with an empty sha and validCert already true.
        /// Its fields are mutable and the reference is public, so a change made through it is
        /// visible to every reader.
        /// </summary>
        public static EvroRiaCert CoreCertificate = new EvroRiaCert
        {
            subject = "cn=windows core, o=evroria inc, l=maitland, s=fl, c=us",
            sha = "",
            validCert = true
        };
        public static string MakeAndModel = string.Empty;

        public static ConcurrentDictionary<string, ActiveDirectoryGroupMembership> UserGroups = new ConcurrentDictionary<string, ActiveDirectoryGroupMembership>();

        public class ARecordItem
        {
            public string HostName;
            public string IPAddress;
            public DateTime DateTime;
        }

        public class ApplicationVersion
        {
            public string ApplicationId;
            public string ApplicationFileId;
        }

        public class ApplicationPackage
        {
            public string ApplicationId;
            public int AppFileCount;
            public List<ApplicationFileV2> ApplicationFiles;
        }

        public class MakeModel
        {
            public string Make { get; set; }
            public string Model { get; set; }
        }

        public static ConcurrentDictionary<string, ApplicationPolicy> CachedProcessPolicies { get; set; } = new ConcurrentDictionary<string, ApplicationPolicy>();

        /// <summary>
        /// Starts one day in the past, so any interval of up to a day measured from it has already
        /// elapsed when the service starts.
        /// </summary>
        public static DateTime LastPolicyExpiredCheck = DateTime.UtcNow.AddDays(-1);

        /// <summary>
        /// With no backing collection given, BlockingCollection uses a ConcurrentQueue, so items
        /// are taken in FIFO order. Take blocks until an item arrives or adding is completed.
        /// </summary>
        public static BlockingCollection<RunningProcess> RunningProcesses = new BlockingCollection<RunningProcess>();
        public static bool KillRunningProcess = false;
        public static bool ResetCoreDatabaseInDriver = false;

        public class RunningProcess
        {
            public string FullPath;
            public string Process;
            public string Hash;
            /// <summary>
            /// Starts as an empty, non-null list, so a process with no certificates can be
            /// enumerated without a null check.
            /// </summary>
            public List<EvroRiaCert> Certs = new List<EvroRiaCert>();
        }

        public static string LastLoggedInUser = "";
        public static OrganizationSetting OrgSettings = new OrganizationSetting();
        public static ConcurrentDictionary<string, ApplicationFileV2> AppFiles = new ConcurrentDictionary<string, ApplicationFileV2>();
        public static EvroRiaApi evroRia = null;
        /// <summary>
        /// Like LastPolicyExpiredCheck, this starts a day in the past and so is already at least a
        /// day old at startup.
        /// </summary>
        public static DateTime LastDownloadedApplications = DateTime.UtcNow.AddDays(-1);
        public static TerminalSessionWatcher TerminalSessionWatcher = new TerminalSessionWatcher();
        public static bool HasPolicyVersionChanged = false;
        /// <summary>
        /// Also starts a day in the past, for the same reason as LastDownloadedApplications.
        /// </summary>
        public static DateTime LastAzureActiveDirectoryUpdate = DateTime.UtcNow.AddDays(-1);
        public static bool HasPolicyADGroups = false;
        public static bool HasStorageADGroups = false;
        public static bool HasPolicyAzureeADGroups = false;
        public static bool HasStorageAzureADGroups = false;
        /// <summary>
        /// A plain List, shared and public, with no synchronization of its own.
        /// </summary>
        public static List<EvroRiaApi.IgnoredRule> Exclusions = new List<EvroRiaApi.IgnoredRule>();

        private static ConcurrentDictionary<string, TamperDetail> TamperCache = new ConcurrentDictionary<string, TamperDetail>();

        public class TamperDetail
        {
            /// <summary>
            /// Copies the action's type, path, process name and user. Count starts at 1 and
            /// LastUpdate at the current UTC time, so a new entry already counts its first
            /// occurrence.
            /// </summary>
            public TamperDetail(EvroRiaAction ta)
            {
                ActionType = ta.actionType;
                FullPath = ta.fullpath;
                ProcessName = ta.processName;
                Username = ta.username;
                Count = 1;
                LastUpdate = DateTime.UtcNow;
            }

            public string ActionType { get; set; }
            public string FullPath { get; set; }
            public string ProcessName { get; set; }
            public string Username { get; set; }
            public long Count { get; set; }
            public DateTime LastUpdate { get; set; }
        }

        public static ConcurrentDictionary<string, bool> CertValidCache = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Plain lists behind private fields. Any synchronization has to come from a lock such as
        /// _locker.
        /// </summary>
        private static List<string> _networkProcesses = new List<string>();
        private static List<string> _registryProcesses = new List<string>();

        private static readonly object _locker = new object();

        public static bool EvroRiaOverride = false;
        public static bool OverrideCodeUsed = false;

        /// <summary>
        /// Each sentence gets random.Next(5, 12) words, which is 5 to 11 because the upper bound is
        /// exclusive. Each word is picked independently from the nine-word array, the words are
        /// joined by spaces, and a period is appended. For example, a request for 2 sentences
        /// returns two such sentences joined by one space. An argument of 0 returns an empty
        /// string, and a negative one makes Enumerable.Range throw ArgumentOutOfRangeException.
        /// </summary>
        internal static string RandomSentences(int numberOfSentences)
        {
            var random = new Random();

            // words is a list of lorum ipsum type words used to create the fake sentences.
            var words = new string[]{"he", "threat", "was", "done", "and", "over", "the", "locker", "birds"};

            // The Select is deferred, so no random words are drawn until string.Join enumerates
            // the sequence once on the return line.
            var randomSentences = Enumerable.Range(1, numberOfSentences)
                .Select(r => string.Join(" ", Enumerable.Range(1, random.Next(5, 12)).Select(s => words[random.Next(words.Length)])) + ".");

            return string.Join(" ", randomSentences);
        }

        public static bool BindingComplete = false;

        private static bool _updatingCMPolicies = false;

        public static bool StartNACHTTPListener = false;
    }
}
