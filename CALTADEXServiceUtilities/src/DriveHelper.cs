/*
 * Reports whether a drive's free space is below a byte threshold, and whether the drive holding an
 * action's path is BitLocker-encrypted. Encryption status comes from a WMI query on the drive
 * letter. The result is cached per letter in BitLockerCache, so a letter that is already cached is
 * not queried again. Both public methods catch and log exceptions and return a fallback instead:
 * false for the space check and Indeterminate for encryption.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public class DriveHelper
    {
        /// <summary>
        /// 2^30 bytes, used by UploadService as the free-space floor before building an upload zip.
        /// </summary>
        public const long GigaByte = 1_073_741_824L;
        public static ConcurrentDictionary<string, HardDrive> HardDrives = new();
        /// <summary>
        /// Keys are a single drive character such as "C". Values are BitLockerStatus cast to int,
        /// written by GetDriveEncryptionStatus from any thread.
        /// </summary>
        public static ConcurrentDictionary<string, int> BitLockerCache = new();

        /// <summary>
        /// The numeric values matter, because the cache stores them as int and casts them back.
        /// </summary>
        public enum BitLockerStatus
        {
            NotEncrypted = 0,
            Encrypted = 1,
            Indeterminate = 2
        }

        /// <summary>
        /// True only when the drive is ready and has strictly fewer free bytes than
        /// minimumDiskSpace. For example, 900 MB free against GigaByte gives true and a warning. A
        /// drive that is not ready, or any exception such as an invalid name, gives false, so
        /// callers go ahead.
        /// </summary>
        public static bool IsLowDiskSpace(string driveName, long minimumDiskSpace)
        {
            try
            {
                var drive = new DriveInfo(driveName);
                if (drive.IsReady)
                {
                    if (drive.AvailableFreeSpace < minimumDiskSpace)
                    {
                        Log.Warning($"Low Space on OS Drive: {drive.AvailableFreeSpace}");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Gives Indeterminate for paths whose root lacks a letter-colon-backslash form and
        /// Encrypted for the keypad model without querying. Otherwise it gives the cached or
        /// freshly queried status. Thrown errors give Indeterminate and are not cached.
        /// </summary>
        public static BitLockerStatus GetDriveEncryptionStatus(EvroRiaAction action)
        {
            if (!HasDriveLetter(action.fullpath))
            {
                return BitLockerStatus.Indeterminate;
            }

            //Kingston keypad drives can take a really long time to query for the Encryption status,
            //so here we are bypassing that
            if (!string.IsNullOrEmpty(action.DeviceModel) && action.DeviceModel.Contains("KINGSTON") && action.DeviceModel.Contains("KEYPAD")) {
                return BitLockerStatus.Encrypted;
            }

            try
            {
                // For D:\data\x.txt this takes "D", which is both the cache key and the WMI
                // letter.
                var driveName = action.fullpath.First().ToSafeString();
                var encryptionStatus = 0;
                // Lookup and add are separate steps, so concurrent callers may both query one
                // letter; TryAdd keeps the first result.
                if (!BitLockerCache.TryGetValue(driveName, out encryptionStatus))
                {
                    encryptionStatus = (int)GetManagementObjectEncryptionStatus(driveName);
                    BitLockerCache.TryAdd(driveName, encryptionStatus);
                }

                return (BitLockerStatus)encryptionStatus;
            }
            catch (Exception e)
            {
                if (e.Message.ToLower().Contains("invalid namespace"))
                {
                    Log.Exception(e.Message + ": Bitlocker is not installed", e);
                }
                else
                {
                    Log.Exception(e);
                }

                return BitLockerStatus.Indeterminate;
            }
        }

        /// <summary>
        /// For "C:\temp\a.txt" the root is "C:\" and the result is true. A relative "temp\a.txt"
        /// has an empty root, and "C:temp" has root "C:" with no backslash, so both give false.
        /// </summary>
        private static bool HasDriveLetter(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var drive = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(drive))
            {
                return false;
            }

            return Regex.Match(drive, @"\w:\\", RegexOptions.IgnoreCase).Success;
        }

        /// <summary>
        /// For "C" the filter becomes DriveLetter = 'C:', with backslashes and quotes escaped
        /// first. Only the first returned volume is read. ProtectionStatus 0 or 1 maps to
        /// NotEncrypted or Encrypted; any other value, or no volume, gives Indeterminate.
        /// </summary>
        private static BitLockerStatus GetManagementObjectEncryptionStatus(string driveLetter)
        {
            var scope = @"root\cimv2\Security\MicrosoftVolumeEncryption";
            var query = "SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '" + driveLetter.Replace("\\", "\\\\").Replace("'", "\\'") + ":'";

            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();
            ManagementObject managementObject = null;
            foreach (var mgmtObj in results)
            {
                managementObject = (ManagementObject)mgmtObj;
                break;
            }
            // A using on null is allowed, so the no-result path needs no separate disposal branch.
            using var foundObject = managementObject;

            if (managementObject != null)
            {
                switch (managementObject.GetPropertyValue("ProtectionStatus").ToSafeInt())
                {
                    case 0:
                        return BitLockerStatus.NotEncrypted;
                    case 1:
                        return BitLockerStatus.Encrypted;
                }
            }

            return BitLockerStatus.Indeterminate;
        }
    }
}
