using System;
using System.IO;
using System.Net;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class Tasks
    {
        /// <summary>
        /// Download a the specified file from the URL for the server.
        /// </summary>
        /// <param name="fullpath">Specified the path of the file to be downloaded.</param>
        /// <param name="url">The URL location for the file to be downloaded.</param>
        public static void DownloadFile(string fullpath, string url)
        {
            try
            {
                if (url == "(hide)") return;

                var folder = Path.GetDirectoryName(fullpath);
                var lname = Path.GetFileNameWithoutExtension(fullpath);
                var newpath = Path.Combine(folder, "tltmpnew" + lname + Guid.NewGuid().ToString().Substring(30) + ".tmp");

                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadFile(url, newpath);
                }

                var oldpath = Path.Combine(folder, "tltmpold" + lname + Guid.NewGuid().ToString().Substring(30) + ".tmp");
                if (File.Exists(fullpath))
                {
                    File.Move(fullpath, oldpath);
                }
                File.Move(newpath, fullpath);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


    }
}
