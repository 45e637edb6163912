using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class Tasks
    {

        /// <summary>
        /// Get a list of the local drives for the PC that are NTFS and FAT volumes. 
        /// </summary>
        /// <returns>List of local drives to be scanned.</returns>
        public static List<string> GetLocalDrives()
        {
            List<string> returnValue = new List<string>();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");

                foreach (ManagementObject disk in searcher.Get())
                {
                    var InterfaceType = Convert.ToString(disk["InterfaceType"]);

                    foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementBaseObject drive in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            try
                            {
                                var FileSystem = drive["FileSystem"].ToString();

                                if ((FileSystem.ToLower() == "ntfs" || FileSystem.ToLower().StartsWith("fat")) && InterfaceType.ToLower() != "usb")
                                    returnValue.Add(drive["Name"].ToString());
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return returnValue;
        }

        /// <summary>
        /// Walk the directory tree and upload the files to the Open Ops Service.
        /// </summary>
        /// <param name="root">a directory to find files within.</param>
        private static void WalkDirectoryTree(DirectoryInfo root)
        {
            if (root.FullName.ToLower().StartsWith(SysInfo.WindowsPath + @"\system32\logfiles"))
                return;
            if (root.FullName.ToLower().StartsWith(SysInfo.WindowsPath + ".old"))
                return;
            if (root.FullName.ToLower().StartsWith(SysInfo.WindowsPath + @"\winsxs"))
                return;
            if (root.FullName.ToLower().StartsWith(SysInfo.SystemRecoveryPath + @"\repair"))
                return;
            if (root.FullName.ToLower().StartsWith(SysInfo.ProgramData + @"\docker"))
                return;
            if (root.FullName.ToLower().StartsWith(SysInfo.UsersPath) && root.FullName.ToLower().Contains(@"docker\windowsfilter"))
                return;
            if (root.FullName.ToLower().Contains("$windows.~bt"))
                return;
            if (root.FullName.ToLower().EndsWith("mui"))
                return;

            try
            {
                FileInfo[] files = null;
                DirectoryInfo[] subDirs = null;


                try
                {
                    files = root.GetFiles("*.*");
                }
                catch (Exception)
                {
                }
                if (files != null)
                {
                    foreach (FileInfo fi in files)
                    {
                        try
                        {
                            var eachfile = fi.FullName.ToLower().Trim();
                            if (Baseline.IsInBaselineExclusions(eachfile))
                            {
                                continue;
                            }
                            if (EvroRia.IsExecutable(new EvroRiaAction(eachfile, "")) || (eachfile.EndsWith("manifest.json") && eachfile.Contains(@"\extensions\")))
                            {
                                if (!(fi.Length > 0 && fi.FullName.Length <= 248 && !fi.FullName.ToLower().Contains(@"$recycle")
                                && !fi.FullName.ToLower().StartsWith(@"c:\windows.old\") && !fi.FullName.ToLower().StartsWith(SysInfo.WindowsPath + ".old\\")
                                && !fi.FullName.ToLower().Contains("$windows.~bt") && !fi.FullName.ToLower().Contains("pagefile.sys")
                                && !fi.FullName.ToLower().Contains("hiberfil.sys")) || fi.FullName.ToLower().Contains("swapfile.sys"))
                                {
                                    continue;
                                }

                                var md5 = EvroRia.GenerateMD5HashByteArray(eachfile);
                                var ta = new EvroRiaAction();
                                ta.datetime = DateTime.UtcNow;
                                ta.fullpath = eachfile;
                                ta.size = fi.Length;
                                ta.processName = "";
                                ta.username = "EvroRia";
                                ta.hash = EvroRia.GetHashString(md5);

                                EvroRia.CoreFileValidation(ta);

                                if (ta.certs.Contains(EvroRia.CoreCertificate))
                                {
                                    continue;
                                }

                                if (!Cache.ComputerSettings.Options.Contains("DisableSHA256"))
                                {
                                    ta.sha256 = Crypto.GetFileSha256Checksum(eachfile);
                                }
                                ta.certs.Add(EvroRia.GetEvroRiaCertFromFile(eachfile));
                                ta.actionType = ActionType.Execute.Value;
                                EvroRia.IsPermitAccess(ta, true);

                                //actionType should be set back for injestion
                                ta.actionType = ActionType.Baseline.Value;
                                ta.actionid = (int)ActionID.Permit;
                                ActionHelper.AddToActionQueue(ta);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!ex.Message.Contains("is denied"))
                                Log.Exception(root.FullName, ex);
                        }
                    }
                }

                // Now find all the subdirectories under this directory.
                subDirs = root.GetDirectories();

                foreach (DirectoryInfo dirInfo in subDirs)
                {
                    if (dirInfo.FullName.Trim().ToLower() != root.FullName.Trim().ToLower())
                    {
                        // Resursive call for each subdirectory.
                        WalkDirectoryTree(dirInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("is denied"))
                    Log.Exception(ex);
            }

        }


        public static void ProcessBaseline()
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(10000); //is set to 10 secs
                    if (!EvroRia.ValidateAppPolicies())
                    {
                        continue;
                    }

                    if (Cache.WindowsCoreLoaded)
                    {
                        break;
                    }
                }
                ServiceConsole.WriteLine("Baseline started");

                var cCheck = false;
                foreach (var drive in GetLocalDrives())
                {
                    if (!string.IsNullOrEmpty(drive))
                    {
                        var rootdir = new DirectoryInfo(drive + @"\");
                        WalkDirectoryTree(rootdir);
                        if (drive.ToLower().StartsWith("c"))
                            cCheck = true;
                    }
                }
                if (!cCheck)
                {
                    var rootdir2 = new DirectoryInfo(@"c:\");
                    WalkDirectoryTree(rootdir2);
                }


                var ta = new EvroRiaAction();
                ta.datetime = DateTime.UtcNow;
                ta.fullpath = "Basefile Complete";
                ta.processName = "Basefile Complete";
                ta.username = "EvroRia";
                ta.hash = "COMPLETE";
                ta.certs = new List<EvroRiaCert>();

                ActionHelper.AddToActionQueue(ta);

                ServiceConsole.WriteLine("Base line complete");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                Baseline.ProcessingBaseline = false;
            }
            Log.InfoNoCache("Base files upload - FileScanner");
        }

        public static void USBDetectionHandler(object sender, EventArrivedEventArgs e)
        {
            ProcessHDChange();
        }

        public static void ProcessHDChange()
        {
            DriveHelper.BitLockerCache.Clear();
            try
            {
                List<HardDrive> returnValue = new List<HardDrive>();

                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Volume");

                foreach (ManagementObject volume in searcher.Get())
                {
                    try
                    {
                        var hardDrive = new HardDrive(volume);

                        ManagementObjectSearcher searcher2 = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk");

                        foreach (ManagementObject logicalDisk in searcher2.Get())
                        {
                            var name = Convert.ToString(logicalDisk["DeviceID"]).ToLower().Trim();

                            if (name == hardDrive.Path)
                            {
                                if (hardDrive.DriveType == System.IO.DriveType.CDRom)
                                {
                                    hardDrive.InterfaceType = "DVD";
                                }

                                hardDrive.DeviceSerialNumber = hardDrive.DeviceSerialNumber ?? logicalDisk["VolumeSerialNumber"].ToSafeString().RemoveNonPrintableCharacters().Trim();

                                foreach (ManagementObject partition in logicalDisk.GetRelated("Win32_DiskPartition"))
                                {
                                    foreach (ManagementObject disk in partition.GetRelated("Win32_DiskDrive"))
                                    {
                                        if (!string.IsNullOrEmpty(disk["SerialNumber"].ToSafeString().Trim()))
                                        {
                                            hardDrive.DiskSerialNumber = disk["SerialNumber"].ToSafeString().RemoveNonPrintableCharacters().Trim();
                                        }
                                        else if (!string.IsNullOrEmpty(logicalDisk["VolumeSerialNumber"].ToSafeString()))
                                        {
                                            hardDrive.DiskSerialNumber = logicalDisk["VolumeSerialNumber"].ToSafeString().RemoveNonPrintableCharacters().Trim();
                                        }

                                        if(!string.IsNullOrEmpty(disk["Model"].ToSafeString().Trim()))
                                        {
                                            hardDrive.Model = disk["Model"].ToSafeString().Trim();
                                        }



                                        hardDrive.InterfaceType = hardDrive.Model.ToUpper().Contains("SD") && hardDrive.Model.ToUpper().Contains("CARD") ? "SD Card" :
                                            disk["InterfaceType"].ToSafeString().ToUpper().Trim();

                                    }
                                }
                            }
                        }
                        if (hardDrive.FileSystem == "fat32" && hardDrive.Path == "g:" && hardDrive.InterfaceType == null)
                        {
                            hardDrive.DeviceSerialNumber = "GOOGLE";
                        }

                        if (string.IsNullOrWhiteSpace(hardDrive.DeviceSerialNumber))
                            hardDrive.DeviceSerialNumber = hardDrive.Path.RemoveNonPrintableCharacters().Trim();


                        if (!DriveHelper.HardDrives.ContainsKey(hardDrive.DeviceSerialNumber))
                        {
                            DriveHelper.HardDrives.TryAdd(hardDrive.DeviceSerialNumber, hardDrive);
                            if (hardDrive.DriveType == System.IO.DriveType.Removable)
                            {
                                var devicekey = hardDrive.DeviceSerialNumber + ":" + hardDrive.DiskSerialNumber;
                                ServiceConsole.WriteLine($"Added '{hardDrive.InterfaceType}' on drive '{hardDrive.Path}' s/n: '{devicekey}'.");
                            }
                        }

                        if (hardDrive != null)
                        {
                            returnValue.Add(hardDrive);
                        }


                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }

                foreach (var hardDrivePair in DriveHelper.HardDrives)
                {
                    if (!returnValue.Any(hdfs => string.Equals(hdfs.DeviceSerialNumber, hardDrivePair.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (!DriveHelper.HardDrives.TryRemove(hardDrivePair.Key, out HardDrive removed))
                            continue;
                        var devicekey = removed.DeviceSerialNumber + ":" + removed.DiskSerialNumber;
                        ServiceConsole.WriteLine($"Removed '{removed.InterfaceType}' on drive '{removed.Path}' s/n: '{devicekey}'.");
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }


        public static void UpdateDriveSerials()
        {
            ProcessHDChange();
            ManagementEventWatcher Watcher = new ManagementEventWatcher();
            try
            {
                WqlEventQuery Query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent");
                Watcher.EventArrived += new EventArrivedEventHandler(USBDetectionHandler);
                Watcher.Query = Query;
                Watcher.Start();
            }
            catch (Exception ex)
            {
                // Where WMI is missing (Mono) the watcher never starts, and its finalizer would throw and end the process.
                GC.SuppressFinalize(Watcher);
                Log.Exception(ex);
            }
        }





    }
}
