using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using TorsaZa.Common.Constants;
using TorsaZa.Common.Events;
using TorsaZa.Common.Models;

namespace TorsaZa.Common.Helpers
{
    /// <summary>
    /// Popup helpers: translated texts, browser extension names and research requests, and the
    /// countdown of a maintenance mode.
    /// </summary>
    public static class TrayHelper
    {
        private static readonly ConcurrentDictionary<string, string> _extensionNames = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, EvroRiaItemDTO> _researchRequests = new ConcurrentDictionary<string, EvroRiaItemDTO>(StringComparer.OrdinalIgnoreCase);

        public static event Action<NotificationEventArgs> ExtensionNameAdded;

        /// <summary>
        /// No translations are stored on this computer, so the popups keep their own wording.
        /// </summary>
        public static Dictionary<ContentKey, string> GetTrayText(string actionType) => null;

        public static Dictionary<ContentKey, string> GetTrayText(string policyid, string actionType) => null;

        public static string CheckExtensionNames(string hash) => hash != null && _extensionNames.TryGetValue(hash, out var name) ? name : null;

        /// <summary>
        /// Reads the name from the manifest of the extension folder that a research request holds
        /// for this hash, then raises ExtensionNameAdded.
        /// </summary>
        public static void GetExtensionName(string hash)
        {
            var item = _researchRequests.Values.FirstOrDefault(r => r.hash == hash);
            if (item == null)
                return;
            Task.Run(() =>
            {
                try
                {
                    var name = Utils.GetChromiumExtensionName(item.fullpath);
                    if (!string.IsNullOrEmpty(name))
                    {
                        _extensionNames[hash] = name;
                        ExtensionNameAdded?.Invoke(new NotificationEventArgs { ExtensionHash = hash });
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            });
        }

        public static EvroRiaItemDTO CheckResearchInformationRequests(string path) => path != null && _researchRequests.TryGetValue(path, out var item) ? item : null;

        public static void GetResearchApplication(EvroRiaItemDTO item, string path) => _researchRequests[path] = item;

        /// <summary>
        /// Share of the mode's time already gone (0-100) and the time left, e.g. "1:05:09".
        /// </summary>
        public static RemainingPercentComplete CalculateRemainingPercentComplete(DateTime startDate, DateTime endDate)
        {
            var total = (endDate - startDate).TotalSeconds;
            var left = endDate - DateTime.UtcNow;
            if (left < TimeSpan.Zero)
                left = TimeSpan.Zero;
            var percent = total <= 0 ? 100 : (int)Math.Round(100 - left.TotalSeconds * 100 / total);
            return new RemainingPercentComplete
            {
                PercentComplete = Math.Max(0, Math.Min(100, percent)),
                TimeRemaining = $"{(int)left.TotalHours}:{left:mm\\:ss}"
            };
        }
    }
}
