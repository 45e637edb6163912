/*
 * Static file helpers for deleting the files that match a wildcard in one folder, zipping a single
 * file, unzipping an archive into a folder, and matching paths against simple wildcard patterns.
 * The three file operations log their failures instead of throwing. The zip methods report success
 * as a boolean.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.IO.Compression;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public class FileService
    {
        public static void DeleteFiles(string path, string fileSpec)
        {
            try
            {
                // FindFirstFile expands any wildcards in fileSpec. Subdirectories and the dot
                // entries are skipped, so only plain files in this one folder are deleted.
                string searchPath = Path.Combine(path, fileSpec);
                WinApi.WIN32_FIND_DATA findFileData;
                using (var findHandle = WinApi.FindFirstFile(searchPath, out findFileData))
                {
                    do
                    {
                        if (!findHandle.IsInvalid && ((findFileData.dwFileAttributes & FileAttributes.Directory) == 0) && findFileData.cFileName != "." && findFileData.cFileName!="..")
                        {
                            File.Delete(Path.Combine(path, findFileData.cFileName));
                        }
                    }
                    while (WinApi.FindNextFile(findHandle, out findFileData));
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        public static bool CompressFile(string sourcePath, string destinationPath)
        {
            try
            {
                // ZipArchiveMode.Create opens the destination as a new file and throws if it
                // already exists, so an earlier archive is removed first.
                if (File.Exists(destinationPath))
                    File.Delete(destinationPath);

                using (ZipArchive zip = ZipFile.Open(destinationPath, ZipArchiveMode.Create))
                {
                    // The entry name is only the file name, so the archive holds one entry with no
                    // folder path.
                    zip.CreateEntryFromFile(sourcePath, Path.GetFileName(sourcePath));
                }
                return File.Exists(destinationPath);
            }
            catch (Exception e)
            {
                Log.Exception(e.Message + " " + sourcePath, e);
                return false;
            }
        }

        public static bool DecompressFile(string sourcePath, string destinationFolderPath)
        {
            try
            {
                using (ZipArchive zip = ZipFile.Open(sourcePath, ZipArchiveMode.Read))
                {
                    zip.ExtractToDirectory(destinationFolderPath);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e.Message + " " + sourcePath + " " + destinationFolderPath, e);
                return false;
            }
        }
        public static bool IsPathMatch(string input,string pattern, RegexOptions regexOptions= RegexOptions.IgnoreCase)
        {
            input = input.Replace('/', '\\');
            pattern = pattern.Replace("/", "\\").Replace("*", "%");
            return Regex.IsMatch(input, "^" + Regex.Escape(pattern).Replace("%", ".*") + "$", regexOptions);
        }
    }
}
