/*
 * Builds EvroRiaAction records that describe a file on disk, and sets special-file-type
 * maintenance modes on them. CreateInstance lowercases the path and checks for a Chromium
 * extension folder. If it finds one, the 32-letter folder name becomes the hash and the extension
 * folder becomes the path. It then fills in the time, size and a fixed username, runs core
 * validation, and returns null for core files. Otherwise it adds a SHA-256 checksum (unless
 * disabled) and the file's certificate. SetSpecialFileTypeMaintenanceMode classifies the action's
 * path as a .NET file, an OCX file or a Windows assembly, and applies the first enabled Reg flag
 * for that kind.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using CALTADEX.Service.Common;
using static CALTADEX.Service.Common.Cache;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public class EvroRiaActionHelper
    {
        public static EvroRiaAction CreateInstance(FileInfo fileInfo)
        {
            // The lowercased, trimmed path is what ends up in fullpath and what the MD5 and
            // SHA-256 values are computed from.
            string filePath = fileInfo.FullName.ToLower().Trim();

            var ta = new EvroRiaAction();

            // The regex needs exactly 32 lowercase letters between \extensions\ and the next
            // backslash, e.g. ...\extensions\abcdefghijklmnopabcdefghijklmnop\1.0\x.js; Contains
            // is only a quick prefilter.
            if (filePath.Contains(@"\extensions\") && Regex.IsMatch(filePath, @"\\extensions\\[a-z]{32}\\"))
            {
                try
                {
                    var extLoc = filePath.LastIndexOf(@"\extensions\");
                    var tmp = filePath.Substring(extLoc + @"\extensions\".Length);
                    // The hash is the text after the last \extensions\ up to the next backslash,
                    // which in the example above is the 32-letter folder name.
                    ta.hash = filePath.Substring(extLoc + @"\extensions\".Length).Substring(0, tmp.IndexOf(@"\"));
                    ta.applicationName = Utils.GetChromiumExtensionName(filePath);
                    filePath = Utils.GetChromiumExtensionFolderPath(filePath);
                }
                catch { }
            }

            ta.datetime = DateTime.UtcNow;
            ta.fullpath = filePath;
            ta.size = fileInfo.Length;
            ta.processName = "";
            ta.username = "EvroRia";
            // An MD5-based hash string of filePath is used only when no extension hash was set
            // above.
            ta.hash = string.IsNullOrEmpty(ta.hash) ? EvroRia.GetHashString(EvroRia.GenerateMD5HashByteArray(filePath)) : ta.hash;

            // Validation runs on the partly filled action before the certificate check below reads
            // ta.certs.
            EvroRia.CoreFileValidation(ta);

            // Remove core file from action list
            if (ta.certs.Contains(EvroRia.CoreCertificate))
            {
                // Callers must handle a null return, which marks a file carrying the core
                // certificate.
                return null;
            }

            // If Options contains "DisableSHA256", the checksum is skipped and sha256 keeps
            // EvroRiaAction's default.
            if (!ComputerSettings.Options.Contains("DisableSHA256"))
            {
                ta.sha256 = Crypto.GetFileSha256Checksum(filePath);
            }

            // The file's own certificate is appended only after the core check, so it never causes
            // the null return.
            ta.certs.Add(EvroRia.GetEvroRiaCertFromFile(filePath));

            return ta;
        }

        /// <summary>
        /// Nothing changes when the user is in monitor-only maintenance mode, when the path equals
        /// processName, or when no matching Reg flag equals 1.
        /// </summary>
        public static void SetSpecialFileTypeMaintenanceMode(EvroRiaAction ta, string processName)
        {
            var isInMonitorOnlyMaintMode = ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.MonitorOnly, ta.username);

            // A "|.net" marker is stripped by keeping the text before the first '|', e.g.
            // "c:\app\lib.dll|.net" becomes "c:\app\lib.dll"; the stripped path is kept even if no
            // mode gets set.
            if (ta.fullpath.EndsWith("|.net"))
            {
                ta.fullpath = ta.fullpath.Split('|')[0];
                // Paths ending in .exe are excluded, so only non-executable .NET files are flagged
                // as dlls.
                if (!ta.fullpath.EndsWith(".exe") && !isInMonitorOnlyMaintMode && ta.fullpath != processName)
                {
                    // The flags are checked in a fixed priority (group, computer, system,
                    // monitor-only), and the first one equal to 1 wins.
                    if (Reg.DotnetDllLearnGroup == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.LearnGroup;
                        ta.IsDotNetDll = true;
                    }
                    else if (Reg.DotnetDllLearnComputer == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.LearnComputer;
                        ta.IsDotNetDll = true;
                    }
                    else if (Reg.DotnetDllLearnSystem == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.LearnSystem;
                        ta.IsDotNetDll = true;
                    }
                    else if (Reg.DotnetDllMonitorOnly == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.MonitorOnly;
                        ta.IsDotNetDll = true;
                    }
                }
            }
            else if (ta.fullpath.EndsWith(".ocx"))
            {
                if (!isInMonitorOnlyMaintMode && ta.fullpath != processName)
                {
                    if (Reg.OCXLearnGroup == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.LearnGroup;
                        ta.IsOCX = true;
                    }
                    else if (Reg.OCXLearnComputer == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.LearnComputer;
                        ta.IsOCX = true;
                    }
                    else if (Reg.OCXLearnSystem == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.LearnSystem;
                        ta.IsOCX = true;
                    }
                    else if (Reg.OCXMonitorOnly == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.MonitorOnly;
                        ta.IsOCX = true;
                    }
                }
            }
            else if (ta.fullpath.StartsWith(SysInfo.WindowsAssemblyPath))
            {
                if (!isInMonitorOnlyMaintMode && ta.fullpath != processName)
                {
                    if (Reg.WindowsAssemblyLearnGroup == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.LearnGroup;
                        ta.IsWindowsAssembly = true;
                    }
                    else if (Reg.WindowsAssemblyLearnComputer == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.LearnComputer;
                        ta.IsWindowsAssembly = true;
                    }
                    else if (Reg.WindowsAssemblyLearnSystem == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.LearnSystem;
                        ta.IsWindowsAssembly = true;
                    }
                    else if (Reg.WindowsAssemblyMonitorOnly == 1)
                    {
                        ta.maintenanceModeId = SpecialFileTypeMaintenanceModes.MonitorOnly;
                        ta.IsWindowsAssembly = true;
                    }
                }
            }
        }
    }
}
