/*
 * Keeps the cached configuration list current and handles local group membership.
 * DownloadConfigurations saves the API's configuration text to ServicePaths.ConfigurationTxt.
 * LoadConfigurationsFromDisk parses that file into Cache.Configurations, and when the list is not
 * empty it registers the two excluded event ids, starts the event log watcher if needed and checks
 * the audit setting. UpdateConfigurationExceptions chains these steps and then removes users from
 * the administrators group, which the hourly schedule also does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Utilities.Helpers;
using Newtonsoft.Json;

namespace GalteRo
{
    public partial class EvroRia
    {
        #region Configuration Settings
        /// <summary>
        /// Blocks the calling thread: it waits 15 seconds, then runs the removal once an hour.
        /// Cache.IsRunning is checked only between sleeps, so a stop can take up to an hour to take
        /// effect.
        /// </summary>
        public static void StartConfigurationSettingsSchedule()
        {
            Thread.Sleep(TimeSpan.FromSeconds(15));
            while (Cache.IsRunning)
            {
                ConfigMgrHelper.RemoveUserFromsAdministratorsGroup();
                Thread.Sleep(TimeSpan.FromHours(1));
            }
        }

        public static void UpdateConfigurationExceptions()
        {
            try
            {
                // Loading and removal run only after a non-empty download has been written;
                // otherwise the cached list is left unchanged.
                if (DownloadConfigurations())
                {
                    LoadConfigurationsFromDisk();
                    ConfigMgrHelper.RemoveUserFromsAdministratorsGroup();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static bool DownloadConfigurations()
        {
            try
            {
                ServiceConsole.WriteLine("Downloading Configurations from API.");
                var configurationString = Rest.Get<string>(TargetApi.Api, "Configuration");
                // A null or empty response counts as failure and leaves the existing file
                // untouched.
                if (String.IsNullOrEmpty(configurationString))
                    return false;
                // FileMode.Create truncates any earlier file, so the file holds only the latest
                // text plus the newline that WriteLine adds.
                using (var fileStream = new FileStream(ServicePaths.ConfigurationTxt, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter outputFile = new StreamWriter(fileStream))
                    {
                        outputFile.WriteLine(configurationString);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }


        public static void LoadConfigurationsFromDisk()
        {
            try
            {
                ServiceConsole.WriteLine("Loading Configurations from file.");
                string fullPath = ServicePaths.ConfigurationTxt;
                if (File.Exists(fullPath))
                {
                    // The file must hold a JSON array of Configuration objects. If parsing throws,
                    // ClearAndAddRange never runs and the cache keeps its previous contents.
                    Cache.Configurations.ClearAndAddRange(JsonConvert.DeserializeObject<List<Configuration>>(File.ReadAllText(fullPath)));
                    if (Cache.Configurations.Count > 0)
                        LoadUserAccountEventIds();
                }
                else
                {
                    ServiceConsole.WriteLine("ConfigFile: " + fullPath + " does not exist on local device.");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        static void LoadUserAccountEventIds()
        {
            try
            {
                // Clearing first keeps repeated loads from adding the same two ids again.
                Cache.ConfigExculsionEventIds.Clear();
                Cache.ConfigExculsionEventIds.Add(4732);
                Cache.ConfigExculsionEventIds.Add(4733);

                // The watcher is started only once, and later loads reuse the one already running.
                if (!WindowsEventLogWatcher.IsWatching)
                {
                    WindowsEventLogWatcher.StartWindowsEventLogWatcher();
                }

                ValidateSecurityGroupGPO();

                return;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Queries the audit setting with the argument "Security Group Management". The update
        /// command runs with the same argument only when the query succeeds, the error text is
        /// empty and the output contains "No Auditing"; any other result leaves the setting as it
        /// is.
        /// </summary>
        static void ValidateSecurityGroupGPO()
        {
            try
            {
                List<string> args = new List<string>();
                string results = string.Empty;
                string error = string.Empty;

                args.Add("Security Group Management");
                if (ConfigMgrHelper.ExecuteDOSCommand((int)CALTADEX.Service.Common.Models.DOSType.USER_GroupMembership_Audit, args, out results, out error))
                {
                    if (string.IsNullOrEmpty(error) && results.Contains("No Auditing"))
                    {
                        ConfigMgrHelper.ExecuteDOSCommand((int)CALTADEX.Service.Common.Models.DOSType.USER_GroupMembership_Audit_Update, args, out results, out error);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        #endregion
    }
}
