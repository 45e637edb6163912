/*
 * Deletes log files from the configured logs directory once they reach a given age, judged either
 * by file creation time or by an eight-digit yyyyMMdd stamp at the end of the file name.
 * CleanupLogs works out a UTC cutoff, lists the directory's top-level files and passes them to one
 * of two filters, each of which deletes its matches and returns how many it selected.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CALTADEX.Service.Logger.Models;

namespace CALTADEX.Service.Logger.Cleanup
{
    internal class LoggerCleanup
    {
        private readonly Configuration _configuration;

        public LoggerCleanup(Configuration configuration)
        {
            _configuration = configuration;
        }

        public int CleanupLogs(TimeSpan timeInterval, DeleteBy deleteBy)
        {
            // A missing directory returns zero rather than throwing.
            var rootDirectory = new DirectoryInfo(_configuration.LogsDirectoryPath);
            if (!rootDirectory.Exists)
            {
                return 0;
            }

            // The cutoff is in UTC, and both filters compare only its calendar day, so with a
            // seven-day interval a file dated exactly seven days back is deleted.
            var checkDate = DateTime.UtcNow - timeInterval;

            var fileInfos = rootDirectory.GetFiles();
            var deletedFilesCount = 0;

            // A DeleteBy value without a case leaves the count at zero and deletes nothing.
            switch (deleteBy)
            {
                case DeleteBy.CreationDate:
                    deletedFilesCount = DeleteByCreationDate(checkDate, fileInfos);
                    break;
                case DeleteBy.DateFromName:
                    deletedFilesCount = DeleteByDateFromName(checkDate, fileInfos);
                    break;
            }

            return deletedFilesCount;
        }

        private static int DeleteByDateFromName(DateTime checkDate, FileInfo[] fileInfos)
        {
            fileInfos = fileInfos.Where(fi =>
            {
                // Trims trailing characters that occur in the extension, so the stamp should end
                // up as the last eight characters.
                var fileNameWithoutExt = fi.Name.TrimEnd(fi.Extension.ToCharArray());
                if (fileNameWithoutExt.Length < 8)
                {
                    return false;
                }
                DateTime date;
                // Names whose final eight characters don't parse as a date are kept.
                if (!DateTime.TryParseExact(fileNameWithoutExt.Substring(fileNameWithoutExt.Length - 8), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    return false;
                }
                return date.Date <= checkDate.Date;
            }).ToArray();

            // The count is taken before deleting, and a File.Delete exception propagates and stops
            // the remaining deletions.
            var length = fileInfos.Length;
            foreach (var fileInfo in fileInfos)
            {
                File.Delete(fileInfo.FullName);
            }
            return length;
        }

        private static int DeleteByCreationDate(DateTime checkDate, FileInfo[] fileInfos)
        {
            // Compares the UTC creation day against the cutoff day.
            fileInfos = fileInfos.Where(fi => fi.CreationTimeUtc.Date <= checkDate.Date).ToArray();

            var length = fileInfos.Length;
            foreach (var fileInfo in fileInfos)
            {
                File.Delete(fileInfo.FullName);
            }
            return length;
        }

    }
}
