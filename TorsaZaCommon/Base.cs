using System;
using System.Collections.Concurrent;
using System.IO;
using CALTADEX.Service.Logger;
using Newtonsoft.Json;

namespace TorsaZa.Common
{
    /// <summary>
    /// State shared by the tray's windows: the blocks the user chose not to see again (kept in
    /// %APPDATA%\EvroRia\IgnoredBlocks.json) and whether a learning mode panel is being shown.
    /// </summary>
    public static class Base
    {
        private static string Folder => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\EvroRia\";

        public static ConcurrentDictionary<string, bool> IgnoredItems = LoadIgnoredBlocks();

        public static bool LearningModeActive;

        private static ConcurrentDictionary<string, bool> LoadIgnoredBlocks()
        {
            try
            {
                if (File.Exists(Folder + "IgnoredBlocks.json"))
                    return JsonConvert.DeserializeObject<ConcurrentDictionary<string, bool>>(File.ReadAllText(Folder + "IgnoredBlocks.json")) ?? new ConcurrentDictionary<string, bool>();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return new ConcurrentDictionary<string, bool>();
        }

        public static void SaveIgnoredBlocks()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Folder + "IgnoredBlocks.json", JsonConvert.SerializeObject(IgnoredItems));
        }
    }
}
